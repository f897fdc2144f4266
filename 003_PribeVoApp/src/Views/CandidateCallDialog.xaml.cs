/*
 * Lets a user contact one student by call, SMS or WhatsApp, either by opening WhatsApp on this
 * Windows computer or by relaying a request to a paired mobile phone through a companion service.
 * The constructor resolves template eligibility, the message catalog and the payment permission
 * check, then ApplyLanguage builds the template gallery and selects a message. When the window
 * loads, it discovers phone targets, checks the chosen phone's presence and starts a ten-second
 * timer that repeats that work. Every action button goes through BeginCommunicationAsync, which
 * filters the routes allowed by the current capabilities, picks one that matches the checked
 * destination radio, and hands it to ExecuteRouteAsync. The _phone* flags, _phoneSelection,
 * _destinationBusy and _lifetimeCts are shared by all of these paths, and _lifetimeCts is
 * cancelled on close so pending awaits stop touching the window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using MaterialDesignThemes.Wpf;
using PribeVo.App.Services;
using PribeVo.Core.Services;
using PribeVo.Core.Models;

namespace PribeVo.App.Views;

public partial class CandidateCallDialog : Window
{
    /// <summary>
    /// Set only by the Windows WhatsApp call route; every other outcome leaves it empty and reports
    /// through MessageWasSent, CallWasStarted or DialogResult instead.
    /// </summary>
    public string SelectedResult { get; private set; } = string.Empty;

    /// <summary>
    /// Every visible string is picked from IsRightToLeft or from this service, and each method
    /// re-reads it on each call.
    /// </summary>
    private readonly ILanguageService _language;
    private readonly Student _student;
    private readonly string _phone;
    private readonly string _whatsAppNumber;
    private readonly Exam? _upcomingExam;
    /// <summary>
    /// Optional permission callbacks. Each is invoked just before the guarded operation and signals
    /// refusal by throwing. TryDemandExport turns an UnauthorizedAccessException into closing the
    /// dialog.
    /// </summary>
    private readonly Action? _demandContactOperation;
    private readonly Action? _demandExportOperation;
    /// <summary>
    /// Evaluated on every call rather than cached, so a permission change is seen the next time
    /// templates are built or a financial message is sent.
    /// </summary>
    private readonly Func<bool> _canManagePayments;
    private readonly Action? _demandPaymentOperation;
    private readonly PribeVoCommunicationCatalog _catalog;
    /// <summary>
    /// Decides which catalog template codes appear in the gallery; BuildMessageTemplates drops any
    /// code for which IsVisible is false.
    /// </summary>
    private readonly CandidateMessageTemplateEligibilityPolicy.CandidateMessageEligibility _templateEligibility;
    private readonly PribeVoMobileCompanionService? _mobileCompanionService;
    private readonly PribeVoMobileTeamAccessService? _mobileTeamAccessService;
    private readonly User? _localUser;
    private readonly string? _initialPreferredTemplateKey;
    /// <summary>
    /// Holds the buttons currently in the gallery. Each button's Tag is its MessageTemplate, which
    /// UpdateMessageButtonState uses to restyle the selected button.
    /// </summary>
    private readonly List<Button> _messageButtons = [];
    /// <summary>
    /// Drives periodic presence and target refreshes. It is started only at the end of the Loaded
    /// handler and stopped when the window closes.
    /// </summary>
    private readonly DispatcherTimer _phonePresenceTimer = new()
    {
        Interval = TimeSpan.FromSeconds(10)
    };
    private MessageTemplate? _selectedTemplate;
    /// <summary>
    /// Reads and writes go through _phoneSelection. When it accepts a new value, every phone
    /// capability flag is cleared so the previous phone's presence is never applied to the new one
    /// until a fresh check runs.
    /// </summary>
    private MobileCommunicationTarget? _selectedPhoneTarget
    {
        get => _phoneSelection.Target;
        set
        {
            if (!_phoneSelection.Select(value))
                return;
            _phoneAvailable = false;
            _phoneCanCall = false;
            _phoneCanSms = false;
            _phoneCanWhatsApp = false;
            _phoneUsesNotificationDelivery = false;
            _phoneUnavailableDetail = string.Empty;
            DestinationProgress.Visibility = Visibility.Collapsed;
        }
    }
    /// <summary>
    /// Replaced by the label and platform reported in the last successful presence read; these
    /// defaults show until then.
    /// </summary>
    private string _phoneDeviceLabel = "PribeVo Mobile";
    private string _phonePlatform = "Android";
    /// <summary>
    /// Owns the selected target, the snapshots returned by Capture that detect a selection changing
    /// during an await, and the contact-denied state.
    /// </summary>
    private readonly CandidatePhonePresenceSelection _phoneSelection = new();
    /// <summary>
    /// Explains why the phone is unavailable. It becomes the phone tooltip when non-empty and is
    /// cleared on any successful presence read.
    /// </summary>
    private string _phoneUnavailableDetail = string.Empty;
    /// <summary>
    /// Passed to MobileTargetDiscoveryRefreshPolicy.IsDue together with the time of the last
    /// discovery attempt.
    /// </summary>
    private static readonly TimeSpan PhoneTargetRediscoveryInterval = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Stamped in DiscoverPhoneTargetsAsync's finally block, so failed discovery attempts count too
    /// and are not retried on every tick.
    /// </summary>
    private DateTime _lastPhoneTargetDiscoveryOnUtc = DateTime.MinValue;
    /// <summary>
    /// Selects the language used to render templates and lay out the preview. It is independent of
    /// the UI language after construction and is toggled by the preview buttons.
    /// </summary>
    private bool _previewArabic;
    /// <summary>
    /// Stops AdvancedEditorText_Changed from copying text back into the preview while the code
    /// itself is filling the editor.
    /// </summary>
    private bool _isUpdatingEditor;
    private bool _phoneUsesNotificationDelivery;
    private bool _isWhatsAppInstalled;
    private bool _phoneAvailable;
    private bool _phoneCanCall;
    private bool _phoneCanSms;
    private bool _phoneCanWhatsApp;
    private bool _dialogLoaded;
    /// <summary>
    /// True while a route is executing. It blocks new actions, timer ticks and activation
    /// refreshes, and disables the destination controls.
    /// </summary>
    private bool _destinationBusy;
    /// <summary>
    /// Cancelled when the window closes. Every async loop checks it after each await so no UI work
    /// happens on a closed window.
    /// </summary>
    private readonly CancellationTokenSource _lifetimeCts = new();
    /// <summary>
    /// Works with Interlocked.Exchange as a single-entry guard: 1 while a presence refresh is
    /// running. A concurrent call returns immediately instead of waiting.
    /// </summary>
    private int _phonePresenceRefreshInProgress;
    /// <summary>
    /// True while discovery assigns the combo's ItemsSource and SelectedItem, so
    /// PhoneTargetCombo_SelectionChanged ignores those changes.
    /// </summary>
    private bool _updatingPhoneTargetSelection;
    /// <summary>
    /// Single-entry guard for DiscoverPhoneTargetsAsync, used the same way as the presence refresh
    /// guard.
    /// </summary>
    private int _phoneTargetDiscoveryInProgress;

    internal CandidateCallDialog(
        Student student,
        ILanguageService language,
        Exam? upcomingExam = null,
        Action? demandContactOperation = null,
        PribeVoCommunicationCatalog? catalog = null,
        CandidateMessageTemplateEligibilityPolicy.CandidateMessageEligibility? templateEligibility = null,
        Func<bool>? canManagePayments = null,
        Action? demandPaymentOperation = null,
        Action? demandExportOperation = null,
        PribeVoMobileCompanionService? mobileCompanionService = null,
        PribeVoMobileTeamAccessService? mobileTeamAccessService = null,
        User? localUser = null,
        string? preferredTemplateKey = null)
    {
        // The order below matters: capabilities, preview language, phone numbers and exam must all
        // be set before ApplyLanguage, because it builds templates and reads the route state.
        InitializeComponent();
        _language = language;
        _student = student;
        // Without a caller-supplied eligibility, the student is evaluated with empty lists except
        // the optional upcoming exam, at the current Algerian business time.
        _templateEligibility = templateEligibility ?? CandidateMessageTemplateEligibilityPolicy.Evaluate(
            student,
            [],
            [],
            upcomingExam is null ? [] : [upcomingExam],
            [],
            AlgeriaBusinessTime.LocalNow);
        // The exam chosen by the eligibility policy takes precedence over the one passed in; the
        // passed-in exam is used only when the policy found none.
        _upcomingExam = _templateEligibility.UpcomingExam ?? upcomingExam;
        _demandContactOperation = demandContactOperation;
        _demandExportOperation = demandExportOperation;
        // The global permission always applies, and a caller check can only narrow it. For
        // example, if the caller's function returns false, payment templates stay hidden even when
        // the global flag is true.
        _canManagePayments = canManagePayments is null
            ? () => AppPermissionService.CanManagePayments
            : () => AppPermissionService.CanManagePayments && canManagePayments();
        _demandPaymentOperation = demandPaymentOperation;
        // Without a catalog, a free fallback catalog is used whose entitlement is marked
        // temporarily unavailable.
        _catalog = catalog ?? PribeVoCommunicationCatalog.FreeFallback(
            true,
            PribeVoEntitlementResolution.TemporarilyUnavailable);
        _mobileCompanionService = mobileCompanionService;
        _mobileTeamAccessService = mobileTeamAccessService;
        _localUser = localUser;
        _initialPreferredTemplateKey = preferredTemplateKey;
        // Probes for WhatsApp on Windows now so that the capability summary and route lists built
        // during ApplyLanguage reflect this computer.
        RefreshLocalCapabilities();
        _previewArabic = language.IsRightToLeft;
        _phone = student.Phone;
        _whatsAppNumber = AlgeriaPhoneInspector.ToWhatsAppInternationalNumber(student.Phone);

        CandidateText.Text = student.FullName;
        PhoneText.Text = student.Phone;
        // Shows the current local time in the message preview bubble; it is not refreshed while
        // the dialog stays open.
        MessagePreviewTime.Text = AlgeriaBusinessTime.LocalNow.ToString("HH:mm");
        // The detected operator name selects the badge colours in ApplyOperator.
        ApplyOperator(AlgeriaPhoneInspector.DetectOperator(student.Phone));
        ApplyLanguage();
        UpdateCapabilitySummary();
        UpdateCommunicationAvailability();

        // Wired after the initial setup, so radio changes made by UpdateCapabilitySummary during
        // construction do not raise these handlers.
        PcDestinationRadio.Checked += DestinationRadio_Checked;
        PhoneDestinationRadio.Checked += DestinationRadio_Checked;
        _phonePresenceTimer.Tick += PhonePresenceTimer_Tick;
        Loaded += CandidateCallDialog_Loaded;
        Activated += CandidateCallDialog_Activated;
        // Stopping the timer and cancelling the token together ends polling loops and makes
        // pending presence or request awaits return quietly.
        Closed += (_, _) => { _phonePresenceTimer.Stop(); _lifetimeCts.Cancel(); };
    }

    public string Notes => string.Empty;

    /// <summary>
    /// Reads the preview text, so it includes edits from the advanced editor. It is the body sent
    /// for SMS, phone WhatsApp and the desktop WhatsApp URL.
    /// </summary>
    public string SelectedWhatsAppMessage => PreviewMessageText.Text ?? string.Empty;

    public bool MessageWasSent { get; private set; }

    public bool CallWasStarted { get; private set; }

    /// <summary>
    /// Set only when WhatsApp Desktop was opened with a message from this computer; phone-relayed
    /// messages leave it null.
    /// </summary>
    public CandidateCommunicationChannel? LocallyLaunchedMessageChannel { get; private set; }

    private void ApplyLanguage()
    {
        // Mirrors the UI language for the window layout; the message preview direction is handled
        // separately by UpdatePreviewDirection.
        FlowDirection = _language.IsRightToLeft
            ? FlowDirection.RightToLeft
            : FlowDirection.LeftToRight;
        Title = _language["CallCandidateTitle"];
        TitleText.Text = _language["CallCandidateTitle"];
        SubtitleText.Text = _language["CallCandidateSubtitle"];
        WhatsAppMessageLabel.Text = _language["WhatsAppMessage"];
        RecheckPhoneContactText.Text = _language.IsRightToLeft ? "إعادة المحاولة" : "Réessayer";
        RecheckPhoneContactButton.ToolTip = _language.IsRightToLeft
            ? "بعد تعديل الصلاحيات، أعد التحقق من اتصال الهاتف. لن يتم إرسال أي رسالة تلقائياً."
            : "Après modification des accès, revérifiez le téléphone. Aucun message ne sera envoyé automatiquement.";
        MessagePreviewTitle.Text = _language["MessagePreview"];
        SetButtonText(CopyButton, _language["CopyPhone"]);
        SetButtonText(CallButton, _language["StartCall"]);
        SetButtonText(SmsButton, _language.IsRightToLeft ? "إرسال رسالة" : "Envoyer un SMS");
        // These fixed strings are assigned after the language-service lookups above, so for Title,
        // TitleText, WhatsAppMessageLabel and MessagePreviewTitle the fixed text is what remains.
        if (_language.IsRightToLeft)
        {
            Title = "الاتصال بالمترشح";
            TitleText.Text = "الاتصال بالمترشح";
            WhatsAppMessageLabel.Text = "قوالب الرسائل";
            TemplateGalleryHint.Text = "اختر رسالة جاهزة وراجعها قبل الإرسال.";
            EssentialSectionTitle.Text = "القوالب الأساسية";
            PremiumSectionTitle.Text = "مجموعة Premium";
            PremiumSectionHint.Text = "رسائل احترافية ضمن خدمة Premium Communications";
            MessagePreviewTitle.Text = "معاينة قبل الإرسال";
            PreviewSubtitle.Text = "يتم تعويض المتغيرات بمعلومات المترشح الحقيقية.";
            AdvancedEditorButtonText.Text = "المحرر المتقدم";
            AdvancedEditorTitle.Text = "تخصيص هذه الرسالة";
            EditorHintText.Text = "تنطبق التعديلات على هذه الرسالة فقط.";
            PremiumLockTitle.Text = "قالب Premium";
            PremiumLockHint.Text = "هذه الخدمة تُفعّل بشكل مستقل من طرف Norvanta.";
            CopyMessageButton.ToolTip = "نسخ الرسالة";
            DestinationTitle.Text = "اختر مكان تنفيذ العملية";
            PcDestinationTitle.Text = "هذا الكمبيوتر";
            PhoneDestinationTitle.Text = "PribeVo Mobile";
            PhoneTargetLabel.Text = "الهاتف المصرح به";
        }
        else
        {
            Title = "Contacter le candidat";
            TitleText.Text = "Contacter le candidat";
            WhatsAppMessageLabel.Text = "Modèles de messages";
            TemplateGalleryHint.Text = "Choisissez un message prêt à envoyer.";
            EssentialSectionTitle.Text = "ESSENTIELS";
            PremiumSectionTitle.Text = "Collection Premium";
            PremiumSectionHint.Text = "Messages professionnels du service Premium Communications";
            MessagePreviewTitle.Text = "Aperçu avant envoi";
            PreviewSubtitle.Text = "Les variables utilisent les informations réelles du candidat.";
            AdvancedEditorButtonText.Text = "Éditeur avancé";
            AdvancedEditorTitle.Text = "Personnaliser ce message";
            EditorHintText.Text = "Les modifications concernent uniquement ce message.";
            PremiumLockTitle.Text = "Modèle Premium";
            PremiumLockHint.Text = "Ce service est activé séparément par Norvanta.";
            CopyMessageButton.ToolTip = "Copier le message";
            DestinationTitle.Text = "Choisir où exécuter l’action";
            PcDestinationTitle.Text = "Cet ordinateur";
            PhoneDestinationTitle.Text = "PribeVo Mobile";
            PhoneTargetLabel.Text = "Téléphone autorisé";
        }

        // Both editor controls start hidden; the panel is opened later by AdvancedEditor_Click.
        AdvancedEditorButton.Visibility = Visibility.Collapsed;
        AdvancedEditorPanel.Visibility = Visibility.Collapsed;
        // Uses the template key passed to the constructor, falling back to the first usable basic
        // template when that key is missing or not available.
        RebuildTemplateGallery(_initialPreferredTemplateKey);
        UpdateCapabilitySummary();
        UpdateCommunicationAvailability();
    }

    /// <summary>
    /// _dialogLoaded is set first because the Activated and selection handlers do nothing until it
    /// is true. Without a companion service there is no discovery, presence check or timer.
    /// </summary>
    private async void CandidateCallDialog_Loaded(object sender, RoutedEventArgs e)
    {
        _dialogLoaded = true;
        if (_mobileCompanionService is null)
            return;

        await DiscoverPhoneTargetsAsync();
        if (_selectedPhoneTarget is null)
        {
            ApplyPhoneUnavailableState();
        }
        else
        {
            BeginPhonePresenceCheck();
            await RefreshPhonePresenceAsync();
        }
        // The awaits above can outlive the window, so the timer is started only if the dialog has
        // not been closed in the meantime.
        if (!_lifetimeCts.IsCancellationRequested)
            _phonePresenceTimer.Start();
    }

    /// <summary>
    /// The Interlocked.Exchange guard lets only one discovery run at a time. Overlapping callers
    /// from Loaded, Activated or the timer return at once and keep the current selection.
    /// </summary>
    private async Task DiscoverPhoneTargetsAsync()
    {
        if (Interlocked.Exchange(ref _phoneTargetDiscoveryInProgress, 1) != 0)
            return;

        try
        {
            IReadOnlyList<MobileCommunicationTarget> targetsForPicker;
            // With no team access service or no local user, the picker ends up empty and the
            // reason is stored for the phone tooltip.
            if (_mobileTeamAccessService is null || _localUser is null)
            {
                targetsForPicker = [];
                _phoneUnavailableDetail = _language.IsRightToLeft
                    ? "تعذر التحقق من هوية مستخدم PribeVo لهذا الهاتف."
                    : "Impossible de vérifier l’identité de l’utilisateur PribeVo pour ce téléphone.";
            }
            else
            {
                var discovery = await _mobileTeamAccessService.DiscoverTargetsAsync(_localUser, _lifetimeCts.Token);
                // If the endpoint cannot be reached, the method returns before touching the combo,
                // so the previous targets and selection stay in place. The finally block still
                // stamps the time, which delays the next attempt by the rediscovery interval.
                if (!discovery.EndpointAvailable)
                {
                    _phoneUnavailableDetail = _language.IsRightToLeft
                        ? "تعذر تحديث قائمة الهواتف مؤقتاً. ستتم إعادة المحاولة تلقائياً."
                        : "Impossible d’actualiser les téléphones pour le moment. Une nouvelle tentative sera effectuée automatiquement.";
                    return;
                }

                targetsForPicker = discovery.Targets;
                // An empty result gets the "not paired" hint; any targets clear the detail text.
                _phoneUnavailableDetail = targetsForPicker.Count == 0
                    ? CandidatePhonePresencePresentation.UnavailableHint(_language.IsRightToLeft, paired: false)
                    : string.Empty;
            }
            // DiscoverTargetsAsync may finish after the window closed; in that case the UI is left
            // untouched.
            if (_lifetimeCts.IsCancellationRequested)
                return;

            // Keeps the same phone when it is still listed, matching MemberId and MobileSessionId
            // without regard to case. For example, if the previous target was member A with
            // session 2 and the new list holds A/1 and A/2, A/2 is reselected; if neither matches,
            // the first target is taken.
            var previousTarget = _selectedPhoneTarget;
            _updatingPhoneTargetSelection = true;
            PhoneTargetCombo.ItemsSource = targetsForPicker;
            _selectedPhoneTarget = previousTarget is not null
                ? targetsForPicker.FirstOrDefault(target =>
                    string.Equals(target.MemberId, previousTarget.MemberId, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(target.MobileSessionId, previousTarget.MobileSessionId, StringComparison.OrdinalIgnoreCase))
                  ?? targetsForPicker.FirstOrDefault()
                : targetsForPicker.FirstOrDefault();
            // The combo selection is set while the guard flag is true, so the SelectionChanged
            // handler does not start a second presence check.
            PhoneTargetCombo.SelectedItem = _selectedPhoneTarget;
            _updatingPhoneTargetSelection = false;
            // The picker is shown only when there is a real choice: two or more targets.
            PhoneTargetSelector.Visibility = targetsForPicker.Count > 1
                ? Visibility.Visible
                : Visibility.Collapsed;
            UpdateCapabilitySummary();
            UpdateCommunicationAvailability();
        }
        finally
        {
            _lastPhoneTargetDiscoveryOnUtc = DateTime.UtcNow;
            Interlocked.Exchange(ref _phoneTargetDiscoveryInProgress, 0);
        }
    }

    /// <summary>
    /// Reacts only to user changes after load. Choosing nothing marks the phone unavailable;
    /// choosing a phone clears its flags through the property setter and starts a fresh presence
    /// check.
    /// </summary>
    private async void PhoneTargetCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_updatingPhoneTargetSelection || !_dialogLoaded)
            return;

        _selectedPhoneTarget = PhoneTargetCombo.SelectedItem as MobileCommunicationTarget;
        if (_selectedPhoneTarget is null)
        {
            ApplyPhoneUnavailableState();
            return;
        }

        BeginPhonePresenceCheck();
        await RefreshPhonePresenceAsync();
    }

    /// <summary>
    /// Runs each time the window regains focus. WhatsApp may have been installed or removed on this
    /// computer in the meantime, so local capabilities are re-probed. Skipped while an action is
    /// executing.
    /// </summary>
    private async void CandidateCallDialog_Activated(object? sender, EventArgs e)
    {
        if (!_dialogLoaded || _destinationBusy)
            return;

        RefreshLocalCapabilities();
        UpdateCapabilitySummary();
        UpdateCommunicationAvailability();
        if (_mobileCompanionService is not null)
            await RefreshPhoneTargetAndPresenceAsync();
    }

    /// <summary>
    /// Ticks are skipped while an action is running, so polling never competes with a request being
    /// relayed to the phone.
    /// </summary>
    private async void PhonePresenceTimer_Tick(object? sender, EventArgs e)
    {
        if (_destinationBusy)
            return;

        await RefreshPhoneTargetAndPresenceAsync();
    }

    /// <summary>
    /// Rediscovery happens only when the policy says it is due, based on whether a target is
    /// selected and on the time since the last attempt. The presence check then runs for whatever
    /// target is selected afterwards.
    /// </summary>
    private async Task RefreshPhoneTargetAndPresenceAsync()
    {
        var referenceOnUtc = DateTime.UtcNow;
        if (MobileTargetDiscoveryRefreshPolicy.IsDue(
                _selectedPhoneTarget is not null,
                _lastPhoneTargetDiscoveryOnUtc,
                referenceOnUtc,
                PhoneTargetRediscoveryInterval))
        {
            await DiscoverPhoneTargetsAsync();
        }

        if (_selectedPhoneTarget is null)
        {
            ApplyPhoneUnavailableState();
            return;
        }

        await RefreshPhonePresenceAsync();
    }

    /// <summary>
    /// Returns at once when there is no service or target, when the window is closing, or when
    /// another refresh is running. The Interlocked guard is released in the finally block.
    /// </summary>
    private async Task RefreshPhonePresenceAsync()
    {
        if (_mobileCompanionService is null || _selectedPhoneTarget is null || _lifetimeCts.IsCancellationRequested ||
            Interlocked.Exchange(ref _phonePresenceRefreshInProgress, 1) != 0)
            return;

        try
        {
            // Each pass captures the current selection. If the user switches phones during the
            // await, IsCurrent fails and the loop retries for the new selection instead of
            // applying the old phone's answer.
            while (!_lifetimeCts.IsCancellationRequested &&
                   _phoneSelection.Capture() is { } selection)
            {
                try
                {
                    var presence = await _mobileCompanionService.GetFreshPresenceAsync(selection.Target, _lifetimeCts.Token);
                    if (_lifetimeCts.IsCancellationRequested)
                        return;
                    if (!_phoneSelection.IsCurrent(selection))
                        continue;
                    // A null presence means the phone did not answer, so it is shown as
                    // unavailable and the loop ends.
                    if (presence is null)
                    {
                        ApplyPhoneUnavailableState();
                        return;
                    }

                    // Route choices are hidden only on the transition from unavailable to
                    // available, and not when contact is denied, so the denial message stays
                    // visible.
                    var becameAvailable = !_phoneAvailable;
                    _phoneAvailable = true;
                    _phoneUnavailableDetail = string.Empty;
                    _phoneUsesNotificationDelivery = presence.UsesNotificationDelivery;
                    _phoneCanCall = presence.CanCall;
                    _phoneCanSms = presence.CanSms;
                    _phoneCanWhatsApp = presence.CanWhatsApp;
                    _phoneDeviceLabel = presence.DeviceLabel;
                    _phonePlatform = presence.Platform;
                    UpdateCapabilitySummary();
                    UpdateCommunicationAvailability();
                    if (becameAvailable && !_phoneSelection.ContactDenied)
                        HideRouteChoices();
                    return;
                }
                catch (OperationCanceledException) when (_lifetimeCts.IsCancellationRequested)
                {
                    return;
                }
                catch
                {
                    // Availability is advisory; do not surface a transient presence read failure
                    // in the message-preparation dialog.
                    if (_lifetimeCts.IsCancellationRequested)
                        return;
                    if (!_phoneSelection.IsCurrent(selection))
                        continue;
                    ApplyPhoneUnavailableState();
                    return;
                }
            }
        }
        finally
        {
            Interlocked.Exchange(ref _phonePresenceRefreshInProgress, 0);
        }
    }

    /// <summary>
    /// Clears the capability flags and disables the phone radio until the presence read completes,
    /// and shows the checking state for the selected device label.
    /// </summary>
    private void BeginPhonePresenceCheck()
    {
        _phoneAvailable = false;
        _phoneCanCall = false;
        _phoneCanSms = false;
        _phoneCanWhatsApp = false;
        PhoneDestinationRadio.IsEnabled = false;
        if (_selectedPhoneTarget is not null)
            PhoneDestinationTitle.Text = _selectedPhoneTarget.DeviceLabel;
        PhoneDestinationDetail.Text = _language.IsRightToLeft
            ? "هاتف مرتبط · جارٍ التحقق من الاتصال…"
            : "Téléphone associé · vérification…";
        PhoneDestinationDetail.ToolTip = null;
        DestinationStatus.Text = _language.IsRightToLeft ? "جارٍ التحقق" : "Vérification…";
        DestinationStatus.Foreground = Brush("#925E14");
        UpdateDestinationPathVisual(isChecking: true);
        UpdateCommunicationAvailability();
    }

    /// <summary>
    /// Resets every phone capability, including notification delivery, then redraws the summary and
    /// buttons so only local routes remain offered.
    /// </summary>
    private void ApplyPhoneUnavailableState()
    {
        _phoneAvailable = false;
        _phoneCanCall = false;
        _phoneCanSms = false;
        _phoneCanWhatsApp = false;
        _phoneUsesNotificationDelivery = false;
        PhoneDestinationTitle.Text = _selectedPhoneTarget?.DeviceLabel ?? "PribeVo Mobile";
        UpdateCapabilitySummary();
        HideRouteChoices();
        UpdateCommunicationAvailability();
    }

    /// <summary>
    /// Each catalog entry visible under the eligibility policy is rendered against this student,
    /// the school info, the upcoming exam and the preview language. The payment reminder is removed
    /// entirely when payments cannot be managed.
    /// </summary>
    private MessageTemplate[] BuildMessageTemplates()
    {
        var school = WhatsAppMessageTemplateSettings.LoadSchoolInfo();
        // The same flag also decides whether Render may include financial details in the message
        // text.
        var includeFinance = _canManagePayments();
        return _catalog.Templates
            .Where(item => _templateEligibility.IsVisible(item.Code))
            .Where(item => includeFinance || !string.Equals(item.Code, "payment-reminder", StringComparison.OrdinalIgnoreCase))
            .Select(item =>
            {
                // An empty body in the chosen language is treated as premium-only content and gets
                // a fixed placeholder text instead of being rendered.
                var body = item.Body(_previewArabic);
                // Known codes get a specific icon; any other code falls back to the WhatsApp icon.
                var icon = item.Code switch
                {
                    "missing-documents" => PackIconKind.FileDocumentAlert,
                    "payment-reminder" => PackIconKind.CashMultiple,
                    "exam-appointment" => PackIconKind.CalendarClockOutline,
                    "lesson-reminder" => PackIconKind.CalendarCheckOutline,
                    "absence-follow-up" => PackIconKind.ClipboardAlertOutline,
                    "inactive-candidate" => PackIconKind.AccountClockOutline,
                    _ => PackIconKind.WhatsApp
                };
                var resolved = string.IsNullOrWhiteSpace(body)
                    ? _previewArabic
                        ? "هذا النموذج متاح ضمن خدمة Premium Communications."
                        : "Ce modèle est inclus dans le service Premium Communications."
                    : WhatsAppMessageTemplateSettings.Render(
                        body,
                        _student,
                        school,
                        _previewArabic,
                        _upcomingExam,
                        includeFinance);
                // Every template built here is marked available; locking comes from the catalog
                // entry, and the code becomes the Key used to keep the selection across rebuilds.
                return new MessageTemplate(
                    item.Name(_previewArabic),
                    resolved,
                    icon,
                    IsAvailable: true,
                    IsPremium: item.IsPremium,
                    IsLocked: item.IsLocked,
                    item.Code);
            })
            .ToArray();
    }

    /// <summary>
    /// Replaces the whole gallery. Both panels and _messageButtons are cleared first, so a rebuild
    /// never leaves duplicate or stale buttons.
    /// </summary>
    private void BuildMessageButtons(IEnumerable<MessageTemplate> templates)
    {
        var items = templates.ToList();
        BasicTemplatePanel.Children.Clear();
        PremiumTemplatePanel.Children.Clear();
        _messageButtons.Clear();
        // The premium header appears only when at least one premium template survived filtering.
        PremiumSectionHeader.Visibility = items.Any(template => template.IsPremium)
            ? Visibility.Visible
            : Visibility.Collapsed;

        foreach (var template in items)
        {
            var button = new Button
            {
                Style = (Style)FindResource("MessageTemplateButton"),
                Tag = template,
                Height = 52,
                MinWidth = 0,
                Margin = new Thickness(0, 0, 0, 7),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                IsEnabled = true,
                ToolTip = template.IsAvailable
                    ? template.Message
                    : _language["ExamTemplateNeedsUpcomingExam"],
                Content = BuildMessageButtonContent(template)
            };
            // The closure captures this iteration's template, so each button selects its own
            // message.
            button.Click += (_, _) => SelectMessage(template);
            _messageButtons.Add(button);
            (template.IsPremium ? PremiumTemplatePanel : BasicTemplatePanel).Children.Add(button);
        }
    }

    /// <summary>
    /// Builds a three-column row: a fixed 38-pixel icon column, text that takes the remaining width
    /// with an ellipsis, and an auto-sized column that holds the lock icon only for locked
    /// templates.
    /// </summary>
    private UIElement BuildMessageButtonContent(MessageTemplate template)
    {
        var text = new TextBlock
        {
            Text = template.Theme,
            FontSize = 12.5,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };

        // The row follows the preview language, not the UI language, so the icon sits on the
        // reading side of the template name.
        var grid = new Grid { FlowDirection = _previewArabic ? FlowDirection.RightToLeft : FlowDirection.LeftToRight };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(38) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var accent = new PackIcon
        {
            Kind = template.Icon,
            Width = 18,
            Height = 18,
            Foreground = template.IsPremium ? Brush("#7C3AED") : Brush("#1E3A5F"),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(accent, 0);
        Grid.SetColumn(text, 1);
        grid.Children.Add(accent);
        grid.Children.Add(text);

        if (template.IsLocked)
        {
            var lockIcon = new PackIcon
            {
                Kind = PackIconKind.LockOutline,
                Width = 15,
                Height = 15,
                Foreground = Brush("#7C3AED"),
                Margin = new Thickness(8, 0, 2, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(lockIcon, 2);
            grid.Children.Add(lockIcon);
        }

        return grid;
    }

    /// <summary>
    /// Unavailable templates are ignored. For others the preview, editor text, button highlight and
    /// lock or readiness state are updated in that order, and UpdateEntitlementState then refreshes
    /// the action buttons.
    /// </summary>
    private void SelectMessage(MessageTemplate template)
    {
        if (!template.IsAvailable)
            return;
        _selectedTemplate = template;
        PreviewMessageText.Text = template.Message;
        SelectedTemplateName.Text = template.Theme;
        UpdatePreviewDirection();
        // Replacing the editor text discards any custom edits made to the previously selected
        // template.
        UpdateAdvancedEditorText(template.Message);
        UpdateMessageButtonState();
        UpdateEntitlementState();
    }

    /// <summary>
    /// Restyles each button for four cases: selected or not, premium or basic. A selected basic
    /// button is filled with the accent colour and white text, while a selected premium button
    /// keeps a light background and a purple border.
    /// </summary>
    private void UpdateMessageButtonState()
    {
        foreach (var button in _messageButtons)
        {
            // MessageTemplate is a record, so this is value equality. A rebuilt template with
            // identical fields still counts as selected.
            var selected = Equals(button.Tag, _selectedTemplate);
            var template = (MessageTemplate)button.Tag;
            var accent = template.IsPremium ? "#7C3AED" : "#128C7E";
            var foreground = Brush(selected && !template.IsPremium ? "#FFFFFF" : template.IsPremium ? "#4C1D95" : "#075E54");
            button.Background = Brush(selected
                ? template.IsPremium ? "#F3EEFF" : accent
                : template.IsPremium ? "#FBF8FF" : "#FFFFFF");
            button.BorderBrush = Brush(selected ? accent : template.IsPremium ? "#DDD6FE" : "#CFE8DE");
            button.BorderThickness = new Thickness(1);
            button.Foreground = foreground;
            // The button's content is a grid of icons and text, so its foreground has to be pushed
            // down to each child explicitly.
            SetContentForeground(button.Content, foreground);
            button.Opacity = template.IsAvailable ? 1 : 0.58;
        }
    }

    /// <summary>
    /// Selection order: the preferred key if available, otherwise the first available non-premium
    /// template, otherwise any available template. For example, with keys A (premium) and B (basic)
    /// and no preferred key, B is chosen. With no templates at all, the previous selection and
    /// preview are left as they were.
    /// </summary>
    private void RebuildTemplateGallery(string? preferredKey = null)
    {
        var templates = BuildMessageTemplates();
        BuildMessageButtons(templates);
        UpdateLanguageButtonState();
        var selected = templates.FirstOrDefault(template => template.Key == preferredKey && template.IsAvailable)
            ?? templates.FirstOrDefault(template => template.IsAvailable && !template.IsPremium)
            ?? templates.FirstOrDefault(template => template.IsAvailable);
        if (selected is not null)
            SelectMessage(selected);
    }

    private void UpdateLanguageButtonState()
    {
        FrenchPreviewButton.Background = _previewArabic ? Brush("#F1F5F9") : Brush("#0B3B36");
        FrenchPreviewButton.Foreground = _previewArabic ? Brush("#475569") : Brush("#FFFFFF");
        ArabicPreviewButton.Background = _previewArabic ? Brush("#0B3B36") : Brush("#F1F5F9");
        ArabicPreviewButton.Foreground = _previewArabic ? Brush("#FFFFFF") : Brush("#475569");
    }

    private void UpdatePreviewDirection()
    {
        var flow = _previewArabic ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        PreviewMessageText.FlowDirection = flow;
        PreviewMessageText.TextAlignment = _previewArabic ? TextAlignment.Right : TextAlignment.Left;
        AdvancedEditorText.FlowDirection = flow;
        AdvancedEditorText.TextAlignment = _previewArabic ? TextAlignment.Right : TextAlignment.Left;
    }

    /// <summary>
    /// Locked templates show the overlay and disable editing and copying. Both locked and
    /// unavailable templates close the editor, and the readiness text explains which case applies.
    /// </summary>
    private void UpdateEntitlementState()
    {
        var isLocked = _selectedTemplate?.IsLocked == true;
        var unavailable = _selectedTemplate?.IsAvailable == false;
        PreviewLockedOverlay.Visibility = isLocked ? Visibility.Visible : Visibility.Collapsed;
        AdvancedEditorButton.IsEnabled = !isLocked && !unavailable;
        CopyMessageButton.IsEnabled = !isLocked && !unavailable;
        SendReadinessText.Text = isLocked
            ? _language.IsRightToLeft
                ? "هذا النموذج يتطلب تفعيل خدمة Premium Communications."
                : "Ce modèle nécessite le service Premium Communications."
            : unavailable
                ? _language["ExamTemplateNeedsUpcomingExam"]
                : _language.IsRightToLeft ? "الرسالة المعتمدة جاهزة للإرسال." : "Le message approuvé est prêt à être envoyé.";
        SendReadinessText.Visibility = Visibility.Visible;
        if (isLocked || unavailable)
            AdvancedEditorPanel.Visibility = Visibility.Collapsed;
        UpdateCommunicationAvailability();
    }

    /// <summary>
    /// The flag is raised around the assignment because setting Text fires TextChanged, which would
    /// otherwise copy the text straight back into the preview.
    /// </summary>
    private void UpdateAdvancedEditorText(string message)
    {
        _isUpdatingEditor = true;
        AdvancedEditorText.Text = message;
        _isUpdatingEditor = false;
    }

    /// <summary>
    /// Switching the preview language rebuilds every template in French while keeping the same
    /// template selected by key; clicking the active language does nothing.
    /// </summary>
    private void FrenchPreview_Click(object sender, RoutedEventArgs e)
    {
        if (!_previewArabic)
            return;
        var selectedKey = _selectedTemplate?.Key;
        _previewArabic = false;
        RebuildTemplateGallery(selectedKey);
    }

    /// <summary>
    /// Same as the French toggle but for Arabic; rebuilding also discards editor changes because
    /// SelectMessage reloads the rendered text.
    /// </summary>
    private void ArabicPreview_Click(object sender, RoutedEventArgs e)
    {
        if (_previewArabic)
            return;
        var selectedKey = _selectedTemplate?.Key;
        _previewArabic = true;
        RebuildTemplateGallery(selectedKey);
    }

    /// <summary>
    /// Toggles the editor only for a usable template. When opened, it focuses the text and puts the
    /// caret at the end.
    /// </summary>
    private void AdvancedEditor_Click(object sender, RoutedEventArgs e)
    {
        if (!CanUseSelectedTemplate())
            return;
        AdvancedEditorPanel.Visibility = AdvancedEditorPanel.Visibility == Visibility.Visible
            ? Visibility.Collapsed
            : Visibility.Visible;
        if (AdvancedEditorPanel.Visibility == Visibility.Visible)
        {
            AdvancedEditorText.Focus();
            AdvancedEditorText.CaretIndex = AdvancedEditorText.Text.Length;
        }
    }

    /// <summary>
    /// Copies user edits into the preview, which is the text actually sent. Programmatic updates
    /// and unusable templates are ignored.
    /// </summary>
    private void AdvancedEditorText_Changed(object sender, TextChangedEventArgs e)
    {
        if (_isUpdatingEditor || !CanUseSelectedTemplate())
            return;
        PreviewMessageText.Text = AdvancedEditorText.Text;
    }

    /// <summary>
    /// The export permission is demanded before copying; a denial closes the whole dialog through
    /// TryDemandExport.
    /// </summary>
    private void CopyMessage_Click(object sender, RoutedEventArgs e)
    {
        if (!CanUseSelectedTemplate())
            return;
        if (!TryDemandExport())
            return;
        if (!string.IsNullOrWhiteSpace(PreviewMessageText.Text))
            ClipboardService.TrySetText(PreviewMessageText.Text);
    }

    /// <summary>
    /// Walks panels recursively and recolours every TextBlock and PackIcon it finds; other element
    /// types are left as they are.
    /// </summary>
    private static void SetContentForeground(object? content, Brush foreground)
    {
        switch (content)
        {
            case TextBlock text:
                text.Foreground = foreground;
                break;
            case PackIcon icon:
                icon.Foreground = foreground;
                break;
            case Panel panel:
                foreach (var child in panel.Children)
                    SetContentForeground(child, foreground);
                break;
        }
    }

    /// <summary>
    /// Each recognised operator name maps to its own background, text and border colours; any other
    /// name, including an empty one, gets the neutral fallback.
    /// </summary>
    private void ApplyOperator(string operatorName)
    {
        OperatorText.Text = operatorName;
        var (background, text, border) = operatorName switch
        {
            "Djezzy" => ("#FEE2E2", "#DC2626", "#FCA5A5"),
            "Ooredoo" => ("#FFE4EC", "#E11D48", "#FDA4AF"),
            "Mobilis" => ("#DCFCE7", "#16A34A", "#86EFAC"),
            "Fixe Algerie Telecom" => ("#DBEAFE", "#2563EB", "#93C5FD"),
            _ => ("#F1F5F9", "#475569", "#CBD5E1")
        };
        OperatorBadge.Background = Brush(background);
        OperatorBadge.BorderBrush = Brush(border);
        OperatorBadge.BorderThickness = new Thickness(1);
        OperatorText.Foreground = Brush(text);
    }

    /// <summary>
    /// A new converter is created on each call. An invalid colour string makes ConvertFromString
    /// throw, and the cast assumes a solid colour.
    /// </summary>
    private static SolidColorBrush Brush(string hex) => (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;

    /// <summary>
    /// Works only when the button content is a StackPanel containing a TextBlock; otherwise the
    /// label is silently left unchanged.
    /// </summary>
    private static void SetButtonText(Button button, string text)
    {
        if (button.Content is StackPanel panel &&
            panel.Children.OfType<TextBlock>().FirstOrDefault() is { } textBlock)
        {
            textBlock.Text = text;
        }
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        // The permission is demanded before the empty-number check, so a denial closes the dialog
        // even when there is nothing to copy.
        if (TryDemandExport() && !string.IsNullOrWhiteSpace(_phone))
            ClipboardService.TrySetText(_phone);
    }

    /// <summary>
    /// Uses the export callback if one was given, otherwise the contact callback, and returns true
    /// when neither exists. Only UnauthorizedAccessException is treated as refusal and closes the
    /// window; any other exception propagates to the caller.
    /// </summary>
    private bool TryDemandExport()
    {
        try
        {
            (_demandExportOperation ?? _demandContactOperation)?.Invoke();
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            Close();
            return false;
        }
    }

    /// <summary>
    /// Both this handler and WhatsApp_Click restrict message routes to WhatsApp ones, on Windows or
    /// on the phone.
    /// </summary>
    private async void Message_Click(object sender, RoutedEventArgs e)
        => await BeginCommunicationAsync(
            CandidateCommunicationIntent.Message,
            IsWhatsAppMessageRoute);

    private async void WhatsApp_Click(object sender, RoutedEventArgs e)
        => await BeginCommunicationAsync(
            CandidateCommunicationIntent.Message,
            IsWhatsAppMessageRoute);

    /// <summary>
    /// SMS is a message intent too, so it also needs a usable template and a WhatsApp-format number
    /// before any route is considered.
    /// </summary>
    private async void Sms_Click(object sender, RoutedEventArgs e)
        => await BeginCommunicationAsync(
            CandidateCommunicationIntent.Message,
            route => route == CandidateCommunicationRoute.PhoneSms);

    /// <summary>
    /// A call accepts every call route the policy returns; the destination radio then decides which
    /// one is used.
    /// </summary>
    private async void Call_Click(object sender, RoutedEventArgs e)
        => await BeginCommunicationAsync(
            CandidateCommunicationIntent.Call,
            _ => true);

    /// <summary>
    /// Ignored while busy or when the student has no phone number. Local capabilities are re-probed
    /// so the route list matches the current state of this computer.
    /// </summary>
    private async Task BeginCommunicationAsync(
        CandidateCommunicationIntent intent,
        Func<CandidateCommunicationRoute, bool> routeFilter)
    {
        if (_destinationBusy || string.IsNullOrWhiteSpace(_phone))
            return;
        // Message intents need both a WhatsApp-format number and a usable template. Calls need
        // only the raw phone number.
        if (intent == CandidateCommunicationIntent.Message &&
            (string.IsNullOrWhiteSpace(_whatsAppNumber) || !CanUseSelectedTemplate()))
            return;

        RefreshLocalCapabilities();
        UpdateCapabilitySummary();
        var routes = CurrentRoutes(intent)
            .Where(routeFilter)
            .ToArray();
        // An empty list after filtering shows a reason in the progress area instead of doing
        // anything.
        if (routes.Length == 0)
        {
            ShowNoRouteMessage(intent);
            return;
        }

        // The checked destination wins when it offers a matching route; otherwise the policy's
        // first route is used and the radio is moved to match. For example, with the PC radio
        // checked and routes [PhoneCall, WindowsWhatsAppCall], the Windows call is chosen.
        var selectedRoute = PreferredRouteForSelectedDestination(routes) ?? routes[0];
        SelectDestinationForRoute(selectedRoute);
        SetDestinationBusy(true);
        try
        {
            await ExecuteRouteAsync(selectedRoute);
        }
        finally
        {
            // ExecuteRouteAsync may already have cleared the busy state, since phone launches
            // reset it in their own finally block, so it is cleared here only when still set.
            if (_destinationBusy)
                SetDestinationBusy(false);
        }
    }

    private static bool IsWhatsAppMessageRoute(CandidateCommunicationRoute route)
        => route is CandidateCommunicationRoute.WindowsWhatsAppMessage or
                    CandidateCommunicationRoute.PhoneWhatsAppMessage;

    /// <summary>
    /// Returns the first route, in policy order, on the checked side: phone or computer. It returns
    /// null when no radio is checked or the checked side has no route.
    /// </summary>
    private CandidateCommunicationRoute? PreferredRouteForSelectedDestination(
        IReadOnlyList<CandidateCommunicationRoute> routes)
    {
        var phoneSelected = PhoneDestinationRadio.IsChecked == true;
        var computerSelected = PcDestinationRadio.IsChecked == true;
        foreach (var route in routes)
        {
            if (phoneSelected && IsPhoneRoute(route))
                return route;
            if (computerSelected && !IsPhoneRoute(route))
                return route;
        }
        return null;
    }

    private void SelectDestinationForRoute(CandidateCommunicationRoute route)
    {
        if (IsPhoneRoute(route))
            PhoneDestinationRadio.IsChecked = true;
        else
            PcDestinationRadio.IsChecked = true;
    }

    /// <summary>
    /// All failures, whether from permission callbacks, WhatsApp detection or launching, are caught
    /// at the end and shown in the progress area instead of propagating.
    /// </summary>
    private async Task ExecuteRouteAsync(CandidateCommunicationRoute route)
    {
        try
        {
            // Capability availability is advisory. Obtain a fresh Windows/phone
            // capability view before opening any local application or relaying
            // a request through the mobile server.
            RefreshLocalCapabilities();
            if (IsPhoneRoute(route) && _mobileCompanionService is not null)
                await RefreshPhonePresenceAsync();

            // The fresh capability read above may remove the chosen route, for example when the
            // phone just stopped answering. In that case nothing is launched and the no-route
            // message is shown.
            var intent = IntentForRoute(route);
            if (!CurrentRoutes(intent).Contains(route))
            {
                UpdateCapabilitySummary();
                UpdateCommunicationAvailability();
                ShowNoRouteMessage(intent);
                return;
            }

            // The contact permission is demanded for every route; a refusal thrown here is caught
            // below and shown as a failure message.
            _demandContactOperation?.Invoke();
            // Payment reminders need the permission both when chosen and when sent. If it was lost
            // in between, the gallery is rebuilt without the financial template and nothing is
            // sent.
            if (intent == CandidateCommunicationIntent.Message &&
                IsFinancialTemplate(_selectedTemplate))
            {
                if (!_canManagePayments())
                {
                    RebuildTemplateGallery();
                    return;
                }
                _demandPaymentOperation?.Invoke();
            }
            // Keeps the progress area visible so phone launches can show their status text in it.
            HideRouteChoices(keepProgress: true);
            // Phone routes hand the channel name to the companion service, and only SMS and
            // WhatsApp messages carry the preview text. Windows routes open WhatsApp Desktop and
            // set DialogResult, which closes the window.
            switch (route)
            {
                case CandidateCommunicationRoute.PhoneCall:
                    await LaunchOnConnectedPhoneAsync("call", string.Empty);
                    break;
                case CandidateCommunicationRoute.PhoneSms:
                    await LaunchOnConnectedPhoneAsync("sms", SelectedWhatsAppMessage);
                    break;
                case CandidateCommunicationRoute.PhoneWhatsAppMessage:
                    await LaunchOnConnectedPhoneAsync("whatsapp", SelectedWhatsAppMessage);
                    break;
                case CandidateCommunicationRoute.PhoneWhatsAppCall:
                    await LaunchOnConnectedPhoneAsync("whatsapp_call", string.Empty);
                    break;
                case CandidateCommunicationRoute.WindowsWhatsAppMessage:
                    // Probes again right before launching. If WhatsApp is gone, the thrown
                    // exception lands in the catch below and the capability flag is already
                    // cleared.
                    EnsureWindowsWhatsAppAvailable();
                    OpenExternal(BuildWhatsAppDesktopUrl(true));
                    MessageWasSent = true;
                    LocallyLaunchedMessageChannel = CandidateCommunicationChannel.WhatsApp;
                    DialogResult = true;
                    break;
                case CandidateCommunicationRoute.WindowsWhatsAppCall:
                    EnsureWindowsWhatsAppAvailable();
                    // Opens the candidate's contact in WhatsApp Desktop; the call itself is started there.
                    OpenExternal(BuildWhatsAppDesktopUrl(false));
                    SelectedResult = _language.IsRightToLeft
                        ? "تم فتح جهة الاتصال في WhatsApp لإجراء المكالمة"
                        : "Contact WhatsApp ouvert pour appeler";
                    CallWasStarted = true;
                    DialogResult = true;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(route), route, null);
            }
        }
        catch (Exception ex)
        {
            RefreshLocalCapabilities();
            UpdateCapabilitySummary();
            UpdateCommunicationAvailability();
            DestinationProgress.Text = MobileCompanionFailurePolicy.Message(
                (ex as MobileCompanionException)?.Code ?? "unavailable",
                _language.IsRightToLeft);
            DestinationProgress.Foreground = Brush("#B42318");
            DestinationProgress.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Clears the cached flag before throwing so the next summary refresh stops offering the
    /// Windows routes.
    /// </summary>
    private void EnsureWindowsWhatsAppAvailable()
    {
        if (WindowsCommunicationCapabilityDetector.IsWhatsAppInstalled())
            return;
        _isWhatsAppInstalled = false;
        throw new InvalidOperationException(_language.IsRightToLeft
            ? "WhatsApp لم يعد متاحاً على هذا الكمبيوتر. اختر الهاتف إن كان متصلاً."
            : "WhatsApp n’est plus disponible sur cet ordinateur. Choisissez le téléphone s’il est connecté.");
    }

    private string BuildWhatsAppDesktopUrl(bool includeMessage)
    {
        var message = includeMessage ? SelectedWhatsAppMessage : string.Empty;
        return string.IsNullOrWhiteSpace(message)
            ? $"whatsapp://send?phone={_whatsAppNumber}"
            : $"whatsapp://send?phone={_whatsAppNumber}&text={Uri.EscapeDataString(message)}";
    }

    /// <summary>
    /// Combines the local WhatsApp flag with the phone flags and passes them through
    /// _phoneSelection, so its state for the current selection applies to every route decision.
    /// </summary>
    private CandidateCommunicationCapabilities CurrentCapabilities()
        => _phoneSelection.ContactCapabilities(new CandidateCommunicationCapabilities(
            _isWhatsAppInstalled,
            _phoneAvailable,
            _phoneCanCall,
            _phoneCanSms,
            _phoneCanWhatsApp));

    /// <summary>
    /// Every button and every launch check asks the shared route policy with the same capability
    /// snapshot, so enabling and executing agree.
    /// </summary>
    private IReadOnlyList<CandidateCommunicationRoute> CurrentRoutes(
        CandidateCommunicationIntent intent)
        => CandidateCommunicationRoutePolicy.AvailableRoutes(intent, CurrentCapabilities());

    private void RefreshLocalCapabilities()
        => _isWhatsAppInstalled = WindowsCommunicationCapabilityDetector.IsWhatsAppInstalled();

    /// <summary>
    /// The phone card shows one of three states: contact denied, unavailable with a reason tooltip,
    /// or available with its delivery mode and the actions the phone reported.
    /// </summary>
    private void UpdateCapabilitySummary()
    {
        // The action selector remains visible. A relationship or presence defect
        // must not hide the local WhatsApp capability or make the communication
        // dialog look unavailable.
        DestinationChooser.Visibility = Visibility.Visible;
        PcDestinationHint.Text = _isWhatsAppInstalled
            ? _language.IsRightToLeft ? "WhatsApp مثبّت · موصى به للرسائل" : "WhatsApp installé · recommandé"
            : _language.IsRightToLeft ? "WhatsApp غير مثبّت" : "WhatsApp non installé";

        if (_phoneSelection.ContactDenied)
        {
            PhoneDestinationTitle.Text = _selectedPhoneTarget?.DeviceLabel ?? "PribeVo Mobile";
            PhoneDestinationDetail.Text = _language.IsRightToLeft
                ? "مرتبط · التواصل غير مصرح به"
                : "Associé · contact non autorisé";
            PhoneDestinationDetail.ToolTip = MobileCompanionFailurePolicy.Message(
                "candidate_not_authorized",
                _language.IsRightToLeft);
        }
        else if (!_phoneAvailable)
        {
            PhoneDestinationTitle.Text = _selectedPhoneTarget?.DeviceLabel ?? "PribeVo Mobile";
            PhoneDestinationDetail.Text = CandidatePhonePresencePresentation.UnavailableDetail(
                _language.IsRightToLeft,
                paired: _selectedPhoneTarget is not null);
            PhoneDestinationDetail.ToolTip = string.IsNullOrWhiteSpace(_phoneUnavailableDetail)
                ? CandidatePhonePresencePresentation.UnavailableHint(
                    _language.IsRightToLeft,
                    paired: _selectedPhoneTarget is not null)
                : _phoneUnavailableDetail;
        }
        else
        {
            PhoneDestinationTitle.Text = _phoneDeviceLabel;
            // Lists only the actions the phone reported, for example "appel · SMS"; when none are
            // reported, the text says no action is available.
            var actions = new List<string>(3);
            if (_phoneCanCall)
                actions.Add(_language.IsRightToLeft ? "اتصال" : "appel");
            if (_phoneCanSms)
                actions.Add("SMS");
            if (_phoneCanWhatsApp)
                actions.Add("WhatsApp");
            var actionSummary = actions.Count == 0
                ? _language.IsRightToLeft ? "لا توجد إجراءات متاحة" : "aucune action disponible"
                : string.Join(" · ", actions);
            var deliveryLabel = CandidatePhonePresencePresentation.DeliveryLabel(
                _language.IsRightToLeft,
                _phoneUsesNotificationDelivery);
            PhoneDestinationDetail.Text = deliveryLabel + " · " + actionSummary;
            PhoneDestinationDetail.ToolTip = FriendlyPhonePlatform(_phonePlatform) + " · " +
                                             CandidatePhonePresencePresentation.DeliveryHint(
                                                 _language.IsRightToLeft,
                                                 _phoneUsesNotificationDelivery);
        }

        // The phone counts as usable only when contact is not denied, presence succeeded, and at
        // least one phone action is supported. UpdateDestinationPathVisual and SetDestinationBusy
        // repeat this condition.
        var phoneUsable = !_phoneSelection.ContactDenied && _phoneAvailable &&
                          (_phoneCanCall || _phoneCanSms || _phoneCanWhatsApp);
        PcDestinationRadio.IsEnabled = _isWhatsAppInstalled && !_destinationBusy;
        PhoneDestinationRadio.IsEnabled = phoneUsable && !_destinationBusy;
        PhoneTargetCombo.IsEnabled = !_destinationBusy;
        var pcSelected = PcDestinationRadio.IsChecked == true && _isWhatsAppInstalled;
        var phoneSelected = PhoneDestinationRadio.IsChecked == true && phoneUsable;
        // When neither checked radio is usable, the computer is preferred if WhatsApp is
        // installed, otherwise the phone if it is usable. When contact is denied, the current
        // choice is kept so the denial status stays visible.
        if (!pcSelected && !phoneSelected && !_phoneSelection.ContactDenied)
        {
            PcDestinationRadio.IsChecked = _isWhatsAppInstalled;
            PhoneDestinationRadio.IsChecked = !_isWhatsAppInstalled && phoneUsable;
        }
        UpdateDestinationStatus();
        UpdateDestinationActionLabel();
        UpdateDestinationPathVisual();
    }

    /// <summary>
    /// Keeps the status text, main button label and button enablement in step with whichever
    /// destination the user picks.
    /// </summary>
    private void DestinationRadio_Checked(object? sender, RoutedEventArgs e)
    {
        UpdateDestinationStatus();
        UpdateDestinationActionLabel();
        UpdateCommunicationAvailability();
    }

    /// <summary>
    /// The recheck button appears only after a contact denial. The status is chosen in order:
    /// denial on the selected phone, WhatsApp ready on the computer, phone connected or reachable
    /// by notification, or nothing ready, where a selected phone is reported as not responding.
    /// </summary>
    private void UpdateDestinationStatus()
    {
        RecheckPhoneContactButton.Visibility = _phoneSelection.ContactDenied
            ? Visibility.Visible
            : Visibility.Collapsed;
        RecheckPhoneContactButton.IsEnabled = !_destinationBusy;
        if (PhoneDestinationRadio.IsChecked == true && _phoneSelection.ContactDenied)
        {
            DestinationStatus.Text = _language.IsRightToLeft ? "التواصل غير مصرح به" : "Contact non autorisé";
            DestinationStatus.Foreground = Brush("#B42318");
        }
        else if (PcDestinationRadio.IsChecked == true && _isWhatsAppInstalled)
        {
            DestinationStatus.Text = _language.IsRightToLeft ? "WhatsApp جاهز" : "WhatsApp prêt";
            DestinationStatus.Foreground = Brush("#168567");
        }
        else if (_phoneAvailable)
        {
            DestinationStatus.Text = _phoneUsesNotificationDelivery
                ? _language.IsRightToLeft ? "متاح عبر الإشعارات" : "Disponible par notification"
                : _language.IsRightToLeft ? "الهاتف متصل" : "Téléphone connecté";
            DestinationStatus.Foreground = Brush("#168567");
        }
        else if (PcDestinationRadio.IsChecked == true && _isWhatsAppInstalled)
        {
            DestinationStatus.Text = _language.IsRightToLeft ? "WhatsApp جاهز" : "WhatsApp prêt";
            DestinationStatus.Foreground = Brush("#168567");
        }
        else
        {
            DestinationStatus.Text = _language.IsRightToLeft ? "لا توجد وسيلة جاهزة" : "Aucun appareil prêt";
            if (_selectedPhoneTarget is not null)
                DestinationStatus.Text = _language.IsRightToLeft ? "الهاتف لا يستجيب" : "Téléphone sans réponse";
            DestinationStatus.Foreground = Brush("#925E14");
        }
    }

    /// <summary>
    /// The main message button label follows the checked destination, with a neutral label when
    /// neither radio is checked.
    /// </summary>
    private void UpdateDestinationActionLabel()
    {
        var label = PhoneDestinationRadio.IsChecked == true
            ? _language.IsRightToLeft ? "إرسال عبر الهاتف" : "Envoyer via le téléphone"
            : PcDestinationRadio.IsChecked == true
                ? _language.IsRightToLeft ? "فتح WhatsApp" : "Ouvrir WhatsApp"
                : _language.IsRightToLeft ? "إرسال رسالة" : "Envoyer un message";
        SetButtonText(WhatsAppButton, label);
    }

    /// <summary>
    /// The chooser border has three colours: one when any usable path exists, one for checking or a
    /// phone that answered without usable actions, and a default. A separate colour overrides them
    /// when the selected phone is denied contact.
    /// </summary>
    private void UpdateDestinationPathVisual(bool isChecking = false)
    {
        var phoneUsable = !_phoneSelection.ContactDenied && _phoneAvailable &&
                          (_phoneCanCall || _phoneCanSms || _phoneCanWhatsApp);
        var hasUsablePath = _isWhatsAppInstalled || phoneUsable;
        var phoneNeedsAttention = _phoneAvailable && !phoneUsable;
        var chooserBorder = hasUsablePath
            ? "#C8D8E4"
            : isChecking || phoneNeedsAttention ? "#D7B158" : "#D8E2EC";
        DestinationChooser.BorderBrush = Brush(
            PhoneDestinationRadio.IsChecked == true && _phoneSelection.ContactDenied
                ? "#E9B7B1"
                : chooserBorder);
        DestinationChooser.BorderThickness = new Thickness(1);
    }

    /// <summary>
    /// Applies background, border and opacity to a capability card, then sets its badge text and
    /// colours through SetCapabilityBadge.
    /// </summary>
    private static void SetCapabilityCardState(
        Border card,
        Border badge,
        TextBlock text,
        string value,
        string cardBackground,
        string cardBorder,
        string badgeBackground,
        string foreground,
        double opacity = 1)
    {
        card.Background = Brush(cardBackground);
        card.BorderBrush = Brush(cardBorder);
        card.BorderThickness = new Thickness(1);
        card.Opacity = opacity;
        SetCapabilityBadge(badge, text, value, badgeBackground, foreground);
    }

    private static void SetCapabilityBadge(
        Border badge,
        TextBlock text,
        string value,
        string background,
        string foreground)
    {
        badge.Background = Brush(background);
        text.Text = value;
        text.Foreground = Brush(foreground);
    }

    /// <summary>
    /// Matching ignores case and surrounding spaces, so " IOS " gives iPhone. Unknown platforms get
    /// a generic word for phone in the UI language.
    /// </summary>
    private string FriendlyPhonePlatform(string platform) => platform.Trim().ToLowerInvariant() switch
    {
        "ios" or "iphone" => "iPhone",
        "android" or "expo" => "Android",
        _ => _language.IsRightToLeft ? "هاتف" : "Téléphone"
    };

    /// <summary>
    /// IsInitialized guards against calls made before the window's controls have finished
    /// initialising.
    /// </summary>
    private void UpdateCommunicationAvailability()
    {
        if (!IsInitialized)
            return;

        // SMS is counted among message routes here, so it also needs a usable template and a
        // WhatsApp-format number.
        var templates = CanUseSelectedTemplate() && !string.IsNullOrWhiteSpace(_whatsAppNumber)
            ? CurrentRoutes(CandidateCommunicationIntent.Message)
            : [];
        var callRoutes = !string.IsNullOrWhiteSpace(_phone)
            ? CurrentRoutes(CandidateCommunicationIntent.Call)
            : [];

        var messageRoutes = templates.Where(IsWhatsAppMessageRoute).ToArray();
        var smsAvailable = templates.Contains(CandidateCommunicationRoute.PhoneSms);
        // Actions are blocked only when the phone is the checked destination and contact is
        // denied; with the computer checked, the call and WhatsApp buttons stay usable.
        var selectedPhoneUnavailable = PhoneDestinationRadio.IsChecked == true && _phoneSelection.ContactDenied;
        CallButton.IsEnabled = !_destinationBusy && !selectedPhoneUnavailable && callRoutes.Count > 0;
        SmsButton.IsEnabled = !_destinationBusy && !selectedPhoneUnavailable && smsAvailable;
        WhatsAppButton.IsEnabled = !_destinationBusy && !selectedPhoneUnavailable && messageRoutes.Length > 0;
        CallButton.ToolTip = callRoutes.Count > 0
            ? RouteCountHint(CandidateCommunicationIntent.Call, callRoutes.Count)
            : _language.IsRightToLeft
                ? "ثبّت WhatsApp على Windows أو صِل هاتف PribeVo Mobile."
                : "Installez WhatsApp sur Windows ou connectez PribeVo Mobile.";
        SmsButton.ToolTip = smsAvailable
            ? _language.IsRightToLeft
                ? "إرسال SMS عبر الهاتف المتصل."
                : "Envoyer un SMS via le téléphone connecté."
            : _language.IsRightToLeft
                ? "يتطلب SMS هاتف PribeVo Mobile متصلاً."
                : "Le SMS nécessite un téléphone PribeVo Mobile connecté.";
        WhatsAppButton.ToolTip = messageRoutes.Length > 0
            ? RouteCountHint(CandidateCommunicationIntent.Message, messageRoutes.Length)
            : _language.IsRightToLeft
                ? "لا توجد وسيلة مراسلة متاحة حالياً."
                : "Aucun moyen d’envoi n’est disponible actuellement.";
        // After a denial, the SMS tooltip always shows the reason, because SMS exists only on the
        // phone. The call and WhatsApp tooltips change only when the phone is the selected
        // destination.
        if (_phoneSelection.ContactDenied)
        {
            var reason = MobileCompanionFailurePolicy.Message("candidate_not_authorized",
                _language.IsRightToLeft);
            SmsButton.ToolTip = reason;
            if (selectedPhoneUnavailable)
            {
                CallButton.ToolTip = reason;
                WhatsAppButton.ToolTip = reason;
            }
        }
    }

    /// <summary>
    /// The text depends only on the count: exactly one route opens directly, and larger counts are
    /// quoted in the sentence, for example "Choisissez parmi 2 options disponibles."
    /// </summary>
    private string RouteCountHint(
        CandidateCommunicationIntent intent,
        int count)
    {
        if (_language.IsRightToLeft)
            return count == 1
                ? "سيتم فتح الوسيلة الوحيدة المتاحة مباشرة."
                : $"اختر واحدة من {count} وسائل متاحة.";
        return count == 1
            ? "L’unique option disponible sera ouverte directement."
            : $"Choisissez parmi {count} options disponibles.";
    }

    /// <summary>
    /// Picks the reason in order: contact denied on the selected phone; no phone selected or the
    /// phone is available, where the text depends on whether a message or a call was asked for; or
    /// a paired phone that did not respond.
    /// </summary>
    private void ShowNoRouteMessage(CandidateCommunicationIntent intent)
    {
        HideRouteChoices(keepProgress: true);
        DestinationProgress.Text = _phoneSelection.ContactDenied && PhoneDestinationRadio.IsChecked == true
            ? MobileCompanionFailurePolicy.Message(
                "candidate_not_authorized",
                _language.IsRightToLeft)
            : _selectedPhoneTarget is null || _phoneAvailable
                ? intent == CandidateCommunicationIntent.Message
                    ? _language.IsRightToLeft
                        ? "لا توجد وسيلة مراسلة متاحة. افتح PribeVo Mobile أو ثبّت WhatsApp على Windows."
                        : "Aucun moyen d’envoi disponible. Ouvrez PribeVo Mobile ou installez WhatsApp sur Windows."
                    : _language.IsRightToLeft
                        ? "لا توجد وسيلة اتصال متاحة. ثبّت WhatsApp على Windows أو افتح PribeVo Mobile على الهاتف."
                        : "Aucun moyen d’appel disponible. Installez WhatsApp sur Windows ou ouvrez PribeVo Mobile sur le téléphone."
                : _language.IsRightToLeft
                    ? "الهاتف مرتبط لكنه لم يستجب. تحقق من اتصاله بالإنترنت."
                    : "Téléphone associé, mais sans réponse. Vérifiez sa connexion Internet.";
        DestinationProgress.Foreground = Brush("#B45309");
        DestinationProgress.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Restores the default chooser title and, unless keepProgress is set, hides any progress or
    /// error text.
    /// </summary>
    private void HideRouteChoices(bool keepProgress = false)
    {
        DestinationTitle.Text = _language.IsRightToLeft
            ? "اختر مكان تنفيذ العملية"
            : "Choisir où exécuter l’action";
        if (!keepProgress)
            DestinationProgress.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Routes not listed here are treated as computer routes, both by
    /// PreferredRouteForSelectedDestination and SelectDestinationForRoute.
    /// </summary>
    private static bool IsPhoneRoute(CandidateCommunicationRoute route)
        => route is CandidateCommunicationRoute.PhoneCall or
           CandidateCommunicationRoute.PhoneSms or
           CandidateCommunicationRoute.PhoneWhatsAppMessage or
           CandidateCommunicationRoute.PhoneWhatsAppCall;

    /// <summary>
    /// Every route not listed as a call maps to the message intent, so SMS and both WhatsApp
    /// message routes are message routes.
    /// </summary>
    private static CandidateCommunicationIntent IntentForRoute(CandidateCommunicationRoute route)
        => route is CandidateCommunicationRoute.PhoneCall or
           CandidateCommunicationRoute.PhoneWhatsAppCall or
           CandidateCommunicationRoute.WindowsWhatsAppCall
            ? CandidateCommunicationIntent.Call
            : CandidateCommunicationIntent.Message;

    /// <summary>
    /// Snapshots the target and selection first, so a response is applied only to the phone it was
    /// sent to. It returns silently without a service, target or selection, or when contact is
    /// already denied.
    /// </summary>
    private async Task LaunchOnConnectedPhoneAsync(string channel, string message)
    {
        var target = _selectedPhoneTarget;
        var selection = _phoneSelection.Capture();
        if (_mobileCompanionService is null || target is null || selection is null || _phoneSelection.ContactDenied)
            return;

        SetDestinationBusy(true);
        try
        {
            DestinationProgress.Text = _language.IsRightToLeft
                ? _phoneUsesNotificationDelivery
                    ? "جارٍ إرسال إشعار آمن إلى الهاتف…"
                    : "جارٍ إرسال الطلب الآمن إلى الهاتف…"
                : _phoneUsesNotificationDelivery
                    ? "Envoi d’une notification sécurisée au téléphone…"
                    : "Envoi sécurisé vers le téléphone…";
            DestinationProgress.Foreground = Brush("#47637A");
            DestinationProgress.Visibility = Visibility.Visible;
            // Queues the request for this student on the chosen phone, then polls it once a second
            // until its expiry time passes.
            var request = await _mobileCompanionService.QueueAsync(
                _student.Id,
                channel,
                message,
                target,
                _lifetimeCts.Token);

            while (DateTime.UtcNow < request.ExpiresOnUtc)
            {
                var current = await _mobileCompanionService.GetRequestAsync(request.Id, _lifetimeCts.Token);
                // A request that vanished from the server is reported with the not_found code.
                if (current is null)
                    throw new MobileCompanionException("not_found",
                        "The mobile request is no longer available.");

                // Statuses are compared trimmed and lower-cased, so " Launched " counts as
                // launched.
                var status = current.Status.Trim().ToLowerInvariant();
                switch (status)
                {
                    case "accepted":
                    case "opened":
                        DestinationProgress.Text = _language.IsRightToLeft
                            ? "تم تأكيد الطلب على الهاتف. جارٍ فتح التطبيق…"
                            : "Demande confirmée sur le téléphone. Ouverture en cours…";
                        break;
                    case "launched":
                    case "completed":
                        DestinationProgress.Text = _language.IsRightToLeft
                            ? "تم فتح العملية على الهاتف المتصل."
                            : "Action ouverte sur le téléphone connecté.";
                        DestinationProgress.Foreground = Brush("#168567");
                        // The short pause leaves the success text on screen before DialogResult
                        // closes the window; cancellation during the pause returns quietly.
                        await Task.Delay(350, _lifetimeCts.Token);
                        DialogResult = true;
                        return;
                    case "rejected":
                    case "cancelled":
                        throw new MobileCompanionException(status,
                            _language.IsRightToLeft ? "ألغى المستخدم العملية على الهاتف." : "L’action a été annulée sur le téléphone.");
                    case "failed":
                        throw new MobileCompanionException(status,
                            _language.IsRightToLeft ? "تعذر فتح العملية على الهاتف." : "Impossible d’ouvrir l’action sur le téléphone.");
                    case "expired":
                        throw new MobileCompanionException(status,
                            _language.IsRightToLeft ? "انتهت مهلة التأكيد على الهاتف." : "Le délai de confirmation sur le téléphone a expiré.");
                    // Any unrecognised status is treated as still pending, and polling continues
                    // until the expiry time.
                    default:
                        DestinationProgress.Text = _language.IsRightToLeft
                            ? _phoneUsesNotificationDelivery
                                ? "تم إرسال الإشعار. بانتظار التأكيد على الهاتف…"
                                : "بانتظار التأكيد على الهاتف…"
                            : _phoneUsesNotificationDelivery
                                ? "Notification envoyée. En attente de confirmation…"
                                : "En attente de confirmation sur le téléphone…";
                        break;
                }

                await Task.Delay(1000, _lifetimeCts.Token);
            }

            // Reached only when polling ran past ExpiresOnUtc without a final status.
            throw new MobileCompanionException("expired",
                _language.IsRightToLeft ? "انتهت مهلة التأكيد على الهاتف." : "Le délai de confirmation sur le téléphone a expiré.");
        }
        catch (OperationCanceledException) when (_lifetimeCts.IsCancellationRequested)
        {
            return;
        }
        catch (Exception ex)
        {
            // A response for a stale relationship must not rewrite the
            // capabilities of the currently selected phone.
            if (!_phoneSelection.IsCurrent(selection))
                return;
            // Only MobileCompanionException carries a code; any other failure is reported as
            // "unavailable".
            var code = (ex as MobileCompanionException)?.Code ?? "unavailable";
            if (code == "candidate_not_authorized")
            {
                // Records the denial for this selection, which disables phone routes until
                // RecheckPhoneContact_Click clears it.
                _phoneSelection.DenyContact(selection);
                UpdateCapabilitySummary();
                UpdateCommunicationAvailability();
            }
            // The delivery mode is read before ApplyPhoneUnavailableState clears it, so the
            // offline message can still say whether notifications were in use.
            var phoneOffline = MobileCompanionFailurePolicy.IsPhoneOffline(code);
            var wasNotification = _phoneUsesNotificationDelivery;
            if (phoneOffline)
                ApplyPhoneUnavailableState();
            DestinationProgress.Text = phoneOffline
                ? _language.IsRightToLeft
                    ? wasNotification
                        ? "الهاتف غير متاح عبر الإشعارات حالياً. يمكنك المتابعة من هذا الكمبيوتر."
                        : "الهاتف لم يعد متصلاً. يمكنك المتابعة من هذا الكمبيوتر."
                    : wasNotification
                        ? "Le téléphone n’est pas disponible par notification. Vous pouvez continuer depuis cet ordinateur."
                        : "Le téléphone n’est plus connecté. Vous pouvez continuer depuis cet ordinateur."
                : MobileCompanionFailurePolicy.Message(code, _language.IsRightToLeft);
            DestinationProgress.Foreground = Brush("#B42318");
            DestinationProgress.Visibility = Visibility.Visible;
        }
        finally
        {
            // Always leaves the busy state, even on success, and re-runs the entitlement state so
            // the action buttons match the template and route state again.
            SetDestinationBusy(false);
            UpdateEntitlementState();
        }
    }

    /// <summary>
    /// Stores the flag and disables the copy button, destination radios, target picker and recheck
    /// button while busy. When not busy, each control follows its usual condition, such as the
    /// phone radio needing a usable phone.
    /// </summary>
    private void SetDestinationBusy(bool busy)
    {
        _destinationBusy = busy;
        CopyButton.IsEnabled = !busy;
        PcDestinationRadio.IsEnabled = !busy && _isWhatsAppInstalled;
        PhoneDestinationRadio.IsEnabled = !busy && !_phoneSelection.ContactDenied &&
                                          _phoneAvailable &&
                                          (_phoneCanCall || _phoneCanSms || _phoneCanWhatsApp);
        PhoneTargetCombo.IsEnabled = !busy;
        RecheckPhoneContactButton.IsEnabled = !busy;
        UpdateDestinationStatus();
        UpdateCommunicationAvailability();
    }

    /// <summary>
    /// Clears the contact denial held in _phoneSelection and hides old progress, then runs a fresh
    /// presence check for the selected phone. Nothing is sent to the phone.
    /// </summary>
    private async void RecheckPhoneContact_Click(object sender, RoutedEventArgs e)
    {
        if (_destinationBusy || _selectedPhoneTarget is null || _mobileCompanionService is null)
            return;

        _phoneSelection.RecheckContact();
        DestinationProgress.Visibility = Visibility.Collapsed;
        BeginPhonePresenceCheck();
        UpdateDestinationStatus();
        await RefreshPhonePresenceAsync();
    }

    /// <summary>
    /// Tries each URL through the shell, stops at the first that starts, and rethrows the last
    /// error when all fail. With no URLs it does nothing.
    /// </summary>
    private static void OpenExternal(params string[] urls)
    {
        Exception? lastError = null;
        foreach (var url in urls)
        {
            try
            {
                Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
                return;
            }
            catch (Exception exception)
            {
                lastError = exception;
            }
        }
        if (lastError is not null)
            throw lastError;
    }

    /// <summary>
    /// A template is usable when it is available and not locked; the payment reminder also needs
    /// the payment permission at the moment of the check.
    /// </summary>
    private bool CanUseSelectedTemplate()
        => (_selectedTemplate?.CanUse() ?? false) &&
           (!IsFinancialTemplate(_selectedTemplate) || _canManagePayments());

    /// <summary>
    /// Payment reminders are recognised only by this key, compared without regard to case.
    /// </summary>
    private static bool IsFinancialTemplate(MessageTemplate? template)
        => string.Equals(template?.Key, "payment-reminder", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Theme is the display name and Message the rendered text. Key is the catalog code that keeps
    /// a selection across rebuilds and identifies payment reminders.
    /// </summary>
    private sealed record MessageTemplate(
        string Theme,
        string Message,
        PackIconKind Icon,
        bool IsAvailable,
        bool IsPremium,
        bool IsLocked,
        string Key)
    {
        public bool CanUse() => IsAvailable && !IsLocked;
    }
}
