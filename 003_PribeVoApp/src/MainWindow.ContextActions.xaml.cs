/*
 * Builds the right-click menus for the main window's lists and carries out the actions those menus
 * offer. BuildEntityContextMenu picks entries from the selection size, the clicked item's runtime
 * type, the shell's capability flags and each command's CanExecute; the actions then call back
 * into the shell's view models or into the helpers below. Every helper that needs the shell and is
 * not given one reads it from the window's DataContext, and does nothing when that is not a
 * MainViewModel. The document-reading paths run in this order: ask for Edit rights, pick image
 * files, run OCR analysis, show a review, then apply the confirmed fields.
 */
using System.Collections;
using System.Data;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using MaterialDesignThemes.Wpf;
using Microsoft.EntityFrameworkCore;
using PribeVo.App.Services;
using PribeVo.App.Services.Ocr;
using PribeVo.App.ViewModels;
using PribeVo.App.Views;
using PribeVo.Core.Intelligence.Documents;
using PribeVo.Core.Models;
using PribeVo.Core.Security;
using PribeVo.Core.Services;
using PribeVo.Data;

namespace PribeVo.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns a menu for one row or a multi-row selection; the caller may get a menu with no
    /// actions when nothing matches. With more than one row selected, only bulk actions and
    /// selection commands appear. Otherwise the item's type picks a branch, and each branch returns
    /// early. Most single-item entries call a view-model command with a null parameter, so the
    /// clicked item is not passed to the command. Vehicles and payment profiles are the exceptions,
    /// since their commands get the item itself.
    /// </summary>
    private ContextMenu? BuildEntityContextMenu(
        ShellViewModel shell,
        object? item,
        IReadOnlyList<object> selection,
        ListBox? owningList)
    {
        // The menu mirrors itself for right-to-left languages, so entries line up with the rest of
        // the localized shell.
        var menu = new ContextMenu
        {
            Style = (Style)FindResource("EntityContextMenuStyle"),
            FlowDirection = shell.Language.IsRightToLeft
                ? FlowDirection.RightToLeft
                : FlowDirection.LeftToRight
        };

        // Bulk actions appear only when every selected value has the same type. For example, three
        // Students get copy-phones and archive, but two Students plus one Instructor get only the
        // header and the selection commands.
        if (selection.Count > 1)
        {
            AddSelectionHeader(menu, selection.Count);
            if (selection.All(value => value is Student))
            {
                // The cast is turned into an array here, when the menu is built, and the lambdas
                // capture that array. The lesson and exam branches below cast inside the lambda
                // instead, so they read the selection list when the entry is clicked.
                var candidates = selection.Cast<Student>().ToArray();
                if (shell.CanExportRecords)
                {
                    AddMenuAction(menu, shell.Language["CopyPhoneNumbers"], PackIconKind.CellphoneMessage,
                        async () =>
                        {
                            await CopyPhoneNumbersAsync(candidates.Select(student => student.Phone));
                        });
                }

                if (AppPermissionService.CanDeleteRecords)
                {
                    AddMenuAction(menu, shell.Language["ArchiveSelectedCandidates"], PackIconKind.ArchiveOutline,
                        async () =>
                        {
                            await ArchiveSelectedStudentsAsync(shell, candidates);
                        }, destructive: true);
                }
            }
            else if (selection.All(value => value is Instructor))
            {
                var instructors = selection.Cast<Instructor>().ToArray();
                if (shell.CanExportRecords)
                {
                    AddMenuAction(menu, shell.Language["CopyPhoneNumbers"], PackIconKind.CellphoneMessage,
                        async () =>
                        {
                            await CopyPhoneNumbersAsync(instructors.Select(instructor => instructor.Phone));
                        });
                }

                if (AppPermissionService.CanDeleteRecords && AppPermissionService.IsAdmin)
                {
                    AddMenuAction(menu, shell.Language["RemoveSelectedInstructors"], PackIconKind.AccountRemoveOutline,
                        async () =>
                        {
                            await DeleteSelectedInstructorsAsync(shell, instructors);
                        }, destructive: true);
                }
            }
            else if (selection.All(value => value is LessonListItem)
                && AppPermissionService.CanDeleteRecords)
            {
                AddMenuAction(menu, shell.Language["DeleteSelectedLessons"], PackIconKind.TrashCanOutline,
                    async () =>
                    {
                        var lessons = selection.Cast<LessonListItem>().ToArray();
                        await DeleteSelectedLessonsAsync(shell, lessons);
                    }, destructive: true);
            }
            else if (selection.All(value => value is ExamListItem)
                && AppPermissionService.CanDeleteRecords)
            {
                AddMenuAction(menu, shell.Language["DeleteSelectedExams"], PackIconKind.FormatListCheckbox,
                    async () =>
                    {
                        var exams = selection.Cast<ExamListItem>().ToArray();
                        await DeleteSelectedExamsAsync(shell, exams);
                    }, destructive: true);
            }

            // Selection commands need the list the selection came from, so without an owning list
            // the menu ends after the bulk actions.
            if (owningList is not null)
            {
                AddMenuSeparator(menu);

                // Select all appears only when some rows are still unselected. For example, 3 of
                // 10 selected shows it, but 10 of 10 does not. Clear selection is always offered.
                if (selection.Count < owningList.Items.Count)
                {
                    AddMenuAction(menu, shell.Language["SelectAllRows"], PackIconKind.SelectAll,
                        () => SelectAllAsync(owningList));
                }

                AddMenuAction(menu, shell.Language["ClearSelection"], PackIconKind.SelectionRemove,
                    () => ClearSelectionAsync(owningList));
            }

            return menu;
        }

        if (item is Student student)
        {
            // Opening a record is offered whatever the user's rights; only the entries below are
            // gated.
            AddMenuAction(menu, shell.Language["OpenRecord"], PackIconKind.OpenInNew,
                () => OpenStudentFromContextAsync(student));

            if (shell.Students.EditCommand.CanExecute(null))
            {
                AddEditMenuAction(menu, () => shell.Students.EditCommand.ExecuteAsync(null));
            }

            AddMenuSeparator(menu);

            if (shell.CanManagePayments)
            {
                AddMenuAction(menu, shell.Language["Payments"], PackIconKind.CashMultiple,
                    () => OpenCandidatePaymentsFromContextAsync(shell, student.Id));
            }

            if (AppPermissionService.CanEdit)
            {
                AddMenuAction(menu, shell.Language["NewLesson"], PackIconKind.CarInfo,
                    () => CreateLessonFromContextAsync(shell, student.Id));
                AddMenuAction(menu, shell.Language["NewExam"], PackIconKind.CheckDecagramOutline,
                    () => CreateExamFromContextAsync(shell, student.Id));
            }

            AddMenuSeparator(menu);

            if (shell.CanExportRecords)
            {
                AddMenuAction(menu, shell.Language["CopyPhoneNumbers"], PackIconKind.CellphoneMessage,
                    () => CopyPhoneNumbersAsync([student.Phone]));
            }

            if (shell.Students.PrintFileCommand.CanExecute(null))
            {
                AddMenuAction(menu, shell.Language["PrintFile"], PackIconKind.FileDocumentOutline,
                    () => shell.Students.PrintFileCommand.ExecuteAsync(null));
            }

            if (shell.Students.PrintAttestationCommand.CanExecute(null))
            {
                AddMenuAction(menu, shell.Language["PrintAttestation"], PackIconKind.CertificateOutline,
                    () => shell.Students.PrintAttestationCommand.ExecuteAsync(null));
            }

            // The separator is added only together with the destructive archive entry, which sets
            // it apart from the rest.
            if (shell.Students.DeleteCommand.CanExecute(null))
            {
                AddMenuSeparator(menu);
                AddMenuAction(menu, shell.Language["ArchiveCandidate"], PackIconKind.ArchiveOutline,
                    () => shell.Students.DeleteCommand.ExecuteAsync(null), destructive: true);
            }

            return menu;
        }

        if (item is DossierItem dossier)
        {
            // For dossiers, printing depends on the export capability rather than on a command's
            // CanExecute, and the dossier itself goes to the helpers.
            AddMenuAction(menu, shell.Language["OpenDossier"], PackIconKind.BriefcaseOutline,
                () => OpenDossierFromContextAsync(shell, dossier));

            if (AppPermissionService.CanEdit)
            {
                AddMenuAction(menu, shell.Language["EditDossier"], PackIconKind.BriefcaseEditOutline,
                    () => EditDossierFromContextAsync(shell, dossier));
            }

            if (shell.CanExportRecords)
            {
                AddMenuAction(menu, shell.Language["CopyPhoneNumbers"], PackIconKind.CellphoneMessage,
                    () => CopyPhoneNumbersAsync([dossier.Phone]));
            }

            if (shell.CanExportRecords)
            {
                AddMenuAction(menu, shell.Language["PrintFile"], PackIconKind.FileDocumentOutline,
                    () => PrintDossierFromContextAsync(shell, dossier));
            }

            return menu;
        }

        if (item is Instructor instructor)
        {
            if (shell.Instructors.EditCommand.CanExecute(null))
            {
                AddEditMenuAction(menu, () => shell.Instructors.EditCommand.ExecuteAsync(null));
            }

            if (shell.CanExportRecords)
            {
                AddMenuAction(menu, shell.Language["CopyPhoneNumbers"], PackIconKind.CellphoneMessage,
                    () => CopyPhoneNumbersAsync([instructor.Phone]));
            }

            if (shell.Instructors.DeleteCommand.CanExecute(null))
            {
                AddMenuAction(menu, shell.Language["DeactivateOrRemoveInstructor"], PackIconKind.AccountRemoveOutline,
                    () => shell.Instructors.DeleteCommand.ExecuteAsync(null), destructive: true);
            }

            return menu;
        }

        if (item is Vehicle vehicle)
        {
            // OpenProfileCommand gets the vehicle as its parameter, both for the CanExecute check
            // and for the run.
            if (shell.Vehicles.OpenProfileCommand.CanExecute(vehicle))
            {
                AddMenuAction(menu, shell.Language["OpenRecord"], PackIconKind.OpenInNew,
                    () => shell.Vehicles.OpenProfileCommand.ExecuteAsync(vehicle));
            }

            if (shell.Vehicles.EditCommand.CanExecute(null))
            {
                AddEditMenuAction(menu, () => shell.Vehicles.EditCommand.ExecuteAsync(null));
            }

            if (shell.Vehicles.DeleteCommand.CanExecute(null))
            {
                AddMenuAction(menu, shell.Language["RetireOrRemoveVehicle"], PackIconKind.CarOff,
                    () => shell.Vehicles.DeleteCommand.ExecuteAsync(null), destructive: true);
            }

            return menu;
        }

        if (item is LessonListItem)
        {
            if (shell.Lessons.EditCommand.CanExecute(null))
            {
                AddEditMenuAction(menu, () => shell.Lessons.EditCommand.ExecuteAsync(null));
            }

            if (shell.Lessons.DeleteCommand.CanExecute(null))
            {
                AddDeleteMenuAction(menu, () => shell.Lessons.DeleteCommand.ExecuteAsync(null));
            }

            return menu;
        }

        if (item is ExamListItem)
        {
            if (shell.Exams.EditCommand.CanExecute(null))
            {
                AddEditMenuAction(menu, () => shell.Exams.EditCommand.ExecuteAsync(null));
            }

            if (shell.Exams.PrintConvocationCommand.CanExecute(null))
            {
                AddMenuAction(menu, shell.Language["PrintConvocation"], PackIconKind.CalendarText,
                    () => shell.Exams.PrintConvocationCommand.ExecuteAsync(null));
            }

            if (shell.Exams.DeleteCommand.CanExecute(null))
            {
                AddDeleteMenuAction(menu, () => shell.Exams.DeleteCommand.ExecuteAsync(null));
            }

            return menu;
        }

        if (item is ExpenseListItem)
        {
            if (shell.Expenses.EditCommand.CanExecute(null))
            {
                AddEditMenuAction(menu, () => shell.Expenses.EditCommand.ExecuteAsync(null));
            }

            if (shell.Expenses.DeleteCommand.CanExecute(null))
            {
                AddDeleteMenuAction(menu, () => shell.Expenses.DeleteCommand.ExecuteAsync(null));
            }

            return menu;
        }

        if (item is PaymentProfileItem paymentProfile)
        {
            AddMenuAction(menu, shell.Language["OpenRecord"], PackIconKind.OpenInNew,
                () => OpenPaymentProfileAsync(shell, paymentProfile));

            // Quick payment gets the clicked profile, so its CanExecute decides per profile.
            if (shell.Payments.QuickPaymentCommand.CanExecute(paymentProfile))
            {
                AddMenuAction(menu, shell.Language["NewPayment"], PackIconKind.CashPlus,
                    () => shell.Payments.QuickPaymentCommand.ExecuteAsync(paymentProfile));
            }

            return menu;
        }

        if (item is ContactRecordItem contactRecord)
        {
            if (shell.CanExportRecords)
            {
                AddMenuAction(menu, shell.Language["CopyPhoneNumbers"], PackIconKind.CellphoneMessage,
                    () => CopyPhoneNumbersAsync([contactRecord.PhoneNumber]));
            }

            if (shell.ContactRecords.DeleteCommand.CanExecute(null))
            {
                AddDeleteMenuAction(menu, () => shell.ContactRecords.DeleteCommand.ExecuteAsync(null));
            }

            return menu;
        }

        if (item is UserPermissionItem)
        {
            if (shell.DeleteUserAccountCommand.CanExecute(null))
            {
                AddDeleteMenuAction(menu, () => shell.DeleteUserAccountCommand.ExecuteAsync(null));
            }

            return menu;
        }

        if (item is PermitType)
        {
            if (shell.PermitTypes.EditCommand.CanExecute(null))
            {
                AddEditMenuAction(menu, () => shell.PermitTypes.EditCommand.ExecuteAsync(null));
            }
        }

        // Reached by PermitType or by any item type not handled above, so the menu may carry only
        // its style.
        return menu;
    }

    /// <summary>
    /// Selection helpers are synchronous but return a completed Task, so they can be passed where
    /// the asynchronous actions are.
    /// </summary>
    private static Task SelectAllAsync(ListBox list)
    {
        list.SelectAll();
        return Task.CompletedTask;
    }

    private static Task ClearSelectionAsync(ListBox list)
    {
        list.UnselectAll();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Export rights are checked again when the entry is clicked, even though the menu was already
    /// gated. A refusal shows up as UnauthorizedAccessException and ends the action without a
    /// message.
    /// </summary>
    private Task CopyPhoneNumbersAsync(IEnumerable<string?> phoneNumbers)
    {
        var shell = (DataContext as MainViewModel)?.Shell;
        if (shell is null)
        {
            return Task.CompletedTask;
        }

        try
        {
            shell.DemandOperation(AppOperation.Export);
        }
        catch (UnauthorizedAccessException)
        {
            return Task.CompletedTask;
        }

        // Blank entries are dropped, the rest trimmed and de-duplicated ignoring case, then joined
        // one per line. For example, [" 0550 ", "0550", null, ""] becomes "0550".
        var values = string.Join(
            Environment.NewLine,
            phoneNumbers
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .Select(value => value!.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase));

        // An all-blank input leaves the clipboard as it was instead of clearing it. The result of
        // TrySetText is not checked.
        if (values.Length > 0)
        {
            ClipboardService.TrySetText(values);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Sets both the view-model selection and the list control's selection, then calls the
    /// double-click handler with null event args. Opening from the menu therefore follows the same
    /// path as a double-click.
    /// </summary>
    private Task OpenStudentFromContextAsync(Student student)
    {
        var shell = (DataContext as MainViewModel)?.Shell;
        if (shell is not null)
        {
            shell.Students.SelectedStudent = student;
            StudentsListView.SelectedItem = student;
            StudentsGrid_MouseDoubleClick(StudentsListView, null);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Each case's when guard needs the matching id, so a recommendation whose id is missing drops
    /// out of the switch to the fallbacks. For example, ReviewLesson with no LessonId but StudentId
    /// 5 opens student 5 if it is found. If neither applies, the shell navigates to the action's
    /// ModuleKey.
    /// </summary>
    private async Task OpenAutoPilotRecommendationAsync(
        ShellViewModel shell,
        AutoPilotRecommendation recommendation)
    {
        switch (recommendation.DraftAction.Kind)
        {
            case AutoPilotDraftActionKind.PrepareMessage when recommendation.StudentId is int candidateId:
                await OpenCandidateCommunicationAsync(
                    shell,
                    candidateId,
                    recommendation.DraftAction.TemplateCode);
                return;

            case AutoPilotDraftActionKind.ScheduleExam when recommendation.StudentId is int studentId:
                shell.NavigateTo("exams");
                await shell.Exams.NewForStudentAsync(studentId);
                return;

            case AutoPilotDraftActionKind.ReviewLesson when recommendation.LessonId is int lessonId:
                shell.NavigateTo("lessons");
                // The list is loaded before the lookup so the target can be found. If the id is
                // not in the loaded list, FirstOrDefault gives null and the selection is cleared.
                await shell.Lessons.LoadAsync();
                shell.Lessons.SelectedLesson = shell.Lessons.Lessons.FirstOrDefault(item => item.Id == lessonId);
                ScrollSelectedAlertTargetIntoView(shell);
                return;

            case AutoPilotDraftActionKind.ReviewExam when recommendation.ExamId is int examId:
                shell.NavigateTo("exams");
                await shell.Exams.LoadAsync();
                shell.Exams.SelectedExam = shell.Exams.Exams.FirstOrDefault(item => item.Id == examId);
                ScrollSelectedAlertTargetIntoView(shell);
                return;
        }

        if (recommendation.StudentId is int openStudentId
            && await GetStudentAsync(openStudentId) is { } student)
        {
            await OpenStudentFromContextAsync(student);
            return;
        }

        shell.NavigateTo(recommendation.DraftAction.ModuleKey);
    }

    /// <summary>
    /// Edit rights are checked before any file picker opens. A refusal, like any other exception
    /// here, reaches the user through ShowIntelligenceError with its message.
    /// </summary>
    private async Task AnalyzeCandidateDocumentAsync(ShellViewModel shell)
    {
        try
        {
            shell.DemandOperation(AppOperation.Edit);
            var imagePaths = SelectIntelligenceImages(
                shell.Language,
                "اختر وثائق ملف المترشح",
                "Choisir les documents du dossier candidat");
            // Cancelling or picking nothing ends quietly. One file goes straight to a single
            // review, and the returned state is ignored. Several files go to the batch path with
            // no application batch.
            if (imagePaths.Count == 0)
            {
                return;
            }

            if (imagePaths.Count == 1)
            {
                await AnalyzeCandidateDocumentImageAsync(
                    shell,
                    imagePaths[0],
                    CandidateDocumentImageSource.LocalFile);
                return;
            }

            await ProcessMobileDocumentCaptureBatchAsync(
                imagePaths,
                shell,
                CandidateDocumentImageSource.LocalFile,
                null);
        }
        catch (Exception exception)
        {
            ShowIntelligenceError(shell.Language, exception.Message);
        }
    }

    /// <summary>
    /// Fills a candidate draft in an open editor instead of updating a saved student. Each exit
    /// after BeginOcrAnalysis ends the draft's OCR state through Fail, CompleteWithoutSuggestions
    /// or ApplyOcrSuggestions.
    /// </summary>
    private async Task ImportCandidateDocumentIntoEditorAsync(
        ShellViewModel shell,
        Window? owner,
        StudentEditViewModel candidateDraft)
    {
        try
        {
            shell.DemandOperation(AppOperation.Edit);
            var imagePath = SelectIntelligenceImage(
                shell.Language,
                "اختر وثيقة ملف المترشح",
                "Choisir une pièce du dossier candidat",
                owner);
            // An empty or whitespace path means the picker was dismissed, and the draft's OCR
            // state is not started.
            if (string.IsNullOrWhiteSpace(imagePath))
            {
                return;
            }

            candidateDraft.BeginOcrAnalysis(Path.GetFileName(imagePath), imagePath);
            var analysis = await ReadCandidateDocumentAsync(
                shell,
                imagePath,
                CandidateDocumentImageSource.LocalFile,
                showReadFailure: true,
                owner);
            // A null analysis means the read failed; with showReadFailure set, the failure is
            // shown by the reader as well as recorded on the draft.
            if (analysis is null)
            {
                candidateDraft.FailOcrAnalysis();
                return;
            }

            // Document kinds that the creation policy rejects finish with a localized notice
            // instead of suggestions, so the draft still leaves its analysing state.
            if (!CandidateCreationDocumentPolicy.CanContribute(analysis.Analysis.Kind))
            {
                candidateDraft.CompleteOcrAnalysisWithoutSuggestions(
                    shell.Language["CandidateImportNoCandidateFields"]);
                return;
            }

            candidateDraft.ApplyOcrSuggestions(
                analysis.Analysis.Kind,
                analysis.Analysis.Fields,
                Path.GetFileName(imagePath));
        }
        catch (Exception exception)
        {
            // Exceptions are logged under this tag and reported through the draft instead of a
            // dialog. This also covers a refused Edit demand, which is thrown before
            // BeginOcrAnalysis.
            App.LogHandledException(exception, "CandidateOcrImport");
            candidateDraft.FailOcrAnalysis(shell.Language["CandidateOcrReadFailed"]);
        }
    }

    /// <summary>
    /// Reads one image, matches it against non-archived students, and shows a modal review. It
    /// returns Failed when the read, the session check or the apply fails, and ReviewRequired when
    /// the review is not confirmed. It returns Completed after the confirmed fields are applied.
    /// </summary>
    private async Task<MobileDocumentCaptureProcessingState> AnalyzeCandidateDocumentImageAsync(
        ShellViewModel shell,
        string imagePath,
        CandidateDocumentImageSource source,
        MobileDocumentCaptureApplicationBatch? applicationBatch = null)
    {
        var result = await ReadCandidateDocumentAsync(
            shell,
            imagePath,
            source,
            showReadFailure: source != CandidateDocumentImageSource.PhoneCapture);
        if (result is null)
        {
            return MobileDocumentCaptureProcessingState.Failed;
        }

        var ocrResult = result.OcrResult;
        var analysis = result.Analysis;
        // A new context is created per call and disposed when the method ends. Students are read
        // without tracking, skipping those whose Status is "Archive", and ordered by name. The
        // same list feeds both the matcher and the review window.
        await using var db = shell.DbContextFactory.CreateDbContext();
        var students = await db.Students
            .AsNoTracking()
            .Where(student => student.Status != "Archive")
            .OrderBy(student => student.FullName)
            .ToListAsync();
        var candidates = students.Select(student => new CandidateDocumentProfile(
            student.Id,
            student.FullName,
            student.BirthDate,
            student.BirthPlace,
            student.NationalIdNumber,
            student.Phone));
        var match = CandidateDocumentMatcher.Match(analysis, candidates);
        var review = new CandidateDocumentReviewWindow(
            imagePath,
            ocrResult,
            analysis,
            match,
            students,
            shell.Language,
            source)
        {
            Owner = this
        };

        // For phone captures, ownership of the transfer session is checked after OCR and the
        // database query, right before the modal opens. The capture toast is hidden before the
        // dialog is shown.
        if (source == CandidateDocumentImageSource.PhoneCapture)
        {
            if (!OwnsTransferSession(shell))
            {
                return MobileDocumentCaptureProcessingState.Failed;
            }

            HideMobileDocumentCaptureToast();
        }

        // ShowDialog blocks until the review closes. A cancel, or a close without a confirmed
        // result, leaves the document for review instead of failing it.
        if (review.ShowDialog() != true || review.ConfirmedResult is not { } confirmed)
        {
            return MobileDocumentCaptureProcessingState.ReviewRequired;
        }

        var applied = await shell.Students.ReviewDocumentSuggestionsAsync(
            confirmed.CandidateId,
            confirmed.DocumentKind,
            confirmed.SelectedFields,
            applicationBatch,
            applicationBatch is null ? null : shell.CurrentUser.Id);
        if (!applied)
        {
            return MobileDocumentCaptureProcessingState.Failed;
        }

        // The dashboard is reloaded only after the suggestions were applied.
        await shell.Dashboard.LoadAsync();
        return MobileDocumentCaptureProcessingState.Completed;
    }
}
