/*
 * Fills the callback and host properties of a shell's module view models with code that opens this
 * window's dialogs and writes PDF documents, so the view models ask for a dialog or a printout
 * only through delegates. AssignShellHooks runs once per new shell, and the lambdas capture that
 * shell, so each callback acts on the shell it was made for. Edit forms go through ShowFormAsync,
 * which applies the account's saved form scale and turns the dialog result into a Task<bool>.
 * Printing goes through PrintAsync: each builder gets a new PdfReportService, returns a file path,
 * and that file is opened with the program associated with it. The last helpers build the entries
 * of entity context menus, reading labels from the MainViewModel's language.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MaterialDesignThemes.Wpf;
using Microsoft.EntityFrameworkCore;
using PribeVo.App.Services;
using PribeVo.App.Services.Pdf;
using PribeVo.App.ViewModels;
using PribeVo.App.Views;
using PribeVo.Core.Models;
using PribeVo.Core.Security;
using PribeVo.Core.Services;

namespace PribeVo.App;

/// <summary>
/// What the module view models ask of the window: their edit dialogs, profile windows, printed
/// documents and the candidate actions, assigned once per shell; plus the context-menu entries.
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// Every hook is a plain property assignment, so a later call replaces the earlier delegates
    /// instead of adding to them.
    /// </summary>
    private void AssignShellHooks(ShellViewModel shell)
    {
        shell.Students.EditDialogHost = model =>
        {
            var dialog = new StudentEditDialog(model) { Owner = this };
            // The document actions capture this dialog and its model so imported or scanned data
            // goes into the form that is still open.
            dialog.ImportDocumentRequested = () => ImportCandidateDocumentIntoEditorAsync(shell, dialog, model);
            dialog.ScanWithPhoneRequested = () => RequestCandidateDocumentFromPhoneAsync(shell, dialog, model);
            return ShowFormAsync(dialog, shell, FormDisplayScalePreferenceService.StudentsFormKey);
        };
        // Payment details go into the student file only when the account can manage payments; the
        // right is read when the document is printed, not when the hook is assigned.
        shell.Students.PrintStudentFileCallback = student => PrintStudentDocumentAsync(shell, student,
            (pdf, permit) => pdf.BuildStudentFile(student, permit, ExportsFolder, shell.CanManagePayments));
        shell.Students.PrintAttestationCallback = student => PrintStudentDocumentAsync(shell, student,
            (pdf, permit) => pdf.BuildAttestation(student, permit, ExportsFolder));
        shell.Instructors.EditDialogHost = model =>
            ShowFormAsync(new InstructorEditDialog(model) { Owner = this }, shell, FormDisplayScalePreferenceService.InstructorsFormKey);
        shell.Vehicles.EditDialogHost = model =>
            ShowFormAsync(new VehicleEditDialog(model) { Owner = this }, shell, FormDisplayScalePreferenceService.VehiclesFormKey);
        shell.Vehicles.ProfileWindowHost = vehicle => OpenVehicleProfileAsync(shell, vehicle);
        shell.Lessons.EditDialogHost = model =>
            ShowFormAsync(new LessonEditDialog(model) { Owner = this }, shell, FormDisplayScalePreferenceService.LessonsFormKey);
        shell.Exams.EditDialogHost = model =>
            ShowFormAsync(new ExamEditDialog(model) { Owner = this }, shell, FormDisplayScalePreferenceService.ExamsFormKey);
        // A convocation needs no licence tariff, so it goes straight to PrintAsync.
        shell.Exams.PrintConvocationCallback = (exam, student) =>
            PrintAsync(shell, pdf => pdf.BuildExamConvocation(exam, student, ExportsFolder));
        shell.Expenses.EditDialogHost = model =>
            ShowFormAsync(new ExpenseEditDialog(model) { Owner = this }, shell, FormDisplayScalePreferenceService.ExpensesFormKey);
        shell.PermitTypes.EditDialogHost = model =>
            ShowFormAsync(new PermitTypeEditDialog(model) { Owner = this }, shell, FormDisplayScalePreferenceService.PermitsFormKey);
        shell.Payments.EditDialogHost = model =>
            ShowFormAsync(new PaymentEditDialog(model) { Owner = this }, shell, FormDisplayScalePreferenceService.PaymentsFormKey);
        shell.Payments.PrintReceiptCallback = payment => PrintReceiptAsync(shell, payment);
        // Returns null when the prompt is cancelled and the entered text when it is confirmed.
        shell.Payments.CancellationReasonHost = payment =>
        {
            var prompt = new TextPromptDialog(shell.Language, shell.Language["CancelPayment"], shell.Language["CancellationReason"]) { Owner = this };
            return Task.FromResult(prompt.ShowDialog() == true ? prompt.Text : null);
        };
        // ShowDialog blocks, so the returned task is only handed back after the payments window
        // closes.
        shell.Payments.ProfileWindowHost = payments =>
        {
            new StudentPaymentsWindow(payments) { Owner = this }.ShowDialog();
            return Task.CompletedTask;
        };
        shell.Dashboard.PrintDailyAgendaCallback = () => PrintDailyAgendaAsync(shell);
        shell.Reports.ExportPdfCallback = snapshot => PrintAsync(shell, pdf => pdf.BuildFinancialReport(snapshot, ExportsFolder));
        shell.ActionCenter.OpenCandidateCallback = OpenStudentFromContextAsync;
        shell.ActionCenter.OpenRecommendationCallback = recommendation => OpenAutoPilotRecommendationAsync(shell, recommendation);
        shell.ActionCenter.AnalyzeCandidateDocumentCallback = () => AnalyzeCandidateDocumentAsync(shell);
        shell.ActionCenter.ScanCandidateDocumentWithPhoneCallback = () => RequestCandidateDocumentFromPhoneAsync(shell);
        shell.ActionCenter.AcceptPhoneDocumentCaptureCallback = () => HandleMobileDocumentCaptureAsync(shell, null);
        shell.ActionCenter.AnalyzePaymentProofCallback = () => AnalyzePaymentProofAsync(shell);
    }

    /// <summary>
    /// Shows an edit form at the account's saved size for that form; true when it was saved.
    /// </summary>
    private static Task<bool> ShowFormAsync(Window dialog, ShellViewModel shell, string formKey)
    {
        // The scale is applied before ShowDialog so the form opens at its saved size; the task is
        // already complete when returned, because ShowDialog has blocked until the form closed.
        ApplySavedFormDisplayScale(dialog, shell, formKey);
        return Task.FromResult(dialog.ShowDialog() == true);
    }

    private async Task OpenVehicleProfileAsync(ShellViewModel shell, Vehicle vehicle)
    {
        // Record edits open their own modal dialog, and the profile is given the shell's
        // DemandOperation delegate.
        var profile = new VehicleProfileViewModel(vehicle, shell.Language, shell.DbContextFactory)
        {
            EditRecordDialogHost = record => Task.FromResult(new VehicleOperationDialog(record) { Owner = this }.ShowDialog() == true),
            DemandOperation = shell.DemandOperation
        };
        var window = new VehicleProfileWindow(profile) { Owner = this };
        // Editing runs the vehicles module's own edit command, with the vehicle selected there
        // first, then reloads the profile to show the change.
        profile.EditVehicleCallback = async () =>
        {
            shell.Vehicles.SelectedVehicle = vehicle;
            await shell.Vehicles.EditCommand.ExecuteAsync(null);
            await profile.LoadAsync();
        };
        // The profile window is closed before navigating so the new lesson form opens over the
        // main window.
        profile.ScheduleLessonCallback = async () =>
        {
            window.Close();
            shell.NavigateTo("lessons");
            await shell.Lessons.NewCommand.ExecuteAsync(null);
        };
        // Loaded before the window is shown so it opens filled; ShowDialog then blocks until it
        // closes.
        await profile.LoadAsync();
        window.ShowDialog();
    }

    /// <summary>
    /// The candidate's journey window, with its actions pointed at the shell's modules.
    /// </summary>
    private async void StudentsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs? e)
    {
        // Needs a signed-in shell and a selected candidate; e is not read, so a null argument is
        // accepted.
        if (DataContext is not MainViewModel { Shell: { } shell } || shell.Students.SelectedStudent is not { } student)
        {
            return;
        }

        // Permission checks are passed as functions so the journey window reads the current rights
        // each time it asks.
        var details = new StudentDetailsViewModel(student, shell.Language, shell.DbContextFactory, () => shell.CanManagePayments, () => shell.IsAdmin);
        details.EditCallback = async () =>
        {
            // The edit runs on the details' current student, which is selected in the module first
            // and then edited by the module's command.
            shell.Students.SelectedStudent = details.Student;
            await shell.Students.EditCommand.ExecuteAsync(null);
        };
        // Reuses the print callbacks assigned in AssignShellHooks, so those must have been
        // assigned for this shell.
        details.PrintFileCallback = () => shell.Students.PrintStudentFileCallback!(details.Student);
        details.PrintAttestationCallback = () => shell.Students.PrintAttestationCallback!(details.Student);
        details.PrintContractCallback = () => PrintStudentDocumentAsync(shell, details.Student,
            (pdf, permit) => pdf.BuildTrainingContract(details.Student, permit, ExportsFolder, shell.CanManagePayments));
        details.OpenPaymentsCallback = () => OpenCandidatePaymentsFromContextAsync(shell, student.Id);
        details.ScheduleLessonCallback = () => CreateLessonFromContextAsync(shell, student.Id);
        details.ScheduleExamCallback = () => CreateExamFromContextAsync(shell, student.Id);
        details.ExamResultRecordedCallback = async () =>
        {
            await shell.Exams.LoadAsync();
            await shell.Dashboard.LoadAsync();
        };
        details.CallCandidateCallback = () => OpenCandidateCommunicationAsync(shell, student.Id, null);
        // Details are loaded before the window is shown; the window is modal, so the reload of the
        // list below waits for it to close.
        await details.ReloadAsync();
        new StudentJourneyWindow(details) { Owner = this }.ShowDialog();
        // The candidate list is reloaded afterwards to show changes made from the journey window.
        await shell.Students.LoadAsync();
    }

    private async Task OpenPaymentProfileAsync(ShellViewModel shell, PaymentProfileItem profile)
    {
        // Opens the candidate's payment profile, then reloads the payments list.
        await shell.Payments.OpenProfileAsync(profile.StudentId);
        await shell.Payments.LoadAsync();
    }

    /// <summary>
    /// The dossiers and dashboard are reloaded after archiving so they reflect the archived
    /// candidates.
    /// </summary>
    private static async Task ArchiveSelectedStudentsAsync(ShellViewModel shell, Student[] students)
    {
        await shell.Students.ArchiveManyAsync(students);
        await shell.Dossiers.LoadAsync();
        await shell.Dashboard.LoadAsync();
    }

    private static Task DeleteSelectedInstructorsAsync(ShellViewModel shell, Instructor[] instructors)
        => shell.Instructors.DeleteManyAsync(instructors);

    private static Task DeleteSelectedLessonsAsync(ShellViewModel shell, LessonListItem[] lessons)
        => shell.Lessons.DeleteManyAsync(lessons);

    private static Task DeleteSelectedExamsAsync(ShellViewModel shell, ExamListItem[] exams)
        => shell.Exams.DeleteManyAsync(exams);

    private async Task<Student?> GetStudentAsync(int studentId)
    {
        if (DataContext is not MainViewModel main)
        {
            return null;
        }

        // A new context for each call, disposed when the method returns; the candidate is read
        // without change tracking.
        await using var db = main.CreateDbContext();
        return await db.Students.AsNoTracking().FirstOrDefaultAsync(student => student.Id == studentId);
    }

    /// <summary>
    /// The candidate with the history its message templates are judged on, read at one moment;
    /// null when no candidate has this id.
    /// </summary>
    private async Task<CandidateCommunicationContext?> GetCandidateCommunicationContextAsync(int studentId)
    {
        if (DataContext is not MainViewModel main)
        {
            return null;
        }

        await using var db = main.CreateDbContext();
        // Taken before the queries so every rule of the policy is judged against the same instant,
        // however long the reads take.
        var localNow = AlgeriaBusinessTime.LocalNow;
        var student = await db.Students.AsNoTracking().FirstOrDefaultAsync(item => item.Id == studentId);
        if (student is null)
        {
            return null;
        }

        // The candidate's payments, lessons, exams and call logs are all read in full and passed
        // to the policy in memory.
        var eligibility = CandidateMessageTemplateEligibilityPolicy.Evaluate(
            student,
            await db.Payments.AsNoTracking().Where(item => item.StudentId == studentId).ToListAsync(),
            await db.Lessons.AsNoTracking().Where(item => item.StudentId == studentId).ToListAsync(),
            await db.Exams.AsNoTracking().Where(item => item.StudentId == studentId).ToListAsync(),
            await db.CandidateCallLogs.AsNoTracking().Where(item => item.StudentId == studentId).ToListAsync(),
            localNow);
        return new CandidateCommunicationContext(student, eligibility);
    }

    /// <summary>
    /// A new service per document, with the saved school details and the interface culture, so a
    /// language change applies from the next printout.
    /// </summary>
    private static PdfReportService CreatePdfReportService(ShellViewModel shell)
        => new(WhatsAppMessageTemplateSettings.LoadSchoolInfo(), shell.Language.CurrentCulture);

    /// <summary>
    /// Writes the document into the Exports folder, then opens it with the program Windows
    /// associates with PDF files.
    /// </summary>
    private static Task PrintAsync(ShellViewModel shell, Func<PdfReportService, string> build)
    {
        // DemandOperation runs before the builder, so the export check comes before any file is
        // written.
        shell.DemandOperation(AppOperation.Export);
        var path = build(CreatePdfReportService(shell));
        // UseShellExecute makes the path open with its associated program instead of being started
        // as an executable.
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        return Task.CompletedTask;
    }

    /// <summary>
    /// Documents of a candidate carry the tariff of the candidate's licence category.
    /// </summary>
    private static async Task PrintStudentDocumentAsync(ShellViewModel shell, Student student, Func<PdfReportService, PermitType, string> build)
    {
        await using var db = shell.DbContextFactory.CreateDbContext();
        // When no licence type has the candidate's category, a blank PermitType holding only that
        // category is used so the document still prints.
        var permit = await db.PermitTypes.AsNoTracking().FirstOrDefaultAsync(item => item.Category == student.LicenseCategory)
            ?? new PermitType { Category = student.LicenseCategory };
        await PrintAsync(shell, pdf => build(pdf, permit));
    }

    private async Task PrintReceiptAsync(ShellViewModel shell, PaymentListItem payment)
    {
        // The receipt format is chosen first; cancelling returns without reading the database or
        // printing.
        var format = new ReceiptFormatDialog(shell.Language) { Owner = this };
        if (format.ShowDialog() != true)
        {
            return;
        }

        await using var db = shell.DbContextFactory.CreateDbContext();
        // FirstAsync throws when no candidate has the payment's student id.
        var student = await db.Students.AsNoTracking().FirstAsync(item => item.Id == payment.Payment.StudentId);
        await PrintAsync(shell, pdf => pdf.BuildPaymentReceipt(payment.Payment, student, ExportsFolder, format.SelectedFormat));
    }

    /// <summary>
    /// Today's lessons and exams, with the names read by id since the entities hold no navigations.
    /// </summary>
    private static async Task PrintDailyAgendaAsync(ShellViewModel shell)
    {
        // The day runs from midnight up to, not including, the next midnight: a lesson at 23:30 is
        // listed, one at 00:00 the next day is not.
        var today = AlgeriaBusinessTime.Today;
        await using var db = shell.DbContextFactory.CreateDbContext();
        var lessons = await db.Lessons.AsNoTracking()
            .Where(item => item.StartsAt >= today && item.StartsAt < today.AddDays(1)).OrderBy(item => item.StartsAt).ToListAsync();
        var exams = await db.Exams.AsNoTracking()
            .Where(item => item.ScheduledAt >= today && item.ScheduledAt < today.AddDays(1)).OrderBy(item => item.ScheduledAt).ToListAsync();
        // Each candidate id is kept once across lessons and exams so the candidates are read in
        // one query.
        var studentIds = lessons.Select(item => item.StudentId).Concat(exams.Select(item => item.StudentId)).ToHashSet();
        var students = await db.Students.AsNoTracking().Where(item => studentIds.Contains(item.Id)).ToDictionaryAsync(item => item.Id);
        // All instructors and vehicles are read into id-to-name maps, not only today's.
        var instructors = await db.Instructors.AsNoTracking().ToDictionaryAsync(item => item.Id, item => item.FullName);
        var vehicles = await db.Vehicles.AsNoTracking().ToDictionaryAsync(item => item.Id, item => item.PlateNumber);
        // Missing names become empty strings, and a lesson without a vehicle gets an empty plate.
        await PrintAsync(shell, pdf => pdf.BuildDailyAgenda(
            today,
            lessons.Select(item => new DailyAgendaLesson(
                item.StartsAt, item.DurationMinutes,
                students.GetValueOrDefault(item.StudentId)?.FullName ?? string.Empty,
                students.GetValueOrDefault(item.StudentId)?.RegistrationNumber ?? string.Empty,
                instructors.GetValueOrDefault(item.InstructorId) ?? string.Empty,
                item.VehicleId is int vehicleId ? vehicles.GetValueOrDefault(vehicleId) ?? string.Empty : string.Empty,
                item.LessonType, item.Status)).ToList(),
            exams.Select(item => new DailyAgendaExam(
                item.ScheduledAt,
                students.GetValueOrDefault(item.StudentId)?.FullName ?? string.Empty,
                students.GetValueOrDefault(item.StudentId)?.RegistrationNumber ?? string.Empty,
                item.Type, item.Center, item.Wilaya, item.Status)).ToList(),
            ExportsFolder));
    }

    /// <summary>
    /// Destructive entries are red; the action runs when the entry is clicked.
    /// </summary>
    private void AddMenuAction(ContextMenu menu, string label, PackIconKind icon, Func<Task> action, bool destructive = false)
    {
        var danger = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#B91C1C")!;
        // Icon and text take the danger brush when destructive, else the brand and text brushes
        // from the resources.
        var item = new MenuItem
        {
            Header = label,
            Icon = new PackIcon { Kind = icon, Width = 17, Height = 17, Foreground = destructive ? danger : (System.Windows.Media.Brush)FindResource("Brand.PrimaryBrush") },
            Style = (Style)FindResource("EntityContextMenuItemStyle"),
            Foreground = destructive ? danger : (System.Windows.Media.Brush)FindResource("Text.PrimaryBrush")
        };
        // The action runs on every click of the entry, not once.
        item.Click += async (_, _) => await action();
        menu.Items.Add(item);
    }

    /// <summary>
    /// Labels come from the DataContext's language, so the DataContext must be a MainViewModel here
    /// or the cast throws.
    /// </summary>
    private void AddEditMenuAction(ContextMenu menu, Func<Task> action)
        => AddMenuAction(menu, ((MainViewModel)DataContext).Language["Edit"], PackIconKind.Pencil, action);

    private void AddDeleteMenuAction(ContextMenu menu, Func<Task> action)
        => AddMenuAction(menu, ((MainViewModel)DataContext).Language["Delete"], PackIconKind.TrashCanOutline, action, destructive: true);

    /// <summary>
    /// A disabled first entry saying how many rows the menu acts on.
    /// </summary>
    private void AddSelectionHeader(ContextMenu menu, int count)
    {
        // The localized summary is used as a format string with the row count as its first
        // argument; the header and its separator are always added together.
        menu.Items.Add(new MenuItem
        {
            Header = string.Format(((MainViewModel)DataContext).Language["ContextSelectionSummary"], count),
            FontWeight = FontWeights.SemiBold,
            IsEnabled = false,
            Style = (Style)FindResource("EntityContextMenuItemStyle")
        });
        menu.Items.Add(new Separator());
    }

    private static void AddMenuSeparator(ContextMenu menu)
    {
        // Adds no separator to an empty menu or directly after another separator, so this method
        // never puts one first or doubles one.
        if (menu.Items.Count == 0 || menu.Items[^1] is Separator)
        {
            return;
        }

        menu.Items.Add(new Separator());
    }
}
