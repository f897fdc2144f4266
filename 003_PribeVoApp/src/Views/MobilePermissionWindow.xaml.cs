/*
 * Shows a dialog where the user picks which permission scopes a mobile device linked to an account
 * receives, and never offers more than that account allows. The constructor works out the
 * account's ceiling, chooses the starting scopes, detects which preset they match, and then fills
 * in text, enabled states, checkboxes, preset highlighting and the summary. Preset buttons replace
 * the whole scope list. Custom checkboxes follow dependency rules and rebuild the list from the
 * boxes. Every list passes through MobileDevicePermissionPolicy with the ceiling. The caller reads
 * SelectedScopes and SelectedPreset once DialogResult is true.
 */
using PribeVo.Core.Models;
using PribeVo.Core.Services;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace PribeVo.App.Views;

public partial class MobilePermissionWindow : Window
{
    private readonly bool _isArabic;
    private readonly string _accountName;
    private readonly string _deviceLabel;
    /// <summary>
    /// Scopes the account itself holds. They decide which checkboxes are enabled, and the list is
    /// passed to every policy call so that no selection goes beyond it.
    /// </summary>
    private readonly IReadOnlyList<string> _ceiling;
    private MobileDevicePermissionPreset _preset;
    /// <summary>
    /// Re-entrancy guard. It stays true while code writes checkbox states, so the Changed events
    /// those writes raise return at once and do not cascade again or switch the preset to Custom.
    /// </summary>
    private bool _updating;

    /// <summary>
    /// Controls exist only after InitializeComponent, and the setup calls depend on the fields
    /// assigned before them. ApplyScopesToChecks runs with _updating set, so building the initial
    /// state does not flip the detected preset to Custom.
    /// </summary>
    internal MobilePermissionWindow(
        User user,
        IEnumerable<string>? initialScopes,
        string deviceLabel,
        ILanguageService language)
    {
        ArgumentNullException.ThrowIfNull(user);
        ArgumentNullException.ThrowIfNull(language);

        InitializeComponent();
        _isArabic = language.IsRightToLeft;
        _accountName = user.FullName.Trim();
        // A blank or whitespace label falls back to a localized default device name.
        _deviceLabel = string.IsNullOrWhiteSpace(deviceLabel)
            ? _isArabic ? "هاتف جديد" : "Nouveau téléphone"
            : deviceLabel.Trim();
        _ceiling = MobileDevicePermissionPolicy.CeilingFor(user);
        var requested = initialScopes?.ToArray();
        // A null or empty initialScopes starts at the Full preset within the ceiling. Otherwise
        // the requested scopes are normalized against the ceiling.
        SelectedScopes = requested is { Length: > 0 }
            ? MobileDevicePermissionPolicy.Normalize(requested, _ceiling)
            : MobileDevicePermissionPolicy.ForPreset(MobileDevicePermissionPreset.Full, _ceiling, null);
        // The preset is derived from the resulting scopes, so a device reopened with Scanner-only
        // scopes highlights the Scanner button rather than Custom.
        _preset = MobileDevicePermissionPolicy.DetectPreset(SelectedScopes, _ceiling);

        ApplyLanguage();
        ConfigureAvailability();
        ApplyScopesToChecks(SelectedScopes);
        ApplyPresetVisuals();
        UpdateSummary();
    }

    internal IReadOnlyList<string> SelectedScopes { get; private set; }

    internal MobileDevicePermissionPreset SelectedPreset => _preset;

    private void FullPreset_Click(object sender, RoutedEventArgs e) =>
        SelectPreset(MobileDevicePermissionPreset.Full);

    private void CommunicationPreset_Click(object sender, RoutedEventArgs e) =>
        SelectPreset(MobileDevicePermissionPreset.Communications);

    private void ScannerPreset_Click(object sender, RoutedEventArgs e) =>
        SelectPreset(MobileDevicePermissionPreset.Scanner);

