/*
 * Runs one polling pass for mobile document captures and reschedules the next one. The pass
 * retries acknowledgements and processing updates, resolves the local user and discovers routing
 * targets, then reads a page per route plus one page from the mobile inbox. Ready items are merged
 * into `_pending` under `_pendingLock`, and stale pending, consumed and awaiting entries are
 * expired there too. It then reports transfer stages, reconciles applied batches and observes
 * mobile activity. Cursors, the server clock offset and the pending dictionaries carry over
 * between passes, and `_pollGate` keeps two passes from overlapping.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text.Json;
using PribeVo.Core.Models;
using PribeVo.Core.Services;

namespace PribeVo.App.Services;

internal sealed partial class PribeVoMobileDocumentCaptureService : IDisposable
{
    private async Task RunAsync(CancellationToken cancellationToken)
    {
        // When synchronization is not possible, pending state is cleared against an empty target
        // list with no user, and the pass retries after one minute.
        if (!CanSynchronize())
        {
            ClearPendingForUnauthorizedRoutes([], null);
            Schedule(TimeSpan.FromMinutes(1));
            return;
        }

        // A zero timeout makes this a non-blocking try. If another pass holds the gate, this call
        // returns without scheduling and leaves rescheduling to the running pass.
        if (!await _pollGate.WaitAsync(0, cancellationToken).ConfigureAwait(false))
        {
            return;
        }

        try
        {
            // This result seeds `observedChange` below, so acknowledgement changes alone can raise
            // the inbox-changed event.
            var acknowledgementsChanged = await RetryAcknowledgementsAsync(cancellationToken).ConfigureAwait(false);
            await RetryProcessingUpdatesAsync(cancellationToken).ConfigureAwait(false);
            var localUser = await ResolveCurrentUserAsync(cancellationToken).ConfigureAwait(false);
            // The property pattern sends a null user, an inactive user and a view-only user down
            // this branch alike.
            if (localUser is not { IsActive: true, IsViewOnly: false })
            {
                ClearPendingForUnauthorizedRoutes([], null);
                Schedule(TimeSpan.FromMinutes(1));
                return;
            }

            var routing = await _teamAccessService
                .DiscoverDocumentCaptureTargetsAsync(localUser, cancellationToken)
                .ConfigureAwait(false);
            // With no endpoint, pending items are kept rather than cleared and waiting transfers
            // are paused. Outstanding acknowledgements or deliveries shorten the retry from 12 to
            // 5 seconds.
            if (!routing.EndpointAvailable)
            {
                PauseWaitingTransfers();
                Schedule(HasPendingAcknowledgement() || HasPendingProcessingDelivery()
                    ? TimeSpan.FromSeconds(5)
                    : TimeSpan.FromSeconds(12));
                return;
            }

            var portalOwner = _userAccessState.IsAdmin &&
                MobileAccessRoutingPolicy.CanReceivePortalOwnerDocumentCaptures(localUser);
            // A portal owner with zero targets does not stop here and still reads the mobile inbox
            // further down.
            if (routing.Targets.Count == 0 && !portalOwner)
            {
                ClearPendingForUnauthorizedRoutes([], localUser);
                Schedule(HasPendingAcknowledgement() || HasPendingProcessingDelivery()
                    ? TimeSpan.FromSeconds(5)
                    : TimeSpan.FromMinutes(1));
                return;
            }
            // Prunes pending state down to the routes discovered in this pass.
            ClearPendingForUnauthorizedRoutes(routing.Targets, localUser);

            // The snapshot is read once, so every request in this pass uses the same scope.
            var scopeSnapshot = _identityStore.Value.CurrentSnapshotId;
            var now = AdjustedUtcNow();
            var available = new List<MobileDocumentCaptureItem>();
            var moreAvailable = false;
            var readFailed = false;
            foreach (var target in routing.Targets)
            {
                // With no stored cursor, both query values are null and the route is read from its
                // first page.
                _cursorByRoute.TryGetValue(RouteKey(target.MemberId, target.MobileSessionId), out var cursor);
                var collectionUri = MobileDocumentCaptureApiContract.CollectionWithQuery(
                    scopeSnapshot,
                    target.MemberId,
                    target.MobileSessionId,
                    PageSize,
                    cursor?.UpdatedOnUtc,
                    cursor?.Id);
                using var response = await TryGetCaptureResponseAsync(collectionUri, cancellationToken)
                    .ConfigureAwait(false);
                // A missing response marks the pass as failed, but the remaining routes are still
                // read.
                if (response is null)
                {
                    readFailed = true;
                    continue;
                }

                // 404 and 501 skip the route without counting as a read failure.
                if (response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.NotImplemented)
                {
                    continue;
                }

                if (!response.IsSuccessStatusCode)
                {
                    readFailed = true;
                    continue;
                }

                var page = await TryReadCapturePageAsync(response, cancellationToken).ConfigureAwait(false);
                if (page is null)
                {
                    readFailed = true;
                    continue;
                }

                // A nonzero server time resets the shared clock offset, stored atomically, and
                // moves `now` to the adjusted time. Expiry checks later in the pass therefore use
                // the latest server-based clock.
                if (page.ServerTimeUtc is { } serverNow && serverNow != default)
                {
                    var observedLocal = DateTime.UtcNow;
                    var offset = MobileDocumentCaptureClockPolicy.BoundedOffset(observedLocal, serverNow);
                    Interlocked.Exchange(ref _serverClockOffsetTicks, offset.Ticks);
                    now = MobileDocumentCaptureClockPolicy.Adjust(observedLocal, offset);
                }

                moreAvailable |= page.HasMore;
                // Every item on the page is passed here, not only ready ones.
                UpdateAwaitingFromPage(page.Items ?? [], now, target.MemberId, target.MobileSessionId);
                // Keeps ready items addressed to this route. Items that `ToModel` turns into null,
                // or into a different member or session, are dropped.
                available.AddRange((page.Items ?? [])
                    .Where(dto => string.Equals(dto.Status, "ready", StringComparison.OrdinalIgnoreCase))
                    .Where(dto =>
                        MobileDocumentRouteSelectionPolicy.Matches(
                            dto.DestinationMemberId,
                            dto.MobileSessionId,
                            target.MemberId,
                            target.MobileSessionId))
                    .Select(dto => dto.ToModel(target.MemberId, target.MobileSessionId))
                    .Where(item =>
                        item is not null &&
                        item.MemberId == target.MemberId &&
                        item.MobileSessionId == target.MobileSessionId)
                    .Cast<MobileDocumentCaptureItem>());
                // The cursor only advances when the page yields one; otherwise the next pass
                // repeats the same query.
                if (page.ToCursor() is { } nextCursor)
                {
                    _cursorByRoute[RouteKey(target.MemberId, target.MobileSessionId)] = nextCursor;
                }
            }

            var inboxUri = MobileDocumentCaptureApiContract.InboxWithQuery(
                scopeSnapshot,
                PageSize,
                _mobileInboxCursor?.UpdatedOnUtc,
                _mobileInboxCursor?.Id,
                true);
            using (var response = await TryGetCaptureResponseAsync(inboxUri, cancellationToken)
                .ConfigureAwait(false))
            {
                if (response?.IsSuccessStatusCode == true)
                {
                    var page = await TryReadCapturePageAsync(response, cancellationToken).ConfigureAwait(false);
                    // An unreadable page counts as a failure, but the following lines still run
                    // through null-conditional access.
                    readFailed |= page is null;
                    if (page?.ServerTimeUtc is { } serverNow && serverNow != default)
                    {
                        var observedLocal = DateTime.UtcNow;
                        var offset = MobileDocumentCaptureClockPolicy.BoundedOffset(observedLocal, serverNow);
                        Interlocked.Exchange(ref _serverClockOffsetTicks, offset.Ticks);
                        now = MobileDocumentCaptureClockPolicy.Adjust(observedLocal, offset);
                    }

                    moreAvailable |= page?.HasMore == true;
                    // Inbox items must be ready, of mobile origin, and addressed to a concrete
                    // destination that is not relay-only.
                    available.AddRange((page?.Items ?? [])
                        .Where(dto => string.Equals(dto.Status, "ready", StringComparison.OrdinalIgnoreCase))
                        .Where(dto => string.Equals(dto.Origin, "mobile", StringComparison.OrdinalIgnoreCase))
                        .Where(dto => MobileDocumentRouteSelectionPolicy.IsConcreteRoute(dto.DestinationMemberId))
                        .Where(dto => !MobileDocumentRouteSelectionPolicy.IsRelayOnlyRoute(dto.DestinationMemberId))
                        .Select(dto => dto.ToInboxModel())
                        .Where(item => item is not null)
                        .Cast<MobileDocumentCaptureItem>());
                    var inboxCursor = page?.ToCursor();
                    // On a replay-safe page the policy either stores the new cursor or resets it
                    // to null, so the next pass starts from the beginning. On other pages the old
                    // cursor stays unless the policy says to retain the new one.
                    if (page?.ReplaySafe == true)
                    {
                        _mobileInboxCursor = MobileDocumentCaptureCursorPolicy.RetainCursor(
                            replaySafe: true,
                            page.HasMore,
                            inboxCursor is not null)
                            ? inboxCursor
                            : null;
                    }
                    else if (MobileDocumentCaptureCursorPolicy.RetainCursor(
                        false,
                        page?.HasMore == true,
                        inboxCursor is not null))
                    {
                        _mobileInboxCursor = inboxCursor;
                    }
                }
                else if (response is null ||
                    response.StatusCode is not (HttpStatusCode.NotFound or HttpStatusCode.NotImplemented))
                {
                    readFailed = true;
                }
            }

            var observedChange = acknowledgementsChanged;
            var inboxChanged = false;
            // Collects ids from both `_pending` and `_awaitingCapture`, compared
            // case-insensitively, so they can be reported as expired after the lock is released.
            var expiredTransfers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            lock (_pendingLock)
            {
                // `ToArray` snapshots the keys so entries can be removed while iterating.
                foreach (var expired in _pending.Where(pair =>
                        MobileDocumentCaptureClockPolicy.IsExpired(pair.Value.ExpiresOnUtc, now))
                    .Select(pair => pair.Key)
                    .ToArray())
                {
                    observedChange |= _pending.Remove(expired);
                    expiredTransfers.Add(expired);
                }

                // Expired locally-consumed markers are dropped without being reported or counted
                // as a change.
                foreach (var expired in _locallyConsumedUntil
                    .Where(pair => MobileDocumentCaptureClockPolicy.IsExpired(pair.Value, now))
                    .Select(pair => pair.Key)
                    .ToArray())
                {
                    _locallyConsumedUntil.Remove(expired);
                }

                foreach (var expired in _awaitingCapture
                    .Where(pair => MobileDocumentCaptureClockPolicy.IsExpired(pair.Value.ExpiresOnUtc, now))
                    .Select(pair => pair.Key)
                    .ToArray())
                {
                    _awaitingCapture.Remove(expired);
                    expiredTransfers.Add(expired);
                }

                // Expiry runs before the merge, so an item the server still lists as ready is
                // added back. A changed existing item sets `observedChange` only; `inboxChanged`
                // is set only for ids not seen before.
                foreach (var item in available)
                {
                    var newlyObserved = !_pending.ContainsKey(item.Id);
                    if (!_pending.TryGetValue(item.Id, out var existing) ||
                        !Equals(existing, item))
                    {
                        _pending[item.Id] = item;
                        observedChange = true;
                        inboxChanged |= newlyObserved;
                    }
                }
            }

            // Reporting happens outside the lock. Every available item is reported, including
            // unchanged ones, as a server observation.
            foreach (var item in available)
            {
                ReportTransfer(
                    item,
                    MobileDocumentTransferStage.ReadyToDownload,
                    0,
                    string.Empty,
                    serverObservation: true);
            }

            // Expired ids move to the Expired stage unless already Applied or Failed. The
            // timestamp is local UTC, not the adjusted `now`.
            foreach (var expired in TransferStates
                .Where(state =>
                    expiredTransfers.Contains(state.DocumentId) &&
                    state.Stage is not
                        (MobileDocumentTransferStage.Applied or MobileDocumentTransferStage.Failed)))
            {
                ReportTransfer(expired with
                {
                    Stage = MobileDocumentTransferStage.Expired,
                    ErrorCode = "expired",
                    UpdatedOnUtc = DateTime.UtcNow
                }, serverObservation: true);
            }

            observedChange |= await ReconcileDurablyAppliedBatchesAsync(cancellationToken)
                .ConfigureAwait(false);
            if (observedChange)
            {
                RaiseInboxChanged(inboxChanged);
            }

            // A false result from activity observation counts as a read failure for this pass.
            readFailed |= !await ObserveMobileActivityAsync(
                    localUser,
                    routing.Targets,
                    scopeSnapshot,
                    now,
                    cancellationToken)
                .ConfigureAwait(false);

            // Any read failure pauses waiting transfers; a fully successful pass resumes them.
            if (readFailed)
            {
                PauseWaitingTransfers();
            }
            else
            {
                ResumeWaitingTransfers();
            }

            var hasAwaitingCapture = HasAwaitingCapture();
            var hasPendingAck = HasPendingAcknowledgement();
            var hasPendingReceiverUpdate = HasPendingProcessingDelivery();
            // The first matching case sets the delay. More pages on any source gives 1 s, and
            // awaiting captures or pending acks or updates give 5 s. Otherwise it is 15 s if items
            // were seen and 12 s if not; for example, two ready items with nothing else pending
            // give 15 s.
            Schedule(moreAvailable || _mobileActivityHasMore
                ? TimeSpan.FromSeconds(1)
                : hasAwaitingCapture
                    ? TimeSpan.FromSeconds(5)
                    : hasPendingAck || hasPendingReceiverUpdate
                        ? TimeSpan.FromSeconds(5)
                        : available.Count > 0
                            ? TimeSpan.FromSeconds(15)
                            : TimeSpan.FromSeconds(12));
        }
        finally
        {
            // Release is only reached after the gate was acquired, because the early return on a
            // failed wait sits outside the `try`.
            _pollGate.Release();
        }
    }
}
