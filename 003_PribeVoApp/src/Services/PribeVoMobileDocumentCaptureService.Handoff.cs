/*
 * Fetches documents captured on a phone into a local incoming directory, checks them, and then
 * acknowledges the handoff to the server. Staging first re-checks who may sync, against a fresh
 * database user and server discovery. It then reuses a file already recorded in the processing
 * outbox, or streams the content into a .partial file while hashing it and keeping its first
 * bytes, validates the result and renames it. CompleteBatchHandoffAsync re-checks those local
 * files, durably queues processing updates and acknowledgements, and then sends the
 * acknowledgements in three groups: inbox batches, other batches and unbatched items. A soft
 * failure schedules a poll; a thrown error restores the acknowledgements for retry. _pendingLock
 * guards _pending and _processingOutbox, _processingGate serializes processing updates, and
 * _scheduleLock guards the single pending scheduled poll.
 */
using System.Buffers;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using PribeVo.Core.Licensing;
using PribeVo.Core.Models;
using PribeVo.Core.Security;
using PribeVo.Core.Services;
using PribeVo.Data;

namespace PribeVo.App.Services;

internal sealed partial class PribeVoMobileDocumentCaptureService : IDisposable
{
    /// <summary>
    /// Returns the item with its validated local path and, for inbox items, the download receipt.
    /// Authorization is checked before any network download, and the checks differ in whether the
    /// pending item is dropped.
    /// </summary>
    private async Task<MobileDocumentCaptureStagedItem> StageCoreAsync(
        MobileDocumentCaptureItem item,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(item);
        // This check uses only in-memory state, and failing it leaves the pending item in place.
        // The database check below removes the item instead.
        if (!CanSynchronize())
        {
            throw new MobileDocumentCaptureException("not_authorized", "Document capture is not authorized for this user.");
        }

        User? localUser = await ResolveCurrentUserAsync(cancellationToken).ConfigureAwait(false);
        // A user who is missing from the database, inactive or view-only has the pending entry
        // removed, so the inbox no longer offers it.
        if (localUser is null || !localUser.IsActive || localUser.IsViewOnly)
        {
            RemovePending(item.Id);
            throw new MobileDocumentCaptureException("not_authorized", "Document capture is not authorized for this user.");
        }

        MobileRoutingDiscovery discovery = await _teamAccessService
            .DiscoverDocumentCaptureTargetsAsync(localUser, cancellationToken)
            .ConfigureAwait(false);
        // An unreachable endpoint keeps the pending item, so a later attempt can retry it.
        if (!discovery.EndpointAvailable)
        {
            throw new MobileDocumentCaptureException(
                "unavailable",
                "Phone authorization could not be verified. The batch was kept; retry when the connection is available.");
        }

        // Inbox items are authorized through their origin principal. Other items must match a
        // discovered target exactly on member and mobile session.
        bool authorized = item.UsesInstallationInbox
            ? IsAuthorizedInstallationInboxOrigin(
                localUser,
                discovery.Targets,
                item.OriginPrincipalType,
                item.OriginPrincipalId,
                item.MemberId,
                item.MobileSessionId)
            : MobileAccessRoutingPolicy.ContainsExactTarget(discovery.Targets, item.MemberId, item.MobileSessionId);
        if (!authorized)
        {
            RemovePending(item.Id);
            throw new MobileDocumentCaptureException("not_authorized", "This phone is no longer authorized for document capture.");
        }

        // A file staged earlier and still recorded in the outbox is returned without the expiry or
        // length checks below and without downloading again.
        if (TryGetPreparedStagedItem(item, out MobileDocumentCaptureStagedItem? prepared))
        {
            ReportTransfer(item, MobileDocumentTransferStage.Received, item.ContentLength);
            return prepared!;
        }

        if (item.ExpiresOnUtc <= AdjustedUtcNow())
        {
            throw new MobileDocumentCaptureException("expired", "The phone capture has expired. Request a new scan.");
        }
        // 15 * 1024 * 1024 is 15,728,640 bytes. A declared length of zero, a negative length or
        // anything above that limit is rejected before any request is made.
        if (item.ContentLength is <= 0 or > 15 * 1024 * 1024)
        {
            throw new MobileDocumentCaptureException("invalid_length", "The received document exceeds the 15 MB safety limit.");
        }

        Directory.CreateDirectory(IncomingDirectory);
        // The random name with a .partial suffix means an unvalidated download never carries a
        // document extension.
        string partialPath = Path.Combine(IncomingDirectory, $"{Guid.NewGuid():N}.partial");
        string? completedPath = null;
        // Stays empty for non-inbox items, which have no receipt.
        string downloadReceipt = string.Empty;
        ReportTransfer(item, MobileDocumentTransferStage.Downloading, 0);
        try
        {
            string identity = _identityStore.Value.CurrentSnapshotId;
            // Inbox items and member/session items are fetched from different endpoints. Both
            // carry the current identity snapshot.
            Uri contentEndpoint = item.UsesInstallationInbox
                ? MobileDocumentCaptureApiContract.InboxCaptureChildEndpoint(item.Id, "content", identity)
                : MobileDocumentCaptureApiContract.CaptureChildEndpoint(item.Id, "content", identity, item.MemberId, item.MobileSessionId);
            using HttpResponseMessage response = await SendAuthenticatedAsync(sessionToken =>
                MobileDocumentCaptureApiContract.CreateRequest(HttpMethod.Get, contentEndpoint, sessionToken),
                cancellationToken,
                HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
            // Because only headers are read at this point, the status, receipt, length, type and
            // hash checks all run before the body is streamed.
            if (!response.IsSuccessStatusCode)
            {
                throw await CreateFailureAsync(response, cancellationToken).ConfigureAwait(false);
            }
            downloadReceipt = item.UsesInstallationInbox ? DownloadReceipt(response) : string.Empty;
            // An inbox item without a valid receipt could not be acknowledged later, so it is
            // rejected before its body is read.
            if (item.UsesInstallationInbox && !IsValidDownloadReceipt(downloadReceipt))
            {
                throw new MobileDocumentCaptureException(
                    "missing_download_receipt",
                    "The secure download receipt is missing. Download the phone batch again before retrying.");
            }

            // A missing Content-Length header also fails. The null value skips the range pattern,
            // but null != item.ContentLength is true.
            long? contentLength = response.Content.Headers.ContentLength;
            if (contentLength is <= 0 or > 15 * 1024 * 1024 ||
                contentLength != item.ContentLength)
            {
                throw new MobileDocumentCaptureException("invalid_length", "The received document length is invalid.");
            }

            // The media type is compared case-insensitively. A missing header becomes an empty
            // string, which matches only an empty declared type.
            string contentType = response.Content.Headers.ContentType?.MediaType ?? string.Empty;
            if (!string.Equals(contentType, item.ContentType, StringComparison.OrdinalIgnoreCase))
            {
                throw new MobileDocumentCaptureException("mime_mismatch", "The received document type does not match the capture.");
            }

            // The header hash is preferred. When the item declares its own hash, both must agree
            // after normalization. When the item has none, whatever the header gave, possibly
            // null, goes to Validate as the expected hash.
            string? expectedHash = HeaderHash(response) ?? item.Sha256;
            if (!string.IsNullOrWhiteSpace(item.Sha256) &&
                !string.Equals(
                    MobileDocumentCaptureFilePolicy.NormalizeSha256(expectedHash),
                    MobileDocumentCaptureFilePolicy.NormalizeSha256(item.Sha256),
                    StringComparison.Ordinal))
            {
                throw new MobileDocumentCaptureException("hash_mismatch", "The received document fingerprint is inconsistent.");
            }

            // The first 16 bytes are kept for the file-signature check in Validate.
            byte[] signature = new byte[16];
            int signatureLength = 0;
            long received = 0;
            using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            await using (Stream input = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false))
            await using (FileStream output = new(
                             partialPath,
                             FileMode.CreateNew,
                             FileAccess.Write,
                             FileShare.None,
                             bufferSize: 64 * 1024,
                             FileOptions.WriteThrough | FileOptions.Asynchronous))
            {
                byte[] buffer = new byte[64 * 1024];
                using CancellationTokenSource readDeadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                while (true)
                {
                    // Calling CancelAfter again restarts the timer, so the 45 seconds apply to
                    // each read and not to the whole download.
                    readDeadline.CancelAfter(TimeSpan.FromSeconds(45));
                    int read = await input.ReadAsync(buffer, readDeadline.Token).ConfigureAwait(false);
                    if (read == 0)
                    {
                        break;
                    }
                    received += read;
                    // Enforces the declared length and the 15 MB cap while streaming, so a body
                    // longer than its header is cut off early.
                    if (received > 15 * 1024 * 1024 || received > item.ContentLength)
                    {
                        throw new MobileDocumentCaptureException("invalid_length", "The received document is larger than declared.");
                    }
                    // Collects the signature across reads. For example, a first read of 10 bytes
                    // followed by one of 100 bytes copies 10 bytes and then 6.
                    if (signatureLength < signature.Length)
                    {
                        int count = Math.Min(read, signature.Length - signatureLength);
                        buffer.AsSpan(0, count).CopyTo(signature.AsSpan(signatureLength));
                        signatureLength += count;
                    }
                    // The hash covers exactly the bytes that are written, in order.
                    hash.AppendData(buffer, 0, read);
                    // Writes use the caller's token, not the per-read deadline.
                    await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                    ReportTransfer(item, MobileDocumentTransferStage.Downloading, received);
                }
                // The file is opened with WriteThrough and flushed before it is closed, so the
                // later rename sees the complete content on disk.
                await output.FlushAsync(cancellationToken).ConfigureAwait(false);
            }

            // Catches a stream that ends early.
            if (received != item.ContentLength)
            {
                throw new MobileDocumentCaptureException("invalid_length", "The received document is incomplete.");
            }

            // Convert.ToHexString produces uppercase hex, which is compared by the policy against
            // the expected hash.
            string computedHash = Convert.ToHexString(hash.GetHashAndReset());
            ReportTransfer(item, MobileDocumentTransferStage.Validating, received);
            // The policy judges signature, length, media type and both hashes together, and
            // supplies the file extension used below.
            MobileDocumentCaptureValidation validation = MobileDocumentCaptureFilePolicy.Validate(
                signature.AsSpan(0, signatureLength),
                received,
                contentType,
                expectedHash,
                computedHash);
            if (!validation.IsValid)
            {
                throw new MobileDocumentCaptureException(validation.ErrorCode, "The received document failed its security validation.");
            }

            // The final name is random as well. File.Move does not overwrite an existing file.
            completedPath = Path.Combine(IncomingDirectory, $"{Guid.NewGuid():N}{validation.Extension}");
            File.Move(partialPath, completedPath);
            ReportTransfer(item, MobileDocumentTransferStage.Received, received);
            return new MobileDocumentCaptureStagedItem(item, completedPath, downloadReceipt ?? string.Empty);
        }
        catch
        {
            TryDelete(partialPath);
            // completedPath is set just before the move, so it is also cleaned up if the move or
            // anything after it fails.
            if (completedPath is not null)
            {
                TryDelete(completedPath);
            }
            // Any failure, including cancellation, removes the temporary files and rethrows the
            // original exception.
            throw;
        }
    }

