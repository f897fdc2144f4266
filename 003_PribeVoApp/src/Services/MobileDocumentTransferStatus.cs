/*
 * Keeps the transfer panel's rows in memory, one per id with ids compared case-insensitively, and
 * every member works under one lock. Update is the single entry for new rows: it drops stale,
 * unchanged or too-frequent reports, can swap a row for one with a new id, and trims the table to
 * HistoryLimit by evicting finished rows before active ones. PauseWaiting and ResumeWaiting work
 * as a pair: the first turns Queued and Retrying rows into Retrying and saves their earlier form,
 * and the second puts those saved rows back. Snapshot hands out a copy, newest first.
 */
namespace PribeVo.App.Services;

/// <summary>
/// Where one phone transfer stands, from the desktop request to the reading of its document. The
/// tracker relies on the order: Uploading and Downloading are next to each other (this computer
/// moving bytes), and Failed, Expired and Cancelled close the list (finished without success).
/// </summary>
internal enum MobileDocumentTransferStage
{
    Requesting,
    WaitingForPhone,
    PhoneUploading,
    Queued,
    ReadyToDownload,
    Uploading,
    Downloading,
    Validating,
    Verifying,
    Received,
    ReceiptPending,
    Uploaded,
    Completed,
    Applied,
    Imported,
    ExistingIgnored,
    Retrying,
    Failed,
    Expired,
    Cancelled,
}

/// <summary>
/// One row of the transfer panel. Id is the capture id, or "request:member:session:count" for a
/// request the phone has not answered yet; TotalBytes is null while the size is unknown.
/// </summary>
internal sealed record MobileDocumentTransferStatus(
    string Id,
    string DeviceLabel,
    string? BatchId,
    int ItemIndex,
    int ItemCount,
    MobileDocumentTransferStage Stage,
    long BytesTransferred,
    long? TotalBytes,
    string ErrorCode,
    DateTime UpdatedOnUtc)
{
    /// <summary>
    /// The capture this row is about; empty for a request row.
    /// </summary>
    public string DocumentId => Id.StartsWith("request:", StringComparison.Ordinal) ? string.Empty : Id;
}

/// <summary>
/// Carries one changed row; ReplacesId stays null unless the row takes the place of a row with
/// another id.
/// </summary>
internal sealed record MobileDocumentTransferChangedEventArgs(
    MobileDocumentTransferStatus Transfer,
    string? ReplacesId = null);

internal sealed class MobileDocumentTransferTracker
{
    /// <summary>
    /// Once the table holds more than this many rows, Update evicts rows one at a time until
    /// exactly this many remain.
    /// </summary>
    internal const int HistoryLimit = 100;
    private readonly object _gate = new();
    private readonly Dictionary<string, MobileDocumentTransferStatus> _states = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Ids that have been in Uploading or Downloading at least once; Update ignores server
    /// observations for them from then on. An id leaves this set only when its row is removed.
    /// </summary>
    private readonly HashSet<string> _localTransfers = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds each row as it was before PauseWaiting turned it into Retrying, so ResumeWaiting can
    /// put it back.
    /// </summary>
    private readonly Dictionary<string, MobileDocumentTransferStatus> _retryStates = new(StringComparer.OrdinalIgnoreCase);

    public IReadOnlyList<MobileDocumentTransferStatus> Snapshot
    {
        get
        {
            // The array is built while the lock is held, so callers can enumerate it while Update
            // keeps changing the table.
            lock (_gate) return _states.Values.OrderByDescending(value => value.UpdatedOnUtc).ToArray();
        }
    }

