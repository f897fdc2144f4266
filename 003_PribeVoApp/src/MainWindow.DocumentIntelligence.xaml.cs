/*
 * Runs the window's document-intelligence flows and the context actions around them. Phone capture
 * creates capture requests and can tie them to an open candidate editor through
 * _candidatePhoneRoutes. Inbox events update the action center and the transfer popover held in
 * _transferActivity. A payment proof goes through local OCR, a file hash, parsing, candidate
 * matching and a duplicate check, then a review dialog, a commit service and reloads of the
 * affected view models. A candidate document goes through one OCR pipeline whose extra passes
 * depend on shell.SelectedOcrProcessingMode. The rest records candidate contacts, runs dossier
 * shortcuts, keeps the navigation selection in step, and resizes list columns once layout has
 * settled.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.EntityFrameworkCore;
using PribeVo.App.Services;
using PribeVo.App.ViewModels;
using PribeVo.Core.Intelligence.Documents;
using PribeVo.Core.Models;
using PribeVo.Core.Services;

namespace PribeVo.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns true once a capture batch exists, even when no editor route is registered; it
    /// returns false on no targets, a cancelled selector or any exception. When the dialog's own
    /// draft is passed, errors also go to its command dock.
    /// </summary>
    private async Task<bool> RequestCandidateDocumentFromPhoneAsync(ShellViewModel shell, Window? owner = null,
        StudentEditViewModel? candidateDraft = null)
    {
        // The draft's entity form is taken before any await and is null when there is no draft,
        // which rules out registering a route below.
        var baseline = candidateDraft?.ToEntity();
        try
        {
            // Any exception from the permission demand, discovery or batch creation is caught
            // below, logged and shown to the user.
            shell.DemandOperation(Core.Security.AppOperation.Edit);
            var discovery = await shell.MobileDocumentCaptureService.DiscoverTargetsAsync();
            // An unreachable endpoint and an empty target list give the user the same message.
            if (!discovery.EndpointAvailable || discovery.Targets.Count == 0)
            {
                if (candidateDraft is not null)
                    candidateDraft.CommandDockMessage = shell.Language["PhoneCaptureUnavailable"];
                ShowIntelligenceError(shell.Language, shell.Language["PhoneCaptureUnavailable"], owner);
                return false;
            }

            var selector = new PribeVo.App.Views.MobileDocumentCaptureRequestWindow(discovery.Targets, shell.Language) { Owner = owner ?? this };
            // A cancelled selector returns before any request is created, so nothing needs
            // refreshing.
            if (selector.ShowDialog() != true || selector.SelectedTarget is null)
                return false;
            var requests = await shell.MobileDocumentCaptureService.CreateBatchAsync(selector.SelectedTarget, selector.DocumentCount);
            // A route is registered only when the owner is a student editor, a draft and its
            // baseline exist, this window owns the transfer session, and that draft is still the
            // editor's active phone draft.
            if (owner is PribeVo.App.Views.StudentEditDialog editor && candidateDraft is not null && baseline is not null
                && OwnsTransferSession(shell) && IsActiveCandidatePhoneDraft(editor, candidateDraft))
            {
                var route = new CandidatePhoneDraft(editor, candidateDraft, baseline);
                _candidatePhoneRoutes.Register(route, requests.Select(request => request.Id));
                // The handler is declared first so the lambda can unsubscribe itself. Closing the
                // editor then removes its route, which would otherwise stay registered to a closed
                // dialog.
                EventHandler? closed = null;
                closed = (_, _) =>
                {
                    _candidatePhoneRoutes.Remove(route);
                    editor.Closed -= closed;
                };
                editor.Closed += closed;
            }
            shell.MobileDocumentCaptureService.RefreshNow();
            return true;
        }
        catch (Exception exception)
        {
            if (candidateDraft is not null)
                candidateDraft.CommandDockMessage = exception.Message;
            App.LogHandledException(exception, "candidate-phone-request");
            ShowIntelligenceError(shell.Language, exception.Message, owner); return false;
        }
    }

    /// <summary>
    /// The update runs through the dispatcher, so UI-bound state changes on the window's thread
    /// whichever thread raised the event. Events from any service except the observed shell's
    /// current one are ignored.
    /// </summary>
    private void OnMobileDocumentCaptureInboxChanged(object? sender,
        MobileDocumentCaptureInboxChangedEventArgs e) =>
        _ = Dispatcher.InvokeAsync(() =>
        {
            if (_observedShell is null || sender != _observedShell.MobileDocumentCaptureService) return;
            _observedShell.ActionCenter.PendingPhoneDocumentCount = e.PendingCount;
            _transferActivity?.RefreshAvailability();
            // The popover opens only for newly ready items with a next item present; a count that
            // only drops never reopens it.
            if (e.HasNewReadyItems && e.NextReady is not null) ShowMobileDocumentCaptureToast();
            _lastMobileDocumentCaptureCount = e.PendingCount;
        });

    // The popover is summoned deliberately instead of interrupting the current task.
    private void ShowMobileDocumentCaptureToast()
    {
        if (_transferActivity is { HasItems: true })
            _transferActivity.IsExpanded = true;
    }

    private void HideMobileDocumentCaptureToast()
    {
        if (_transferActivity is not null)
            _transferActivity.IsExpanded = false;
    }

    /// <summary>
    /// Does nothing until the transfer activity exists; after that each click flips the popover
    /// through its own command.
    /// </summary>
    private void IncomingDocuments_Click(object sender, RoutedEventArgs e)
    {
        if (_transferActivity is null)
            return;
        _transferActivity.ToggleCommand.Execute(null);
    }

    /// <summary>
    /// Every step either returns quietly on cancel, shows a localized error, or ends with a
    /// committed payment and reloaded lists. Exceptions are shown but not logged here.
    /// </summary>
    private async Task AnalyzePaymentProofAsync(ShellViewModel shell)
    {
        try
        {
            shell.DemandOperation(Core.Security.AppOperation.ManagePayments);
            var imagePath = SelectIntelligenceImage(
                shell.Language,
                "اختر إثبات الدفع",
                "Choisir un justificatif de paiement");
            if (imagePath is null) return;

            // The OCR service is disposed when the method returns, including on the early returns.
            using var ocr = new Services.Ocr.TesseractLocalOcrService();
            if (!EnsureLocalOcrAvailable(shell.Language, ocr)) return;
            var ocrResult = await ocr.ReadAsync(imagePath);
            if (!ocrResult.IsSuccess)
            {
                ShowIntelligenceError(
                    shell.Language,
                    Localized(shell.Language,
                        $"تعذر قراءة إثبات الدفع محليا. {ocrResult.Message}",
                        $"Lecture locale du justificatif impossible. {ocrResult.Message}"));
                return;
            }

            string fileSha256;
            // The hash is read from the file's bytes through its own read-only stream, which is
            // closed before the database work starts. The same hash feeds the parser and so
            // reaches the duplicate check and the commit.
            await using (var proofStream = new FileStream(imagePath, FileMode.Open, FileAccess.Read,
                             FileShare.Read, 65536, useAsync: true))
            {
                fileSha256 = Core.PaymentIntelligence.PaymentProofFingerprint.ComputeSha256(proofStream);
            }

            var facts = new Core.PaymentIntelligence.PaymentProofParser().Parse(ocrResult.Text, fileSha256);
            await using var db = shell.DbContextFactory.CreateDbContext();
            // Archived students are left out; the list is read without tracking because it only
            // feeds matching and the review dialog.
            var candidates = await db.Students.AsNoTracking()
                .Where(student => student.Status != "Archive")
                .OrderBy(student => student.FullName)
                .ToListAsync();
            // The last profile argument is true only for students whose status is exactly "Actif".
            var profiles = candidates.Select(student => new Core.PaymentIntelligence.PaymentCandidateProfile(
                student.Id,
                student.RegistrationNumber,
                student.FullName,
                student.Phone,
                student.RemainingAmount,
                student.Status == "Actif")).ToArray();
            var match = new Core.PaymentIntelligence.PaymentProofCandidateMatcher().Match(facts, profiles);
            var duplicate = await new Data.PaymentProofDuplicateLookupService(shell.DbContextFactory)
                .AssessAsync(facts);
            var dialog = new Views.PaymentProofReviewWindow(
                shell.Language,
                imagePath,
                facts,
                match,
                duplicate,
                profiles)
            {
                Owner = this
            };
            // Closing the review dialog or confirming nothing saves nothing.
            if (dialog.ShowDialog() != true || dialog.ConfirmedResult is null) return;

            var result = dialog.ConfirmedResult;
            var commitService = new Services.PaymentProofCommitService(shell.DbContextFactory, shell.Language);
            // The request carries the reviewed values next to the amount, date and method parsed
            // from OCR, so the commit service receives both versions.
            var commit = await commitService.ReviewAndCommitAsync(new Services.PaymentProofCommitRequest(
                result.StudentId,
                result.Amount,
                result.PaidAt,
                result.Method,
                result.Reference,
                result.MatchScore,
                result.FileSha256,
                facts.Amount,
                facts.PaidAt,
                facts.PaymentMethod), shell.Payments.EditDialogHost);
            if (!commit.Created)
            {
                // An operator cancel inside the commit service ends silently, without an error
                // box.
                if (commit.Message == "operator_cancelled")
                {
                    return;
                }

                // A detected duplicate gets its own message saying no payment was created; any
                // other refusal asks the user to check the data.
                var message = commit.DuplicateDetected
                    ? Localized(shell.Language,
                        "تم استعمال هذا الإثبات من قبل. لم يتم إنشاء أي دفعة جديدة.",
                        "Ce justificatif a déjà été utilisé. Aucun nouveau paiement n’a été créé.")
                    : Localized(shell.Language,
                        "لم يتم حفظ الدفعة. راجع البيانات وحاول مجددا.",
                        "Le paiement n’a pas été enregistré. Vérifiez les données puis réessayez.");
                ShowIntelligenceError(shell.Language, message);
                return;
            }

            // All four views that can show the new payment are reloaded, one after the other, only
            // after a successful commit.
            await shell.Payments.LoadAsync();
            await shell.Students.LoadAsync();
            await shell.Dossiers.LoadAsync();
            await shell.Dashboard.LoadAsync();
        }
        catch (Exception exception)
        {
            ShowIntelligenceError(shell.Language, exception.Message);
        }
    }

    /// <summary>
    /// Returns null when the dialog is cancelled. The dialog is owned by the given window, or by
    /// the main window when none is given.
    /// </summary>
    private string? SelectIntelligenceImage(
        Core.Services.ILanguageService language,
        string arabicTitle,
        string frenchTitle,
        Window? owner = null)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = Localized(language, arabicTitle, frenchTitle),
            Filter = Localized(language,
                "صور الوثائق|*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff",
                "Images de documents|*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff"),
            CheckFileExists = true,
            Multiselect = false,
            RestoreDirectory = true
        };
        return dialog.ShowDialog(owner ?? this) == true ? dialog.FileName : null;
    }

    /// <summary>
    /// Returns an empty array rather than null on cancel, so callers can loop over the result
    /// directly; the dialog is always owned by the main window.
    /// </summary>
    private IReadOnlyList<string> SelectIntelligenceImages(
        Core.Services.ILanguageService language,
        string arabicTitle,
        string frenchTitle)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = Localized(language, arabicTitle, frenchTitle),
            Filter = Localized(language,
                "صور الوثائق|*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff",
                "Images de documents|*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff"),
            CheckFileExists = true,
            Multiselect = true,
            RestoreDirectory = true
        };
        return dialog.ShowDialog(this) == true ? dialog.FileNames : Array.Empty<string>();
    }

    /// <summary>
    /// Shows the error and returns false when local OCR cannot run. Missing language files are
    /// listed on a new line, comma-separated; with files A and B the message ends with a line break
    /// and then "A, B".
    /// </summary>
    private bool EnsureLocalOcrAvailable(
        Core.Services.ILanguageService language, Services.Ocr.ILocalOcrService ocr, Window? messageOwner = null)
    {
        var availability = ocr.GetAvailability();
        if (availability.IsAvailable) return true;
        var missing = availability.MissingLanguageFiles.Count == 0
            ? string.Empty
            : Environment.NewLine + string.Join(", ", availability.MissingLanguageFiles);
        ShowIntelligenceError(
            language,
            Localized(language,
                $"التعرّف المحلي غير متاح. لا تُرسل PribeVo الوثيقة إلى أي خدمة سحابية.{missing}",
                $"La lecture locale n’est pas disponible. PribeVo n’envoie pas le document vers un service cloud.{missing}"),
            messageOwner);
        return false;
    }

    /// <summary>
    /// Returns null when OCR is unavailable or the first read fails. Otherwise each optional pass
    /// replaces ocrResult, and the text is analysed again after each pass so the next decision sees
    /// the latest result.
    /// </summary>
    private async Task<CandidateDocumentBatchSource?> ReadCandidateDocumentAsync(
        ShellViewModel shell,
        string imagePath,
        CandidateDocumentImageSource source,
        bool showReadFailure = true,
        Window? messageOwner = null)
    {
        using var ocr = new Services.Ocr.TesseractLocalOcrService();
        if (!EnsureLocalOcrAvailable(shell.Language, ocr, messageOwner)) return null;

        var ocrResult = await ocr.ReadAsync(imagePath);
        if (!ocrResult.IsSuccess)
        {
            // Callers can turn off the per-image error box while still getting null back.
            if (showReadFailure)
                ShowIntelligenceError(
                    shell.Language,
                    Localized(shell.Language,
                        $"تعذر قراءة الوثيقة محليا. {ocrResult.Message}",
                        $"Lecture locale du document impossible. {ocrResult.Message}"),
                    messageOwner);
            return null;
        }
        // This first analysis of the raw read is what the Paddle enhancer receives.
        var localPass = AnalyzeCandidateDocument(ocrResult);
        DocumentAnalysisResult candidateResult;
        // Fast mode skips the Paddle pass; in any other mode it runs, and the flag is true only in
        // Advanced mode.
        if (shell.SelectedOcrProcessingMode != OcrProcessingMode.Fast)
        {
            ocrResult = await Services.Ocr.PaddleLocalOcrEnhancer.TryEnhanceAsync(imagePath, ocrResult, localPass, shell.SelectedOcrProcessingMode == OcrProcessingMode.Advanced);
        }

        // Analysed again so the Document AI decision and enhancer see the possibly enhanced text.
        localPass = AnalyzeCandidateDocument(ocrResult);
        // The policy weighs the selected mode and whether Document AI is installed.
        if (Services.Ocr.DocumentAiInvocationPolicy.ShouldAttempt(
                shell.SelectedOcrProcessingMode,
                Services.Ocr.DocumentAiLocalOcrEnhancer.GetStatus().IsInstalled))
        {
            ocrResult = await Services.Ocr.DocumentAiLocalOcrEnhancer.TryEnhanceAsync(
                imagePath,
                ocrResult,
                localPass,
                true);
            localPass = AnalyzeCandidateDocument(ocrResult);
        }
        // Cloud recovery is tried only in CloudRecovery mode and only when the policy accepts the
        // latest local analysis. Its outcome is merged into the local result rather than replacing
        // it.
        if (shell.SelectedOcrProcessingMode == OcrProcessingMode.CloudRecovery
            && Services.Ocr.CloudOcrRecoveryPolicy.ShouldAttempt(localPass))
        {
            var recovery = await shell.MobileDocumentCaptureService.TryCloudOcrRecoveryAsync(imagePath);
            ocrResult = Services.Ocr.CloudOcrResultMerger.Merge(ocrResult, recovery);
        }

        // Analysed once more from the final ocrResult, because localPass predates any cloud merge.
        // Spatial suggestions are then merged in, and geo data is added from the final text.
        candidateResult = AlgerianDocumentIntelligence.MergeReviewOnlySpatialSuggestions(
            AnalyzeCandidateDocument(ocrResult), ocrResult.SpatialSuggestions);
        candidateResult = new Services.AlgerianOcrGeoResolver().Enrich(candidateResult, ocrResult.Text);

        // Each source gets a fresh id in the "N" format, 32 hex digits without hyphens.
        return new CandidateDocumentBatchSource(Guid.NewGuid().ToString("N"), imagePath, ocrResult, candidateResult, source);
    }

    /// <summary>
    /// Warning box owned by the given window or, failing that, the main window, under a localized
    /// title.
    /// </summary>
    private void ShowIntelligenceError(
        Core.Services.ILanguageService language,
        string message,
        Window? owner = null) =>
        Services.PribeVoMessageBox.Show(
            owner ?? this,
            message,
            Localized(language, "تعذر إكمال التحليل", "Analyse interrompue"),
            MessageBoxButton.OK,
            MessageBoxImage.Warning);

    /// <summary>
    /// Any right-to-left language gets the Arabic text; every other language gets French.
    /// </summary>
    private static string Localized(Core.Services.ILanguageService language, string arabic, string french) =>
        language.IsRightToLeft ? arabic : french;

    /// <summary>
    /// Returns without saving when the DataContext is not the main view model, the context lookup
    /// gives null, the dialog is not confirmed, or neither a message nor a call happened. Edit is
    /// demanded again after the awaits, and the dialog gets callbacks that demand permissions when
    /// each action is used.
    /// </summary>
    private async Task OpenCandidateCommunicationAsync(
        ShellViewModel shell,
        int studentId,
        string? preferredTemplateCode)
    {
        if (DataContext is not MainViewModel main) return;
        shell.DemandOperation(Core.Security.AppOperation.Edit);
        var communicationContext = await GetCandidateCommunicationContextAsync(studentId);
        if (communicationContext is null) return;
        var catalog = await shell.CommunicationTemplateService.GetCatalogAsync();
        shell.DemandOperation(Core.Security.AppOperation.Edit);
        var callDialog = new Views.CandidateCallDialog(
            communicationContext.Student,
            shell.Language,
            communicationContext.TemplateEligibility.UpcomingExam,
            demandContactOperation: () => shell.DemandOperation(Core.Security.AppOperation.Edit),
            catalog: catalog,
            templateEligibility: communicationContext.TemplateEligibility,
            canManagePayments: () => shell.CanManagePayments,
            demandPaymentOperation: () => shell.DemandOperation(Core.Security.AppOperation.ManagePayments),
            demandExportOperation: () => shell.DemandOperation(Core.Security.AppOperation.Export),
            mobileCompanionService: shell.MobileCompanionService,
            mobileTeamAccessService: shell.MobileTeamAccessService,
            localUser: shell.CurrentUser,
            preferredTemplateKey: preferredTemplateCode)
        {
            Owner = this
        };
        if (callDialog.ShowDialog() != true) return;
        var dbContextFactory = main.CreateDbContextFactory();
        await using var db = dbContextFactory.CreateDbContext();
        var student = communicationContext.Student;
        // The time and the operator detected from the phone number are set for every record; the
        // branches below fill in the contact type, result and notes.
        var log = new CandidateCallLog { StudentId = student.Id, CalledAt = AlgeriaBusinessTime.LocalNow, PhoneNumber = student.Phone, Operator = AlgeriaPhoneInspector.DetectOperator(student.Phone) };
        // A sent message with a known local channel wins over a started call, so a contact that
        // did both is recorded as a message.
        if (callDialog.MessageWasSent && callDialog.LocallyLaunchedMessageChannel is { } selectedMessageChannel)
        {
            var recordLabel = Core.Services.CandidateCommunicationRoutePolicy.MessageRecordLabel(selectedMessageChannel);
            log.ContactType = recordLabel;
            log.Result = recordLabel;
            log.Notes = callDialog.SelectedWhatsAppMessage.Trim();
        }
        else if (callDialog.CallWasStarted)
        {
            log.ContactType = "Call";
            log.Result = callDialog.SelectedResult.Trim();
            log.Notes = callDialog.Notes.Trim();
        }
        else
        {
            // Neither a message nor a call happened, so nothing is written.
            return;
        }

        db.CandidateCallLogs.Add(log);
        // Saving first gives log.Id its database value, which the audit entry references.
        await db.SaveChangesAsync();
        await AuditLogService.RecordAsync(
            dbContextFactory,
            callDialog.MessageWasSent ? "contact_message_recorded" : "contact_call_recorded",
            "contact_records",
            student.FullName,
            log.Id,
            log.Result);
        await shell.ContactRecords.LoadAsync();
        await shell.Dashboard.LoadAsync();
    }

    /// <summary>
    /// Selects the dossier and its student, then opens the student view.
    /// </summary>
    private Task OpenDossierFromContextAsync(ShellViewModel shell, DossierItem dossier)
    {
        SelectDossierContextEntity(shell, dossier);
        return OpenStudentFromContextAsync(dossier.Student);
    }

    private static async Task EditDossierFromContextAsync(ShellViewModel shell, DossierItem dossier)
    {
        SelectDossierContextEntity(shell, dossier);
        // The edit runs only when the command allows it; dossiers are reloaded afterwards so the
        // list shows the changes.
        if (!shell.Students.EditCommand.CanExecute(null)) return;
        await shell.Students.EditCommand.ExecuteAsync(null);
        await shell.Dossiers.LoadAsync();
    }

    private static async Task PrintDossierFromContextAsync(ShellViewModel shell, DossierItem dossier)
    {
        SelectDossierContextEntity(shell, dossier);
        if (shell.Students.PrintFileCommand.CanExecute(null))
            await shell.Students.PrintFileCommand.ExecuteAsync(null);
    }

    /// <summary>
    /// Both selections are set so that student commands act on the dossier's student.
    /// </summary>
    private static void SelectDossierContextEntity(ShellViewModel shell, DossierItem dossier)
    {
        shell.Dossiers.SelectedDossier = dossier;
        shell.Students.SelectedStudent = dossier.Student;
    }

    /// <summary>
    /// Deletes whichever student is currently selected, then reloads the dossier and dashboard
    /// views.
    /// </summary>
    private static async Task DeleteStudentFromContextAsync(ShellViewModel shell)
    {
        await shell.Students.DeleteCommand.ExecuteAsync(null);
        await shell.Dossiers.LoadAsync();
        await shell.Dashboard.LoadAsync();
    }

    /// <summary>
    /// Opens the payment profile, then reloads the payments list.
    /// </summary>
    private static async Task OpenCandidatePaymentsFromContextAsync(ShellViewModel shell, int studentId)
    {
        await shell.Payments.OpenProfileAsync(studentId);
        await shell.Payments.LoadAsync();
    }

    /// <summary>
    /// Navigates to the lessons module first, so the new lesson opens in the visible module.
    /// </summary>
    private static async Task CreateLessonFromContextAsync(ShellViewModel shell, int studentId)
    {
        shell.NavigateTo("lessons");
        await shell.Lessons.NewForStudentAsync(studentId);
        await shell.Dashboard.LoadAsync();
    }

    /// <summary>
    /// Same order as for lessons: switch to exams, start the exam, refresh the dashboard.
    /// </summary>
    private static async Task CreateExamFromContextAsync(ShellViewModel shell, int studentId)
    {
        shell.NavigateTo("exams");
        await shell.Exams.NewForStudentAsync(studentId);
        await shell.Dashboard.LoadAsync();
    }

    private void SyncNavigationSelection(ShellViewModel shell)
    {
        if (shell is null || NavigationList is null) return;
        // The administration sub-modules share one navigation entry, so "permits" selects the
        // "administration" item.
        var selectionKey = shell.CurrentModuleKey is "schoolinfo" or "permits" or "permissions" or "phones"
            ? "administration"
            : shell.CurrentModuleKey;
        foreach (var item in NavigationList.Items.OfType<ListBoxItem>())
        {
            if (item.Tag is not string tag || tag != selectionKey) continue;

            // The flag is raised only for this assignment and cleared in finally even if the
            // assignment throws, letting code that reads it tell a sync from a user click.
            _syncingNavigationSelection = true;
            try
            {
                NavigationList.SelectedItem = item;
            }
            finally
            {
                _syncingNavigationSelection = false;
            }

            // Stops at the first matching item. When no item matches, nothing is selected and no
            // table is resized.
            ResizeVisibleTableAfterLayout();
            return;
        }
    }

    /// <summary>
    /// Scrolls only when the current module has a selected row; any other module is left as it is.
    /// </summary>
    private void ScrollSelectedAlertTargetIntoView(ShellViewModel shell)
    {
        switch (shell.CurrentModuleKey)
        {
            case "students" when shell.Students.SelectedStudent is not null:
                StudentsListView?.ScrollIntoView(shell.Students.SelectedStudent);
                break;
            case "lessons" when shell.Lessons.SelectedLesson is not null:
                LessonsListView?.ScrollIntoView(shell.Lessons.SelectedLesson);
                break;
            case "exams" when shell.Exams.SelectedExam is not null:
                ExamsListView?.ScrollIntoView(shell.Exams.SelectedExam);
                break;
        }
    }

    /// <summary>
    /// The table events all lead to the same deferred resize; the visibility handler acts only when
    /// a list becomes visible.
    /// </summary>
    private void TableListView_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is ListView listView)
            ResizeTableAfterLayout(listView);
    }

    private void TableListView_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (sender is ListView { IsVisible: true } listView)
            ResizeTableAfterLayout(listView);
    }

    private void TableListView_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (sender is not ListView listView)
            return;

        ResizeTableAfterLayout(listView);
    }

    /// <summary>
    /// Resizes the first visible list among these seven; when none is visible, nothing happens.
    /// </summary>
    private void ResizeVisibleTableAfterLayout()
    {
        var listView = new[]
            {
                StudentsListView,
                InstructorsListView,
                LessonsListView,
                ExamsListView,
                PaymentsListView,
                ExpensesListView,
                VehiclesListView
            }
            .FirstOrDefault(candidate => candidate.IsVisible);

        if (listView is not null)
            ResizeTableAfterLayout(listView);
    }

    private void ResizeTableAfterLayout(ListView listView)
    {
        // Started without awaiting, so event handlers return at once.
        _ = ResizeTableAfterLayoutAsync(listView);
    }

    private async Task ResizeTableAfterLayoutAsync(ListView listView)
    {
        // Awaiting an empty operation at ContextIdle priority yields until layout and render work
        // queued at higher priority has run, so the columns are measured from finished layout.
        await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ContextIdle);
        ResizeTableColumns(listView);

        // A second pass 100 ms later picks up late layout changes, but only if the list is still
        // visible.
        await Task.Delay(100);
        if (listView.IsVisible)
            ResizeTableColumns(listView);
    }
}
