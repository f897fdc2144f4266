/*
 * Holds the shared state and helpers of the mobile document capture service: one static
 * HttpClient, web-style JSON options, and DPAPI-protected journal files and an incoming-files
 * folder under local application data. Server calls go through SendAuthenticatedAsync, which
 * retries once with a forced device registration when the session token is rejected. Transfer
 * updates go to _transfers, and an event is raised only when that tracker reports a change. Event
 * subscribers are called one by one, so a throwing handler does not stop the rest. Dispose cancels
 * the lifetime token and any scheduled work.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Wellalia.Licensing;

namespace PribeVo.App.Services;

internal sealed partial class PribeVoMobileDocumentCaptureService : IDisposable
{
    /// <summary>
    /// One client is shared by every instance; the 30-second timeout applies to each send
    /// separately, so an authenticated call with a retry can take up to twice that.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// Each journal gets its own fixed entropy value, hashed to 32 bytes. Bytes protected for one
    /// journal cannot be unprotected with the other journal's entropy.
    /// </summary>
    static readonly byte[] AcknowledgementJournalEntropy = SHA256.HashData(Encoding.UTF8.GetBytes("PribeVo.DocumentCaptureAcknowledgements.v1"));
    static readonly byte[] ProcessingJournalEntropy = SHA256.HashData(Encoding.UTF8.GetBytes("PribeVo.DocumentCaptureProcessing.v1"));
    /// <summary>
    /// All three paths sit in the same PribeVo folder; CleanupAbandonedFiles deletes files in this
    /// incoming folder that no processing update still references.
    /// </summary>
    static readonly string IncomingDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PribeVo", "IncomingDocuments");
    static readonly string AcknowledgementJournalPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PribeVo", "DocumentCaptureAcknowledgements.bin");
    static readonly string ProcessingJournalPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PribeVo", "DocumentCaptureProcessing.bin");

    /// <summary>
    /// Rewrites the whole processing journal from a snapshot of the updates. An empty set deletes
    /// the file instead of writing an empty list.
    /// </summary>
    static void PersistProcessingJournal(IEnumerable<MobileDocumentCaptureProcessingUpdate> updates)
    {
        var snapshot = updates.ToArray();
        if (snapshot.Length == 0)
        {
            File.Delete(ProcessingJournalPath);
            return;
        }
        var directory = Path.GetDirectoryName(ProcessingJournalPath)!;
        Directory.CreateDirectory(directory);
        // The GUID makes the temporary name unique. Keeping it in the same directory lets the
        // later move act as a rename on the same volume.
        var temporary = Path.Combine(directory, $".{Path.GetFileName(ProcessingJournalPath)}.{Guid.NewGuid():N}.tmp");
        byte[]? plaintext = null; byte[]? protectedBytes = null;
        try
        {
            // The journal is wrapped in a version-1 envelope before encryption, so readers can
            // recognise the format.
            plaintext = JsonSerializer.SerializeToUtf8Bytes(new MobileDocumentCaptureProcessingJournal(1, snapshot), JsonOptions);
            protectedBytes = ProtectedData.Protect(plaintext, ProcessingJournalEntropy, DataProtectionScope.CurrentUser);
            // CreateNew fails rather than reuse an existing file. WriteThrough plus Flush(true)
            // put the bytes on disk before the rename, so a crash leaves either the old journal or
            // the complete new one.
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 16 * 1024, FileOptions.WriteThrough))
            {
                stream.Write(protectedBytes); stream.Flush(true);
            }
            File.Move(temporary, ProcessingJournalPath, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary file is gone and this does nothing; after a
            // failure it removes the leftover. Both buffers are then zeroed whatever the outcome.
            TryDelete(temporary);
            if (plaintext is not null) CryptographicOperations.ZeroMemory(plaintext);
            if (protectedBytes is not null) CryptographicOperations.ZeroMemory(protectedBytes);
        }
    }
    /// <summary>
    /// Trims both ids and joins them with a newline. For example, " m1 " and "s2" give "m1\ns2".
    /// </summary>
    static string RouteKey(string memberId, string mobileSessionId) => memberId.Trim() + "\n" + mobileSessionId.Trim();
    sealed record DocumentCaptureCreateDto(string IdempotencyKey, string ClientBatchId = "", int ItemCount = 1);
    sealed class DocumentCaptureBatchDto
    {
        public string BatchId { get; init; } = string.Empty;
        public IReadOnlyList<DocumentCaptureItemDto> Items { get; init; } = Array.Empty<DocumentCaptureItemDto>();
    }
    sealed record MobileDocumentCaptureBatchAcknowledgementDto(IReadOnlyList<MobileDocumentCaptureBatchAcknowledgementItemDto> Items);
    sealed record MobileDocumentCaptureBatchAcknowledgementItemDto(string Id, string Receipt);
    sealed record DocumentCaptureProcessingDto(string State);
    /// <summary>
    /// Status codes where repeating the create request cannot help. Others, such as 408, 429 or
    /// 5xx, are not treated as definitive.
    /// </summary>
    static bool IsDefinitiveCreateFailure(HttpStatusCode statusCode) =>
        statusCode is HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden or
            HttpStatusCode.NotFound or HttpStatusCode.MethodNotAllowed or HttpStatusCode.Conflict or HttpStatusCode.Gone
            or HttpStatusCode.RequestEntityTooLarge or HttpStatusCode.UnprocessableEntity;
    /// <summary>
    /// Ids are not trimmed here, unlike RouteKey. Member "m1", session "s2" and 3 items give
    /// "request:m1:s2:3".
    /// </summary>
    private static string RequestTransferId(PribeVo.Core.Services.MobileCommunicationTarget target, int itemCount) =>
        $"request:{target.MemberId}:{target.MobileSessionId}:{itemCount}";
    /// <summary>
    /// A request-level status has no batch id, item index 1, zero bytes and no known content
    /// length.
    /// </summary>
    void ReportRequest(PribeVo.Core.Services.MobileCommunicationTarget target, string id, int itemCount,
        MobileDocumentTransferStage stage, string errorCode = "") =>
        ReportTransfer(new(id, target.DeviceLabel, string.Empty, 1, itemCount, stage, 0, null, errorCode, DateTime.UtcNow));
    void ReportTransfer(MobileDocumentCaptureItem item, MobileDocumentTransferStage stage, long bytesTransferred = 0, string errorCode = "", bool serverObservation = false) =>
        ReportTransfer(new MobileDocumentTransferStatus(item.Id, item.DeviceLabel, item.BatchId, item.ItemIndex,
            item.ItemCount, stage, bytesTransferred, item.ContentLength, errorCode, DateTime.UtcNow), serverObservation);
    /// <summary>
    /// replacesId goes to both the tracker and the event, so listeners can tell which earlier entry
    /// this status supersedes.
    /// </summary>
    void ReportTransfer(MobileDocumentTransferStatus status, bool serverObservation = false, string? replacesId = null)
    {
        if (_transfers.Update(status, serverObservation, replacesId)) RaiseTransferChanged(new(status, replacesId));
    }
    void PauseWaitingTransfers() { foreach (var status in _transfers.PauseWaiting(DateTime.UtcNow)) RaiseTransferChanged(new(status, null)); }
    void ResumeWaitingTransfers() { foreach (var status in _transfers.ResumeWaiting(DateTime.UtcNow)) RaiseTransferChanged(new(status, null)); }
    void RaiseTransferChanged(MobileDocumentTransferChangedEventArgs args)
    {
        // The delegate is copied once, so an unsubscribe during the loop does not affect this
        // raise.
        var handler = TransferChanged; if (handler is null) return;
        foreach (EventHandler<MobileDocumentTransferChangedEventArgs> subscriber in handler.GetInvocationList())
            try { subscriber(this, args); } catch { }
    }
    /// <summary>
    /// A success marks each item Completed. A 404 or 410 also marks it Completed, but with
    /// "receipt_unconfirmed". Any other failure leaves it Uploaded with no error code, so the
    /// acknowledgement stays pending.
    /// </summary>
    void ReportAcknowledgementOutcome(IReadOnlyList<MobileDocumentCaptureAcknowledgement> acknowledgements, HttpResponseMessage response)
    {
        var definitiveFailure = response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.Gone;
        foreach (var item in acknowledgements)
        {
            ReportTransfer(item.Item,
                response.IsSuccessStatusCode ? MobileDocumentTransferStage.Completed
                : definitiveFailure ? MobileDocumentTransferStage.Completed : MobileDocumentTransferStage.Uploaded,
                item.Item.ContentLength, definitiveFailure ? "receipt_unconfirmed" : string.Empty);
        }
    }
    /// <summary>
    /// Counts as Cancelled only when the caller's token fired. A timeout's
    /// OperationCanceledException with a live token becomes Failed, and a capture exception coded
    /// "expired" becomes Expired.
    /// </summary>
    static MobileDocumentTransferStage FailureStage(Exception exception, CancellationToken cancellationToken) =>
        exception is OperationCanceledException && cancellationToken.IsCancellationRequested ? MobileDocumentTransferStage.Cancelled
        : exception is MobileDocumentCaptureException { Code: "expired" } ? MobileDocumentTransferStage.Expired
        : MobileDocumentTransferStage.Failed;
    /// <summary>
    /// Capture exceptions keep their own code; a cancellation maps to "interrupted" and anything
    /// else to "unavailable".
    /// </summary>
    static string FailureCode(Exception exception) => exception is MobileDocumentCaptureException c ? c.Code : exception is OperationCanceledException ? "interrupted" : "unavailable";
    /// <summary>
    /// Returns null on any failure, including a missing session, except a cancellation requested by
    /// the caller, which is rethrown.
    /// </summary>
    async Task<HttpResponseMessage?> TryGetCaptureResponseAsync(Uri endpoint, CancellationToken cancellationToken)
    {
        try
        {
            return await SendAuthenticatedAsync(
                session => MobileDocumentCaptureApiContract.CreateRequest(HttpMethod.Get, endpoint, session),
                cancellationToken, HttpCompletionOption.ResponseContentRead).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { throw; }
        catch { return null; }
    }
    /// <summary>
    /// Malformed or unreadable JSON also yields null; only caller cancellation propagates.
    /// </summary>
    static async Task<DocumentCapturePageDto?> TryReadCapturePageAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try { return await response.Content.ReadFromJsonAsync<DocumentCapturePageDto>(JsonOptions, cancellationToken).ConfigureAwait(false); }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { throw; }
        catch { return null; }
    }
    void RaiseInboxChanged(bool hasNewReadyItems = false)
    {
        var handler = InboxChanged;
        if (handler is null) return;
        // The counts are read once, and every subscriber receives the same arguments object.
        var args = new MobileDocumentCaptureInboxChangedEventArgs(PendingCount, NextReady, hasNewReadyItems);
        foreach (EventHandler<MobileDocumentCaptureInboxChangedEventArgs> target in handler.GetInvocationList())
        {
            try { target(this, args); }
            catch { }
        }
    }
    /// <summary>
    /// Gets a cached session token and sends once. On 401 or 403 it forces re-registration and
    /// sends a second and final time.
    /// </summary>
    async Task<HttpResponseMessage> SendAuthenticatedAsync(Func<string, HttpRequestMessage> requestFactory,
        CancellationToken cancellationToken, HttpCompletionOption completion = HttpCompletionOption.ResponseContentRead)
    {
        var session = await _licenseService.GetDeviceSessionTokenAsync(forceRegistration: false, cancellationToken)
            .ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(session)) throw new MobileDocumentCaptureException("not_connected", "No secure device session is available.");
        var response = await SendAsync(requestFactory, session, cancellationToken, completion).ConfigureAwait(false);
        // Any other status, error codes included, is returned to the caller to interpret.
        if (response.StatusCode is not HttpStatusCode.Unauthorized and not HttpStatusCode.Forbidden) return response;

        // The rejected response is disposed before the retry so its connection is freed.
        response.Dispose();
        session = await _licenseService.GetDeviceSessionTokenAsync(forceRegistration: true, cancellationToken)
            .ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(session)) throw new MobileDocumentCaptureException("not_connected", "The secure device session has expired.");
        // This second response is returned even if it is again 401 or 403.
        return await SendAsync(requestFactory, session, cancellationToken, completion).ConfigureAwait(false);
    }
    static async Task<HttpResponseMessage> SendAsync(Func<string, HttpRequestMessage> requestFactory, string session,
        CancellationToken cancellationToken, HttpCompletionOption completion)
    {
        // The factory builds a fresh request for each attempt, because an HttpRequestMessage
        // cannot be sent twice; the request is disposed once the send finishes.
        using var request = requestFactory(session);
        return await Http.SendAsync(request, completion, cancellationToken).ConfigureAwait(false);
    }
    static string? HeaderHash(HttpResponseMessage response)
    {
        // Takes the first X-Content-SHA256 value if present, otherwise the ETag tag; returns null
        // when neither exists.
        return response.Headers.TryGetValues("X-Content-SHA256", out var values)
            ? values.FirstOrDefault() : response.Headers.ETag?.Tag;
    }
    static string? DownloadReceipt(HttpResponseMessage response)
    {
        // Looks in the response headers first, then the content headers.
        if (!response.Headers.TryGetValues(DownloadReceiptHeader, out var values)
            && !response.Content.Headers.TryGetValues(DownloadReceiptHeader, out values)) return null;
        var receipts = values.ToArray();
        // Zero or several values give null, so an ambiguous receipt is never used.
        return receipts.Length == 1 ? receipts[0].Trim() : null;
    }
    static bool IsValidDownloadReceipt(string receipt) =>
        !string.IsNullOrWhiteSpace(receipt) && receipt.Length <= 2048
        && receipt.All(character => character >= 32 && character != 127);
    static async Task<MobileDocumentCaptureException> CreateFailureAsync(HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        string? responseBody = null;
        // A failure to read the body is ignored; the failure policy then gets a null body and
        // decides from the status code alone.
        try { responseBody = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false); }
        catch { }
        return MobileDocumentCaptureFailurePolicy.CreateFailure(response.StatusCode, responseBody);
    }
    static void TryDelete(string path) { try { File.Delete(path); } catch { } }
    void CleanupAbandonedFiles()
    {
        try
        {
            if (!Directory.Exists(IncomingDirectory)) return;
            HashSet<string> protectedPaths;
            // Referenced paths are copied under the lock; deletion happens after it is released.
            // Paths are compared in full form and case-insensitively.
            lock (_pendingLock)
                protectedPaths = _processingOutbox.Values.Select(update => update.LocalPath)
                    .Where(path => !string.IsNullOrWhiteSpace(path)).Select(Path.GetFullPath)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Files that cannot be deleted, for example because they are locked, are skipped
            // silently.
            foreach (var file in Directory.EnumerateFiles(IncomingDirectory))
                if (!protectedPaths.Contains(Path.GetFullPath(file))) TryDelete(file);
        }
        catch { }
    }

    public void Dispose()
    {
        // Repeated calls return early. The lifetime token is cancelled before scheduled work is
        // cancelled, and it is disposed last.
        if (_disposed) return;
        _disposed = true;
        _lifetime.Cancel();
        lock (_scheduleLock) { _scheduled?.Cancel(); _scheduled?.Dispose(); _scheduled = null; }
        _lifetime.Dispose();
    }
}
