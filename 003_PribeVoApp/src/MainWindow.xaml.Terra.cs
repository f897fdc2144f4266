/*
 * Runs actions for the student shown in details: calling or messaging the candidate, editing
 * identity documents, printing the training contract, and opening instructor and vehicle dialogs.
 * Most of these first check the needed operation right through shell.DemandOperation. Each then
 * reloads the student from the database, falling back to the details copy. Dialogs return results
 * that are recorded or saved, and the shell lists are reloaded afterward. The instructor and
 * vehicle dialogs are modeless and push changes back to the shell lists through CollectionChanged
 * handlers.
 */
using Microsoft.EntityFrameworkCore;
using System.Windows;
using System.Windows.Controls;
using PribeVo.App.Services;
using PribeVo.App.Services.Terra;
using PribeVo.App.ViewModels;
using PribeVo.App.ViewModels.Terra;
using PribeVo.App.Views;
using PribeVo.App.Views.Terra;
using PribeVo.Core.Enums;
using PribeVo.Core.FileManager;
using PribeVo.Core.Interfaces;
using PribeVo.Core.Models;
using PribeVo.Core.Security;
using PribeVo.Core.Services;
using PribeVo.Core.Services.Financial;
using PribeVo.Core.Services.Print;
using PribeVoDbContext = PribeVo.Data.PribeVoDbContext;
using LessonStatus = PribeVo.Core.Enums.LessonStatus;

namespace PribeVo.App;

public partial class MainWindow : Window
{
    private async Task CallCandidateAsync()
    {
        shell.DemandOperation(AppOperation.ViewStudents);

        // When no context is found, eligibility is evaluated from the student alone with empty
        // payment, lesson, exam and call histories at the current Algeria business time.
        CandidateCommunicationContext? context = await GetCandidateCommunicationContextAsync(details.Student.Id);
        Student selectedStudent = context?.Student ?? details.Student;
        CandidateMessageTemplateEligibilityPolicy.CandidateMessageEligibility eligibility =
            context?.TemplateEligibility ??
            CandidateMessageTemplateEligibilityPolicy.Evaluate(
                selectedStudent, Array.Empty<Payment>(), Array.Empty<Lesson>(), Array.Empty<Exam>(),
                Array.Empty<CandidateCallLog>(), AlgeriaBusinessTime.LocalNow);

        PribeVoCommunicationCatalog communicationCatalog =
            await shell.CommunicationTemplateService.GetCatalogAsync(forceReload: false);

        shell.DemandOperation(AppOperation.ViewStudents);

        // These local functions are handed to the dialog as callbacks and run only when it invokes
        // them.
        void OpenPaymentsPage()
        {
            shell.DemandOperation(AppOperation.ViewStudents);
        }

        bool CanManagePayments() => shell.CanManagePayments;

        void OpenLessonPlanning()
        {
            shell.DemandOperation(AppOperation.ManageLessons);
        }

        void OpenExamPlanning()
        {
            shell.DemandOperation(AppOperation.ManageExams);
        }

        var dialog = new CandidateCallDialog(
            selectedStudent,
            details.Language,
            eligibility.UpcomingExam,
            OpenPaymentsPage,
            communicationCatalog,
            eligibility,
            CanManagePayments,
            OpenLessonPlanning,
            OpenExamPlanning,
            shell.MobileCompanionService,
            shell.MobileTeamAccessService,
            shell.CurrentUser,
            null)
        {
            Owner = this
        };

        if (dialog.ShowDialog() == true)
        {
            // A sent message is recorded only when the channel was launched locally; `is { } x`
            // binds it when it is non-null. Otherwise a started call is recorded with its result
            // and notes. If both are set, the message takes priority.
            if (dialog.MessageWasSent && dialog.LocallyLaunchedMessageChannel is { } locallyLaunchedMessageChannel)
            {
                await details.RecordMessageAsync(dialog.SelectedWhatsAppMessage, locallyLaunchedMessageChannel);
            }
            else if (dialog.CallWasStarted)
            {
                await details.RecordCallAsync(dialog.SelectedResult, dialog.Notes);
            }

            // Contact records and the dashboard are reloaded whenever the dialog returns true,
            // even if nothing was recorded.
            await shell.ContactRecords.LoadAsync();
            await shell.Dashboard.LoadAsync();
        }
    }

