/*
 * Runs a five-step setup wizard. The steps collect the school's names, its location and contacts,
 * optional administrative numbers, an administrator account and the interface language. Everything
 * is then handed to FirstLaunchSetupService.CompleteAsync in a single call. The field _step (0 to
 * 4) decides which panel is shown, and UpdateStep rebuilds visibility, the progress indicators,
 * the navigation labels and focus from it after every move. Next_Click validates the current step
 * before advancing, or submits on the last step. Every visible text is picked by T between French
 * and Arabic from the language service's right-to-left flag and is reassigned by ApplyLanguage.
 * One InlineArabicKeyboard instance is moved between three host panels, and its animations check
 * the shared host and target fields before acting.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Collections.Generic;
using System.Net.Mail;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.ComponentModel;
using MaterialDesignThemes.Wpf;
using PribeVo.App.Controls;
using PribeVo.App.Services;
using PribeVo.Core.Security;
using PribeVo.Core.Services;

namespace PribeVo.App.Views;

public partial class FirstLaunchWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// Horizontal slide distance of a step panel as it enters, in device-independent units;
    /// GetStepEntryOffset gives it a sign.
    /// </summary>
    private const double StepEntryDistance = 26;
    /// <summary>
    /// Created once and shared by every instance. Other colours are parsed on each call through
    /// Brush.
    /// </summary>
    private static readonly SolidColorBrush PrimaryBrush = Brush("#1E3A5F");
    private static readonly SolidColorBrush NeutralBrush = Brush("#E5E7EB");
    private static readonly SolidColorBrush MutedTextBrush = Brush("#94A3B8");
    private static readonly SolidColorBrush SuccessBrush = Brush("#16A34A");
    private static readonly SolidColorBrush ErrorBrush = Brush("#DC2626");
    /// <summary>
    /// Receives the collected data once the last step is confirmed in Next_Click.
    /// </summary>
    private readonly FirstLaunchSetupService _setup;
    private readonly ILanguageService _language;
    /// <summary>
    /// Index of the visible step, kept between 0 and 4 by the constructor clamp, Next_Click and
    /// Back_Click.
    /// </summary>
    private int _step;
    /// <summary>
    /// Culture code sent to CompleteAsync. It is set by Language_Click or LanguageChoice_Checked,
    /// and UpdateLanguageChoice compares it with "ar".
    /// </summary>
    private string _selectedCulture;
    private string _selectedWilaya = string.Empty;
    private string _selectedCommune = string.Empty;
    /// <summary>
    /// Set while RefreshGeographyOptions rebuilds the lists, so a wilaya change during the rebuild
    /// does not trigger its own commune refresh.
    /// </summary>
    private bool _refreshingGeography;
    /// <summary>
    /// True while CompleteAsync runs. Navigation and language handlers return early while it is
    /// set.
    /// </summary>
    private bool _isBusy;
    /// <summary>
    /// Created once in the constructor and moved between host panels rather than recreated for each
    /// field.
    /// </summary>
    private InlineArabicKeyboard? _inlineKeyboard;
    /// <summary>
    /// Text box and panel that currently hold the keyboard. Both are null while it is hidden and
    /// are cleared together in RemoveInlineKeyboard.
    /// </summary>
    private TextBox? _inlineKeyboardTarget;
    private Panel? _inlineKeyboardHost;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Recomputed on read. The SelectedWilaya setter raises its change notification so bindings
    /// re-read it.
    /// </summary>
    public bool HasSelectedWilaya => !string.IsNullOrWhiteSpace(SelectedWilaya);
    public string SelectedWilaya
    {
        get => _selectedWilaya;
        set
        {
            // Null is stored as an empty string. An ordinal-equal value returns early, so setting
            // the same wilaya neither notifies nor resets the commune.
            var next = value ?? string.Empty;
            if (string.Equals(_selectedWilaya, next, StringComparison.Ordinal)) return;
            _selectedWilaya = next;
            OnPropertyChanged(nameof(SelectedWilaya));
            OnPropertyChanged(nameof(HasSelectedWilaya));
            // Changing the wilaya rebuilds the commune list and drops a commune that no longer
            // belongs to it. This is skipped during a full geography rebuild.
            if (!_refreshingGeography) RefreshCommuneOptions(clearInvalidSelection: true);
        }
    }

    /// <summary>
    /// Same null-to-empty and ordinal no-change rules as SelectedWilaya, with no dependent refresh.
    /// </summary>
    public string SelectedCommune
    {
        get => _selectedCommune;
        set
        {
            var next = value ?? string.Empty;
            if (string.Equals(_selectedCommune, next, StringComparison.Ordinal)) return;
            _selectedCommune = next;
            OnPropertyChanged(nameof(SelectedCommune));
        }
    }

    /// <summary>
    /// Get-only collections, cleared and refilled in place so bound pickers keep the same instance.
    /// Each option pairs a stored value with its localized display text.
    /// </summary>
    public ObservableCollection<PribeVo.App.ViewModels.ChoiceOption> WilayaOptions { get; } = new();

    public ObservableCollection<PribeVo.App.ViewModels.ChoiceOption> CommuneOptions { get; } = new();

    /// <summary>
    /// The initial step is clamped to the five steps, so 7 opens the language step and -1 opens the
    /// school step.
    /// </summary>
    public FirstLaunchWindow(
        FirstLaunchSetupService setup,
        ILanguageService language,
        int initialStep = 0)
    {
        _setup = setup;
        _language = language;
        _step = Math.Clamp(initialStep, 0, 4);
        _selectedCulture = language.CurrentCulture;
        InitializeComponent();
        // The keyboard exists before the first UpdateStep, which calls HideInlineKeyboard on it.
        // Its Done event collapses it with animation and gives focus back to the field.
        _inlineKeyboard = new InlineArabicKeyboard();
        _inlineKeyboard.DoneRequested += InlineKeyboard_DoneRequested;
        DataContext = this;
        // The geography lists are built here and rebuilt again inside ApplyLanguage on the next
        // line.
        RefreshGeographyOptions();
        ApplyLanguage();
        UpdateStep(animate: false);
    }

    /// <summary>
    /// Arabic is inferred from the language service's right-to-left flag rather than from
    /// _selectedCulture.
    /// </summary>
    private bool IsArabic => _language.IsRightToLeft;

    /// <summary>
    /// Returns the second argument when the interface is right-to-left and the first otherwise.
    /// </summary>
    private string T(string fr, string ar) => IsArabic ? ar : fr;

    /// <summary>
    /// Reassigns every visible text, hint and tooltip for the current language and sets the
    /// window's flow direction, then refreshes the lists and indicators that also depend on
    /// language.
    /// </summary>
    private void ApplyLanguage()
    {
        FlowDirection = IsArabic ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        Title = T("Configuration de PribeVo", "إعداد بيرمي برو");
        HeaderSubtitle.Text = T("Gestion professionnelle de votre auto-école", "إدارة احترافية لمدرسة تعليم السياقة");
        HeroMessage.Text = T("Ensemble\nvers la réussite", "معاً نحو النجاح");
        StepLabel1.Text = T("Auto-école", "المدرسة");
        StepLabel2.Text = T("Coordonnées", "الاتصال");
        StepLabel3.Text = T("Administratif", "إداري");
        StepLabel4.Text = T("Administrateur", "المدير");
        StepLabel5.Text = T("Langue", "اللغة");

        SchoolTitle.Text = T("Informations sur l’auto-école", "معلومات مدرسة تعليم السياقة");
        SchoolHint.Text = T("Les noms sont utilisés sur vos documents. Les descriptions peuvent être ajoutées plus tard.", "تُستخدم الأسماء في وثائقك. ويمكن إضافة الوصف لاحقاً.");
        RequiredFieldsHint.Text = T("* Champs obligatoires", "* حقول إلزامية");
        SchoolKeyboardHintText.Text = T("Clavier arabe intégré", "لوحة مفاتيح عربية مدمجة");
        HintAssist.SetHint(SchoolNameBox, T("Nom de l’auto-école *", "اسم المدرسة بالفرنسية *"));
        HintAssist.SetHint(SchoolNameArBox, T("Nom arabe de l’auto-école *", "اسم مدرسة تعليم السياقة بالعربية *"));
        HintAssist.SetHint(SchoolSubTitleBox, T("Description en français (facultatif)", "الوصف بالفرنسية (اختياري)"));
        HintAssist.SetHint(SchoolSubTitleArBox, T("Description en arabe (facultatif)", "الوصف بالعربية (اختياري)"));

        ContactTitle.Text = T("Coordonnées de l’auto-école", "بيانات الاتصال بمدرسة تعليم السياقة");
        ContactHint.Text = T("Commencez par localiser votre auto-école, puis renseignez vos coordonnées. Les adresses détaillées et le numéro d’agrément sont facultatifs.", "ابدأ بتحديد موقع مدرسة تعليم السياقة، ثم أدخل بيانات الاتصال. العناوين التفصيلية ورقم الاعتماد اختيارية.");
        WilayaLabel.Text = T("Wilaya *", "الولاية *");
        CommuneLabel.Text = T("Commune *", "البلدية *");
        WilayaPicker.Placeholder = T("Choisir une wilaya", "اختر الولاية");
        CommunePicker.Placeholder = T("Choisir une commune", "اختر البلدية");
        WilayaPicker.SearchPlaceholder = T("Rechercher une wilaya…", "ابحث عن ولاية…");
        CommunePicker.SearchPlaceholder = T("Rechercher une commune…", "ابحث عن بلدية…");
        WilayaPicker.EmptyText = CommunePicker.EmptyText = T("Aucun résultat", "لا توجد نتائج");
        CommuneHelpText.Text = T("Sélectionnez d’abord une wilaya", "اختر الولاية أولاً");
        LocationTipText.Text = T("Une auto-école bien située, plus proche de ses élèves", "مدرسة في موقع مناسب، أقرب إلى طلابها");
        DetailedAddressLabel.Text = T("Adresse détaillée — facultatif", "العنوان التفصيلي — اختياري");
        ContactMethodsLabel.Text = T("Pour vous contacter", "بيانات الاتصال");
        ContactKeyboardHintText.Text = T("Le clavier arabe intégré fonctionne sans modifier Windows.", "تعمل لوحة المفاتيح العربية المدمجة دون تغيير إعدادات ويندوز.");
        HintAssist.SetHint(SchoolAddressLine1Box, T("Adresse en français (facultatif)", "العنوان بالفرنسية (اختياري)"));
        HintAssist.SetHint(SchoolAddressArBox, T("Adresse en arabe (facultatif)", "العنوان بالعربية (اختياري)"));
        HintAssist.SetHint(SchoolPhoneBox, T("Téléphone *", "الهاتف *"));
        HintAssist.SetHint(SchoolMobileBox, T("Mobile (facultatif)", "الهاتف النقال (اختياري)"));
        HintAssist.SetHint(SchoolEmailBox, T("E-mail *", "البريد الإلكتروني *"));

        var keyboardTooltip = T("Clavier arabe intégré — fonctionne sans langue arabe installée dans Windows", "لوحة مفاتيح عربية مدمجة — تعمل دون تثبيت العربية في ويندوز");
        SchoolNameKeyboardButton.ToolTip = keyboardTooltip;
        SchoolSubTitleKeyboardButton.ToolTip = keyboardTooltip;
        SchoolAddressKeyboardButton.ToolTip = keyboardTooltip;
        System.Windows.Automation.AutomationProperties.SetName(SchoolNameKeyboardButton, keyboardTooltip);
        System.Windows.Automation.AutomationProperties.SetName(SchoolSubTitleKeyboardButton, keyboardTooltip);
        System.Windows.Automation.AutomationProperties.SetName(SchoolAddressKeyboardButton, keyboardTooltip);
        // An open keyboard is re-attached so its label and layout follow the new language.
        if (_inlineKeyboardTarget != null) _inlineKeyboard!.Attach(_inlineKeyboardTarget, IsArabic, GetArabicFieldLabel(_inlineKeyboardTarget));

        LegalTitle.Text = T("Informations administratives", "المعلومات الإدارية");
        LegalHint.Text = T("Cette étape est facultative. Vous pourrez compléter ou modifier ces informations dans les paramètres.", "هذه الخطوة اختيارية. يمكنك إكمال هذه المعلومات أو تعديلها لاحقاً من الإعدادات.");
        HintAssist.SetHint(SchoolAgreementNumberBox, T("Numéro d’agrément (facultatif)", "رقم الاعتماد (اختياري)"));
        HintAssist.SetHint(SchoolTaxNumberBox, T("NIF (facultatif)", "الرقم الجبائي (اختياري)"));
        HintAssist.SetHint(SchoolRibBox, T("RIB (facultatif)", "الحساب البنكي (اختياري)"));

        AdminTitle.Text = T("Créer un compte administrateur", "إنشاء حساب المدير");
        HintAssist.SetHint(AdminDisplayNameBox, T("Nom de l’administrateur", "اسم المدير"));
        HintAssist.SetHint(AdminUserNameBox, T("Nom d’utilisateur", "اسم المستخدم"));
        HintAssist.SetHint(AdminPasswordBox, T("Mot de passe", "كلمة المرور"));
        HintAssist.SetHint(AdminConfirmPasswordBox, T("Confirmer le mot de passe", "تأكيد كلمة المرور"));
        LengthRuleText.Text = T("6 caractères", "6 أحرف");
        UpperRuleText.Text = T("Majuscule", "حرف كبير");
        LowerRuleText.Text = T("Minuscule", "حرف صغير");
        DigitRuleText.Text = T("Chiffre", "رقم");
        SymbolRuleText.Text = T("Symbole", "رمز");

        LanguageTitle.Text = T("Langue et paramètres", "اللغة والإعدادات");
        LanguageHint.Text = T("Choisissez la langue utilisée lors de la prochaine ouverture.", "اختر لغة الواجهة التي ستُستخدم عند الفتح القادم.");
        ArabicChoice.Content = T("Arabe", "العربية");
        FrenchChoice.Content = T("Français", "الفرنسية");
        // Rebuilt so wilaya and commune display names use the new culture, while the stored
        // selections are kept.
        RefreshGeographyOptions();
        RefreshNavigationLabels();
        UpdateLanguageButtons();
        UpdatePasswordFeedback();
    }

    /// <summary>
    /// Follows the Windows client-area animation setting. When it is off, panels and the keyboard
    /// appear at their final state immediately.
    /// </summary>
    private static bool AnimationsEnabled => SystemParameters.ClientAreaAnimation;

    /// <summary>
    /// The sign comes from the direction, with zero counted as forward, and is flipped for Arabic.
    /// Forward in French gives 26 and in Arabic gives -26; backward in French gives -26.
    /// </summary>
    internal static double GetStepEntryOffset(int direction, bool isArabic)
    {
        var logicalDirection = direction < 0 ? -1 : 1;
        return StepEntryDistance * logicalDirection * (isArabic ? -1 : 1);
    }

    /// <summary>
    /// Brings the whole UI in line with _step after any move. Direction 1 means forward and -1
    /// means back, and it only affects the animations.
    /// </summary>
    private void UpdateStep(bool animate = true, int direction = 1)
    {
        // The guard skips updates before InitializeComponent has created the named controls.
        if (!IsInitialized) return;
        // An open keyboard is removed at once so it is not left in a panel that is about to
        // collapse.
        HideInlineKeyboard(animate: false, restoreFocus: false);
        StepScrollViewer.ScrollToTop();
        SchoolStep.Visibility = _step == 0 ? Visibility.Visible : Visibility.Collapsed;
        ContactStep.Visibility = _step == 1 ? Visibility.Visible : Visibility.Collapsed;
        LegalStep.Visibility = _step == 2 ? Visibility.Visible : Visibility.Collapsed;
        AdminStep.Visibility = _step == 3 ? Visibility.Visible : Visibility.Collapsed;
        LanguageStep.Visibility = _step == 4 ? Visibility.Visible : Visibility.Collapsed;
        UpdateStepJourney();
        BackButton.Visibility = _step == 0 ? Visibility.Collapsed : Visibility.Visible;
        ClearError();
        RefreshNavigationLabels();
        UpdateLanguageChoice();
        UpdatePasswordFeedback();
        // Any value outside 0 to 3 maps to the language panel, matching the clamp to 4.
        var visibleStep = _step switch
        {
            0 => SchoolStep,
            1 => ContactStep,
            2 => LegalStep,
            3 => AdminStep,
            _ => LanguageStep
        };
        // Clears leftover animation values first. A held animation would otherwise override the
        // reset opacity and position when animations are off.
        ResetStepMotion(visibleStep);
        if (animate && AnimationsEnabled)
        {
            AnimateStepEntry(visibleStep, direction);
            AnimateStepJourney(direction);
        }
        // Focus is queued at Input priority so it runs after the visibility changes are processed.
        // The language step sets no focus.
        Dispatcher.BeginInvoke(() =>
        {
            if (_step == 0)
                SchoolNameBox.Focus();
            else if (_step == 1)
                WilayaPicker.Focus();
            else if (_step == 2)
                SchoolTaxNumberBox.Focus();
            else if (_step == 3)
                AdminDisplayNameBox.Focus();
        }, System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>
    /// Passing null to BeginAnimation removes any held animation so the base values of 1 and 0 take
    /// effect. A render transform that is not a TranslateTransform is replaced.
    /// </summary>
    private void ResetStepMotion(FrameworkElement step)
    {
        step.BeginAnimation(UIElement.OpacityProperty, null);
        step.Opacity = 1;
        if (step.RenderTransform is not TranslateTransform transform)
        {
            transform = new TranslateTransform();
            step.RenderTransform = transform;
        }
        transform.BeginAnimation(TranslateTransform.XProperty, null);
        transform.X = 0;
    }

    /// <summary>
    /// Expects ResetStepMotion to have run first, because it casts RenderTransform to
    /// TranslateTransform.
    /// </summary>
    private void AnimateStepEntry(FrameworkElement step, int direction)
    {
        var transform = (TranslateTransform)step.RenderTransform;
        // The panel fades in over 210 ms and slides from the signed offset to 0 over 240 ms.
        var offset = GetStepEntryOffset(direction, IsArabic);
        var easing = new CubicEase { EasingMode = EasingMode.EaseOut };
        step.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(210)) { EasingFunction = easing, FillBehavior = FillBehavior.HoldEnd });
        transform.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(offset, 0, TimeSpan.FromMilliseconds(240)) { EasingFunction = easing, FillBehavior = FillBehavior.HoldEnd });
    }

    /// <summary>
    /// Makes the newly current progress circle pop from 82% to full size. On a forward move it also
    /// grows the connecting line that leads into it.
    /// </summary>
    private void AnimateStepJourney(int direction)
    {
        var circle = _step switch
        {
            0 => StepCircle1,
            1 => StepCircle2,
            2 => StepCircle3,
            3 => StepCircle4,
            _ => StepCircle5
        };
        // An existing ScaleTransform is reused and anything else is replaced. The centre origin
        // makes the circle scale in place.
        var scale = circle.RenderTransform as ScaleTransform ?? new ScaleTransform(1, 1);
        circle.RenderTransform = scale;
        circle.RenderTransformOrigin = new Point(.5, .5);
        var easing = new BackEase { Amplitude = .18, EasingMode = EasingMode.EaseOut };
        var duration = TimeSpan.FromMilliseconds(250);
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(.82, 1, duration) { EasingFunction = easing, FillBehavior = FillBehavior.HoldEnd });
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(.82, 1, duration) { EasingFunction = easing, FillBehavior = FillBehavior.HoldEnd });
        // Back moves and step 0 have no incoming line to animate.
        if (direction <= 0 || _step == 0) return;
        // The line index equals the step, so moving to step 2 animates StepLine2, the line between
        // circles 2 and 3.
        var line = _step switch { 1 => StepLine1, 2 => StepLine2, 3 => StepLine3, _ => StepLine4 };
        var lineScale = line.RenderTransform as ScaleTransform ?? new ScaleTransform(1, 1);
        line.RenderTransform = lineScale;
        // The line grows from the right edge in Arabic and from the left edge otherwise, matching
        // reading direction.
        line.RenderTransformOrigin = IsArabic ? new Point(1, .5) : new Point(0, .5);
        lineScale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }, FillBehavior = FillBehavior.HoldEnd });
    }

    /// <summary>
    /// On steps 0 to 3 this validates and advances. On step 4 it submits all fields and the
    /// administrator account. The _isBusy check blocks a second submission while the first is
    /// awaited.
    /// </summary>
    private async void Next_Click(object sender, RoutedEventArgs e)
    {
        if (_isBusy) return;
        if (_step == 0 && !ValidateSchoolStep()) return;
        if (_step == 1 && !ValidateContactStep()) return;
        if (_step == 2 && !ValidateLegalStep()) return;
        if (_step == 3 && !ValidateAdminStep()) return;

        // Each step is validated only when leaving it. Going back and forward again re-runs that
        // step's validation.
        if (_step < 4)
        {
            _step++;
            UpdateStep();
            return;
        }

        // The location line passed here is built from the commune and wilaya selections, not from
        // a text box.
        try
        {
            SetBusy(true);
            await _setup.CompleteAsync(new FirstLaunchSchoolInfoInput(
                    SchoolNameBox.Text,
                    SchoolNameArBox.Text,
                    SchoolSubTitleBox.Text,
                    SchoolSubTitleArBox.Text,
                    SchoolAddressLine1Box.Text,
                    ComposeLocationLine(),
                    SchoolAddressArBox.Text,
                    SchoolPhoneBox.Text,
                    SchoolMobileBox.Text,
                    SchoolEmailBox.Text,
                    SchoolAgreementNumberBox.Text,
                    SchoolTaxNumberBox.Text,
                    SchoolRibBox.Text),
                    AdminDisplayNameBox.Text,
                    AdminUserNameBox.Text,
                    AdminPasswordBox.Password,
                    _selectedCulture);
            // Setting DialogResult to true closes a window shown with ShowDialog and reports
            // success to the caller.
            DialogResult = true;
        }
        catch (InvalidOperationException)
        {
            // Any InvalidOperationException is reported as a duplicate user name, and the wizard
            // returns to the administrator step with a backward animation.
            _step = 3;
            UpdateStep(direction: -1);
            ShowError(T("Ce nom d’utilisateur existe déjà.", "اسم المستخدم موجود مسبقاً."));
        }
        catch
        {
            // Every other failure leaves the wizard on the language step with a retry message.
            ShowError(T("Impossible d’enregistrer la configuration. Réessayez.", "تعذر حفظ الإعدادات. حاول مرة أخرى."));
        }
        finally
        {
            // Runs on every path, so the buttons are re-enabled after a failure as well.
            SetBusy(false);
        }
    }

    /// <summary>
    /// Both the French and the Arabic school names must contain non-whitespace text. The
    /// descriptions are not checked.
    /// </summary>
    private bool ValidateSchoolStep()
    {
        if (string.IsNullOrWhiteSpace(SchoolNameBox.Text) || string.IsNullOrWhiteSpace(SchoolNameArBox.Text))
        {
            ShowError(T("Saisissez le nom de l’auto-école en français et en arabe.", "أدخل اسم مدرسة تعليم السياقة بالعربية والفرنسية."));
            return false;
        }
        return true;
    }

    private bool ValidateContactStep()
    {
        // The email is trimmed before MailAddress.TryCreate parses it. The mobile number and the
        // detailed addresses are not checked.
        if (string.IsNullOrWhiteSpace(SelectedWilaya) || string.IsNullOrWhiteSpace(SelectedCommune)
            || string.IsNullOrWhiteSpace(SchoolPhoneBox.Text)
            || !MailAddress.TryCreate(SchoolEmailBox.Text.Trim(), out _))
        {
            ShowError(T("Choisissez la wilaya et la commune, puis renseignez le téléphone et un e-mail valide.", "اختر الولاية والبلدية، ثم أدخل رقم الهاتف وبريداً إلكترونياً صالحاً."));
            return false;
        }
        return true;
    }

    /// <summary>
    /// Accepts every input, because all fields on this step are optional.
    /// </summary>
    private bool ValidateLegalStep()
    {
        return true;
    }

    /// <summary>
    /// Each keyboard button's Tag holds the name of its target text box, which FindName resolves.
    /// An unresolvable tag does nothing, and clicking again for the field that is already open does
    /// nothing.
    /// </summary>
    private void ArabicKeyboard_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button
            || button.Tag is not string targetName
            || FindName(targetName) is not TextBox target)
        {
            return;
        }
        if (ReferenceEquals(_inlineKeyboardTarget, target) && _inlineKeyboardHost != null) return;

        // A keyboard open under another field is removed at once before it is moved.
        HideInlineKeyboard(animate: false, restoreFocus: false);
        var host = GetArabicKeyboardHost(target);
        _inlineKeyboardTarget = target;
        _inlineKeyboardHost = host;
        _inlineKeyboard!.Attach(target, IsArabic, GetArabicFieldLabel(target));
        // It starts transparent only when it will fade in. Its height is set later, once the host
        // has a measured width.
        _inlineKeyboard.Opacity = AnimationsEnabled ? 0 : 1;
        host.Children.Add(_inlineKeyboard);
        target.Focus();
        // Expansion is queued at Loaded priority so the host's ActualWidth is available when the
        // keyboard is measured.
        Dispatcher.BeginInvoke(() => ExpandInlineKeyboard(host),
            System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Any text box other than the name and description boxes falls back to the address host.
    /// </summary>
    private Panel GetArabicKeyboardHost(TextBox target)
        => ReferenceEquals(target, SchoolNameArBox) ? SchoolNameKeyboardHost
            : ReferenceEquals(target, SchoolSubTitleArBox) ? SchoolSubTitleKeyboardHost
            : SchoolAddressKeyboardHost;

    /// <summary>
    /// Gives the keyboard its caption in the current interface language, with the address label as
    /// the fallback.
    /// </summary>
    private string GetArabicFieldLabel(TextBox target)
        => ReferenceEquals(target, SchoolNameArBox)
            ? T("Nom arabe de l’auto-école", "اسم مدرسة تعليم السياقة بالعربية")
            : ReferenceEquals(target, SchoolSubTitleArBox)
                ? T("Description en arabe", "الوصف بالعربية")
                : T("Adresse en arabe", "العنوان بالعربية");

    /// <summary>
    /// Runs after a queued dispatch, so it first checks that the keyboard is still in the host it
    /// was queued for.
    /// </summary>
    private void ExpandInlineKeyboard(Panel expectedHost)
    {
        if (!ReferenceEquals(_inlineKeyboardHost, expectedHost)
            || !expectedHost.Children.Contains(_inlineKeyboard!))
        {
            return;
        }

        // Measured against at least 320 units of width and no height limit, then given at least
        // 196 units of height. A host 280 wide therefore measures at 320.
        _inlineKeyboard!.Measure(new Size(Math.Max(expectedHost.ActualWidth, 320), double.PositiveInfinity));
        var targetHeight = Math.Max(_inlineKeyboard.DesiredSize.Height, 196);
        _inlineKeyboard.Height = targetHeight;
        if (AnimationsEnabled)
        {
            var easing = new CubicEase { EasingMode = EasingMode.EaseOut };
            var heightAnimation = new DoubleAnimation(0, targetHeight, TimeSpan.FromMilliseconds(210))
            {
                EasingFunction = easing,
                FillBehavior = FillBehavior.HoldEnd
            };
            // After growing, Height goes back to NaN (auto) so the keyboard can resize with its
            // content. This is skipped if it has moved to another host meanwhile.
            heightAnimation.Completed += (_, _) =>
            {
                if (!ReferenceEquals(_inlineKeyboardHost, expectedHost)) return;
                _inlineKeyboard.BeginAnimation(FrameworkElement.HeightProperty, null);
                _inlineKeyboard.BeginAnimation(UIElement.OpacityProperty, null);
                _inlineKeyboard.Height = double.NaN;
                _inlineKeyboard.Opacity = 1;
            };
            _inlineKeyboard.BeginAnimation(FrameworkElement.HeightProperty, heightAnimation);
            _inlineKeyboard.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(170)) { EasingFunction = easing, FillBehavior = FillBehavior.HoldEnd });
        }
        else
        {
            _inlineKeyboard.Height = double.NaN;
            _inlineKeyboard.Opacity = 1;
        }
        // Scrolled into view at Background priority, after layout has applied the new height.
        Dispatcher.BeginInvoke(() => _inlineKeyboard.BringIntoView(),
            System.Windows.Threading.DispatcherPriority.Background);
    }

    private void InlineKeyboard_DoneRequested(object? sender, EventArgs e)
        => HideInlineKeyboard(animate: true, restoreFocus: true);

    /// <summary>
    /// Collapses and detaches the keyboard. It shrinks and fades out only when animate is
    /// requested, animations are enabled and it has a rendered height; otherwise it is removed at
    /// once.
    /// </summary>
    private void HideInlineKeyboard(bool animate, bool restoreFocus)
    {
        // Host and target are captured so the removal below acts on the panel it started from,
        // even if the fields change during the animation.
        var host = _inlineKeyboardHost;
        var target = _inlineKeyboardTarget;
        if (host == null || !host.Children.Contains(_inlineKeyboard!)) return;

        if (!animate || !AnimationsEnabled || _inlineKeyboard!.ActualHeight <= 0)
        {
            RemoveInlineKeyboard();
            return;
        }

        var currentHeight = _inlineKeyboard.ActualHeight;
        // The current height is fixed as a local value so the animation has a real starting point
        // when the height was auto.
        _inlineKeyboard.Height = currentHeight;
        var easing = new QuadraticEase { EasingMode = EasingMode.EaseInOut };
        var heightAnimation = new DoubleAnimation(currentHeight, 0, TimeSpan.FromMilliseconds(150))
        {
            EasingFunction = easing,
            FillBehavior = FillBehavior.HoldEnd
        };
        heightAnimation.Completed += (_, _) => RemoveInlineKeyboard();
        _inlineKeyboard.BeginAnimation(FrameworkElement.HeightProperty, heightAnimation);
        _inlineKeyboard.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(120)) { EasingFunction = easing, FillBehavior = FillBehavior.HoldEnd });

        // Removal is skipped if the keyboard has already left this host. Animations and size are
        // reset so its next appearance starts clean.
        void RemoveInlineKeyboard()
        {
            if (!host.Children.Contains(_inlineKeyboard!)) return;
            host.Children.Remove(_inlineKeyboard!);
            _inlineKeyboard.ReleaseTarget();
            _inlineKeyboard.BeginAnimation(FrameworkElement.HeightProperty, null);
            _inlineKeyboard.BeginAnimation(UIElement.OpacityProperty, null);
            _inlineKeyboard.Height = double.NaN;
            _inlineKeyboard.Opacity = 1;
            // The shared fields are cleared only if they still point at this host, so a newer
            // opening elsewhere is not forgotten.
            if (ReferenceEquals(_inlineKeyboardHost, host))
            {
                _inlineKeyboardHost = null;
                _inlineKeyboardTarget = null;
            }
            // Only the Done path restores focus. Step changes and moves to another field pass
            // false.
            if (restoreFocus && target != null) target.Focus();
        }
    }

    /// <summary>
    /// Joins the commune and wilaya with a comma and skips blank parts, so A and B give "A, B" and
    /// a blank commune gives "B".
    /// </summary>
    private string ComposeLocationLine()
        => string.Join(", ", new[] { SelectedCommune, SelectedWilaya }.Where(value => !string.IsNullOrWhiteSpace(value)));

    /// <summary>
    /// Rebuilds the wilaya options with names localized to the current culture, then the communes
    /// of the current wilaya, keeping both selections.
    /// </summary>
    private void RefreshGeographyOptions()
    {
        _refreshingGeography = true;
        try
        {
            WilayaOptions.Clear();
            foreach (var wilaya in AlgeriaGeoData.Wilayas)
                WilayaOptions.Add(new PribeVo.App.ViewModels.ChoiceOption(
                    wilaya,
                    AlgeriaGeoData.Localize(wilaya, _language.CurrentCulture)));
            // The invalid-selection clearing is off here, so a rebuild for a language change keeps
            // the chosen commune.
            RefreshCommuneOptions(clearInvalidSelection: false);
        }
        finally
        {
            _refreshingGeography = false;
        }
    }

    /// <summary>
    /// Loads the communes of SelectedWilaya with localized display names.
    /// </summary>
    private void RefreshCommuneOptions(bool clearInvalidSelection)
    {
        var communes = AlgeriaGeoData.GetCommunes(SelectedWilaya);
        CommuneOptions.Clear();
        foreach (var commune in communes)
            CommuneOptions.Add(new PribeVo.App.ViewModels.ChoiceOption(
                commune,
                AlgeriaGeoData.LocalizeCommune(SelectedWilaya, commune, _language.CurrentCulture)));
        // The commune is kept if it matches a commune of the new wilaya ignoring case, and
        // otherwise reset to empty.
        if (clearInvalidSelection && !string.IsNullOrWhiteSpace(SelectedCommune)
            && !communes.Contains(SelectedCommune, StringComparer.OrdinalIgnoreCase))
            SelectedCommune = string.Empty;
    }

    /// <summary>
    /// Checks, in order, both names, the password policy and the ordinal match with the
    /// confirmation. Only the first failure is shown.
    /// </summary>
    private bool ValidateAdminStep()
    {
        if (string.IsNullOrWhiteSpace(AdminDisplayNameBox.Text) || string.IsNullOrWhiteSpace(AdminUserNameBox.Text))
        {
            ShowError(T("Saisissez le nom de l’administrateur et le nom d’utilisateur.", "أدخل اسم المدير واسم المستخدم."));
            return false;
        }
        if (!PasswordPolicy.Evaluate(AdminPasswordBox.Password).IsAcceptable)
        {
            ShowError(T("Le mot de passe doit contenir au moins 6 caractères.", "يجب أن تحتوي كلمة المرور على 6 أحرف على الأقل."));
            return false;
        }
        if (!string.Equals(AdminPasswordBox.Password, AdminConfirmPasswordBox.Password, StringComparison.Ordinal))
        {
            ShowError(T("Le mot de passe et sa confirmation ne correspondent pas.", "كلمة المرور وتأكيدها غير متطابقين."));
            return false;
        }
        return true;
    }

    /// <summary>
    /// Ignored while busy or on the first step. The backward direction reverses the slide and skips
    /// the line growth.
    /// </summary>
    private void Back_Click(object sender, RoutedEventArgs e)
    {
        if (_isBusy || _step == 0) return;
        _step--;
        UpdateStep(direction: -1);
    }

    /// <summary>
    /// Each language button's Tag holds a culture code. The switch applies to the whole interface
    /// at once, as well as recording the choice for submission.
    /// </summary>
    private void Language_Click(object sender, RoutedEventArgs e)
    {
        if (_isBusy || sender is not Button { Tag: string culture }) return;
        _selectedCulture = culture;
        // ApplyLanguage afterwards reads the right-to-left flag back from the service, so the
        // texts follow the culture just applied.
        _language.SwitchTo(culture);
        ApplyLanguage();
        UpdateLanguageChoice();
    }

    /// <summary>
    /// These radio buttons only record the culture to save. The visible language does not change.
    /// </summary>
    private void LanguageChoice_Checked(object sender, RoutedEventArgs e)
    {
        if (sender is RadioButton { Tag: string culture })
            _selectedCulture = culture;
    }

    /// <summary>
    /// Any culture other than "ar" (compared ignoring case) checks French.
    /// </summary>
    private void UpdateLanguageChoice()
    {
        if (!IsInitialized) return;

        ArabicChoice.IsChecked = string.Equals(_selectedCulture, "ar", StringComparison.OrdinalIgnoreCase);
        FrenchChoice.IsChecked = !ArabicChoice.IsChecked;
    }

    /// <summary>
    /// Any password change refreshes the rule indicators. A shown error is cleared only on the
    /// administrator step.
    /// </summary>
    private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        UpdatePasswordFeedback();
        if (_step == 3) ClearError();
    }

    /// <summary>
    /// Colours each password rule and shows whether the confirmation matches. Both boxes are read
    /// directly.
    /// </summary>
    private void UpdatePasswordFeedback()
    {
        if (!IsInitialized) return;

        var password = AdminPasswordBox.Password;
        var result = PasswordPolicy.Evaluate(password);
        // With an empty password, unmet rules are shown muted rather than as errors.
        var hasValue = password.Length > 0;
        SetRuleState(LengthRuleIcon, LengthRuleText, result.HasMinimumLength, hasValue);
        SetRuleState(UpperRuleIcon, UpperRuleText, result.HasUppercase, hasValue);
        SetRuleState(LowerRuleIcon, LowerRuleText, result.HasLowercase, hasValue);
        SetRuleState(DigitRuleIcon, DigitRuleText, result.HasDigit, hasValue);
        SetRuleState(SymbolRuleIcon, SymbolRuleText, result.HasSymbol, hasValue);

        var confirmation = AdminConfirmPasswordBox.Password;
        // The match line stays hidden until something is typed in the confirmation box.
        PasswordMatchPanel.Visibility = confirmation.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        if (confirmation.Length == 0) return;

        var matches = string.Equals(password, confirmation, StringComparison.Ordinal);
        PasswordMatchIcon.Kind = matches ? MaterialDesignThemes.Wpf.PackIconKind.CheckCircle : MaterialDesignThemes.Wpf.PackIconKind.CloseCircle;
        PasswordMatchIcon.Foreground = matches ? SuccessBrush : ErrorBrush;
        PasswordMatchText.Foreground = matches ? SuccessBrush : ErrorBrush;
        PasswordMatchText.Text = matches
            ? T("Les mots de passe correspondent.", "كلمتا المرور متطابقتان.")
            : T("Les mots de passe ne correspondent pas.", "كلمتا المرور غير متطابقتين.");
    }

    /// <summary>
    /// A met rule gets a check icon in success colour. An unmet rule gets a plain circle, in error
    /// colour once text exists and muted otherwise.
    /// </summary>
    private static void SetRuleState(MaterialDesignThemes.Wpf.PackIcon icon, TextBlock text, bool isMet, bool hasValue)
    {
        icon.Kind = isMet
            ? MaterialDesignThemes.Wpf.PackIconKind.CheckCircle
            : MaterialDesignThemes.Wpf.PackIconKind.Circle;
        var brush = isMet ? SuccessBrush : hasValue ? ErrorBrush : MutedTextBrush;
        icon.Foreground = brush;
        text.Foreground = brush;
    }

    /// <summary>
    /// Highlights the button of the language currently shown, based on the right-to-left flag.
    /// </summary>
    private void UpdateLanguageButtons()
    {
        ApplyLanguageButton(FrenchButton, !IsArabic);
        ApplyLanguageButton(ArabicButton, IsArabic);
    }

    /// <summary>
    /// A selected button is filled with the primary brush and white text. An unselected button is
    /// white with a neutral border.
    /// </summary>
    private static void ApplyLanguageButton(Button button, bool selected)
    {
        button.Background = selected ? PrimaryBrush : Brushes.White;
        button.BorderBrush = selected ? PrimaryBrush : NeutralBrush;
        button.Foreground = selected ? Brushes.White : Brush("#475569");
    }

    /// <summary>
    /// While busy, the next button shows a saving text. The last step shows a finish label and
    /// other steps show the next label.
    /// </summary>
    private void RefreshNavigationLabels()
    {
        if (!IsInitialized) return;
        BackButtonText.Text = T("Précédent", "السابق");
        NextButtonText.Text = _isBusy
            ? T("Enregistrement…", "جاري الحفظ…")
            : _step == 4
                ? T("Terminer la configuration", "إنهاء الإعداد")
                : T("Suivant", "التالي");
    }

    private void UpdateStepJourney()
    {
        ApplyStepState(StepCircle1, StepIcon1, StepLabel1, 0, MaterialDesignThemes.Wpf.PackIconKind.OfficeBuilding);
        ApplyStepState(StepCircle2, StepIcon2, StepLabel2, 1, MaterialDesignThemes.Wpf.PackIconKind.MapMarker);
        ApplyStepState(StepCircle3, StepIcon3, StepLabel3, 2, MaterialDesignThemes.Wpf.PackIconKind.FileDocumentOutline);
        ApplyStepState(StepCircle4, StepIcon4, StepLabel4, 3, MaterialDesignThemes.Wpf.PackIconKind.AccountCircle);
        ApplyStepState(StepCircle5, StepIcon5, StepLabel5, 4, MaterialDesignThemes.Wpf.PackIconKind.Translate);
        StepLine1.Background = _step >= 1 ? PrimaryBrush : NeutralBrush;
        StepLine2.Background = _step >= 2 ? PrimaryBrush : NeutralBrush;
        StepLine3.Background = _step >= 3 ? PrimaryBrush : NeutralBrush;
        StepLine4.Background = _step >= 4 ? PrimaryBrush : NeutralBrush;
    }

    /// <summary>
    /// Steps up to and including the current one are filled, earlier steps show a check icon and
    /// the current one is bold. On step 2, circles 1 to 3 are filled and circles 1 and 2 show
    /// checks.
    /// </summary>
    private void ApplyStepState(Border circle, MaterialDesignThemes.Wpf.PackIcon icon, TextBlock label, int index,
        MaterialDesignThemes.Wpf.PackIconKind defaultIcon)
    {
        var done = index <= _step;
        circle.Background = done ? PrimaryBrush : Brush("#EEF3F7");
        icon.Kind = index < _step ? MaterialDesignThemes.Wpf.PackIconKind.Check : defaultIcon;
        icon.Foreground = done ? Brushes.White : MutedTextBrush;
        label.Foreground = done ? PrimaryBrush : MutedTextBrush;
        label.FontWeight = index == _step ? FontWeights.Bold : FontWeights.SemiBold;
    }

    /// <summary>
    /// Disables navigation and the language buttons, shows the busy indicator and swaps the next
    /// label to its saving text.
    /// </summary>
    private void SetBusy(bool busy)
    {
        _isBusy = busy;
        BackButton.IsEnabled = !busy;
        NextButton.IsEnabled = !busy;
        FrenchButton.IsEnabled = !busy;
        ArabicButton.IsEnabled = !busy;
        BusyIndicator.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        RefreshNavigationLabels();
    }

    /// <summary>
    /// Shows the message in the error banner until ClearError or the next UpdateStep hides it.
    /// </summary>
    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorBorder.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Guarded because UpdateStep and the password handler can run before the controls exist.
    /// </summary>
    private void ClearError()
    {
        if (!IsInitialized) return;
        ErrorText.Text = string.Empty;
        ErrorBorder.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Parses a colour string through BrushConverter and casts the result to a solid brush.
    /// </summary>
    private static SolidColorBrush Brush(string color) => (SolidColorBrush)new BrushConverter().ConvertFromString(color)!;

    /// <summary>
    /// Callers pass nameof explicitly. CallerMemberName only supplies the name when it is omitted.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
