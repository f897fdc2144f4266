/*
 * Shows the prompt for a required release: it fills localized labels from the language service and
 * the release manifest, and lets the user switch which language the release notes are shown in.
 * Update downloads the installer through the license service while a child progress window reports
 * progress and can request cancellation. On success it starts the downloaded file through the
 * shell and sets DialogResult to true. On failure or cancellation the window stays open with an
 * inline message and a resume label. Exit sets DialogResult to false, and preview mode never
 * downloads.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Wellalia.Licensing;
using PribeVo.App.Services;
using PribeVo.Core.Services;

namespace PribeVo.App.Views;

public partial class RequiredUpdateWindow : Window
{
    private readonly WellaliaLocalLicenseService _licenseService;
    private readonly WellaliaReleaseManifest _release;
    private readonly ILanguageService _language;
    /// <summary>
    /// When true, Update only shows a status message, and Exit calls Close instead of setting
    /// DialogResult, which WPF allows only on a window opened with ShowDialog.
    /// </summary>
    private readonly bool _isPreview;

    public RequiredUpdateWindow(
        WellaliaLocalLicenseService licenseService,
        WellaliaReleaseManifest release,
        ILanguageService language,
        bool isPreview = false)
    {
        _licenseService = licenseService;
        _release = release;
        _language = language;
        _isPreview = isPreview;
        InitializeComponent();
        // Must run after InitializeComponent, because the named text elements it writes to are not
        // created before then.
        ApplyLanguage();
    }

    private void ApplyLanguage()
    {
        FlowDirection = _language.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        TitleText.Text = _language["RequiredUpdateTitle"];
        WellaliaBrandText.Text = _language["RequiredUpdateBrand"];
        WellaliaTrustTitleText.Text = _language["RequiredUpdateTrustTitle"];
        WellaliaTrustDetailText.Text = _language["RequiredUpdateTrustDetail"];
        SubtitleText.Text = string.Format(_language["RequiredUpdateSubtitle"], _release.Version);
        RequiredBadgeText.Text = _language["RequiredUpdateBadge"];
        VersionLabelText.Text = _language["RequiredUpdateVersion"];
        // A blank version is shown as "-", but the subtitle above still formats the raw value.
        VersionText.Text = string.IsNullOrWhiteSpace(_release.Version) ? "-" : _release.Version;
        FileLabelText.Text = _language["RequiredUpdateFile"];
        FileNameText.Text = ResolveFileName();
        FileSizeText.Text = FormatBytes(_release.FileSize);
        NotesLabelText.Text = _language["RequiredUpdateNotes"];
        UpdateButtonText.Text = _language["RequiredUpdateNow"];
        ExitButton.Content = _language["RequiredUpdateExit"];
        // The first notes shown are Arabic for right-to-left languages and French otherwise;
        // English notes are chosen only when a clicked button's Tag is "en".
        SelectReleaseNotesLanguage(_language.IsRightToLeft ? "ar" : "fr");
    }

    private string ResolveFileName()
    {
        // Path.GetFileName keeps only the last segment, so "a/b/Setup.exe" becomes "Setup.exe" and
        // the download stays in the Updates folder. With no file name, version "2.1" gives
        // "PribeVo-2.1-Setup.exe".
        return string.IsNullOrWhiteSpace(_release.FileName)
            ? "PribeVo-" + _release.Version + "-Setup.exe"
            : Path.GetFileName(_release.FileName);
    }

    private void ReleaseNotesLanguage_Click(object sender, RoutedEventArgs e)
    {
        // Only Button senders whose Tag is a string switch the language; any other sender is
        // ignored.
        if (sender is Button button && button.Tag is string language)
        {
            SelectReleaseNotesLanguage(language);
        }
    }

    private void SelectReleaseNotesLanguage(string language)
    {
        // An unrecognized tag selects the generic ReleaseNotes.
        var notes = language switch
        {
            "ar" => _release.ReleaseNotesArabic,
            "fr" => _release.ReleaseNotesFrench,
            "en" => _release.ReleaseNotesEnglish,
            _ => _release.ReleaseNotes
        };
        // Empty localized notes fall back to the generic notes, and if those are empty too, the
        // localized "no notes" text is shown.
        if (string.IsNullOrWhiteSpace(notes))
        {
            notes = _release.ReleaseNotes;
        }

        ReleaseNotesText.Text = string.IsNullOrWhiteSpace(notes) ? _language["RequiredUpdateNoNotes"] : notes;
        ReleaseNotesText.FlowDirection = language == "ar" ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        // Only the French and Arabic buttons are highlighted, so selecting "en" leaves both
        // cleared.
        SetLanguageButtonState(NotesFrenchButton, language == "fr");
        SetLanguageButtonState(NotesArabicButton, language == "ar");
    }

    private static string FormatBytes(long bytes)
    {
        if (bytes <= 0L) return "-";
        // Binary megabytes: 1,572,864 bytes / 1024 / 1024 = 1.5, shown as "1.5 MB"; the decimal
        // separator follows the current culture.
        var megabytes = bytes / 1024d / 1024d;
        return $"{megabytes:0.0} MB";
    }

    private static void SetLanguageButtonState(Button button, bool selected)
    {
        if (selected)
        {
            // SetResourceReference follows later changes to the brush resources, and ClearValue in
            // the other branch returns the button to its style or default colours.
            button.SetResourceReference(Control.BackgroundProperty, "Brand.PrimarySubtleBrush");
            button.SetResourceReference(Control.ForegroundProperty, "Brand.PrimaryBrush");
            button.FontWeight = FontWeights.SemiBold;
        }
        else
        {
            button.ClearValue(Control.BackgroundProperty);
            button.ClearValue(Control.ForegroundProperty);
            button.FontWeight = FontWeights.Normal;
        }
    }

    private async void Update_Click(object sender, RoutedEventArgs e)
    {
        if (_isPreview)
        {
            ShowInlineStatus(_language["RequiredUpdatePreview"]);
            return;
        }

        // Both buttons are disabled so that a second download or an exit cannot start
        // mid-download; every failure path re-enables them.
        SetBusy(true);
        InlineStatusCard.Visibility = Visibility.Collapsed;
        using var cancellation = new CancellationTokenSource();
        var downloadWindow = new RequiredUpdateDownloadWindow(_language, ResolveFileName()) { Owner = this };
        downloadWindow.CancelRequested += (_, _) => cancellation.Cancel();
        // The Progress is created on the UI thread, so ReportProgress calls are posted back to
        // that thread.
        var progress = new Progress<WellaliaReleaseDownloadProgress>(downloadWindow.ReportProgress);
        downloadWindow.Show();
        try
        {
            var directory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "PribeVo",
                "Updates");
            Directory.CreateDirectory(directory);
            var target = Path.Combine(directory, ResolveFileName());
            var result = await _licenseService.DownloadUpdateAsync(
                _release,
                target,
                progress,
                cancellation.Token,
                PribeVoLicenseServiceFactory.ReleasePublicKeyPem);

            downloadWindow.ReportCompleted(result);
            // The pause keeps the progress window's final state visible: 550 ms after a download
            // and 850 ms otherwise.
            await Task.Delay(result.IsDownloaded ? 550 : 850);
            // A cancelled download can come back as a result rather than an exception, so the
            // cancel flag picks the message here as well.
            if (!result.IsDownloaded || string.IsNullOrWhiteSpace(result.FilePath))
            {
                ShowRecoverableFailure(cancellation.IsCancellationRequested
                    ? _language["RequiredUpdateCancelled"]
                    : _language["RequiredUpdateRecoverableFailure"]);
                SetBusy(false);
                return;
            }

            // UseShellExecute lets the shell open the file; Process.Start on .NET Core defaults it
            // to false.
            Process.Start(new ProcessStartInfo
            {
                FileName = result.FilePath,
                UseShellExecute = true
            });
            DialogResult = true;
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            ShowRecoverableFailure(_language["RequiredUpdateCancelled"]);
            SetBusy(false);
        }
        catch
        {
            downloadWindow.ReportFailed(_language["RequiredUpdateFailed"]);
            await Task.Delay(850);
            ShowRecoverableFailure(_language["RequiredUpdateRecoverableFailure"]);
            SetBusy(false);
        }
        finally
        {
            // Runs on every path, including success, so the progress window never outlives this
            // attempt.
            if (downloadWindow.IsVisible)
            {
                downloadWindow.Close();
            }
        }
    }

    private void ShowInlineStatus(string message)
    {
        StatusText.Text = message;
        InlineStatusCard.Visibility = Visibility.Visible;
    }

    private void ShowRecoverableFailure(string message)
    {
        ShowInlineStatus(message);
        // The relabelled button stays "resume" for the rest of this window's life, because
        // ApplyLanguage is not called again.
        UpdateButtonText.Text = _language["RequiredUpdateResumeNow"];
    }

    private void SetBusy(bool busy)
    {
        UpdateButton.IsEnabled = !busy;
        ExitButton.IsEnabled = !busy;
    }

    private void Exit_Click(object sender, RoutedEventArgs e)
    {
        if (_isPreview)
        {
            Close();
            return;
        }

        // Setting DialogResult closes the dialog and returns false to the caller of ShowDialog.
        DialogResult = false;
    }
}
