/*
 * Lets a desktop user ask an authorized phone for document captures, holds the captured items that
 * are ready for review, and reports each request and transfer as a progress entry. The constructor
 * restores the acknowledgement and processing journals, republishes unconfirmed receipts, and
 * schedules the first poll. A create request goes through CreateAsync, CreateCoreAsync,
 * EnsureTargetAuthorizedAsync (which rediscovers targets) and PostCreateAsync (which sends one
 * idempotency key per route). A valid reply is recorded as an awaited capture, triggers an early
 * poll, and replaces the "requesting" progress entry. Pending items are shared across threads
 * under _pendingLock, and every read-only view takes that lock.
 */
using PribeVo.Core.Models;
using PribeVo.Core.Licensing;
using PribeVo.Core.Security;
using PribeVo.Core.Services;
using PribeVo.Data;
using Wellalia.Licensing;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;

namespace PribeVo.App.Services;

internal sealed
partial
class PribeVoMobileDocumentCaptureService : IDisposable
{
    private const string DeviceSessionHeader = "X-Wellalia-Device-Session";
    private const string DownloadReceiptHeader = "X-PribeVo-Document-Receipt";
    private const int PageSize = 20;

    private readonly WellaliaLocalLicenseService _licenseService;
    private readonly IAppDbContextFactory _dbContextFactory;
    private readonly ILicenseAccessState _licenseAccessState;
    private readonly IUserAccessState _userAccessState;
    /// <summary>
    /// Resolved on first use; the current snapshot id is read from it on every create and OCR call,
    /// not cached here.
    /// </summary>
    private readonly Lazy<MobileSnapshotIdentityStore> _identityStore;
    private readonly PribeVoMobileTeamAccessService _teamAccessService;
    private readonly User _currentUser;

    private bool _portalOwnerInboxAuthorized;
    private MobileDocumentCaptureCursor? _mobileInboxCursor;
    private MobileDocumentCaptureCursor? _mobileActivityCursor;
    private DateTime? _mobileActivityAfterUtc;
    private bool _mobileActivityHasMore;
    private CancellationTokenSource? _scheduled;
    private long _serverClockOffsetTicks;
    private bool _disposed;

    /// <summary>
    /// Both gates are SemaphoreSlim(1, 1), so each admits only one holder at a time.
    /// </summary>
    private readonly SemaphoreSlim _pollGate = new(1, 1);
    private readonly SemaphoreSlim _processingGate = new(1, 1);
    private readonly CancellationTokenSource _lifetime = new();
    private readonly object _scheduleLock = new();
    private readonly object _pendingLock = new();
    /// <summary>
    /// Keyed case-insensitively, so two capture ids that differ only in letter case share one
    /// entry; guarded by _pendingLock.
    /// </summary>
    private readonly Dictionary<string, MobileDocumentCaptureItem> _pending = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, MobileDocumentCaptureCursor> _cursorByRoute = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _authorizedRouteKeys = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Filled from the acknowledgement journal during construction; each entry is republished as
    /// ReceiptPending.
    /// </summary>
    private readonly Dictionary<string, MobileDocumentCaptureAcknowledgement> _acknowledgementOutbox = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, MobileDocumentCaptureProcessingUpdate> _processingOutbox = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, DateTime> _locallyConsumedUntil = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _durablyAppliedCaptureIds = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Filled by CreateCoreAsync with the capture id, expiry and route of each request the phone
    /// has confirmed.
    /// </summary>
    private readonly Dictionary<string, MobileDocumentCaptureAwaiting> _awaitingCapture = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds one idempotency key per route key; PostCreateAsync reads it and CreateCoreAsync
    /// completes it.
    /// </summary>
    private readonly MobileDocumentCaptureIdempotencyStore _createIdempotency = new();
    private readonly MobileDocumentTransferTracker _transfers = new();