    /// <summary>
    /// Keeps the checkbox states left by the previous preset and only switches to Custom mode. The
    /// current boxes then become the starting custom selection.
    /// </summary>
    private void CustomPreset_Click(object sender, RoutedEventArgs e)
    {
        _preset = MobileDevicePermissionPreset.Custom;
        ApplyPresetVisuals();
        UpdateSelectionFromChecks();
    }

    /// <summary>
    /// Replaces the selection with the preset's scopes within the ceiling. The checkboxes are
    /// rewritten under the guard, so their Changed events cannot turn the preset back into Custom.
    /// </summary>
    private void SelectPreset(MobileDevicePermissionPreset preset)
    {
        _preset = preset;
        SelectedScopes = MobileDevicePermissionPolicy.ForPreset(preset, _ceiling, null);
        ApplyScopesToChecks(SelectedScopes);
        ApplyPresetVisuals();
        UpdateSummary();
    }

    /// <summary>
    /// Enforces the dependencies between boxes. Ticking any of the five detail boxes also ticks
    /// Candidates, and ticking Communications or EditContact also ticks ContactDetails. Unticking
    /// Candidates clears all five, and unticking ContactDetails clears Communications and
    /// EditContact. Scanner stands alone. For example, ticking Communications leaves Candidates,
    /// ContactDetails and Communications ticked. The cascaded assignments raise their own Changed
    /// events, which return early because _updating is true. Any user change, even one that matches
    /// a preset, switches to Custom.
    /// </summary>
    private void CustomPermission_Changed(object sender, RoutedEventArgs e)
    {
        if (_updating)
            return;

        _updating = true;
        try
        {
            if ((sender == ContactDetailsCheck && ContactDetailsCheck.IsChecked == true)
                || (sender == CommunicationsCheck && CommunicationsCheck.IsChecked == true)
                || (sender == EditContactCheck && EditContactCheck.IsChecked == true)
                || (sender == ScheduleCheck && ScheduleCheck.IsChecked == true)
                || (sender == FinanceCheck && FinanceCheck.IsChecked == true))
            {
                CandidatesCheck.IsChecked = true;
                if (sender == CommunicationsCheck || sender == EditContactCheck)
                    ContactDetailsCheck.IsChecked = true;
            }
            else if (sender == CandidatesCheck && CandidatesCheck.IsChecked != true)
            {
                ContactDetailsCheck.IsChecked = false;
                CommunicationsCheck.IsChecked = false;
                EditContactCheck.IsChecked = false;
                ScheduleCheck.IsChecked = false;
                FinanceCheck.IsChecked = false;
            }
            else if (sender == ContactDetailsCheck && ContactDetailsCheck.IsChecked != true)
            {
                CommunicationsCheck.IsChecked = false;
                EditContactCheck.IsChecked = false;
            }
        }
        finally
        {
            _updating = false;
        }

        // The preset is marked Custom after the guarded block, whichever branch ran.
        _preset = MobileDevicePermissionPreset.Custom;
        ApplyPresetVisuals();
        UpdateSelectionFromChecks();
    }

    private void UpdateSelectionFromChecks()
    {
        // The overview scope always comes first and has no checkbox, so even an empty selection
        // keeps it.
        var scopes = new List<string> { "school.summary.read" };
        if (CandidatesCheck.IsChecked == true)
            scopes.Add("candidate.all.read");
        if (ContactDetailsCheck.IsChecked == true)
            scopes.Add("candidate.contact.read");
        if (CommunicationsCheck.IsChecked == true)
            scopes.Add("candidate.contact.execute");
        if (EditContactCheck.IsChecked == true)
            scopes.Add("candidate.contact.write");
        if (ScheduleCheck.IsChecked == true)
            scopes.Add("schedule.read");
        if (FinanceCheck.IsChecked == true)
            scopes.Add("finance.read");
        if (ScannerCheck.IsChecked == true)
            scopes.Add("document.capture.create");

        // The scopes read from the boxes go through the policy with the ceiling. The result is
        // written back to the checkboxes, so the boxes show exactly what the policy returned,
        // including after a cascade ticked a disabled box.
        SelectedScopes = MobileDevicePermissionPolicy.ForPreset(
            MobileDevicePermissionPreset.Custom,
            _ceiling,
            scopes);
        ApplyScopesToChecks(SelectedScopes);
        UpdateSummary();
    }