    /// <summary>
    /// Returns true only when the row was stored. Checks run in order: blank id, local transfer
    /// versus server report, sticky Completed, no real change, progress throttle. Storing happens
    /// only after all of them pass.
    /// </summary>
    public bool Update(
        MobileDocumentTransferStatus status,
        bool serverObservation = false,
        string? replacesId = null)
    {
        if (string.IsNullOrWhiteSpace(status.Id)) return false;
        lock (_gate)
        {
            // Once this computer has moved bytes for a transfer, a server report never overwrites
            // its row.
            if (serverObservation && _localTransfers.Contains(status.Id)) return false;
            if (_states.TryGetValue(status.Id, out var existing))
            {
                // Completed is final: only another Completed row can replace it.
                if (existing.Stage == MobileDocumentTransferStage.Completed
                    && status.Stage != MobileDocumentTransferStage.Completed) return false;
                // Every field except the timestamp is compared, so a repeat of the same row is
                // refused and keeps its old UpdatedOnUtc and its place in Snapshot.
                if (existing with { UpdatedOnUtc = status.UpdatedOnUtc } == status) return false;
                // Throttle high-volume progress callbacks without suppressing
                // stage changes or the final byte-count update.
                if (status.Stage == MobileDocumentTransferStage.Downloading
                    && existing.Stage == status.Stage
                    && status.BytesTransferred != status.TotalBytes
                    && status.UpdatedOnUtc - existing.UpdatedOnUtc < TimeSpan.FromMilliseconds(200))
                {
                    // Example: the stored row is Downloading at t, and a report of 40 of 100 bytes
                    // arrives at t+150 ms, so it is dropped; 100 of 100 at the same time is kept.
                    // When TotalBytes is null the byte comparison is always unequal, so
                    // unknown-size progress is always throttled.
                    return false;
                }
            }
            // A different id is removed first, together with its local and retry marks, before the
            // new row is stored. A row with the same id is simply overwritten below.
            if (!string.IsNullOrWhiteSpace(replacesId)
                && !string.Equals(replacesId, status.Id, StringComparison.OrdinalIgnoreCase))
            {
                RemoveUnsafe(replacesId!);
            }
            // Depends on Uploading and Downloading being next to each other in the enum.
            if (status.Stage is >= MobileDocumentTransferStage.Uploading
                and <= MobileDocumentTransferStage.Downloading)
            {
                _localTransfers.Add(status.Id);
            }
            // Any stage other than Retrying ends a pause record, so a later ResumeWaiting cannot
            // restore an outdated row over newer progress.
            if (status.Stage != MobileDocumentTransferStage.Retrying)
                _retryStates.Remove(status.Id);
            _states[status.Id] = status;
            while (_states.Count > HistoryLimit)
            {
                // Inactive rows sort first (key 0), then the oldest. Active rows are evicted only
                // when no finished row is left.
                var candidate = _states.Values
                    .OrderBy(value => IsActive(value.Stage) ? 1 : 0)
                    .ThenBy(value => value.UpdatedOnUtc)
                    .First();
                RemoveUnsafe(candidate.Id);
            }
            return true;
        }
    }

    /// <summary>
    /// Every Queued and Retrying row becomes Retrying with "connection_retry" and the time now.
    /// Returns the rewritten rows.
    /// </summary>
    public IReadOnlyList<MobileDocumentTransferStatus> PauseWaiting(DateTime now)
    {
        lock (_gate)
        {
            var affected = _states.Values
                .Where(value => value.Stage is MobileDocumentTransferStage.Queued or MobileDocumentTransferStage.Retrying)
                .ToArray();
            foreach (var transfer in affected)
            {
                // TryAdd keeps the first saved row, so a second pause before a resume does not
                // overwrite the original Queued row with its Retrying copy.
                _retryStates.TryAdd(transfer.Id, transfer);
                _states[transfer.Id] = transfer with
                {
                    Stage = MobileDocumentTransferStage.Retrying,
                    ErrorCode = "connection_retry",
                    UpdatedOnUtc = now,
                };
            }
            return affected.Select(value => _states[value.Id]).ToArray();
        }
    }

    /// <summary>
    /// Restores every saved row with its earlier stage and error code, stamped with now, and then
    /// forgets the saved rows. Returns an empty list if nothing was paused.
    /// </summary>
    public IReadOnlyList<MobileDocumentTransferStatus> ResumeWaiting(DateTime now)
    {
        lock (_gate)
        {
            var affected = _retryStates.Values.Select(value => value with { UpdatedOnUtc = now }).ToArray();
            foreach (var transfer in affected) _states[transfer.Id] = transfer;
            _retryStates.Clear();
            return affected;
        }
    }

    /// <summary>
    /// The caller must already hold _gate. Removes the id from all three collections so no mark
    /// outlives its row.
    /// </summary>
    private void RemoveUnsafe(string id)
    {
        _states.Remove(id);
        _localTransfers.Remove(id);
        _retryStates.Remove(id);
    }

    /// <summary>
    /// False for Completed, Failed, Expired and Cancelled. Depends on the last three closing the
    /// enum.
    /// </summary>
    private static bool IsActive(MobileDocumentTransferStage stage) =>
        stage is not (MobileDocumentTransferStage.Completed
            or >= MobileDocumentTransferStage.Failed and <= MobileDocumentTransferStage.Cancelled);
}
