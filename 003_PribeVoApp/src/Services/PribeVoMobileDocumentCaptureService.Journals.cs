/*
 * Keeps two DPAPI-protected journals on disk, one for acknowledgement receipts still owed to the
 * server and one for OCR processing updates, and mirrors each in a dictionary guarded by
 * _pendingLock. Every method here that changes an outbox, other than the two loaders, writes the
 * full new journal first and changes memory only once that write succeeds, so a failed write
 * leaves memory and disk in step. RetryAcknowledgementsAsync drains the acknowledgement outbox: it
 * drops expired receipts, sends complete mobile batches, then complete desktop batches, then
 * unbatched items, and removes entries only after the server accepts them. The loaders rebuild
 * memory from the journals and rewrite them pruned.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using PribeVo.Core.Services;

namespace PribeVo.App.Services;

internal sealed partial class PribeVoMobileDocumentCaptureService : IDisposable
{
    /// <summary>
    /// Returns true when the server took the receipts or no longer knows the batch, and false when
    /// the attempt should simply be retried later. It throws MobileDocumentCaptureException only
    /// for batch or receipt problems, after marking every item Failed.
    /// </summary>
    private async Task<bool> TryAcknowledgeDesktopBatchAsync(
        IReadOnlyList<MobileDocumentCaptureAcknowledgement> acknowledgements,
        CancellationToken cancellationToken)
    {
        try
        {
            // The batch must be non-empty, contain only desktop-batch items and pass the
            // completeness policy. Throwing here lands in the catch below, so each item is
            // reported Failed before the exception reaches the caller.
            if (acknowledgements.Count == 0
                || acknowledgements.Any(value => value.Item.UsesInstallationInbox || !value.Item.HasBatch)
                || !MobileDocumentCaptureBatchPolicy.IsCompleteBatch(acknowledgements.Select(value => value.Item.ToBatchPart())))
            {
                throw new MobileDocumentCaptureException("incomplete_batch", "The desktop-requested batch is incomplete and cannot be acknowledged.");
            }

            // The endpoint takes batch, member and session from the first item alone, which is why
            // completeness is checked before this point.
            var first = acknowledgements[0].Item;
            var snapshotId = _identityStore.Value.CurrentSnapshotId;
            var endpoint = MobileDocumentCaptureApiContract.DesktopBatchAcknowledgementEndpoint(
                first.BatchId, snapshotId, first.MemberId, first.MobileSessionId);
            // Receipts are sent in ItemIndex order, each pairing the item id with its content
            // hash.
            var payload = new DesktopDocumentCaptureBatchAcknowledgementDto(
                acknowledgements
                    .OrderBy(value => value.Item.ItemIndex)
                    .Select(value => new DesktopDocumentCaptureBatchAcknowledgementItemDto(value.Item.Id, value.Item.Sha256))
                    .ToArray());
            // The request is built from a session-taking callback rather than once up front, so it
            // is created with whatever session SendAuthenticatedAsync supplies.
            using var response = await SendAuthenticatedAsync(
                session => MobileDocumentCaptureApiContract.CreateJsonRequest(
                    HttpMethod.Post, endpoint, session, payload, JsonOptions),
                cancellationToken).ConfigureAwait(false);
            // 412 and 428 are read as the server rejecting the content hashes; the exception makes
            // the caller restore these items to the pending inbox.
            if (response.StatusCode is HttpStatusCode.PreconditionFailed or HttpStatusCode.PreconditionRequired)
            {
                throw new MobileDocumentCaptureException("local_receipt_mismatch", "The server rejected one or more desktop batch content receipts.");
            }
            ReportAcknowledgementOutcome(acknowledgements, response);
            // 404 and 410 count as done, so the caller drops the entries from the outbox instead
            // of resending them each pass. Any other non-success status returns false and leaves
            // them queued.
            return response.IsSuccessStatusCode || response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.Gone;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Only a cancellation requested through this token is swallowed; the entries stay
            // queued.
            return false;
        }
        catch (MobileDocumentCaptureException responseFailure)
        {
            foreach (var acknowledgement in acknowledgements)
            {
                ReportTransfer(acknowledgement.Item, MobileDocumentTransferStage.Failed,
                    acknowledgement.Item.ContentLength, responseFailure.Code, false);
            }
            throw;
        }
        catch
        {
            // Network and other unexpected errors also keep the entries queued for the next retry
            // pass.
            return false;
        }
    }

    /// <summary>
    /// Returns true when a failed mobile batch was taken out of the outbox and handed back for
    /// retry without raising the inbox event; desktop and unbatched restores raise it themselves.
    /// </summary>
    private async Task<bool> RetryAcknowledgementsAsync(CancellationToken cancellationToken)
    {
        var pendingChanged = false;
        var expired = new List<MobileDocumentCaptureAcknowledgement>();
        // Expiry uses the adjusted clock here, while the journal loader compares against
        // DateTime.UtcNow.
        var now = AdjustedUtcNow();
        MobileDocumentCaptureAcknowledgement[] retry;
        lock (_pendingLock)
        {
            var expiredIds = _acknowledgementOutbox
                .Where(pair => pair.Value.Item.ExpiresOnUtc <= now)
                .Select(pair => pair.Key)
                .ToArray();
            // The journal is rewritten without the expired receipts before they leave memory; if
            // the write fails they stay queued and are tried again next pass.
            if (expiredIds.Length > 0)
            {
                var updated = _acknowledgementOutbox.Values
                    .Where(value => value.Item.ExpiresOnUtc > now)
                    .ToArray();
                try
                {
                    PersistAcknowledgementJournal(updated);
                    foreach (var id in expiredIds)
                    {
                        expired.Add(_acknowledgementOutbox[id]);
                        _acknowledgementOutbox.Remove(id);
                    }
                }
                catch
                {
                    // Expired receipts stay queued until the journal can be written.
                }
            }
            // The snapshot is taken under the lock so the network calls below run without holding
            // it.
            retry = _acknowledgementOutbox.Values.ToArray();
        }

        // Expired receipts are reported as Received with the receipt_unconfirmed code, outside the
        // lock.
        foreach (var acknowledgement in expired)
        {
            ReportTransfer(acknowledgement.Item, MobileDocumentTransferStage.Received,
                acknowledgement.Item.ContentLength, "receipt_unconfirmed", false);
        }

        // Groups by batch id ignoring case; an incomplete group is skipped and stays in the outbox
        // until its remaining parts are queued.
        foreach (var group in retry.Where(value => value.Item.UsesInstallationInbox)
            .GroupBy(value => value.Item.BatchId, StringComparer.OrdinalIgnoreCase))
        {
            var acknowledgements = group.ToArray();
            if (!MobileDocumentCaptureBatchPolicy.IsCompleteMobileBatch(acknowledgements.Select(value => value.Item.ToBatchPart())))
            {
                continue;
            }
            try
            {
                if (!await TryAcknowledgeMobileBatchAsync(acknowledgements, cancellationToken).ConfigureAwait(false))
                {
                    continue;
                }
            }
            catch (MobileDocumentCaptureException)
            {
                pendingChanged |= RestoreAcknowledgementsForRetry(acknowledgements, notifyInboxChanged: false);
                continue;
            }
            // The removal result is ignored; if the journal cannot be written the entries remain
            // and are sent again on a later pass.
            RemoveAcknowledgementsDurably(acknowledgements.Select(value => value.Item.Id));
        }

        // Desktop batches are retried after mobile ones; a failure here restores with the default
        // inbox notification.
        foreach (var group in retry.Where(value => value.Item.HasBatch && !value.Item.UsesInstallationInbox)
            .GroupBy(value => value.Item.BatchId, StringComparer.OrdinalIgnoreCase))
        {
            var acknowledgements = group.ToArray();
            if (!MobileDocumentCaptureBatchPolicy.IsCompleteBatch(acknowledgements.Select(value => value.Item.ToBatchPart())))
            {
                continue;
            }
            try
            {
                if (!await TryAcknowledgeDesktopBatchAsync(acknowledgements, cancellationToken).ConfigureAwait(false))
                {
                    continue;
                }
            }
            catch (MobileDocumentCaptureException)
            {
                RestoreAcknowledgementsForRetry(acknowledgements);
                continue;
            }
            RemoveAcknowledgementsDurably(acknowledgements.Select(value => value.Item.Id));
        }

        // Items without a batch are acknowledged one by one through the legacy path.
        foreach (var acknowledgement in retry.Where(value => !value.Item.HasBatch))
        {
            try
            {
                if (!await TryAcknowledgeLegacyAsync(acknowledgement, cancellationToken).ConfigureAwait(false))
                {
                    continue;
                }
            }
            catch (MobileDocumentCaptureException)
            {
                RestoreAcknowledgementsForRetry([acknowledgement]);
                continue;
            }
            RemoveAcknowledgementsDurably([acknowledgement.Item.Id]);
        }

        return pendingChanged;
    }

    /// <summary>
    /// Adds receipts to the outbox, overwriting any entry with the same id, and throws
    /// local_receipt_store_failed on disk or permission errors before touching memory. Other
    /// exceptions propagate unchanged.
    /// </summary>
    private void QueueAcknowledgementsDurably(IReadOnlyList<MobileDocumentCaptureAcknowledgement> acknowledgements)
    {
        lock (_pendingLock)
        {
            var updated = new Dictionary<string, MobileDocumentCaptureAcknowledgement>(
                _acknowledgementOutbox, StringComparer.OrdinalIgnoreCase);
            foreach (var acknowledgement in acknowledgements)
            {
                updated[acknowledgement.Item.Id] = acknowledgement;
            }
            try
            {
                PersistAcknowledgementJournal(updated.Values);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                throw new MobileDocumentCaptureException("local_receipt_store_failed",
                    "The received batch could not be secured locally. Nothing was acknowledged; free disk space and retry.");
            }

            // Only after the journal is written does each item move from pending to the outbox,
            // and it is marked locally consumed until its expiry.
            foreach (var acknowledgement in acknowledgements)
            {
                var item = acknowledgement.Item;
                _acknowledgementOutbox[item.Id] = acknowledgement;
                _pending.Remove(item.Id);
                _locallyConsumedUntil[item.Id] = item.ExpiresOnUtc;
            }
        }
    }

    /// <summary>
    /// Returns true when nothing needed removing or the shrunken journal was written, and false
    /// with memory unchanged if the write failed. Removing the last entry deletes the journal file.
    /// </summary>
    private bool RemoveAcknowledgementsDurably(IEnumerable<string> itemIds)
    {
        var ids = itemIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
        lock (_pendingLock)
        {
            if (ids.Count == 0 || ids.All(id => !_acknowledgementOutbox.ContainsKey(id)))
            {
                return true;
            }
            var updated = _acknowledgementOutbox
                .Where(pair => !ids.Contains(pair.Key))
                .Select(pair => pair.Value)
                .ToArray();
            try
            {
                PersistAcknowledgementJournal(updated);
                foreach (var id in ids)
                {
                    _acknowledgementOutbox.Remove(id);
                }
                return true;
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Moves receipts back to the pending inbox. It first removes them durably and returns false
    /// without restoring anything if that fails, so an item is never both pending and queued for
    /// acknowledgement.
    /// </summary>
    private bool RestoreAcknowledgementsForRetry(IReadOnlyList<MobileDocumentCaptureAcknowledgement> acknowledgements,
        bool notifyInboxChanged = true)
    {
        if (!RemoveAcknowledgementsDurably(acknowledgements.Select(value => value.Item.Id)))
        {
            return false;
        }

        var now = AdjustedUtcNow();
        var restored = false;
        lock (_pendingLock)
        {
            foreach (var acknowledgement in acknowledgements)
            {
                var item = acknowledgement.Item;
                // The consumed marker is cleared even for expired items, which are then dropped
                // rather than restored.
                _locallyConsumedUntil.Remove(item.Id);
                if (item.ExpiresOnUtc <= now)
                {
                    continue;
                }
                // An item counts as restored only if it was absent from pending or differed from
                // the stored one, so restoring the same item twice raises no second event.
                if (!_pending.TryGetValue(item.Id, out var existing) || existing != item)
                {
                    _pending[item.Id] = item;
                    restored = true;
                }
            }
        }
        // The event is raised outside the lock, and only when something was actually restored.
        if (restored && notifyInboxChanged)
        {
            RaiseInboxChanged(true);
        }
        return true;
    }

    /// <summary>
    /// Any failure leaves the outbox empty of journal entries, so no receipt is sent from state
    /// that cannot be read. The file itself is not deleted on failure.
    /// </summary>
    private void LoadAcknowledgementJournal()
    {
        byte[]? protectedBytes = null;
        byte[]? clear = null;
        try
        {
            if (!File.Exists(AcknowledgementJournalPath))
            {
                return;
            }
            protectedBytes = File.ReadAllBytes(AcknowledgementJournalPath);
            clear = ProtectedData.Unprotect(protectedBytes, AcknowledgementJournalEntropy,
                DataProtectionScope.CurrentUser);
            var journal = JsonSerializer.Deserialize<MobileDocumentCaptureAcknowledgementJournal>(clear, JsonOptions);
            // Only version 1 journals are read; any other version, or a null result, is ignored.
            if (journal?.Version != 1)
            {
                return;
            }
            var now = DateTime.UtcNow;
            foreach (var acknowledgement in journal.Items.Where(IsValidAcknowledgement))
            {
                if (acknowledgement.Item.ExpiresOnUtc <= now)
                {
                    continue;
                }
                _acknowledgementOutbox[acknowledgement.Item.Id] = acknowledgement;
                _locallyConsumedUntil[acknowledgement.Item.Id] = acknowledgement.Item.ExpiresOnUtc;
            }
            // Rewrites the journal so invalid and expired entries are gone from disk too.
            PersistAcknowledgementJournal(_acknowledgementOutbox.Values);
        }
        catch
        {
            // Corrupt or unreadable protected state cannot be acknowledged safely.
        }
        finally
        {
            // The plaintext and protected buffers are zeroed whether or not loading succeeded.
            if (clear is not null) CryptographicOperations.ZeroMemory(clear);
            if (protectedBytes is not null) CryptographicOperations.ZeroMemory(protectedBytes);
        }
    }

    /// <summary>
    /// A receipt needs an id, an expiry, a session and a hash whose normalized form is 64
    /// characters, the length of a hex SHA-256 digest. Inbox items must also have a valid origin
    /// and download receipt; other items need a member id.
    /// </summary>
    private static bool IsValidAcknowledgement(MobileDocumentCaptureAcknowledgement acknowledgement)
    {
        var item = acknowledgement.Item;
        return !string.IsNullOrWhiteSpace(item.Id)
               && item.ExpiresOnUtc != default
               && !string.IsNullOrWhiteSpace(item.MobileSessionId)
               && MobileDocumentCaptureFilePolicy.NormalizeSha256(item.Sha256).Length == 64
               && (item.UsesInstallationInbox
                   ? MobileAccessRoutingPolicy.IsValidDocumentCaptureInboxOrigin(
                       item.OriginPrincipalType, item.OriginPrincipalId,
                       item.MemberId, item.MobileSessionId)
                     && IsValidDownloadReceipt(acknowledgement.DownloadReceipt)
                   : !string.IsNullOrWhiteSpace(item.MemberId));
    }

    /// <summary>
    /// Exceptions propagate to callers, which treat them as a failed write and leave memory
    /// unchanged.
    /// </summary>
    private static void PersistAcknowledgementJournal(
        IEnumerable<MobileDocumentCaptureAcknowledgement> acknowledgements)
    {
        var values = acknowledgements.ToArray();
        if (values.Length == 0)
        {
            File.Delete(AcknowledgementJournalPath);
            return;
        }

        // The temporary file is created in the same directory so that the final move replaces the
        // journal in one step and readers see either the old or the new file.
        var directory = Path.GetDirectoryName(AcknowledgementJournalPath)!;
        Directory.CreateDirectory(directory);
        var temporaryPath = Path.Combine(directory,
            $".{Path.GetFileName(AcknowledgementJournalPath)}.{Guid.NewGuid():N}.tmp");
        byte[]? clear = null;
        byte[]? protectedBytes = null;
        try
        {
            clear = JsonSerializer.SerializeToUtf8Bytes(
                new MobileDocumentCaptureAcknowledgementJournal(1, values),
                JsonOptions);
            protectedBytes = ProtectedData.Protect(clear, AcknowledgementJournalEntropy,
                DataProtectionScope.CurrentUser);
            // CreateNew fails rather than overwrite an existing file, and write-through plus the
            // explicit flush push the bytes to disk before the rename.
            using (var stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write,
                       FileShare.None, 16 * 1024, FileOptions.WriteThrough))
            {
                stream.Write(protectedBytes);
                stream.Flush(flushToDisk: true);
            }
            File.Move(temporaryPath, AcknowledgementJournalPath, overwrite: true);
        }
        finally
        {
            // Deleting the temporary path also covers a failed write or move; after a successful
            // move the file is already gone.
            TryDelete(temporaryPath);
            if (clear is not null) CryptographicOperations.ZeroMemory(clear);
            if (protectedBytes is not null) CryptographicOperations.ZeroMemory(protectedBytes);
        }
    }

    private void QueueProcessingUpdatesDurably(
        IReadOnlyList<MobileDocumentCaptureItem> items,
        MobileDocumentCaptureProcessingState state)
    {
        // Items without staged data are wrapped with an empty local path and download receipt.
        QueueProcessingUpdatesDurably(
            (from item in items select new MobileDocumentCaptureStagedItem(item, string.Empty, string.Empty)).ToArray(), state);
    }

    /// <summary>
    /// Merges each item's new state into any existing update through the processing policy,
    /// persists the merged set and only then replaces the dictionary's contents. Disk or permission
    /// errors become processing_state_store_failed.
    /// </summary>
    private void QueueProcessingUpdatesDurably(
        IReadOnlyList<MobileDocumentCaptureStagedItem> stagedItems,
        MobileDocumentCaptureProcessingState state)
    {
        lock (_pendingLock)
        {
            var updated = new Dictionary<string, MobileDocumentCaptureProcessingUpdate>(
                _processingOutbox, StringComparer.OrdinalIgnoreCase);
            foreach (var staged in stagedItems)
            {
                var item = staged.Item;
                updated.TryGetValue(item.Id, out var existing);
                updated[item.Id] = MobileDocumentCaptureProcessingPolicy.Merge(
                    existing, item, state, staged.LocalPath, staged.DownloadReceipt);
            }
            try
            {
                PersistProcessingJournal(updated.Values);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
			{
				throw new MobileDocumentCaptureException("processing_state_store_failed",
					"The OCR status could not be secured locally. Free disk space and retry the document batch.");
			}
            // The dictionary is cleared and refilled rather than replaced, so the field keeps the
            // same instance.
            _processingOutbox.Clear();
            foreach (var pair in updated)
            {
                _processingOutbox[pair.Key] = pair.Value;
            }
        }
    }

    /// <summary>
    /// Returns false for an unknown id or a failed write, and true without writing when the update
    /// is already confirmed.
    /// </summary>
    private bool MarkProcessingConfirmedDurably(string itemId)
    {
        MobileDocumentCaptureProcessingUpdate updated;
        lock (_pendingLock)
        {
            if (!_processingOutbox.TryGetValue(itemId, out var existing))
            {
                return false;
            }
            if (existing.ProcessingConfirmed)
            {
                return true;
            }
            updated = existing with { ProcessingConfirmed = true };
            // The journal snapshot swaps in the confirmed copy, matching ids without regard to
            // case, before memory is changed.
            var current = _processingOutbox.Values
                .Select(value => string.Equals(value.Item.Id, itemId, StringComparison.OrdinalIgnoreCase)
                    ? updated : value)
                .ToArray();
            try
            {
                PersistProcessingJournal(current);
                _processingOutbox[itemId] = updated;
                return true;
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// An id that is not queued counts as already removed. The staged local file is deleted only
    /// after the journal no longer refers to it, so a failed write keeps both the entry and the
    /// file.
    /// </summary>
    private bool RemoveProcessingUpdateDurably(string itemId)
    {
        lock (_pendingLock)
        {
            if (!_processingOutbox.TryGetValue(itemId, out var removed))
            {
                return true;
            }
            var updated = _processingOutbox
                .Where(pair => !string.Equals(pair.Key, itemId, StringComparison.OrdinalIgnoreCase))
                .Select(pair => pair.Value)
                .ToArray();
            try
            {
                PersistProcessingJournal(updated);
                _processingOutbox.Remove(itemId);
                if (!string.IsNullOrWhiteSpace(removed.LocalPath))
                {
                    TryDelete(removed.LocalPath);
                }
                return true;
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Like the acknowledgement loader, this swallows every failure so that no success receipt can
    /// come from a journal it cannot read.
    /// </summary>
    private void LoadProcessingJournal()
    {
        byte[]? protectedBytes = null;
        byte[]? clear = null;
        try
        {
            if (!File.Exists(ProcessingJournalPath))
            {
                return;
            }
            protectedBytes = File.ReadAllBytes(ProcessingJournalPath);
            clear = ProtectedData.Unprotect(protectedBytes, ProcessingJournalEntropy, DataProtectionScope.CurrentUser);
            var journal = JsonSerializer.Deserialize<MobileDocumentCaptureProcessingJournal>(clear, JsonOptions);
            if (journal?.Version != 1)
            {
                return;
            }
            // Updates whose item was created more than seven days ago are dropped.
            var cutoff = DateTime.UtcNow.AddDays(-7);
            foreach (var update in journal.Items.Where(IsValidProcessingUpdate))
            {
                if (update.Item.CreatedOnUtc < cutoff)
                {
                    continue;
                }
                var normalized = update;
                // A pending update goes back into the inbox only if its staged file still matches
                // the recorded length and hash inside the incoming directory and its download
                // receipt is valid. It is then marked consumed for seven days from now.
                if (update.State == MobileDocumentCaptureProcessingState.Pending)
                {
                    var receipt = MobileDocumentCaptureLocalReceiptPolicy.Validate(
                        update.LocalPath, IncomingDirectory, update.Item.ContentLength, update.Item.Sha256);
                    if (receipt.IsValid && IsValidDownloadReceipt(update.DownloadReceipt))
                    {
                        _pending[update.Item.Id] = update.Item;
                        _locallyConsumedUntil[update.Item.Id] = DateTime.UtcNow.AddDays(7);
                    }
                    else
                    {
                        // Otherwise it is downgraded to Failed with path and receipt cleared; the
                        // file itself is not deleted here.
                        normalized = update with
                        {
                            State = MobileDocumentCaptureProcessingState.Failed,
                            LocalPath = string.Empty,
                            DownloadReceipt = string.Empty
                        };
                    }
                }
                _processingOutbox[normalized.Item.Id] = normalized;
            }
            // Rewrites the journal so dropped and downgraded entries are saved in their new form.
            PersistProcessingJournal(_processingOutbox.Values);
        }
        catch
        {
            // A corrupt journal must not generate success receipts.
        }
        finally
        {
            if (clear is not null) CryptographicOperations.ZeroMemory(clear);
            if (protectedBytes is not null) CryptographicOperations.ZeroMemory(protectedBytes);
        }
    }

    /// <summary>
    /// Only installation-inbox items with a creation time, a defined state value and a valid origin
    /// are accepted from the processing journal.
    /// </summary>
    private static bool IsValidProcessingUpdate(MobileDocumentCaptureProcessingUpdate update)
    {
        var item = update.Item;
        return !string.IsNullOrWhiteSpace(item.Id)
               && item.CreatedOnUtc != default
               && item.UsesInstallationInbox
               && Enum.IsDefined(update.State)
               && MobileAccessRoutingPolicy.IsValidDocumentCaptureInboxOrigin(
                   item.OriginPrincipalType, item.OriginPrincipalId,
                   item.MemberId, item.MobileSessionId);
    }
}
