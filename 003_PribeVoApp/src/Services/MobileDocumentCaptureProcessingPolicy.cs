namespace PribeVo.App.Services;

/// <summary>
/// What this computer tells the phone about a document it received from the installation inbox.
/// Pending and Processing are still in progress; the other three end the document for the phone.
/// </summary>
internal enum MobileDocumentCaptureProcessingState
{
    Pending,
    Processing,
    ReviewRequired,
    Completed,
    Failed,
}

/// <summary>
/// One journal entry: the state to deliver for a capture, with the staged copy (path and download
/// receipt) kept while the capture is being read. ProcessingConfirmed is set once the server took
/// the current state.
/// </summary>
internal sealed record MobileDocumentCaptureProcessingUpdate(
    MobileDocumentCaptureItem Item,
    MobileDocumentCaptureProcessingState State,
    string LocalPath,
    string DownloadReceipt,
    bool ProcessingConfirmed = false);

internal sealed record MobileDocumentCaptureProcessingJournal(
    int Version,
    IReadOnlyList<MobileDocumentCaptureProcessingUpdate> Items);

internal static class MobileDocumentCaptureProcessingPolicy
{
    /// <summary>
    /// Folds a newly reported state into the journal entry of its capture. Completed is never
    /// moved back by a late report. A report without a staged copy keeps the path and receipt
    /// already recorded. Reporting the state already held changes nothing, so its delivery is not
    /// repeated; any other state must be delivered again.
    /// </summary>
    public static MobileDocumentCaptureProcessingUpdate Merge(
        MobileDocumentCaptureProcessingUpdate? existing,
        MobileDocumentCaptureItem item,
        MobileDocumentCaptureProcessingState state,
        string? localPath,
        string? downloadReceipt)
    {
        ArgumentNullException.ThrowIfNull(item);
        if (existing is null)
            return new MobileDocumentCaptureProcessingUpdate(item, state, localPath?.Trim() ?? string.Empty,
                downloadReceipt?.Trim() ?? string.Empty);

        var nextState = existing.State == MobileDocumentCaptureProcessingState.Completed
            ? MobileDocumentCaptureProcessingState.Completed
            : state;
        return existing with
        {
            Item = item,
            State = nextState,
            LocalPath = string.IsNullOrWhiteSpace(localPath) ? existing.LocalPath : localPath.Trim(),
            DownloadReceipt = string.IsNullOrWhiteSpace(downloadReceipt) ? existing.DownloadReceipt : downloadReceipt.Trim(),
            ProcessingConfirmed = existing.ProcessingConfirmed && nextState == existing.State
        };
    }
}
