/*
 * Handles clicks on list rows in the main window and runs the batch flow for candidate document
 * images. A row click selects the clicked item on the matching shell view model, then runs that
 * model's edit, delete or open command. The batch flow reads each distinct image and shows a
 * review dialog that matches the images against every non-archived student. It applies the
 * confirmed suggestions through the students view model, then reloads dossiers and the dashboard.
 * For phone captures, the batch fails if any image can't be read, the review stage is incomplete
 * or the transfer session is no longer owned.
 */
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using PribeVo.App.Services;
using PribeVo.App.ViewModels;
using PribeVo.App.Views;
using PribeVo.Core.Services;
using PribeVo.Core.Models;
using PribeVo.Data;
using Microsoft.EntityFrameworkCore;
using BCrypt.Net;

namespace PribeVo.App;

public partial class MainWindow
{
    private async void PermitTypeEdit_Click(object sender, RoutedEventArgs e)
    {
        // The clicked row item comes from the sender's Tag. The click is ignored when the Tag
        // holds no permit type or the shell has no permit-type view model.
        if (sender is not FrameworkElement { Tag: PermitType item } || (DataContext as MainViewModel)?.Shell?.PermitTypes is not { } viewModel) return;

        viewModel.SelectedPermitType = item;
        // EditCommand is passed null, so the clicked row is made the selection first. If
        // CanExecute is false, the selection still stays changed.
        if (viewModel.EditCommand.CanExecute(null)) await viewModel.EditCommand.ExecuteAsync(null);
    }

    private async void VehicleEdit_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: PribeVo.Core.Models.Vehicle item } || (DataContext as MainViewModel)?.Shell?.Vehicles is not { } viewModel) return;

        viewModel.SelectedVehicle = item;
        if (viewModel.EditCommand.CanExecute(null)) await viewModel.EditCommand.ExecuteAsync(null);
    }

    private async void VehicleDelete_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: PribeVo.Core.Models.Vehicle item } || (DataContext as MainViewModel)?.Shell?.Vehicles is not { } viewModel) return;

        viewModel.SelectedVehicle = item;
        if (viewModel.DeleteCommand.CanExecute(null)) await viewModel.DeleteCommand.ExecuteAsync(null);
    }

    private async void DashboardActivity_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        var selectedItem = (sender as FrameworkElement)?.DataContext as DashboardActivityItem;
        // Returns when the element's DataContext is not an activity item, when there is no shell
        // or open command, or when the command rejects the item.
        if (selectedItem is null || ((DataContext as MainViewModel)?.Shell is not { OpenDashboardItemCommand: { } openCommand } shell) || !openCommand.CanExecute(selectedItem)) return;
        await openCommand.ExecuteAsync(selectedItem);
        // Runs only after the command finishes, so it reads the state the command left behind.
        SyncNavigationSelection(shell);
    }

    private async Task<MobileDocumentCaptureProcessingState> ProcessMobileDocumentCaptureBatchAsync(
        IReadOnlyList<string> imagePaths,
        ShellViewModel shell,
        CandidateDocumentImageSource source,
        PribeVo.Core.Services.MobileDocumentCaptureApplicationBatch? applicationBatch)
    {
        // Duplicate paths are compared without regard to case, so "C:\a.jpg" and "c:\A.JPG" are
        // read only once.
        var uniquePaths = imagePaths.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var documents = new List<CandidateDocumentBatchSource>();
        foreach (var path in uniquePaths)
        {
            var document = await ReadCandidateDocumentAsync(
                shell,
                path,
                source,
                source != CandidateDocumentImageSource.PhoneCapture,
                null);
            if (document is not null)
            {
                documents.Add(document);
                continue;
            }
            // For phone capture, one unreadable image fails the whole batch. Other sources skip
            // that image and carry on.
            if (source == CandidateDocumentImageSource.PhoneCapture)
                return MobileDocumentCaptureProcessingState.Failed;
        }
        // Even when every read succeeds, a phone batch must still pass IsCompleteReviewStage,
        // which compares the requested paths with the paths of the documents that were read.
        if (source == CandidateDocumentImageSource.PhoneCapture
            && !MobileDocumentCaptureBatchPolicy.IsCompleteReviewStage(
                uniquePaths,
                documents.Select(document => document.ImagePath)))
            return MobileDocumentCaptureProcessingState.Failed;
        // Only non-phone sources can reach this check with zero documents, which happens when
        // every image was skipped.
        if (documents.Count == 0)
            return MobileDocumentCaptureProcessingState.Failed;

        await using var dbScope = shell.DbContextFactory.CreateDbContext();
        // Students are read without change tracking and sorted by full name, and only those whose
        // Status is not "Archive" are kept.
        var candidates = await dbScope.Students.AsNoTracking()
            .Where(student => student.Status != "Archive")
            .OrderBy(student => student.FullName)
            .ToListAsync();
        var candidateProfiles = candidates
            .Select(student => new PribeVo.Core.Intelligence.Documents.CandidateDocumentProfile(
                student.Id,
                student.FullName,
                student.BirthDate,
                student.BirthPlace,
                student.NationalIdNumber,
                student.Phone))
            .ToArray();
        var window = new CandidateDocumentBatchReviewWindow(
            new CandidateDocumentBatchReviewViewModel(
                documents,
                candidateProfiles,
                shell.Language)) { Owner = this };
        if (source == CandidateDocumentImageSource.PhoneCapture)
        {
            // Ownership is checked after the database query and just before the dialog opens.
            // Losing the session in that gap fails the batch without showing the review.
            if (!OwnsTransferSession(shell))
                return MobileDocumentCaptureProcessingState.Failed;
            HideMobileDocumentCaptureToast();
        }
        // Cancelling, or closing without a confirmed result, returns ReviewRequired instead of
        // Failed, and nothing is applied.
        if (!window.ShowDialog().GetValueOrDefault() || window.ConfirmedResult is null)
            return MobileDocumentCaptureProcessingState.ReviewRequired;
        var result = window.ConfirmedResult;

        var applied = await shell.Students.ReviewDocumentBatchSuggestionsAsync(
            result.CandidateId,
            result.AcceptedDocumentKinds,
            result.SelectedFields,
            applicationBatch,
            applicationBatch is null ? null : shell.CurrentUser.Id);
        if (!applied)
            return MobileDocumentCaptureProcessingState.Failed;

        // Reloads happen only after the suggestions were applied, one after the other.
        await shell.Dossiers.LoadAsync();
        await shell.Dashboard.LoadAsync();
        return MobileDocumentCaptureProcessingState.Completed;
    }
}
