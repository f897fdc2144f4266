/*
 * Lets a user view, record, reset and save keyboard shortcuts in one profile loaded for the given
 * user id. The constructor turns catalog definitions into localized rows grouped by group key, and
 * the window binds to itself for those rows and a status line. Edit puts one row into capture
 * mode; PreviewKeyDown then turns the next non-modifier key press into a gesture and asks the
 * profile to rebind it. Rebinds and resets change only the in-memory profile until Save_Click
 * calls TrySave.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PribeVo.App.Services;
using PribeVo.Core.Services;

namespace PribeVo.App.Views;

public partial class KeyboardShortcutsWindow : Window, INotifyPropertyChanged
{
    private readonly int _userId;
    private readonly KeyboardShortcutProfile _profile;
    /// <summary>
    /// The row currently recording a gesture, or null; at most one row captures at a time.
    /// </summary>
    private KeyboardShortcutItem? _capturing;
    private string _statusText = string.Empty;
    private Brush _statusBrush = Brushes.Transparent;

    public KeyboardShortcutsWindow(ILanguageService language, int userId)
    {
        InitializeComponent();
        LanguageService = language;
        _userId = userId;
        _profile = KeyboardShortcutPreferenceService.Load(userId);
        // Groups keep the order in which their keys first appear in the catalog. CreateItem reads
        // LanguageService and _profile, so both are assigned above.
        Groups = KeyboardShortcutCatalog.All
            .GroupBy(item => item.GroupKey)
            .Select(group => new KeyboardShortcutGroup(
                language[group.Key],
                new ObservableCollection<KeyboardShortcutItem>(
                    group.Select(CreateItem))))
            .ToArray();
        DataContext = this;
        FlowDirection = language.IsRightToLeft
            ? FlowDirection.RightToLeft
            : FlowDirection.LeftToRight;
        SetStatus(language["KeyboardShortcutSafeHint"], false);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public ILanguageService LanguageService { get; }

    public IReadOnlyList<KeyboardShortcutGroup> Groups { get; }

    public string StatusText
    {
        get => _statusText;
        private set { _statusText = value; OnPropertyChanged(); }
    }

    public Brush StatusBrush
    {
        get => _statusBrush;
        private set { _statusBrush = value; OnPropertyChanged(); }
    }

    private KeyboardShortcutItem CreateItem(KeyboardShortcutDefinition definition) =>
        new(
            definition,
            LanguageService[definition.LabelKey],
            KeyboardShortcutPreferenceService.Display(_profile.GetGesture(definition.Id)),
            LanguageService[definition.IsEditable ? "KeyboardShortcutEdit" : "KeyboardShortcutFixed"]);

    private void EditButton_Click(object sender, RoutedEventArgs e)
    {
        // Fixed rows never enter capture mode.
        if (sender is not Button { Tag: KeyboardShortcutItem item } || !item.IsEditable)
        {
            return;
        }

        // Any row already capturing returns to its normal label first, keeping _capturing the only
        // capturing row.
        _capturing?.StopCapture(LanguageService["KeyboardShortcutEdit"]);
        _capturing = item;
        item.BeginCapture(LanguageService["KeyboardShortcutRecordPrompt"]);
        SetStatus(LanguageService["KeyboardShortcutRecordHint"], false);
        Focus();
        Keyboard.Focus(this);
    }

    private void ResetButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: KeyboardShortcutItem item })
        {
            return;
        }

        CancelCapture();
        // A failed reset shows the conflict message and leaves the row's display unchanged.
        if (!_profile.TryReset(item.Definition.Id, out _))
        {
            SetStatus(LanguageService["KeyboardShortcutConflict"], true);
            return;
        }

        item.UpdateGesture(KeyboardShortcutPreferenceService.Display(
            _profile.GetGesture(item.Definition.Id)));
        SetStatus(LanguageService["KeyboardShortcutResetDone"], false);
    }

    private void ResetAll_Click(object sender, RoutedEventArgs e)
    {
        CancelCapture();
        _profile.ResetAll();
        // Every row is refreshed, since ResetAll may change any gesture.
        foreach (var item in Groups.SelectMany(group => group.Items))
        {
            item.UpdateGesture(KeyboardShortcutPreferenceService.Display(
                _profile.GetGesture(item.Definition.Id)));
        }

        SetStatus(LanguageService["KeyboardShortcutResetAllDone"], false);
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        CancelCapture();
        // A failed save keeps the in-memory edits and reports the error.
        if (!KeyboardShortcutPreferenceService.TrySave(_userId, _profile))
        {
            SetStatus(LanguageService["KeyboardShortcutSaveFailed"], true);
            return;
        }
        SetStatus(LanguageService["KeyboardShortcutSaved"], false);
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        CancelCapture();
        Close();
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.LeftButton == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    /// <summary>
    /// Without a capture, only Escape is handled, closing the window. During capture every key is
    /// consumed: Escape cancels, lone modifiers are ignored so a combination can be held, and an
    /// unsafe gesture or failed rebind keeps capture open for another try.
    /// </summary>
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (_capturing is null)
        {
            if (e.Key == Key.Escape)
            {
                Close();
                e.Handled = true;
            }
            return;
        }

        if (e.Key == Key.Escape)
        {
            _capturing.StopCapture(LanguageService["KeyboardShortcutEdit"]);
            _capturing = null;
            SetStatus(LanguageService["KeyboardShortcutCaptureCancelled"], false);
            e.Handled = true;
            return;
        }

        // With Alt held, WPF reports Key.System and puts the real key in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt
            or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin)
        {
            e.Handled = true;
            return;
        }

        var item = _capturing;
        if (!KeyboardShortcutPreferenceService.IsSafeEditableGesture(key, Keyboard.Modifiers))
        {
            SetStatus(LanguageService["KeyboardShortcutInvalid"], true);
            e.Handled = true;
            return;
        }

        var gesture = KeyboardShortcutPreferenceService.FromInput(key, Keyboard.Modifiers);
        string failure = string.Empty;
        // Only the failure code gesture_conflict gets the conflict message; every other failure
        // shows as invalid.
        if (!_profile.TryRebind(item.Definition.Id, gesture, out failure))
        {
            SetStatus(LanguageService[failure == "gesture_conflict"
                ? "KeyboardShortcutConflict"
                : "KeyboardShortcutInvalid"], true);
            e.Handled = true;
            return;
        }

        // The shown text is read back from the profile, so it reflects what the profile stored.
        item.UpdateGesture(KeyboardShortcutPreferenceService.Display(
            _profile.GetGesture(item.Definition.Id)));
        item.StopCapture(LanguageService["KeyboardShortcutEdit"]);
        _capturing = null;
        SetStatus(LanguageService["KeyboardShortcutChanged"], false);
        e.Handled = true;
    }

    private void SetStatus(string text, bool isError)
    {
        StatusText = text;
        StatusBrush = (Brush)FindResource(isError
            ? "Status.ErrorBrush"
            : "Text.SecondaryBrush");
    }

    /// <summary>
    /// Called before reset, save and close so no row stays in capture mode across those actions.
    /// </summary>
    private void CancelCapture()
    {
        if (_capturing is null)
        {
            return;
        }
        _capturing.StopCapture(LanguageService["KeyboardShortcutEdit"]);
        _capturing = null;
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
