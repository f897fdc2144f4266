/*
 * The window watches phone document transfers for the signed-in shell and shows them in the
 * transfer activity panel. It reads a ready phone batch automatically only when doing so will not
 * disturb a visible modal window, or when the only visible modal is the candidate editor the batch
 * was routed to. ObserveTransfers rebinds the service and shell events and a one-second background
 * timer whenever the shell changes. Each tick calls TryReadNextPhoneTransfer, which claims one
 * unread batch and hands it to HandleMobileDocumentCaptureAsync. The constructor starts a
 * 30-second session lock timer and hooks input preprocessing, and OnPreviewKeyDown maps the user's
 * shortcut profile to shell actions.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using PribeVo.App.Services;
using PribeVo.App.ViewModels;
using PribeVo.App.Views;
using PribeVo.Core.Intelligence.Documents;
using PribeVo.Core.Services;


namespace PribeVo.App
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The shell whose capture service and property events are subscribed. Callbacks compare
        /// against it by reference so that events from a replaced shell are ignored.
        /// </summary>
        private ShellViewModel? _transferShell;
        private MobileTransferActivityViewModel? _transferActivity;
        private DispatcherTimer? _transferProgressTimer;
        private const double PreferredShellMinimumWidth = 1480d;
        private const double PreferredShellMinimumHeight = 860d;
        private const double PreferredLoginMinimumWidth = 1080d;
        private const double PreferredLoginMinimumHeight = 700d;
        private const double PermissionsCompactWorkspaceWidth = 760d;
        private ShellViewModel? _observedShell;
        private LoginViewModel? _observedLogin;
        private DispatcherTimer? _urgentAlertTimer;
        private bool _isCheckingUrgentAlerts;
        private AlertPopupWindow? _activeAlertPopup;
        private ContextMenu? _activeEntityContextMenu;
        private bool _loginLanguageTransitionInProgress;
        private bool _passwordVisibilityTransitionInProgress;
        private readonly DispatcherTimer _sessionLockTimer;
        private bool _shortcutToastScheduled;
        private bool _shortcutToastVisible;
        private bool _isOpeningMobileDocumentCapture;
        private bool? _isPermissionsCompactLayout;
        private int _lastMobileDocumentCaptureCount;
        private bool _syncingNavigationSelection;
        private KeyboardShortcutProfile? _shortcutProfile;

        /// <summary>
        /// Routes capture item ids to candidate editor drafts. Find looks a draft up from a batch's
        /// item ids, and the draft is removed once its suggestions are applied.
        /// </summary>
        private readonly CandidatePhoneCaptureRoute<CandidatePhoneDraft> _candidatePhoneRoutes = new();

        /// <summary>
        /// A draft is live only while its dialog is visible and still bound to the same view model.
        /// If the dialog now shows another record, DataContext differs and the draft is treated as
        /// stale.
        /// </summary>
        private static bool IsActiveCandidatePhoneDraft(StudentEditDialog owner, StudentEditViewModel model)
        {
            return owner.IsVisible && owner.DataContext == model;
        }

        /// <summary>
        /// Besides being live, the editor must accept OCR and must not itself own a visible window,
        /// so a nested dialog opened from the editor blocks automatic reading.
        /// </summary>
        private static bool CanReadCandidatePhoneDraft(CandidatePhoneDraft draft)
        {
            return IsActiveCandidatePhoneDraft(draft.Owner, draft.Model)
                && draft.Model.CanStartOcr
                // Phone OCR must never steal a computer operator's foreground attention.
                // Modal dialogs remain protected.
                && !draft.Owner.OwnedWindows.Cast<Window>().Any(window => window.IsVisible);
        }

        /// <summary>
        /// With no visible owned windows, any batch may be read. Otherwise every visible owned
        /// window must be the routed draft's editor. For example, an editor plus an unrelated
        /// confirmation dialog fails the All check and returns false.
        /// </summary>
        private bool CanAutomaticallyReadPhoneBatch(IReadOnlyList<MobileDocumentCaptureItem> items)
        {
            var modalWindows = OwnedWindows.Cast<Window>().Where(window => window.IsVisible).ToArray();
            if (modalWindows.Length == 0)
            {
                return true;
            }
            var draft = _candidatePhoneRoutes.Find(items.Select(item => item.Id));
            // A modal window is often generic. Full analysis may rebind only when the
            // open window is already the exact durable-session editor being filled.
            return draft is not null
                && CanReadCandidatePhoneDraft(draft)
                && modalWindows.All(window => ReferenceEquals(window, draft.Owner));
        }

        /// <summary>
        /// Only a null read result yields Failed. Losing the target at any point yields
        /// ReviewRequired, and so does success, because suggestions still need review in the
        /// editor.
        /// </summary>
        private async Task<MobileDocumentCaptureProcessingState> AnalyzePhoneDocumentsIntoCandidateDraftAsync(
            ShellViewModel shell,
            CandidatePhoneDraft draft,
            IReadOnlyList<MobileDocumentCaptureStagedItem> stagedItems)
        {
            // This is rechecked after every await, because the operator can close the editor,
            // rebind it, or switch shells while a file is being read.
            bool IsSafeCurrentTarget()
            {
                return shell == _transferShell
                    && IsActiveCandidatePhoneDraft(draft.Owner, draft.Model)
                    && draft.Model.CanStartOcr;
            }
            if (!IsSafeCurrentTarget())
            {
                return MobileDocumentCaptureProcessingState.ReviewRequired;
            }

            // The first staged item names the analysis, so the list must contain at least one
            // item; an empty list would throw at index zero.
            var sourceName = Path.GetFileName(stagedItems[0].LocalPath);
            draft.Model.BeginOcrAnalysis(sourceName, stagedItems[0].LocalPath);
            try
            {
                var documents = new List<DocumentAnalysisResult>();
                foreach (var item in stagedItems)
                {
                    if (!IsSafeCurrentTarget())
                    {
                        return MobileDocumentCaptureProcessingState.ReviewRequired;
                    }
                    // Per-file failure popups are suppressed; a single batch-level failure message
                    // is set on the model instead.
                    var result = await ReadCandidateDocumentAsync(
                        shell,
                        item.LocalPath,
                        CandidateDocumentImageSource.PhoneCapture,
                        showReadFailure: false,
                        messageOwner: draft.Owner);
                    if (!IsSafeCurrentTarget())
                    {
                        return MobileDocumentCaptureProcessingState.ReviewRequired;
                    }
                    // One unreadable page aborts the whole batch, so no partial suggestions are
                    // applied.
                    if (result is null)
                    {
                        draft.Model.FailOcrAnalysis(shell.Language["PhoneDocumentBatchReadFailed"]);
                        return MobileDocumentCaptureProcessingState.Failed;
                    }
                    documents.Add(result.Analysis);
                }

                // All page results are applied together against the draft's baseline, so
                // suggestions reflect every page at once.
                draft.Model.ApplyPhoneOcrSuggestions(
                    documents,
                    draft.Baseline,
                    Path.GetFileName(stagedItems[0].LocalPath));
                // Reaching the editor is still a reviewable outcome, not an OCR signal.
                _candidatePhoneRoutes.Remove(draft);
                return MobileDocumentCaptureProcessingState.ReviewRequired;
            }
            catch
            {
                if (IsSafeCurrentTarget())
                {
                    draft.Model.FailOcrAnalysis();
                }
                throw;
            }
            finally
            {
                // This runs on every exit path, including the early ReviewRequired returns after
                // BeginOcrAnalysis, so the editor never stays busy.
                if (draft.Model.IsOcrBusy)
                {
                    draft.Model.IsOcrBusy = false;
                }
            }
        }

        /// <summary>
        /// Holds transfer ids and item ids already claimed for automatic reading, so each one is
        /// attempted at most once. The set is cleared only when the observed shell changes.
        /// </summary>
        private readonly HashSet<string> _autoReadTransfers =
            new(StringComparer.Ordinal);

        /// <summary>
        /// Does nothing for the same shell. Otherwise it fully detaches the old shell, disposing
        /// the activity, stopping the timer, and clearing claims and routes, before building state
        /// for the new one. A null shell leaves everything detached.
        /// </summary>
        private void ObserveTransfers(ShellViewModel? shell)
        {
            if (ReferenceEquals(shell, _transferShell))
            {
                return;
            }
            if (_transferShell is not null)
            {
                _transferShell.MobileDocumentCaptureService.TransferChanged -= OnTransferChanged;
                _transferShell.PropertyChanged -= OnTransferShellChanged;
            }
            _transferActivity?.Dispose();
            _transferProgressTimer?.Stop();
            _transferProgressTimer = null;
            _autoReadTransfers.Clear();
            _candidatePhoneRoutes.Clear();
            _transferActivity = null;
            _transferShell = shell;
            TransferActivityPanel.DataContext = null;
            if (shell is null)
            {
                return;
            }
            // The first delegate opens a capture directly. The second handles clicks on activity
            // rows, dispatching on the row id.
            _transferActivity = new MobileTransferActivityViewModel(
                shell.Language,
                id => HandleMobileDocumentCaptureAsync(shell, id),
                async id =>
                {
                    // Clicks coming from an activity built for an earlier shell are ignored.
                    if (!ReferenceEquals(shell, _transferShell))
                    {
                        return;
                    }
                    if (id == "outbound-sync")
                    {
                        if (shell.SyncMobileReadDataCommand.CanExecute(null))
                        {
                            shell.SyncMobileReadDataCommand.Execute(null);
                        }
                        return;
                    }
                    // The expected format is four colon-separated parts: request, member id,
                    // mobile session id, count. For example, "request:m1:s1:3" creates a batch of
                    // 3 for that member and session, while a count of 0 or 13, or a target no
                    // longer discovered, shows PhoneCaptureUnavailable.
                    if (id.StartsWith("request:", StringComparison.Ordinal))
                    {
                        try
                        {
                            // Never trust the row alone. Revalidate the exact target
                            // and the requested count at click time.
                            var parts = id.Split(':');
                            var discovery = await shell.MobileDocumentCaptureService.DiscoverTargetsAsync(default);
                            var target = parts.Length == 4
                                ? discovery.Targets.FirstOrDefault(item =>
                                    item.MemberId == parts[1] && item.MobileSessionId == parts[2])
                                : null;
                            if (target is null || !int.TryParse(parts[3], out var count)
                                || count is < 1 or > 12)
                            {
                                ShowIntelligenceError(
                                    shell.Language,
                                    shell.Language["PhoneCaptureUnavailable"]);
                                return;
                            }
                            await shell.MobileDocumentCaptureService.CreateBatchAsync(
                                target,
                                count,
                                default);
                        }
                        catch (Exception exception)
                        {
                            ShowIntelligenceError(shell.Language, exception.Message);
                        }
                        return;
                    }
                    // A row with ready files is opened like a notification; otherwise only a
                    // refresh is requested.
                    if (shell.MobileDocumentCaptureService.ReadyItemsForTransfer(id).Count > 0)
                    {
                        await HandleMobileDocumentCaptureAsync(shell, id);
                    }
                    else
                    {
                        // Download is a non-mutating diagnostic action. Never consume,
                        // cancel, or destroy the phone request when there are no files.
                        shell.MobileDocumentCaptureService.RefreshNow();
                    }
                });
            TransferActivityPanel.DataContext = _transferActivity;
            // The panel is seeded with current transfer and sync states before change events are
            // subscribed.
            foreach (var transfer in shell.MobileDocumentCaptureService.TransferStates)
            {
                _transferActivity.Update(transfer);
            }
            _transferActivity.UpdateSync(shell.MobileTransferSyncState);
            shell.MobileDocumentCaptureService.TransferChanged += OnTransferChanged;
            shell.PropertyChanged += OnTransferShellChanged;
            // This DispatcherTimer overload starts immediately. Each tick refreshes availability
            // and tries at most one automatic read.
            _transferProgressTimer = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Background, (_, _) =>
            {
                _transferActivity?.RefreshAvailability();
                TryReadNextPhoneTransfer(shell);
            }, Dispatcher);
        }

        /// <summary>
        /// Automatic work belongs to a shell only while the user is authenticated, the main view
        /// model still holds that shell, and it is the observed transfer shell.
        /// </summary>
        private bool OwnsTransferSession(ShellViewModel shell)
        {
            return DataContext is MainViewModel main
                && main.IsAuthenticated
                && ReferenceEquals(main.Shell, shell)
                && ReferenceEquals(shell, _transferShell);
        }

        private void TryReadNextPhoneTransfer(ShellViewModel shell)
        {
            // Skipped for read-only users and while a capture is already being opened.
            if (!OwnsTransferSession(shell) || !shell.CanEditRecords || _isOpeningMobileDocumentCapture) return;
            // A phone may upload several pages or several candidates before the
            // operator opens the "office" notification. Process one transfer at a
            // time, preserving every file, and leave modal/capture states untouched.
            var items = shell.MobileDocumentCaptureService.TransferStates
                .Where(transfer => transfer.Stage == MobileDocumentTransferStage.ReadyToDownload
                    && !_autoReadTransfers.Contains(transfer.Id))
                .Select(transfer => shell.MobileDocumentCaptureService.ReadyItemsForTransfer(transfer.Id))
                .FirstOrDefault(batch => batch.Count > 0
                    && batch.All(item => !_autoReadTransfers.Contains(item.Id))
                    && CanAutomaticallyReadPhoneBatch(batch));
            if (items is null) return;
            // Items are claimed before the read starts, so the next tick cannot start the same
            // batch again.
            foreach (var item in items) _autoReadTransfers.Add(item.Id);
            // Fire-and-forget is used because ReadNextPhoneTransferSafelyAsync catches and reports
            // its own errors.
            _ = ReadNextPhoneTransferSafelyAsync(shell, items[0].Id);
        }

        private async Task ReadNextPhoneTransferSafelyAsync(
            ShellViewModel shell,
            string captureId)
        {
            try
            {
                await HandleMobileDocumentCaptureAsync(shell, captureId);
            }
            catch (Exception error)
            {
                // Errors that finish after sign-out or a shell switch are dropped rather than
                // shown over another session.
                if (!OwnsTransferSession(shell))
                {
                    return;
                }
                ShowIntelligenceError(shell.Language, error.Message);
            }
        }

        /// <summary>
        /// Service events may arrive off the UI thread, so the update is marshalled to the
        /// dispatcher. The sender is rechecked there, since the shell may have changed in the
        /// meantime.
        /// </summary>
        private void OnTransferChanged(object? sender, MobileDocumentTransferChangedEventArgs e)
        {
            if (Dispatcher.HasShutdownStarted)
            {
                return;
            }
            _ = Dispatcher.InvokeAsync(() =>
            {
                if (_transferShell is null
                    || !ReferenceEquals(sender, _transferShell.MobileDocumentCaptureService))
                {
                    return;
                }
                _transferActivity?.Update(e.Transfer, e.ReplacesId);
            });
        }

        /// <summary>
        /// Only the sync state property of the current shell is forwarded to the panel.
        /// </summary>
        private void OnTransferShellChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ShellViewModel.MobileTransferSyncState)
                && ReferenceEquals(sender, _transferShell))
            {
                _transferActivity?.UpdateSync(_transferShell.MobileTransferSyncState);
            }
        }

        private DateTime _lastUserActivityUtc = DateTime.UtcNow;
        private string _activeSettingsSection = "hub";
        private int _shortcutProfileUserId = -1;

        /// <summary>
        /// Input preprocessing sees every input event in the application before routing. The lock
        /// timer ticks every 30 seconds at Background priority.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            ApplyAdaptiveMinimumSize(false);
            DataContextChanged += OnDataContextChanged;
            InputManager.Current.PreProcessInput += OnPreProcessInput;
            _sessionLockTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromSeconds(30)
            };
            _sessionLockTimer.Tick += SessionLockTimer_Tick;
            _sessionLockTimer.Start();
        }

        /// <summary>
        /// Shortcuts apply only when a user is authenticated and a shell exists.
        /// </summary>
        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            base.OnPreviewKeyDown(e);
            if (DataContext is not MainViewModel { IsAuthenticated: true, Shell: { } shell })
            {
                return;
            }
            // With Alt held, WPF reports Key.System and puts the real key in SystemKey, so
            // combinations such as Alt+S resolve correctly.
            var pressed = KeyboardShortcutPreferenceService.FromInput(
                e.Key == Key.System ? e.SystemKey : e.Key,
                Keyboard.Modifiers);
            var actionId = GetShortcutProfile(shell).Resolve(pressed);
            var action = actionId is null ? null : KeyboardShortcutCatalog.Find(actionId);
            // Actions the shell does not handle are left unhandled, so they reach the focused
            // control.
            if (actionId is null || action is null || action.IsHandledByShell == false)
            {
                return;
            }
            switch (actionId)
            {
                case "search":
                    OpenGlobalSearch();
                    break;
                case "guide":
                    OpenKeyboardShortcuts();
                    break;
                case "settings":
                    shell.NavigateTo("settings");
                    break;
                case "new":
                    // These calls are fire-and-forget; the keystroke is marked handled without
                    // waiting for them.
                    _ = shell.ExecuteContextNewAsync();
                    break;
                case "refresh":
                    _ = shell.RefreshCurrentModuleAsync();
                    break;
                case "scale.up":
                    shell.IncreaseDisplayScale();
                    break;
                case "scale.down":
                    shell.DecreaseDisplayScale();
                    break;
                case "scale.reset":
                    shell.ResetDisplayScale();
                    break;
                default:
                    // For example, "navigate.students" yields the module key "students".
                    // Navigation happens only if a module with that key exists, compared
                    // case-insensitively; otherwise the key passes through unhandled.
                    if (!actionId.StartsWith("navigate.", StringComparison.OrdinalIgnoreCase))
                    {
                        return;
                    }
                    var moduleKey = actionId["navigate.".Length..];
                    if (!shell.Modules.Any(module => string.Equals(
                        module.Key,
                        moduleKey,
                        StringComparison.OrdinalIgnoreCase)))
                    {
                        return;
                    }
                    shell.NavigateTo(moduleKey);
                    break;
            }
            // Handled is set only after a recognised action runs, so every early return leaves the
            // key for other handlers.
            e.Handled = true;
        }

        private void GlobalSearch_Click(object sender, RoutedEventArgs e) => OpenGlobalSearch();
    }
}