    /// <summary>
    /// Finds a reusable file only when the outbox entry is in the Processing state with a valid
    /// receipt. The file is then re-validated inside the incoming directory against the item's
    /// length and hash.
    /// </summary>
    private bool TryGetPreparedStagedItem(
        MobileDocumentCaptureItem item,
        out MobileDocumentCaptureStagedItem? staged)
    {
        MobileDocumentCaptureProcessingUpdate? outbox;
        // Only the lookup is done under the lock. The file validation below runs outside it, so
        // disk I/O does not block other users of _pendingLock.
        lock (_pendingLock)
        {
            _processingOutbox.TryGetValue(item.Id, out outbox);
        }

        if (outbox is not null &&
            outbox.State == MobileDocumentCaptureProcessingState.Processing &&
            IsValidDownloadReceipt(outbox.DownloadReceipt))
        {
            MobileDocumentCaptureLocalReceipt receipt = MobileDocumentCaptureLocalReceiptPolicy.Validate(
                outbox.LocalPath,
                IncomingDirectory,
                item.ContentLength,
                item.Sha256);
            if (receipt.IsValid)
            {
                staged = new MobileDocumentCaptureStagedItem(item, receipt.FullPath, outbox.DownloadReceipt);
                return true;
            }
        }

        staged = null;
        return false;
    }

