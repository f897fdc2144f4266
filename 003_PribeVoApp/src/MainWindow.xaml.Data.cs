/*
 * Adds identity documents to a student being edited and opens the free-transportation receipt
 * dialog. The document paths check edit rights, get a file (from a file picker or a phone upload
 * session), and copy it into the student's folder under the "Identity" category. They then attach
 * it to the editor's in-memory student and select it in the dialog. These methods call no save
 * themselves. The transport path loads cost settings and the eligible students from the database
 * before building its view model.
 */
using Microsoft.EntityFrameworkCore;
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
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;

namespace PribeVo.App;

public partial class MainWindow : Window

{

    private async Task ImportCandidateDocumentIntoEditorAsync(ShellViewModel shell, StudentEditDialog dialog, StudentEditViewModel viewModel)

    {

        shell.DemandOperation(AppOperation.EditStudent);

        // A null path means the user cancelled the picker, and nothing changes.
        string? filePath = DocumentFileStorage.ChooseDocumentFile(this);

        if (filePath is null) return;

        // The copy target is keyed by the student's CandidateNumber. If the copy fails, its
        // message is shown and the document is not added.
        OperationResult<string> copyResult = DocumentFileStorage.CopyToStudentFolder(filePath, viewModel.Student.CandidateNumber, "Identity");

        if (!copyResult.Success) { ShowBlockedMessage(copyResult.Message); return; }

        // FilePath holds the copied path, while OriginalFileName keeps the name of the file the
        // user picked.
        PersonalDocument newDocument = new() { Category = PersonalDocumentCategory.Identity, FilePath = copyResult.Data!, OriginalFileName = Path.GetFileName(filePath) };

        viewModel.Student.PersonalDocuments.Add(newDocument);

        // Refresh runs before SelectedDocument is set so the dialog's list already contains the
        // new document.
        viewModel.Refresh();

        dialog.SelectedDocument = newDocument;

        await shell.Students.LoadAsync();

        await shell.Documents.LoadAsync();

    }

    /// <summary>
    /// Returns true only when a phone upload arrived and was copied; a cancelled session or a
    /// failed copy returns false.
    /// </summary>
    private async Task<bool> RequestCandidateDocumentFromPhoneAsync(ShellViewModel shell, StudentEditDialog dialog, StudentEditViewModel viewModel)

    {

        shell.DemandOperation(AppOperation.EditStudent);

        PersonalDocument? document = await shell.MobileCompanionService.StartPhoneUploadSessionAsync(this, details.Language);

        if (document is null) return false;

        OperationResult<string> copyResult = DocumentFileStorage.CopyToStudentFolder(document.FilePath, viewModel.Student.CandidateNumber, "Identity");

        if (!copyResult.Success) { ShowBlockedMessage(copyResult.Message); return false; }

        // The uploaded document is kept, but its path is repointed to the copy inside the
        // student's folder.
        document.FilePath = copyResult.Data!;

        viewModel.Student.PersonalDocuments.Add(document);

        viewModel.Refresh();

        dialog.SelectedDocument = document;

        await shell.Students.LoadAsync();

        await shell.Documents.LoadAsync();

        return true;

    }

    private async Task ShowTransportationReceiptDialogAsync()

    {

        shell.DemandOperation(AppOperation.ManagePayments);

        // `await using` disposes the context when the method ends, which is after the modal dialog
        // closes.
        await using PribeVoDbContext db = contextFactory();

        var transportationSetting = await db.TransportationSettings.AsNoTracking().FirstOrDefaultAsync();

        // If there is no settings row, the defaults are a cost of 2000 and 20 times.
        decimal cost = transportationSetting?.Cost ?? 2000m;

        int times = transportationSetting?.Times ?? 20;

        // Only active students in category A1M or BM are listed, ordered by name. Null names and
        // numbers become empty strings, and the category becomes the label "A1M" or "BM".
        var items = await db.Students.AsNoTracking()

            .Where(s => s.Status == RecordStatus.Active

                     && (s.LicenseCategory == LicenseCategory.A1M || s.LicenseCategory == LicenseCategory.BM))

            .OrderBy(s => s.FullName)

            .Select(s => new TransportationReceiptViewModel.EligibleStudent(

                s.Id,

                s.FullName ?? "",

                s.CandidateNumber ?? "",

                s.LicenseCategory == LicenseCategory.A1M ? "A1M" : "BM"))

            .ToArrayAsync();

        // With no eligible students, an information message is shown and no dialog opens.
        if (items.Length == 0)

        {

            MessageBox.Show(

                "لا يوجد مرشحون مؤهلون. النقل مضمن فقط للمرشحين BM و A1M النشطين.",

                "نقل مجاني",

                MessageBoxButton.OK,

                MessageBoxImage.Information);

            return;

        }

        var viewModel = new TransportationReceiptViewModel(

            CreateDbContextFactory(),

            details.Language,

            items,

            new PribeVo.App.Services.Print.TransportationReceiptListing(

                shell.OfficeSettings,

                signatureReceiverName: shell.CurrentUser?.DisplayName,

                signatureReceiverRole: shell.CurrentUser?.Role.ToString()),

            cost,

            times);

        var dialog = new TransportationReceiptView(viewModel) { Owner = this };

        dialog.ShowDialog();

    }

}