    private void ApplyScopesToChecks(IEnumerable<string> scopes)
    {
        // Scope names are matched by ordinal comparison, case-sensitively, the same way as in
        // ConfigureAvailability and UpdateSummary.
        var set = scopes.ToHashSet(StringComparer.Ordinal);
        _updating = true;
        try
        {
            CandidatesCheck.IsChecked = set.Contains("candidate.all.read");
            ContactDetailsCheck.IsChecked = set.Contains("candidate.contact.read");
            CommunicationsCheck.IsChecked = set.Contains("candidate.contact.execute");
            EditContactCheck.IsChecked = set.Contains("candidate.contact.write");
            ScheduleCheck.IsChecked = set.Contains("schedule.read");
            FinanceCheck.IsChecked = set.Contains("finance.read");
            ScannerCheck.IsChecked = set.Contains("document.capture.create");
        }
        finally
        {
            // Resetting in finally means an exception during assignment cannot leave the guard
            // stuck and silence all later user changes.
            _updating = false;
        }
    }

    /// <summary>
    /// Each box is enabled only when its scope is in the ceiling. The Communications and Scanner
    /// preset buttons follow their key checkbox. The Full and Custom buttons are not touched here.
    /// </summary>
    private void ConfigureAvailability()
    {
        var available = _ceiling.ToHashSet(StringComparer.Ordinal);
        CandidatesCheck.IsEnabled = available.Contains("candidate.all.read");
        ContactDetailsCheck.IsEnabled = available.Contains("candidate.contact.read");
        CommunicationsCheck.IsEnabled = available.Contains("candidate.contact.execute");
        EditContactCheck.IsEnabled = available.Contains("candidate.contact.write");
        ScheduleCheck.IsEnabled = available.Contains("schedule.read");
        FinanceCheck.IsEnabled = available.Contains("finance.read");
        ScannerCheck.IsEnabled = available.Contains("document.capture.create");
        CommunicationPresetButton.IsEnabled = CommunicationsCheck.IsEnabled;
        ScannerPresetButton.IsEnabled = ScannerCheck.IsEnabled;
    }

    /// <summary>
    /// Exactly one preset button is highlighted. The custom panel and the summary panel swap:
    /// Custom mode shows the checkboxes, and every other preset shows the text summary instead.
    /// </summary>
    private void ApplyPresetVisuals()
    {
        SetPresetVisual(FullPresetButton, FullPresetCheck, _preset == MobileDevicePermissionPreset.Full);
        SetPresetVisual(CommunicationPresetButton, CommunicationPresetCheck, _preset == MobileDevicePermissionPreset.Communications);
        SetPresetVisual(ScannerPresetButton, ScannerPresetCheck, _preset == MobileDevicePermissionPreset.Scanner);
        SetPresetVisual(CustomPresetButton, CustomPresetCheck, _preset == MobileDevicePermissionPreset.Custom);
        CustomPanel.Visibility = _preset == MobileDevicePermissionPreset.Custom ? Visibility.Visible : Visibility.Collapsed;
        SelectionSummaryPanel.Visibility = _preset == MobileDevicePermissionPreset.Custom
            ? Visibility.Collapsed
            : Visibility.Visible;
    }