    private async Task EditCandidateIdentityDocumentAsync()
    {
        shell.DemandOperation(AppOperation.EditStudent);

        // Permit, vehicles, instructors and training start date are loaded one after another
        // before the editor is built.
        Student student = await GetStudentAsync(details.Student.Id) ?? details.Student;
        PermitType permit = await GetPermitForCategoryAsync(student.LicenseCategory);
        Vehicle[] vehicles = await GetActiveVehiclesAsync();
        Instructor[] professors = await GetActiveInstructorsAsync();
        DateTime? trainingStartDate = await GetCandidateTrainingStartDateAsync(student.Id);

        var viewModel = new StudentEditViewModel(
            CreateDbContextFactory(),
            ApplyAddressSuggestion,
            pdfReportService,
            pdfExportService,
            outputPreviewService,
            notificationService,
            shell.Language,
            student,
            permit,
            professors,
            vehicles,
            trainingStartDate)
        {
            DocumentPickerHost = shell.Students.DocumentPickerHost
        };

        // The dialog opens on its "ID" section.
        var dialog = new StudentEditDialog(viewModel, selectedSection: "ID", studentPage: true) { Owner = this };

        // The callbacks are assigned after construction because they capture the dialog instance
        // itself.
        dialog.ImportDocumentCallback = () => ImportCandidateDocumentIntoEditorAsync(shell, dialog, viewModel);
        dialog.RequestPhoneUploadCallback = () => RequestCandidateDocumentFromPhoneAsync(shell, dialog, viewModel);

        // Saving happens only after the dialog returns true; any other result discards the edits.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        OperationResult<Student?> result = await viewModel.SaveAsync();

        if (!result.Success)
        {
            ShowBlockedMessage(result.Message);

            return;

        }

        // A clone of the saved student becomes the selection, and the section the user last viewed
        // is remembered.
        shell.Students.SelectedStudent = result.Data!.Clone();

        selectedSection = dialog.SelectedSection;

        await shell.Students.LoadAsync();

        await shell.Dossiers.LoadAsync();

    }

    private async Task PrintTrainingContractAsync()
    {
        // This print action requires the ManageExams right.
        shell.DemandOperation(AppOperation.ManageExams);

        Student student = await GetStudentAsync(details.Student.Id) ?? details.Student;
        // The permit is looked up from the student's license category before the contract is
        // built.
        PermitType permit = await GetPermitForCategoryAsync(student.LicenseCategory);
        string filePath = CreatePdfReportService().BuildTrainingContract(student, permit, ExportsFolder, shell.CanManagePayments);

        ShowDocumentPreview(shell, filePath);
    }

    private void ShowStudentInstructorsDialog()
    {
        shell.DemandOperation(AppOperation.ManageInstructors);

        string? studentName = details.Student.FullName;

        var viewModel = new InstructorListViewModel(CreateDbContextFactory(), details.Language);
        viewModel.SelectedInstructor = shell.Instructors.SelectedInstructor;
        // Every change to the dialog's instructor collection triggers a reload of the shell's
        // instructor list.
        viewModel.Instructors.CollectionChanged += async (s, ev) => await shell.Instructors.LoadAsync();
        var dialog = new StudentInstructorsDialog(details.Language, viewModel, studentName) { Owner = this };
        // Show is non-modal, so this method returns while the dialog stays open.
        dialog.Show();
    }

    private void ShowStudentVehiclesDialog()
    {
        shell.DemandOperation(AppOperation.ManageVehicles);

        string? studentName = details.Student.FullName;

        var viewModel = new ViewModels.VehicleListViewModel(CreateDbContextFactory(), details.Language);
        viewModel.SelectedVehicle = shell.Vehicles.SelectedVehicle;
        // As with instructors, every change to the vehicle collection reloads the shell's vehicle
        // list.
        viewModel.Vehicles.CollectionChanged += async (s, ev) => await shell.Vehicles.LoadAsync();
        var dialog = new StudentVehiclesDialog(details.Language, viewModel, studentName) { Owner = this };
        dialog.Show();
    }

    /// <summary>
    /// Returns the path of the generated contract without opening a preview.
    /// </summary>
    private string BuildCandidateTrainingContractForTransport(Student student, PermitType permit)
    {
        return CreatePdfReportService().BuildTrainingContract(student, permit, ExportsFolder, shell.CanManagePayments);
    }
}
