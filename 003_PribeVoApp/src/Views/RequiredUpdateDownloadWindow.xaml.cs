/*
 * Shows a required update's download in a small WPF window. The constructor fills the localized
 * texts and sets the layout direction. The owner calls ReportProgress as data arrives, then
 * ReportCompleted or ReportFailed ends the download, and both end states disable Cancel.
 */
using System.Windows;
using PribeVo.Core.Services;
using Wellalia.Licensing;

namespace PribeVo.App.Views;

/// <summary>
/// Shows the required update's download while RequiredUpdateWindow runs it. Cancel only raises
/// CancelRequested; the owner cancels the download and closes this window.
/// </summary>
public partial class RequiredUpdateDownloadWindow : Window
{
    private readonly ILanguageService _language;

    public event EventHandler? CancelRequested;

    public RequiredUpdateDownloadWindow(ILanguageService language, string fileName)
    {
        _language = language;
        InitializeComponent();
        FlowDirection = language.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        Title = TitleText.Text = language["RequiredUpdateTitle"];
        FileNameText.Text = fileName;
        StatusText.Text = language["DownloadingUpdate"];
        CancelButton.Content = language["Cancel"];
    }

    /// <summary>
    /// Without a known size the bar stays indeterminate.
    /// </summary>
    public void ReportProgress(WellaliaReleaseDownloadProgress progress)
    {
        // A null, zero or negative total leaves the bar as it is, which also keeps the division
        // below from dividing by zero.
        if (progress.TotalBytes is not > 0)
        {
            return;
        }

        // Example: 512 bytes of 2048 gives 25; a received count past the total, such as 3000 of
        // 2000, would give 150 and is clamped to 100.
        var percent = Math.Clamp(progress.BytesReceived * 100 / progress.TotalBytes.Value, 0, 100);
        DownloadProgress.IsIndeterminate = false;
        DownloadProgress.Value = percent;
        StatusText.Text = string.Format(_language["DownloadingUpdateProgress"], percent);
    }

    public void ReportCompleted(WellaliaReleaseDownloadResult result)
    {
        DownloadProgress.IsIndeterminate = false;
        if (result.IsDownloaded)
        {
            DownloadProgress.Value = 100;
        }

        StatusText.Text = result.Message;
        CancelButton.IsEnabled = false;
    }

    public void ReportFailed(string message)
    {
        DownloadProgress.IsIndeterminate = false;
        StatusText.Text = message;
        CancelButton.IsEnabled = false;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // Disabled before raising the event so that a second click cannot request cancellation
        // again.
        CancelButton.IsEnabled = false;
        CancelRequested?.Invoke(this, EventArgs.Empty);
    }
}