    /// <summary>
    /// A selected button gets a light fill, a darker 2-pixel border and a visible check mark. An
    /// unselected one gets white, a pale 1-pixel border and no mark.
    /// </summary>
    private static void SetPresetVisual(Button button, FrameworkElement check, bool selected)
    {
        button.Background = Brush(selected ? "#F0F8FC" : "#FFFFFF");
        button.BorderBrush = Brush(selected ? "#1D6A94" : "#D7E4EC");
        button.BorderThickness = new Thickness(selected ? 2 : 1);
        check.Visibility = selected ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Lists the selected scopes as localized labels in a fixed order. The overview scope adds no
    /// label, so a selection holding only that scope shows the overview-only label. For example,
    /// Scanner with document.capture.create produces "Profil choisi : Scanner uniquement ·
    /// scanner". Arabic joins labels with the Arabic comma, and French joins them with a middle
    /// dot.
    /// </summary>
    private void UpdateSummary()
    {
        var profile = ProfileName(_preset);
        var parts = new List<string>();
        if (SelectedScopes.Contains("candidate.all.read", StringComparer.Ordinal))
            parts.Add(_isArabic ? "المترشحون" : "candidats");
        if (SelectedScopes.Contains("candidate.contact.read", StringComparer.Ordinal))
            parts.Add(_isArabic ? "عرض معلومات الاتصال" : "coordonnées");
        if (SelectedScopes.Contains("candidate.contact.execute", StringComparer.Ordinal))
            parts.Add(_isArabic ? "الاتصال والرسائل" : "appels et messages");
        if (SelectedScopes.Contains("candidate.contact.write", StringComparer.Ordinal))
            parts.Add(_isArabic ? "تعديل معلومات الاتصال" : "modification des coordonnées");
        if (SelectedScopes.Contains("schedule.read", StringComparer.Ordinal))
            parts.Add(_isArabic ? "المواعيد" : "agenda");
        if (SelectedScopes.Contains("finance.read", StringComparer.Ordinal))
            parts.Add(_isArabic ? "المدفوعات" : "paiements");
        if (SelectedScopes.Contains("document.capture.create", StringComparer.Ordinal))
            parts.Add(_isArabic ? "مسح الوثائق" : "scanner");
        if (parts.Count == 0)
            parts.Add(_isArabic ? "نظرة عامة فقط" : "aperçu uniquement");

        SelectionSummaryText.Text = _isArabic
            ? $"الملف المختار: {profile} · {string.Join("، ", parts)}"
            : $"Profil choisi : {profile} · {string.Join(" · ", parts)}";
    }

    /// <summary>
    /// Any value other than the three named presets, Custom included, gets the custom label.
    /// </summary>
    private string ProfileName(MobileDevicePermissionPreset preset) => preset switch
    {
        MobileDevicePermissionPreset.Full => _isArabic ? "وصول كامل" : "Accès complet",
        MobileDevicePermissionPreset.Communications => _isArabic ? "الاتصالات" : "Communications",
        MobileDevicePermissionPreset.Scanner => _isArabic ? "الماسح فقط" : "Scanner uniquement",
        _ => _isArabic ? "مخصص" : "Personnalisé"
    };

    private void ApplyLanguage()
    {
        // Right-to-left flow mirrors the whole layout for Arabic, and all texts below are then
        // chosen by the same flag.
        FlowDirection = _isArabic ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        HeaderEyebrow.Text = _isArabic
            ? "PRIBEVO MOBILE · صلاحيات الهاتف"
            : "PRIBEVO MOBILE · DROITS DU TÉLÉPHONE";
        HeaderTitle.Text = _isArabic ? "اختر صلاحيات هذا الهاتف" : "Choisir les droits de ce téléphone";
        HeaderSubtitle.Text = _isArabic
            ? $"{_deviceLabel} · مرتبط بحساب {_accountName}"
            : $"{_deviceLabel} · rattaché au compte de {_accountName}";

        CeilingTitle.Text = _isArabic ? "الحد الأقصى: صلاحيات الحساب المحدد" : "Limite : droits du compte sélectionné";
        CeilingText.Text = _isArabic
            ? $"يمكن تقليل صلاحيات هذا الهاتف، لكن لا يمكنه أبداً تجاوز صلاحيات {_accountName}."
            : $"Ce téléphone peut recevoir moins de droits, mais jamais dépasser ceux de {_accountName}.";

        PresetTitle.Text = _isArabic ? "اختر ملفاً بسيطاً" : "Choisissez un profil simple";
        PresetHint.Text = _isArabic
            ? "يمكنك تعديل صلاحيات كل هاتف لاحقاً."
            : "Vous pourrez modifier les droits de chaque téléphone à tout moment.";
        FullPresetTitle.Text = _isArabic ? "وصول كامل" : "Accès complet";
        FullPresetHint.Text = _isArabic ? "كل ما يسمح به هذا الحساب" : "Tout ce que ce compte autorise";
        CommunicationPresetTitle.Text = _isArabic ? "الاتصالات" : "Communications";
        CommunicationPresetHint.Text = _isArabic ? "المترشحون والمكالمات والرسائل" : "Candidats, appels et messages";
        ScannerPresetTitle.Text = _isArabic ? "الماسح فقط" : "Scanner uniquement";
        ScannerPresetHint.Text = _isArabic ? "تصوير الوثائق وإرسالها" : "Photographier et envoyer des documents";
        CustomPresetTitle.Text = _isArabic ? "مخصص" : "Personnalisé";
        CustomPresetHint.Text = _isArabic ? "اختر الوظائف واحدة واحدة" : "Choisir les fonctions une par une";

        CustomTitle.Text = _isArabic ? "الوظائف المسموح بها" : "Fonctions autorisées";
        CustomHint.Text = _isArabic
            ? "تبقى النظرة العامة متاحة دائماً لتعريف حساب المدرسة."
            : "L’aperçu reste toujours disponible pour identifier le compte de l’auto-école.";
        CandidatesCheck.Content = _isArabic ? "قائمة المترشحين" : "Liste des candidats";
        ContactDetailsCheck.Content = _isArabic ? "عرض معلومات الاتصال" : "Voir les coordonnées";
        CommunicationsCheck.Content = _isArabic ? "المكالمات والرسائل" : "Appels et messages";
        EditContactCheck.Content = _isArabic ? "تعديل معلومات الاتصال" : "Modifier les coordonnées";
        ScheduleCheck.Content = _isArabic ? "المواعيد" : "Agenda";
        FinanceCheck.Content = _isArabic ? "المدفوعات" : "Paiements";
        ScannerCheck.Content = _isArabic ? "مسح الوثائق" : "Scanner de documents";
        OverviewAlwaysText.Text = _isArabic ? "النظرة العامة مضمّنة دائماً" : "Aperçu toujours inclus";
        FooterHint.Text = _isArabic
            ? "كل صلاحية تبقى محدودة بصلاحيات حساب المستخدم."
            : "Chaque droit reste limité par les autorisations du compte utilisateur.";
        CancelButton.Content = _isArabic ? "إلغاء" : "Annuler";
        ConfirmIcon.Kind = MaterialDesignThemes.Wpf.PackIconKind.ContentSave;
        ConfirmText.Text = _isArabic ? "حفظ الصلاحيات" : "Enregistrer les droits";
    }

    /// <summary>
    /// In Custom mode the selection is rebuilt from the boxes before closing, so the returned
    /// scopes match what is shown. Preset modes already set SelectedScopes when the preset was
    /// chosen.
    /// </summary>
    private void Confirm_Click(object sender, RoutedEventArgs e)
    {
        if (_preset == MobileDevicePermissionPreset.Custom)
            UpdateSelectionFromChecks();

        // Assigning DialogResult closes a window opened with ShowDialog, and ShowDialog returns
        // this value to the caller.
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    /// <summary>
    /// Lets the user drag the window by its header. DragMove is only valid while the left button is
    /// held, which the ButtonState check ensures.
    /// </summary>
    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    /// <summary>
    /// Escape cancels in the same way as the Cancel button, leaving SelectedScopes for the caller
    /// to ignore.
    /// </summary>
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            DialogResult = false;
        }
    }

    /// <summary>
    /// Parses a hex color string and creates a new brush on each call.
    /// </summary>
    private static SolidColorBrush Brush(string color) =>
        new((Color)ColorConverter.ConvertFromString(color));
}