    /// <summary>
    /// Returns only the path and drops the receipt, so inbox items fetched this way cannot later go
    /// through CompleteHandoffAsync.
    /// </summary>
    public async Task<string> DownloadAsync(
        MobileDocumentCaptureItem item,
        CancellationToken cancellationToken = default)
    {
        MobileDocumentCaptureStagedItem staged = await StageAsync(item, cancellationToken).ConfigureAwait(false);
        return staged.LocalPath;
    }

    public async Task CompleteHandoffAsync(
        MobileDocumentCaptureItem item,
        string localPath,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(item);
        // This overload has no receipt to pass on, so inbox items are refused. Other items are
        // sent as a one-item batch with an empty receipt.
        if (item.UsesInstallationInbox)
        {
            throw new MobileDocumentCaptureException(
                "missing_download_receipt",
                "Download the phone batch again so its secure receipt can be retained for acknowledgement.");
        }
        await CompleteBatchHandoffAsync(
            [new MobileDocumentCaptureStagedItem(item, localPath, string.Empty)],
            cancellationToken).ConfigureAwait(false);
    }

    public async Task CompleteBatchHandoffAsync(
        IReadOnlyList<MobileDocumentCaptureStagedItem> stagedItems,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(stagedItems);
        // An empty list returns without queuing anything or raising events.
        if (stagedItems.Count == 0)
        {
            return;
        }
        // Ids are compared case-insensitively, so "A" and "a" count as duplicates. Blank ids are
        // rejected as well.
        if (stagedItems.GroupBy(staged => staged.Item.Id, StringComparer.OrdinalIgnoreCase)
            .Any(group => string.IsNullOrWhiteSpace(group.Key) || group.Count() != 1))
        {
            throw new MobileDocumentCaptureException("invalid_batch", "The received document batch contains duplicate or invalid items.");
        }
        // When any item belongs to a batch, the staged set must equal the reviewable set chosen by
        // the policy. One missing part fails the whole handoff before anything is queued.
        if (stagedItems.Any(staged => staged.Item.HasBatch))
        {
            MobileDocumentCaptureBatchPart[] parts = stagedItems
                .Select(staged => staged.Item.ToBatchPart())
                .ToArray();
            IReadOnlySet<string> reviewable = MobileDocumentCaptureBatchPolicy.SelectReviewableItemIds(parts);
            if (reviewable.Count != stagedItems.Count ||
                stagedItems.Any(staged => !reviewable.Contains(staged.Item.Id)))
            {
                throw new MobileDocumentCaptureException(
                    "incomplete_batch",
                    "The phone batch is incomplete. Refresh the inbox and retry when every document is available.");
            }
        }

        // Every receipt and file check runs before any durable write, so a validation failure
        // leaves no queued state behind.
        List<MobileDocumentCaptureAcknowledgement> acknowledgements = new(stagedItems.Count);
        foreach (MobileDocumentCaptureStagedItem staged in stagedItems)
        {
            if (staged.Item.UsesInstallationInbox && !IsValidDownloadReceipt(staged.DownloadReceipt))
            {
                throw new MobileDocumentCaptureException(
                    "missing_download_receipt",
                    "The secure download receipt is missing. Download the phone batch again before retrying.");
            }
            // Re-validates each file's length and hash, which catches changes between staging and
            // handoff.
            MobileDocumentCaptureLocalReceipt receipt = MobileDocumentCaptureLocalReceiptPolicy.Validate(
                staged.LocalPath,
                IncomingDirectory,
                staged.Item.ContentLength,
                staged.Item.Sha256);
            if (!receipt.IsValid)
            {
                throw new MobileDocumentCaptureException(
                    receipt.ErrorCode,
                    "A local document receipt changed before the secure batch handoff was completed.");
            }
            acknowledgements.Add(new MobileDocumentCaptureAcknowledgement(staged.Item, staged.DownloadReceipt.Trim()));
        }

        // The gate serializes this with ReportProcessingStateAsync. Only inbox items get
        // Processing entries, which TryGetPreparedStagedItem reads back on a later attempt.
        await _processingGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            QueueProcessingUpdatesDurably(
                stagedItems.Where(staged => staged.Item.UsesInstallationInbox).ToArray(),
                MobileDocumentCaptureProcessingState.Processing);
        }
        finally
        {
            _processingGate.Release();
        }

