/*
 * Code-behind for a modal window that edits an instructor through an InstructorEditViewModel. The
 * constructor sizes the permissions grid to the number of licence category options, follows the
 * language's text direction, and wires text, date and language events. Each text or date change
 * queues a check that shows or clears the date input error. Save repeats that check, then consults
 * IsValid and either focuses the first bad field or closes with a true result.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;
using PribeVo.App.Controls;
using PribeVo.App.Services;
using PribeVo.App.ViewModels;

namespace PribeVo.App.Views;

public partial class InstructorEditDialog : Window
{
    public InstructorEditDialog(InstructorEditViewModel viewModel)
    {
        DataContext = viewModel;
        InitializeComponent();
        // Must follow InitializeComponent, since it writes to the named permissions grid.
        FitHistoricalCategoryRows(viewModel);
        FlowDirection = viewModel.Language.IsRightToLeft
            ? FlowDirection.RightToLeft
            : FlowDirection.LeftToRight;
        Loaded += (_, _) =>
        {
            ApplyNotesPresentation();
            FullNameTextBox.Focus();
        };
        NotesTextBox.TextChanged += (_, _) => ApplyNotesPresentation();
        viewModel.Language.PropertyChanged += Language_PropertyChanged;
        // Unsubscribing on close stops the language service from keeping this closed dialog
        // reachable through the handler.
        Closed += (_, _) => viewModel.Language.PropertyChanged -= Language_PropertyChanged;
        // Registered with handledEventsToo so TextChanged from every nested TextBox reaches
        // FormInput_Changed, even after a control has marked it handled.
        AddHandler(
            TextBox.TextChangedEvent,
            new TextChangedEventHandler(FormInput_Changed),
            handledEventsToo: true);
        HireDatePicker.SelectedDateChanged += FormInput_Changed;
    }

    /// <summary>
    /// Adds 54 units per group of six options beyond twelve. For 13 options, (13 − 6) / 6 ≈ 1.17
    /// rounds up to 2, and minus 1 gives one extra row: a 162-unit row and an 894-unit window. For
    /// 12 or fewer options, including zero, Max clamps to 1 and nothing is added.
    /// </summary>
    private void FitHistoricalCategoryRows(InstructorEditViewModel viewModel)
    {
        const double rowHeight = 54;
        var extraRows = Math.Max(1, (int)Math.Ceiling((viewModel.LicenseCategoryOptions.Count - 6) / 6.0)) - 1;
        InstructorPermissionsPanel.RowDefinitions[1].Height = new GridLength(108 + extraRows * rowHeight);
        Height = MinHeight = 840 + extraRows * rowHeight;
    }

    private void Language_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (DataContext is not InstructorEditViewModel viewModel)
        {
            return;
        }

        FlowDirection = viewModel.Language.IsRightToLeft
            ? FlowDirection.RightToLeft
            : FlowDirection.LeftToRight;
        ApplyNotesPresentation();
    }

    /// <summary>
    /// With empty notes the box follows the window's direction; otherwise any character in the
    /// three listed ranges makes it right-to-left with the Arabic font. Only notes without such
    /// characters in a right-to-left window align Right.
    /// </summary>
    private void ApplyNotesPresentation()
    {
        var isArabic = string.IsNullOrWhiteSpace(NotesTextBox.Text)
            ? FlowDirection == FlowDirection.RightToLeft
            : NotesTextBox.Text.Any(character => character is >= '\u0600' and <= '\u06FF'
                or >= '\u0750' and <= '\u077F'
                or >= '\u08A0' and <= '\u08FF');
        NotesTextBox.FlowDirection = isArabic
            ? FlowDirection.RightToLeft
            : FlowDirection.LeftToRight;
        NotesTextBox.TextAlignment = isArabic || FlowDirection == FlowDirection.LeftToRight
            ? TextAlignment.Left
            : TextAlignment.Right;
        NotesTextBox.FontFamily = (System.Windows.Media.FontFamily)FindResource(
            isArabic ? "App.FontArabic" : "App.FontLatin");
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var viewModel = (InstructorEditViewModel)DataContext;
        // Pushes the picker's current value to its binding first, so a typed but uncommitted date
        // is what gets validated.
        HireDatePicker.GetBindingExpression(DatePicker.SelectedDateProperty)?.UpdateSource();
        if (!HireDatePicker.SelectedDate.HasValue
            || Validation.GetHasError(HireDatePicker))
        {
            viewModel.ShowInputValidationError(viewModel.Language["FormValuesInvalid"]);
            HireDatePicker.Focus();
            return;
        }
        if (!viewModel.IsValid)
        {
            viewModel.ClearInputValidationError();
            FocusFirstInvalidField(viewModel);
            return;
        }
        viewModel.ClearInputValidationError();

        CloseWithResult(true);
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => CloseWithResult(false);

    /// <summary>
    /// Queued at DataBind priority so the check sees the picker's date and validation state after
    /// the pending change is processed, not during the event.
    /// </summary>
    private void FormInput_Changed(object sender, RoutedEventArgs e) =>
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (DataContext is not InstructorEditViewModel viewModel)
            {
                return;
            }
            if (!HireDatePicker.SelectedDate.HasValue
                || Validation.GetHasError(HireDatePicker))
            {
                viewModel.ShowInputValidationError(
                    viewModel.Language["FormValuesInvalid"]);
                return;
            }
            viewModel.ClearInputValidationError();
        }), System.Windows.Threading.DispatcherPriority.DataBind);

    /// <summary>
    /// Checks name, then phone, then categories, and focuses only the first match. The phone case
    /// is found by comparing ValidationMessage with the localized phone error text.
    /// </summary>
    private void FocusFirstInvalidField(InstructorEditViewModel viewModel)
    {
        if (string.IsNullOrWhiteSpace(viewModel.FullName))
        {
            FullNameTextBox.Focus();
            FullNameTextBox.SelectAll();
            return;
        }
        if (string.Equals(
            viewModel.ValidationMessage,
            viewModel.Language["ActivationTrialPhoneInvalid"],
            StringComparison.Ordinal))
        {
            PhoneTextBox.Focus();
            PhoneTextBox.SelectAll();
            return;
        }
        if (!viewModel.LicenseCategoryOptions.Any(option => option.IsSelected))
        {
            FindVisualDescendant<System.Windows.Controls.Primitives.ToggleButton>(
                    InstructorCategoryChoices)
                ?.Focus();
        }
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left && e.ButtonState == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    /// <summary>
    /// Escape is always consumed; each press closes at most one open drop-down, WilayaPicker, then
    /// CommunePicker, then the date picker, and cancels the dialog only when none is open.
    /// </summary>
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
        {
            return;
        }
        e.Handled = true;
        if (WilayaPicker.IsDropDownOpen)
        {
            WilayaPicker.SetCurrentValue(SearchPicker.IsDropDownOpenProperty, false);
            return;
        }
        if (CommunePicker.IsDropDownOpen)
        {
            CommunePicker.SetCurrentValue(SearchPicker.IsDropDownOpenProperty, false);
            return;
        }
        if (HireDatePicker.IsDropDownOpen)
        {
            HireDatePicker.SetCurrentValue(DatePicker.IsDropDownOpenProperty, false);
            return;
        }
        CloseWithResult(false);
    }

    /// <summary>
    /// WPF throws InvalidOperationException when DialogResult is set on a window not shown with
    /// ShowDialog; such a window is just closed.
    /// </summary>
    private void CloseWithResult(bool result)
    {
        try
        {
            DialogResult = result;
        }
        catch (InvalidOperationException)
        {
            Close();
        }
    }

    /// <summary>
    /// Depth-first, pre-order search returning the first visual descendant of type T, or null when
    /// none exists.
    /// </summary>
    private static T? FindVisualDescendant<T>(DependencyObject root)
        where T : DependencyObject
    {
        for (var index = 0; index < VisualTreeHelper.GetChildrenCount(root); index++)
        {
            var child = VisualTreeHelper.GetChild(root, index);
            if (child is T typedChild)
            {
                return typedChild;
            }

            var descendant = FindVisualDescendant<T>(child);
            if (descendant is not null)
            {
                return descendant;
            }
        }

        return null;
    }
}
