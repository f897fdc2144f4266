/*
 * Handles actions started from a student's details by delegating to the shell's view models
 * (students, payments, lessons, exams) and then reloading the pages that show the affected data.
 * The student actions follow one pattern: point the shell at the target (by selection, navigation
 * or id), run the command or callback, then await the reloads one after another. The payment
 * helpers build a per-student StudentPaymentsViewModel that reuses the payment page's dialog and
 * receipt hosts. One payment helper shows that model in a modal window, and the other runs its add
 * command with no window.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PribeVo.App.Commands;
using PribeVo.App.Renderers;
using PribeVo.App.Services;
using PribeVo.App.Services.Documents;
using PribeVo.App.Services.Pdf;
using PribeVo.App.Services.Terra;
using PribeVo.App.ViewModels;
using PribeVo.App.ViewModels.Terra;
using PribeVo.App.Views;
using PribeVo.App.Views.Terra;
using PribeVo.Core.Enums;
using PribeVo.Core.FileManager;
using PribeVo.Core.Models;
using PribeVo.Core.Security;
using PribeVo.Core.Services;
using PribeVo.Core.Services.Financial;
using PribeVo.Core.Services.Print;
using PribeVo.App.Services.Security;
using PribeVo.App.Views.Security;
using PribeVo.Data;
using QRCoder;
using QuestPDF.Companion;
using System.Data.Common;
using System.Net.Http;
using System.Security;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using System.Windows.Shapes;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace PribeVo.App;

public partial class MainWindow : Window

{

    private async Task EditStudentFromDetailsAsync(Student student)

    {

        // EditCommand takes no parameter and works on SelectedStudent, so the selection must be
        // set before CanExecute is checked.
        shell.Students.SelectedStudent = student;

        if (shell.Students.EditCommand.CanExecute(null))

        {

            await shell.Students.EditCommand.ExecuteAsync(null);

            // The dashboard and dossiers are reloaded only when the edit actually ran.
            await shell.Dashboard.LoadAsync();

            await shell.Dossiers.LoadAsync();

        }

    }

    private async Task PrintStudentFileFromDetailsAsync(Student student)

    {

        // Both print callbacks are optional hooks on the students view model; if one is unset, the
        // action does nothing.
        if (shell.Students.PrintStudentFileCallback is not null)

        {

            await shell.Students.PrintStudentFileCallback(student);

        }

    }

    private async Task PrintAttestationFromDetailsAsync(Student student)

    {

        if (shell.Students.PrintAttestationCallback is not null)

        {

            await shell.Students.PrintAttestationCallback(student);

        }

    }

    private async Task OpenStudentPaymentProfileAsync(Student student)

    {

        // Without payment rights the method returns silently, and nothing is opened or reloaded.
        if (!shell.CanManagePayments)

        {

            return;

        }

        // The profile is opened by student id. Afterwards the payment, student, dossier and
        // dashboard views are reloaded, since a payment change can affect each of them.
        await shell.Payments.OpenProfileAsync(student.Id);

        await shell.Payments.LoadAsync();

        await shell.Students.LoadAsync();

        await shell.Dossiers.LoadAsync();

        await shell.Dashboard.LoadAsync();

    }

    private async Task PlanLessonForStudentAsync(Student student)

    {

        // Navigation happens first so the lessons page is active when its new-lesson flow for this
        // student starts.
        shell.NavigateTo("lessons");

        await shell.Lessons.NewForStudentAsync(student.Id);

        await shell.Dashboard.LoadAsync();

    }

    private async Task ReloadAfterExamChangeAsync()

    {

        await shell.Exams.LoadAsync();

        await shell.Students.LoadAsync();

        await shell.Dossiers.LoadAsync();

        await shell.ActionCenter.LoadAsync();

        await shell.Dashboard.LoadAsync();

    }

    private async Task PlanExamForStudentAsync(Student student)

    {

        shell.NavigateTo("exams");

        await shell.Exams.NewForStudentAsync(student.Id);

        // The details panel is reloaded so it shows the newly planned exam.
        await details.ReloadAsync();

    }

    private async Task ShowStudentPaymentsAsync(int studentId, Func<PaymentListItem, Task<string>> cancellationReasonHost)

    {

        // The DbContext factory comes from the MainViewModel, so if the window's DataContext is
        // anything else no payments window is opened.
        if (DataContext is not MainViewModel main)

        {

            return;

        }

        var viewModel = new StudentPaymentsViewModel(main.CreateDbContextFactory(), shell.Language, studentId)

        {

            EditDialogHost = shell.Payments.EditDialogHost,

            PrintReceiptCallback = shell.Payments.PrintReceiptCallback,

            CancellationReasonHost = cancellationReasonHost

        };

        // Data is loaded before the modal window opens, so it never shows an empty list.
        await viewModel.LoadAsync();

        new StudentPaymentsWindow(viewModel) { Owner = this }.ShowDialog();

    }

    private async Task AddStudentPaymentAsync(int studentId, Func<PaymentListItem, Task<string>> cancellationReasonHost)

    {

        if (DataContext is not MainViewModel main)

        {

            return;

        }

        var viewModel = new StudentPaymentsViewModel(main.CreateDbContextFactory(), shell.Language, studentId)

        {

            EditDialogHost = shell.Payments.EditDialogHost,

            PrintReceiptCallback = shell.Payments.PrintReceiptCallback,

            CancellationReasonHost = cancellationReasonHost

        };

        await viewModel.LoadAsync();

        // The add command runs only if it is allowed. No payments window is shown; any UI comes
        // from the command itself.
        if (viewModel.AddPaymentCommand.CanExecute(null))

        {

            await viewModel.AddPaymentCommand.ExecuteAsync(null);

        }

    }

}