        // Acknowledgements are persisted before any network call, so an interrupted run leaves
        // them queued for retry.
        QueueAcknowledgementsDurably(acknowledgements);
        foreach (MobileDocumentCaptureAcknowledgement acknowledgement in acknowledgements)
        {
            ReportTransfer(
                acknowledgement.Item,
                MobileDocumentTransferStage.ReceiptPending,
                acknowledgement.Item.ContentLength);
        }

        RaiseInboxChanged();
        bool retryNeeded = false;
        // Inbox acknowledgements are grouped by BatchId, case-insensitively, and each group is
        // sent in one call.
        foreach (IGrouping<string, MobileDocumentCaptureAcknowledgement> group in
            acknowledgements
                .Where(acknowledgement => acknowledgement.Item.UsesInstallationInbox)
                .GroupBy(acknowledgement => acknowledgement.Item.BatchId, StringComparer.OrdinalIgnoreCase))
        {
            MobileDocumentCaptureAcknowledgement[] batchAcknowledgements = group.ToArray();
            bool success;
            try
            {
                success = await TryAcknowledgeMobileBatchAsync(
                    batchAcknowledgements,
                    cancellationToken).ConfigureAwait(false);
            }
            catch (MobileDocumentCaptureException)
            {
                // A thrown error restores this group for retry and rethrows. Groups not yet sent
                // are not attempted in this call.
                RestoreAcknowledgementsForRetry(batchAcknowledgements, true);
                throw;
            }

            // A false result is a soft failure: the group stays queued, the other groups continue,
            // and a poll is scheduled at the end.
            if (!success)
            {
                retryNeeded = true;
                continue;
            }
            // Queued acknowledgements are removed only after the server accepts them.
            RemoveAcknowledgementsDurably(batchAcknowledgements.Select(value => value.Item.Id));
        }