    public PribeVoMobileDocumentCaptureService(
        IAppDbContextFactory dbContextFactory,
        WellaliaLocalLicenseService licenseService,
        ILicenseAccessState licenseAccessState,
        IUserAccessState userAccessState,
        Lazy<MobileSnapshotIdentityStore> identityStore,
        PribeVoMobileTeamAccessService teamAccessService,
        User currentUser)
    {
        _dbContextFactory = dbContextFactory;
        _licenseService = licenseService;
        _licenseAccessState = licenseAccessState;
        _userAccessState = userAccessState;
        _identityStore = identityStore;
        _teamAccessService = teamAccessService;
        _currentUser = currentUser;
        // Both journals load before the loop below, so receipts restored from disk show up as
        // ReceiptPending transfers as soon as the service starts.
        LoadAcknowledgementJournal();
        LoadProcessingJournal();
        foreach (var pending in _acknowledgementOutbox.Values)
            ReportTransfer(pending.Item, MobileDocumentTransferStage.ReceiptPending, pending.Item.ContentLength);
        CleanupAbandonedFiles();
        // The first poll runs 8 seconds after construction instead of immediately.
        Schedule(TimeSpan.FromSeconds(8));
    }

    public event EventHandler<MobileDocumentCaptureInboxChangedEventArgs>? InboxChanged;
    public event EventHandler<MobileDocumentTransferChangedEventArgs>? TransferChanged;

    public IReadOnlyList<MobileDocumentTransferStatus> TransferStates => _transfers.Snapshot;

    public int PendingCount
    {
        get
        {
            // Counts only the items ReviewablePendingItemsUnsafe returns; callers must hold
            // _pendingLock around that helper.
            lock (_pendingLock)
                return ReviewablePendingItemsUnsafe().Length;
        }
    }

    public MobileDocumentCaptureItem? NextReady
    {
        get
        {
            // Oldest item first, using CreatedOnUtc when ReadyOnUtc is null.
            lock (_pendingLock)
                return ReviewablePendingItemsUnsafe()
                    .OrderBy(static item => item.ReadyOnUtc ?? item.CreatedOnUtc)
                    .FirstOrDefault();
        }
    }

    public IReadOnlyList<MobileDocumentCaptureItem> ReadyItemsForNextRoute
    {
        get
        {
            lock (_pendingLock)
            {
                // Picks the first item by ReadyOnUtc, then ItemIndex, then Id. Here a null
                // ReadyOnUtc is not replaced and sorts before any value. That item's group is then
                // returned in the same order.
                var ready = ReviewablePendingItemsUnsafe();
                var first = ready
                    .OrderBy(static item => item.ReadyOnUtc)
                    .ThenBy(static item => item.ItemIndex)
                    .ThenBy(static item => item.Id, StringComparer.Ordinal)
                    .FirstOrDefault();
                if (first is null) return Array.Empty<MobileDocumentCaptureItem>();
                // A batched first item groups by BatchId, ignoring case. An unbatched one groups
                // with other unbatched items on the same member and session, matched
                // case-sensitively. For example, an unbatched first item on member A, session S
                // returns every unbatched A/S item, but no batched A/S item.
                return ready
                    .Where(item => first.HasBatch
                        ? string.Equals(item.BatchId, first.BatchId, StringComparison.OrdinalIgnoreCase)
                        : !item.HasBatch
                            && string.Equals(item.MemberId, first.MemberId, StringComparison.Ordinal)
                            && string.Equals(item.MobileSessionId, first.MobileSessionId, StringComparison.Ordinal))
                    .OrderBy(static item => item.ReadyOnUtc)
                    .ThenBy(static item => item.ItemIndex)
                    .ThenBy(static item => item.Id, StringComparer.Ordinal)
                    .ToArray();
            }
        }
    }

    public MobileDocumentCaptureApplicationBatch? CreateApplicationBatch(
        IReadOnlyList<MobileDocumentCaptureItem> items)
    {
        ArgumentNullException.ThrowIfNull(items);
        // Returns null instead of throwing for an empty list or any unbatched item; only fully
        // batched selections become an application batch.
        if (items.Count == 0 || items.Any(static item => !item.HasBatch)) return null;
        try
        {
            return MobileDocumentCaptureApplicationPolicy.Create(items
                .Select(static item => new MobileDocumentCaptureApplicationPart(
                    item.Id,
                    item.BatchId,
                    item.ItemIndex,
                    item.ItemCount,
                    item.Sha256)));
        }
        catch (ArgumentException exception)
        {
            // Policy validation errors are turned into the service's own exception with the code
            // "invalid_batch".
            throw new MobileDocumentCaptureException("invalid_batch", exception.Message);
        }
    }

