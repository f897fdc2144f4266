/*
 * Builds a student-file PDF for the student shown in details, reloaded by id when possible, and
 * opens it in the document preview. The flag passed to the builder is whether the current shell
 * user can manage payments.
 */
using PribeVo.App.Views;
using PribeVo.App.Views.Security;
using PribeVo.Core.Enums;
using PribeVo.Core.Models;
using PribeVo.Core.Security;
using PribeVo.Core.Services.Print;
using PribeVo.App.Services.Security;
using PribeVo.App.ViewModels;
using System.Windows;

namespace PribeVo.App;

public partial class MainWindow : Window

{

    private async Task PrintStudentDetailsReportAsync()

    {

        // If the lookup by id returns null, the possibly stale details.Student is used instead.
        Student? student = await GetStudentAsync(details.Student.Id) ?? details.Student;
        string filePath = CreatePdfReportService().BuildStudentFile(student, ExportsFolder, shell.CanManagePayments);

        ShowDocumentPreview(shell, filePath);

    }

    private async Task PrintStudentDetailsReportForShellAsync(ShellViewModel shell)

    {

        Student? student = await GetStudentAsync(details.Student.Id) ?? details.Student;
        // This overload reads the payment right and opens the preview through the given shell, but
        // it still takes the student from details.
        string filePath = CreatePdfReportService().BuildStudentFile(student, ExportsFolder, shell.CanManagePayments);

        ShowDocumentPreview(shell, filePath);

    }
}