        // Covers batched items that did not come through the installation inbox.
        foreach (IGrouping<string, MobileDocumentCaptureAcknowledgement> group in
            acknowledgements
                .Where(acknowledgement => acknowledgement.Item.HasBatch && !acknowledgement.Item.UsesInstallationInbox)
                .GroupBy(acknowledgement => acknowledgement.Item.BatchId, StringComparer.OrdinalIgnoreCase))
        {
            MobileDocumentCaptureAcknowledgement[] batchAcknowledgements = group.ToArray();
            bool success;
            try
            {
                success = await TryAcknowledgeDesktopBatchAsync(
                    batchAcknowledgements,
                    cancellationToken).ConfigureAwait(false);
            }
            catch (MobileDocumentCaptureException)
            {
                RestoreAcknowledgementsForRetry(batchAcknowledgements, true);
                throw;
            }

            if (!success)
            {
                retryNeeded = true;
                continue;
            }
            RemoveAcknowledgementsDurably(batchAcknowledgements.Select(value => value.Item.Id));
        }

        // Items without a batch are acknowledged one at a time.
        foreach (MobileDocumentCaptureAcknowledgement acknowledgement in
            acknowledgements.Where(value => !value.Item.HasBatch))
        {
            bool success;
            try
            {
                success = await TryAcknowledgeLegacyAsync(
                    acknowledgement,
                    cancellationToken).ConfigureAwait(false);
            }
            catch (MobileDocumentCaptureException)
            {
                RestoreAcknowledgementsForRetry([acknowledgement], true);
                throw;
            }

            if (!success)
            {
                retryNeeded = true;
                continue;
            }
            RemoveAcknowledgementsDurably([acknowledgement.Item.Id]);
        }
        // Any number of soft failures leads to a single scheduled poll after 5 seconds.
        if (retryNeeded)
        {
            Schedule(TimeSpan.FromSeconds(5));
        }
    }

    public async Task ReportProcessingStateAsync(
        IReadOnlyList<MobileDocumentCaptureItem> items,
        MobileDocumentCaptureProcessingState state,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(items);
        // Null entries and non-inbox items are skipped. Duplicate ids, compared
        // case-insensitively, keep their first occurrence.
        MobileDocumentCaptureItem[] inboxItems = items
            .Where(item => item is not null && item.UsesInstallationInbox)
            .GroupBy(item => item.Id, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToArray();
        if (inboxItems.Length == 0)
        {
            return;
        }
        // Queuing and the immediate delivery attempt both happen under the gate. Updates that are
        // still undelivered afterwards trigger a scheduled poll.
        await _processingGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            QueueProcessingUpdatesDurably(inboxItems, state);
            await RetryProcessingUpdatesCoreAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _processingGate.Release();
        }
        if (HasPendingProcessingDelivery())
        {
            Schedule(TimeSpan.FromSeconds(5));
        }
    }

    /// <summary>
    /// Runs staging and handoff in a single call and returns the local path.
    /// </summary>
    [Obsolete("Use StageAsync followed by CompleteBatchHandoffAsync after durable staging.")]
    public async Task<string> DownloadAndAcknowledgeAsync(
        MobileDocumentCaptureItem item,
        CancellationToken cancellationToken = default)
    {
        MobileDocumentCaptureStagedItem staged = await StageAsync(item, cancellationToken).ConfigureAwait(false);
        await CompleteBatchHandoffAsync([staged], cancellationToken).ConfigureAwait(false);
        return staged.LocalPath;
    }

    /// <summary>
    /// Deletes only files under the incoming directory and swallows every error, so the caller
    /// never sees a failure.
    /// </summary>
    public static void DeleteLocalCapture(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }
        try
        {
            // The trailing separator stops a sibling folder whose name starts with the same text,
            // such as IncomingOld next to Incoming, from matching the prefix.
            string root = Path.GetFullPath(IncomingDirectory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(path);
            if (full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(full);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Keeps the file when the processing outbox still points to the same full path, because
    /// recovery reuses it. Otherwise the file is deleted.
    /// </summary>
    public void ReleaseLocalCapture(MobileDocumentCaptureStagedItem staged)
    {
        ArgumentNullException.ThrowIfNull(staged);
        bool preservedForRecovery = false;
        lock (_pendingLock)
        {
            if (_processingOutbox.TryGetValue(staged.Item.Id, out MobileDocumentCaptureProcessingUpdate? outbox) &&
                !string.IsNullOrWhiteSpace(outbox.LocalPath))
            {
                try
                {
                    preservedForRecovery = string.Equals(
                        Path.GetFullPath(outbox.LocalPath),
                        Path.GetFullPath(staged.LocalPath),
                        StringComparison.OrdinalIgnoreCase);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
                {
                    preservedForRecovery = false;
                }
            }
        }
        if (!preservedForRecovery)
        {
            DeleteLocalCapture(staged.LocalPath);
        }
    }

    /// <summary>
    /// Each call cancels and replaces any pending poll, so only the latest delay counts. For
    /// example, scheduling 5 seconds and then 15 seconds leaves only the 15-second run. Linking to
    /// _lifetime lets disposal cancel it.
    /// </summary>
    private void Schedule(TimeSpan delay)
    {
        if (_disposed)
        {
            return;
        }
        CancellationTokenSource scheduled;
        lock (_scheduleLock)
        {
            _scheduled?.Cancel();
            _scheduled?.Dispose();
            scheduled = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
            _scheduled = scheduled;
        }
        // Runs in the background without being awaited. Errors are handled inside
        // RunScheduledAsync.
        _ = RunScheduledAsync(scheduled, delay);
    }

    private async Task RunScheduledAsync(
        CancellationTokenSource scheduled,
        TimeSpan delay)
    {
        try
        {
            await Task.Delay(delay, scheduled.Token).ConfigureAwait(false);
            // Clears the slot only if it still holds this source, so a newer Schedule is not
            // erased. Once cleared, a later Schedule cannot cancel this poll; only the lifetime
            // token can.
            lock (_scheduleLock)
            {
                if (ReferenceEquals(_scheduled, scheduled))
                {
                    _scheduled = null;
                }
            }
            await PollAsync(scheduled.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (scheduled.IsCancellationRequested)
        {
        }
        catch
        {
            // Any failure other than this run's own cancellation pauses waiting transfers and
            // schedules another poll in 15 seconds.
            PauseWaitingTransfers();
            Schedule(TimeSpan.FromSeconds(15));
        }
        finally
        {
            scheduled.Dispose();
        }
    }

    /// <summary>
    /// Checks only in-memory license, session and user state. All six conditions must hold.
    /// </summary>
    private bool CanSynchronize() =>
        !_disposed &&
        !_licenseAccessState.IsReadOnly &&
        _userAccessState.IsAuthenticated &&
        !_userAccessState.IsViewOnly &&
        _currentUser.IsActive &&
        !_currentUser.IsViewOnly;

    /// <summary>
    /// A fresh, untracked context reads the stored user rather than the cached _currentUser. The
    /// result is null when no row matches.
    /// </summary>
    private async Task<User?> ResolveCurrentUserAsync(CancellationToken cancellationToken)
    {
        await using AppDbContext db = _dbContextFactory.CreateDbContext();
        return await db.Users
            .AsNoTracking()
            .SingleOrDefaultAsync(user => user.Id == _currentUser.Id, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// The entry is removed under the lock, and the change event is raised after the lock is
    /// released.
    /// </summary>
    private void RemovePending(string id)
    {
        lock (_pendingLock)
        {
            _pending.Remove(id);
        }
        RaiseInboxChanged();
    }
}
