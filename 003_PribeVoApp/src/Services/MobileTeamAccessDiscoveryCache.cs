/*
 * Shares one team-access lookup among concurrent callers and caches the last snapshot whose
 * endpoint was available. GetAsync returns a cached snapshot younger than the fresh lifetime (45 s
 * by default). Otherwise it joins the refresh in flight, or starts one that CompleteRefreshAsync
 * runs. CompleteRefreshAsync caches a successful result and completes a TaskCompletionSource that
 * every waiting caller awaits. When the endpoint is unavailable only because of a temporary
 * failure, callers get a cached snapshot that is still within the fallback lifetime (1 minute by
 * default). Invalidate raises a generation counter, so a refresh started before it can never fill
 * the cache.
 */
namespace PribeVo.App.Services;

/// <summary>
/// IsTemporaryFailure lets GetAsync fall back to an older cached snapshot when
/// Snapshot.EndpointAvailable is false.
/// </summary>
internal sealed record MobileTeamAccessFetchResult(
    MobileTeamAccessSnapshot Snapshot,
    bool IsTemporaryFailure);

internal sealed class MobileTeamAccessDiscoveryCache
{
    internal static readonly TimeSpan DefaultFreshLifetime = TimeSpan.FromSeconds(45);
    internal static readonly TimeSpan DefaultFallbackLifetime = TimeSpan.FromMinutes(1);

    private readonly object _sync = new();
    private readonly Func<DateTimeOffset> _utcNow;
    private readonly TimeSpan _freshLifetime;
    private readonly TimeSpan _fallbackLifetime;
    private CachedSnapshot? _lastSuccessful;
    private Task<MobileTeamAccessFetchResult>? _refreshTask;
    /// <summary>
    /// Each refresh records this value when it starts and caches its result only if the value has
    /// not changed by the time it finishes.
    /// </summary>
    private long _generation;

    /// <summary>
    /// The clock can be injected. The constructor throws if the fresh lifetime is zero or less, or
    /// if the fallback lifetime is shorter; for example, fresh 45 s with fallback 30 s throws.
    /// </summary>
    public MobileTeamAccessDiscoveryCache(
        Func<DateTimeOffset>? utcNow = null,
        TimeSpan? freshLifetime = null,
        TimeSpan? fallbackLifetime = null)
    {
        _utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
        _freshLifetime = freshLifetime ?? DefaultFreshLifetime;
        _fallbackLifetime = fallbackLifetime ?? DefaultFallbackLifetime;
        if (_freshLifetime <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(freshLifetime));
        if (_fallbackLifetime < _freshLifetime)
        {
            throw new ArgumentOutOfRangeException(
                nameof(fallbackLifetime),
                "The fallback lifetime cannot be shorter than the fresh lifetime.");
        }
    }

    public async Task<MobileTeamAccessSnapshot> GetAsync(
        Func<CancellationToken, Task<MobileTeamAccessFetchResult>> refresh,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(refresh);
        cancellationToken.ThrowIfCancellationRequested();

        Task<MobileTeamAccessFetchResult> pending;
        TaskCompletionSource<MobileTeamAccessFetchResult>? refreshSource = null;
        long refreshGeneration = 0;
        lock (_sync)
        {
            if (TryGetNoLock(_freshLifetime, out var fresh)) return fresh;
            if (_refreshTask is null)
            {
                // RunContinuationsAsynchronously keeps the continuations of waiting callers from
                // running inline on the thread that completes the refresh.
                refreshSource = new TaskCompletionSource<MobileTeamAccessFetchResult>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
                _refreshTask = refreshSource.Task;
                refreshGeneration = _generation;
            }
            pending = _refreshTask;
        }

        // The refresh starts outside the lock and is not awaited here; callers wait on the shared
        // task below instead.
        if (refreshSource is not null)
            _ = CompleteRefreshAsync(refresh, refreshSource, refreshGeneration);

        // The caller's token cancels only this caller's wait, not the shared fetch.
        var fetched = await pending.WaitAsync(cancellationToken).ConfigureAwait(false);
        if (fetched.Snapshot.EndpointAvailable) return fetched.Snapshot;
        // Example with the defaults: a snapshot cached 50 s ago is not fresh, so a refresh runs.
        // If it fails temporarily, the cached snapshot is returned; at 70 s the failed snapshot is
        // returned. Failures that are not temporary never fall back.
        if (fetched.IsTemporaryFailure)
        {
            lock (_sync)
            {
                if (TryGetNoLock(_fallbackLifetime, out var retained)) return retained;
            }
        }
        return fetched.Snapshot;
    }

    /// <summary>
    /// Clearing _refreshTask makes the next GetAsync start a new fetch. Callers already waiting on
    /// the old task still receive its result.
    /// </summary>
    public void Invalidate()
    {
        lock (_sync)
        {
            _generation++;
            _lastSuccessful = null;
            // A request already in flight may still finish; never cache its
            // result for the changed server or cookie account.
            _refreshTask = null;
        }
    }

    private async Task CompleteRefreshAsync(
        Func<CancellationToken, Task<MobileTeamAccessFetchResult>> refresh,
        TaskCompletionSource<MobileTeamAccessFetchResult> refreshSource,
        long refreshGeneration)
    {
        try
        {
            // CancellationToken.None keeps a single caller from cancelling the fetch that every
            // waiter shares.
            var result = await refresh(CancellationToken.None).ConfigureAwait(false);
            if (result.Snapshot.EndpointAvailable)
            {
                lock (_sync)
                {
                    // Skip caching after an invalidation during the request but still
                    // serve the caller's request with the fetch result.
                    if (_generation == refreshGeneration)
                        _lastSuccessful = new CachedSnapshot(result.Snapshot, _utcNow());
                }
            }
            refreshSource.TrySetResult(result);
        }
        catch (Exception exception)
        {
            // A failed fetch rethrows the same exception to every caller awaiting it.
            refreshSource.TrySetException(exception);
        }
        finally
        {
            lock (_sync)
            {
                // The field is cleared only if it still points at this refresh, so an old refresh
                // that finishes after Invalidate cannot clear a newer one.
                if (ReferenceEquals(_refreshTask, refreshSource.Task))
                    _refreshTask = null;
            }
        }
    }

    /// <summary>
    /// The caller must hold _sync. If the clock has moved backward, the age is treated as zero. On
    /// a miss the method returns false and gives MobileTeamAccessSnapshot.Unsupported.
    /// </summary>
    private bool TryGetNoLock(TimeSpan maximumAge, out MobileTeamAccessSnapshot snapshot)
    {
        if (_lastSuccessful is not null)
        {
            var age = _utcNow() - _lastSuccessful.StoredAtUtc;
            if (age < TimeSpan.Zero) age = TimeSpan.Zero;
            if (age <= maximumAge)
            {
                snapshot = _lastSuccessful.Snapshot;
                return true;
            }
        }
        snapshot = MobileTeamAccessSnapshot.Unsupported;
        return false;
    }

    private sealed record CachedSnapshot(
        MobileTeamAccessSnapshot Snapshot,
        DateTimeOffset StoredAtUtc);
}