    /// <summary>
    /// Given one capture id, returns its whole ready batch ordered by ItemIndex, or just that item
    /// when it is unbatched. Returns an empty array when the id is not among the reviewable items.
    /// </summary>
    public IReadOnlyList<MobileDocumentCaptureItem> ReadyItemsForTransfer(string captureId)
    {
        lock (_pendingLock)
        {
            var ready = ReviewablePendingItemsUnsafe();
            var first = ready.FirstOrDefault(item =>
                string.Equals(item.Id, captureId, StringComparison.OrdinalIgnoreCase));
            if (first is null)
                return Array.Empty<MobileDocumentCaptureItem>();
            return ready
                .Where(item => first.HasBatch
                    ? string.Equals(item.BatchId, first.BatchId, StringComparison.OrdinalIgnoreCase)
                    : string.Equals(item.Id, first.Id, StringComparison.OrdinalIgnoreCase))
                .OrderBy(static item => item.ItemIndex)
                .ThenBy(static item => item.Id, StringComparer.Ordinal)
                .ToArray();
        }
    }

    public async Task<MobileDocumentCaptureApplicationState> GetApplicationStateAsync(
        MobileDocumentCaptureApplicationBatch batch,
        CancellationToken cancellationToken = default)
    {
        // A null batch returns Unavailable without opening a database context.
        if (batch is null)
            return MobileDocumentCaptureApplicationState.Unavailable;
        // A new context for each call, disposed asynchronously when the method returns.
        await using var db = _dbContextFactory.CreateDbContext();
        return await PribeVo.Data.Mobile.MobileDocumentCaptureApplicationReceiptStore
            .GetStateAsync(db, batch, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// A zero delay asks the scheduler to poll right away.
    /// </summary>
    public void RefreshNow() => Schedule(TimeSpan.Zero);

    public async Task<CloudOcrRecoveryResult> TryCloudOcrRecoveryAsync(
        string imagePath,
        CancellationToken cancellationToken = default)
    {
        // This method does not throw for expected problems: it returns a Local result with a
        // reason code and a remaining count of 0.
        if (!CanSynchronize() || !File.Exists(imagePath))
            return CloudOcrRecoveryResult.Local("unavailable", 0);

        var snapshotId = _identityStore.Value.CurrentSnapshotId;
        if (string.IsNullOrWhiteSpace(snapshotId))
            return CloudOcrRecoveryResult.Local("snapshot_unavailable", 0);

        var extension = Path.GetExtension(imagePath).ToLowerInvariant();
        var contentType = extension switch
        {
            ".jpg" or ".jpeg" => "image/jpeg",
            ".png" => "image/png",
            _ => string.Empty
        };
        var fileLength = new FileInfo(imagePath).Length;
        // Only JPEG and PNG files from 1 byte up to 15 MiB (15,728,640 bytes) are sent.
        if (contentType.Length == 0 || fileLength is <= 0 or > 15 * 1024 * 1024)
            return CloudOcrRecoveryResult.Local("unsupported_image", 0);

        var endpoint = MobileDocumentCaptureApiContract.CloudOcrRecoveryEndpoint(snapshotId);
        // A new key on every call, so two separate recovery attempts are never merged by the
        // server.
        var idempotencyKey = $"ocr-{Guid.NewGuid():N}";
        try
        {
            using var response = await SendAuthenticatedAsync(
                session => MobileDocumentCaptureApiContract.CreateCloudOcrRequest(
                    endpoint, session, imagePath, contentType, idempotencyKey),
                cancellationToken,
                HttpCompletionOption.ResponseContentRead).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return CloudOcrRecoveryResult.Local("server_unavailable", 0);
            var payload = await response.Content.ReadFromJsonAsync<CloudOcrRecoveryDto>(
                JsonOptions, cancellationToken).ConfigureAwait(false);
            // Cloud text is used only when the server reports it used the cloud and the text is
            // not blank. Confidence is clamped to 0–1 and Remaining is floored at 0; for example,
            // 1.3 and -2 become 1.0 and 0.
            return payload is not null && payload.CloudUsed && !string.IsNullOrWhiteSpace(payload.Text)
                ? new CloudOcrRecoveryResult(true, payload.Text.Trim(),
                    Math.Clamp(payload.MeanConfidence, 0d, 1d),
                    Math.Max(0, payload.Remaining), payload.BillingMonth ?? string.Empty, string.Empty)
                : CloudOcrRecoveryResult.Local(payload?.FallbackReason ?? "unavailable",
                    Math.Max(0, payload?.Remaining ?? 0), payload?.BillingMonth ?? string.Empty);
        }
        catch (Exception) when (!cancellationToken.IsCancellationRequested)
        {
            return CloudOcrRecoveryResult.Local("unavailable", 0);
        }
    }

    public async Task<MobileRoutingDiscovery> DiscoverTargetsAsync(
        CancellationToken cancellationToken = default)
    {
        // Two separate gates: whether the app may synchronize, then whether the resolved user
        // exists, is active and is not view-only. Both give the same refusal text.
        if (!CanSynchronize())
            return new MobileRoutingDiscovery(false, Array.Empty<MobileCommunicationTarget>(),
                "Document capture is not authorized for this user.");
        var user = await ResolveCurrentUserAsync(cancellationToken).ConfigureAwait(false);
        if (user is null || !user.IsActive || user.IsViewOnly)
            return new MobileRoutingDiscovery(false, Array.Empty<MobileCommunicationTarget>(),
                "Document capture is not authorized for this user.");
        return await _teamAccessService.DiscoverDocumentCaptureTargetsAsync(user, cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task<MobileDocumentCaptureRequest> CreateAsync(
        MobileCommunicationTarget target,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(target);
        // This id is reused on success as replacesId, so the "requesting" entry is replaced by the
        // capture's own entry.
        var requestId = RequestTransferId(target, 1);
        ReportRequest(target, requestId, 1, MobileDocumentTransferStage.Requesting);
        try { return await CreateCoreAsync(target, cancellationToken).ConfigureAwait(false); }
        catch (Exception exception)
        {
            // The failure is recorded against the same request entry before the exception is
            // rethrown unchanged.
            ReportRequest(
                target,
                requestId,
                1,
                FailureStage(exception, cancellationToken),
                FailureCode(exception));
            throw;
        }
    }

    private async Task EnsureTargetAuthorizedAsync(
        MobileCommunicationTarget target,
        CancellationToken cancellationToken)
    {
        if (!CanSynchronize())
            throw new MobileDocumentCaptureException(
                "not_authorized", "Document capture is not authorized for this user.");
        // Both ids are required before the network discovery, so a blank target fails fast with
        // "invalid_target".
        if (string.IsNullOrWhiteSpace(target.MemberId) || string.IsNullOrWhiteSpace(target.MobileSessionId))
            throw new MobileDocumentCaptureException("invalid_target", "Choose one authorized mobile device.");
        // Targets are rediscovered on each create, so a phone that lost authorization since the
        // list was shown is rejected.
        var discovery = await DiscoverTargetsAsync(cancellationToken).ConfigureAwait(false);
        if (!MobileAccessRoutingPolicy.ContainsExactTarget(discovery.Targets, target.MemberId, target.MobileSessionId))
            throw new MobileDocumentCaptureException(
                "not_authorized", "The selected phone is not authorized for document capture.");
    }

    /// <summary>
    /// Posts the create request for itemCount captures on the target's route and reads the reply.
    /// The caller checks the reply before it completes the returned key.
    /// </summary>
    private async Task<(T? Reply, string IdempotencyKey)> PostCreateAsync<T>(
        MobileCommunicationTarget target,
        string routeKey,
        int itemCount,
        CancellationToken cancellationToken)
    {
        var snapshotId = _identityStore.Value.CurrentSnapshotId;
        var endpoint = MobileDocumentCaptureApiContract.CollectionForRoute(
            snapshotId, target.MemberId, target.MobileSessionId);
        // The same key comes back for this route until it is completed.
        var idempotencyKey = _createIdempotency.GetOrCreate(routeKey, AdjustedUtcNow());
        var payload = new DocumentCaptureCreateDto(idempotencyKey, string.Empty, itemCount);
        using var response = await SendAuthenticatedAsync(
            session => MobileDocumentCaptureApiContract.CreateJsonRequest(
                HttpMethod.Post, endpoint, session, payload, JsonOptions),
            cancellationToken,
            HttpCompletionOption.ResponseContentRead).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // Only definitive failures complete the key; any other failed status leaves it in
            // place for the route.
            if (IsDefinitiveCreateFailure(response.StatusCode))
                _createIdempotency.Complete(routeKey, idempotencyKey);
            throw await CreateFailureAsync(response, cancellationToken).ConfigureAwait(false);
        }
        var reply = await response.Content.ReadFromJsonAsync<T>(
            JsonOptions, cancellationToken).ConfigureAwait(false);
        return (reply, idempotencyKey);
    }

    private async Task<MobileDocumentCaptureRequest> CreateCoreAsync(
        MobileCommunicationTarget target,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(target);
        await EnsureTargetAuthorizedAsync(target, cancellationToken).ConfigureAwait(false);

        var routeKey = RouteKey(target.MemberId, target.MobileSessionId);
        var (item, idempotencyKey) = await PostCreateAsync<DocumentCaptureItemDto>(
            target, routeKey, 1, cancellationToken).ConfigureAwait(false);
        // The reply must have an id, a non-default creation time, an expiry after creation, and
        // the member and session of the requested target (ignoring case). Otherwise the request
        // counts as unconfirmed.
        if (item is null || string.IsNullOrWhiteSpace(item.Id) ||
            item.CreatedOnUtc == default || item.ExpiresOnUtc <= item.CreatedOnUtc ||
            !string.Equals(item.MemberId, target.MemberId, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(item.MobileSessionId, target.MobileSessionId, StringComparison.OrdinalIgnoreCase))
        {
            throw new MobileDocumentCaptureException(
                "invalid_response", "The phone capture request was not confirmed.");
        }
        // The key is completed only after the reply passes validation; an invalid reply leaves it
        // open for the route.
        _createIdempotency.Complete(routeKey, idempotencyKey);
        // Recorded under _pendingLock because the pending views read shared state under that lock.
        lock (_pendingLock)
            _awaitingCapture[item.Id] = new MobileDocumentCaptureAwaiting(
                item.Id, item.ExpiresOnUtc, target.MemberId, target.MobileSessionId);
        // Polls again after 2 seconds instead of waiting for the regular schedule.
        Schedule(TimeSpan.FromSeconds(2));
        // The device label from the reply wins, falling back to the target's label. The entry
        // starts at WaitingForPhone with 0 bytes.
        ReportTransfer(new MobileDocumentTransferStatus(
                item.Id, item.DeviceLabel ?? target.DeviceLabel, string.Empty, 1, 1,
                MobileDocumentTransferStage.WaitingForPhone, 0L, null, string.Empty, DateTime.UtcNow),
            replacesId: RequestTransferId(target, 1));
        return new MobileDocumentCaptureRequest(
            item.Id, item.Status, item.CreatedOnUtc, item.ExpiresOnUtc,
            item.DeviceLabel ?? target.DeviceLabel);
    }

    public async Task<IReadOnlyList<MobileDocumentCaptureRequest>> CreateBatchAsync(
        MobileCommunicationTarget target,
        int itemCount,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(target);
        // Counts outside 1–12 are rejected before anything is reported.
        if (itemCount is < 1 or > 12)
            throw new ArgumentOutOfRangeException(nameof(itemCount));
        // A single item takes the single-create path, with its own request id and reporting.
        if (itemCount == 1)
            return new[] { await CreateAsync(target, cancellationToken).ConfigureAwait(false) };
        // The request id includes itemCount, so a batch request of 3 and a single request to the
        // same target get separate progress entries.
        var requestId = RequestTransferId(target, itemCount);
        ReportRequest(target, requestId, itemCount, MobileDocumentTransferStage.Requesting);
        try { return await CreateBatchCoreAsync(target, itemCount, cancellationToken).ConfigureAwait(false); }
        catch (Exception exception)
        {
            ReportRequest(
                target,
                requestId,
                itemCount,
                FailureStage(exception, cancellationToken),
                FailureCode(exception));
            throw;
        }
    }

    public async Task<MobileDocumentCaptureStagedItem> StageAsync(
        MobileDocumentCaptureItem item,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(item);
        try
        {
            return await StageCoreAsync(item, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // The failure is reported against the item itself with 0 bytes, then the original
            // exception is rethrown.
            ReportTransfer(item, FailureStage(exception, cancellationToken), 0L,
                FailureCode(exception));
            throw;
        }
    }
}
