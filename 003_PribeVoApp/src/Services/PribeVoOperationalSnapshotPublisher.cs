/*
 * Builds a read-only snapshot of the school's operational data from the database and posts it as
 * JSON to a remote sync endpoint, reporting each stage through a status callback. Database change
 * events and explicit requests reach Schedule or RequestPublishAsync, which debounce through one
 * replaceable cancellation source before calling UploadAsync. UploadAsync admits a single upload
 * at a time; a caller that finds one running schedules a short follow-up instead of waiting. Each
 * upload gets a device session token, projects and serializes the data, enforces a size cap,
 * posts, and retries once with a renewed token on 401. The pending and running sources are shared
 * state guarded by _scheduleLock, and exceptions, 5xx and 408 answers publish Unavailable and
 * schedule another attempt one minute later.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using PribeVo.Data;
using PribeVo.Data.Mobile;
using Wellalia.Licensing;

namespace PribeVo.App.Services;

/// <summary>
/// Where the upload of the school's read-only snapshot to the phones stands.
/// </summary>
public enum MobileOperationalSyncState
{
    Disabled,
    Waiting,
    Syncing,
    Synchronized,
    /// <summary>
    /// Set when no session token is available, when renewal after a 401 yields none, or when the
    /// server answers 401 or 403.
    /// </summary>
    NotConnected,
    /// <summary>
    /// Set on unexpected exceptions, including the HTTP timeout, and on 5xx or 408 answers; each
    /// case also schedules a retry one minute later.
    /// </summary>
    Unavailable,
    /// <summary>
    /// Set both when the serialized payload exceeds the local cap and when the server answers 413.
    /// </summary>
    PayloadTooLarge,
    /// <summary>
    /// Any other non-success status code, for example 400 or 409; no retry is scheduled.
    /// </summary>
    Rejected,
}

public sealed class PribeVoOperationalSnapshotPublisher : IDisposable
{
    internal const int CurrentSchemaVersion = 4;
    internal static readonly TimeSpan OperationalChangeDebounce = TimeSpan.FromSeconds(2);
    /// <summary>
    /// When an upload is already running, a new request is deferred by this delay so changes made
    /// meanwhile are still sent by a later run.
    /// </summary>
    internal static readonly TimeSpan InFlightFollowUpDelay = TimeSpan.FromSeconds(2);
    /// <summary>
    /// One client shared by every instance. When its 25-second timeout fires, the cancellation does
    /// not come from this class's tokens, so UploadAsync treats it as a failure rather than a
    /// cancellation.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(25)
    };
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private static readonly Uri Endpoint = new(
        PribeVoLicenseServiceFactory.ProductionActivationEndpoint,
        "/api/v1/pribevo/sync/snapshot");
    private const string DeviceSessionHeader = "X-Wellalia-Device-Session";
    /// <summary>
    /// 5 × 1024 × 1024 = 5,242,880 bytes, compared against the UTF-8 JSON length.
    /// </summary>
    private const int MaximumPayloadBytes = 5 * 1024 * 1024;

    private readonly IAppDbContextFactory _dbContextFactory;
    private readonly WellaliaLocalLicenseService _licenseService;
    private readonly Func<MobileSchoolSnapshot> _schoolProvider;
    private readonly Func<bool> _financeAuthorizationProvider;
    private readonly Action<MobileOperationalSyncState> _statusChanged;
    /// <summary>
    /// Single permit, tested with a zero wait so concurrent callers never queue behind an upload.
    /// </summary>
    private readonly SemaphoreSlim _uploadGate = new(1, 1);
    /// <summary>
    /// Cancelled by Dispose; every scheduled and upload source is linked to it.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private readonly object _scheduleLock = new();
    private readonly Lazy<MobileSnapshotIdentityStore> _identityStore;
    /// <summary>
    /// The pending debounced run; each Schedule replaces it, so only the latest request survives.
    /// </summary>
    private CancellationTokenSource? _scheduled;
    /// <summary>
    /// Token group of the running upload, cancelled by SetEnabled(false) and Dispose; UploadAsync
    /// disposes it in its finally.
    /// </summary>
    private CancellationTokenSource? _activeUpload;
    /// <summary>
    /// Volatile because background continuations read it without holding the lock.
    /// </summary>
    private volatile bool _enabled;
    private bool _disposed;

    public PribeVoOperationalSnapshotPublisher(
        IAppDbContextFactory dbContextFactory,
        WellaliaLocalLicenseService licenseService,
        Func<MobileSchoolSnapshot> schoolProvider,
        Func<bool> financeAuthorizationProvider,
        Action<MobileOperationalSyncState> statusChanged,
        bool enabled,
        Lazy<MobileSnapshotIdentityStore>? identityStore = null)
    {
        _dbContextFactory = dbContextFactory;
        _licenseService = licenseService;
        _schoolProvider = schoolProvider;
        _financeAuthorizationProvider = financeAuthorizationProvider;
        _statusChanged = statusChanged;
        // The identity store is built on first use by an upload, once even under concurrent
        // access.
        _identityStore = identityStore ?? new Lazy<MobileSnapshotIdentityStore>(
            () => new MobileSnapshotIdentityStore(),
            LazyThreadSafetyMode.ExecutionAndPublication);
        _enabled = enabled;
        // Subscribes to a static event, which keeps this instance referenced until Dispose
        // unsubscribes.
        AppDbContext.OperationalDataChanged += OnOperationalDataChanged;
        PublishStatus(enabled ? MobileOperationalSyncState.Waiting : MobileOperationalSyncState.Disabled);
    }

    public void SetEnabled(bool enabled)
    {
        if (_disposed || _enabled == enabled)
        {
            return;
        }

        _enabled = enabled;
        if (!enabled)
        {
            // Drops the pending run and cancels the in-flight upload; the upload's own finally
            // disposes its source.
            lock (_scheduleLock)
            {
                _scheduled?.Cancel();
                _scheduled?.Dispose();
                _scheduled = null;
                _activeUpload?.Cancel();
            }

            PublishStatus(MobileOperationalSyncState.Disabled);
            return;
        }

        PublishStatus(MobileOperationalSyncState.Waiting);
        // Re-enabling schedules a run so the phones catch up on changes made while disabled.
        Schedule(OperationalChangeDebounce);
    }

    public void Schedule(TimeSpan? delay = null)
    {
        if (_disposed || !_enabled)
        {
            return;
        }

        CancellationTokenSource scheduled;
        lock (_scheduleLock)
        {
            // Each call restarts the debounce: three changes one second apart produce a single
            // upload two seconds after the last.
            _scheduled?.Cancel();
            _scheduled?.Dispose();
            scheduled = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
            _scheduled = scheduled;
        }

        // Not awaited; RunScheduledAsync handles its own failures.
        _ = RunScheduledAsync(scheduled, delay ?? OperationalChangeDebounce);
    }

    /// <summary>
    /// Publishes now instead of after the debounce; a scheduled run that has not started is
    /// dropped. Completes when this upload has ended (or was folded into one already running);
    /// its outcome is reported through the status callback.
    /// </summary>
    public Task RequestPublishAsync()
    {
        if (_disposed || !_enabled)
        {
            return Task.CompletedTask;
        }

        lock (_scheduleLock)
        {
            // Cancelled but not disposed here, because the run that owns the source disposes it in
            // its finally.
            _scheduled?.Cancel();
            _scheduled = null;
        }

        // Passes the lifetime token, so only Dispose or SetEnabled(false) through _activeUpload
        // can cancel this upload.
        return UploadAsync(_lifetime.Token);
    }

    private async Task RunScheduledAsync(CancellationTokenSource scheduled, TimeSpan delay)
    {
        try
        {
            await Task.Delay(delay, scheduled.Token).ConfigureAwait(false);
            // Freed before uploading so that a Schedule during the upload creates a new source
            // instead of cancelling this one, whose token the upload is linked to.
            ReleaseScheduledSlot(scheduled);
            await UploadAsync(scheduled.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (scheduled.IsCancellationRequested)
        {
        }
        catch
        {
            // Reached when the delay or the upload fails for a reason other than this run's
            // cancellation; the run is replaced by one a minute later.
            if (!_disposed && _enabled)
            {
                PublishStatus(MobileOperationalSyncState.Unavailable);
                Schedule(TimeSpan.FromMinutes(1));
            }
        }
        finally
        {
            // Also on cancellation, so the slot never holds a source this run has disposed.
            ReleaseScheduledSlot(scheduled);
            scheduled.Dispose();
        }
    }

    private void ReleaseScheduledSlot(CancellationTokenSource scheduled)
    {
        lock (_scheduleLock)
        {
            // Cleared only if still ours; a newer Schedule may already have stored its own source.
            if (ReferenceEquals(_scheduled, scheduled))
            {
                _scheduled = null;
            }
        }
    }

    private async Task UploadAsync(CancellationToken scheduledToken)
    {
        // Rechecked because the publisher may have been disabled after the run was scheduled.
        if (!_enabled)
        {
            return;
        }

        // Returns false at once when another upload holds the gate; this request becomes a
        // follow-up run.
        if (!await _uploadGate.WaitAsync(0, scheduledToken).ConfigureAwait(false))
        {
            Schedule(InFlightFollowUpDelay);
            return;
        }

        CancellationTokenSource? uploadGroup = null;
        try
        {
            lock (_scheduleLock)
            {
                _activeUpload?.Cancel();
                _activeUpload?.Dispose();
                // Linked to both tokens, so a newer schedule replacing this run's source or a
                // Dispose stops the upload.
                uploadGroup = CancellationTokenSource.CreateLinkedTokenSource(
                    scheduledToken,
                    _lifetime.Token);
                _activeUpload = uploadGroup;
            }

            CancellationToken cancellationToken = uploadGroup.Token;
            PublishStatus(MobileOperationalSyncState.Syncing);
            // Passes false first; true, which yields a renewed token, is passed only after a 401.
            string? session = await _licenseService
                .GetDeviceSessionTokenAsync(false, cancellationToken)
                .ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(session))
            {
                PublishStatus(MobileOperationalSyncState.NotConnected);
                return;
            }

            // Captured once and given to both the builder and the envelope, while RequestedOnUtc
            // is taken later.
            DateTime generatedAtUtc = DateTime.UtcNow;
            // Read once so the projection and the envelope's finance flag always agree.
            bool financeIncluded = _financeAuthorizationProvider();
            MobileSnapshotIdentityStore identities = _identityStore.Value;
            await using AppDbContext db = _dbContextFactory.CreateDbContext();
            MobileOperationalSnapshotProjection projection =
                await MobileOperationalSnapshotProjectionBuilder.BuildAsync(
                    db,
                    _schoolProvider(),
                    financeIncluded,
                    identities.EncodeId,
                    generatedAtUtc,
                    cancellationToken).ConfigureAwait(false);
            (string snapshotId, long revision) = identities.NextRevision();
            // The revision is drawn only after the projection succeeds, so a failed build never
            // calls NextRevision. A fresh nonce is made per upload, and a 401 retry resends the
            // same bytes with the same nonce.
            var envelope = new MobileOperationalSnapshotEnvelope(
                "PRIBEVO",
                DateTime.UtcNow,
                Guid.NewGuid().ToString("N"),
                CurrentSchemaVersion,
                snapshotId,
                revision,
                generatedAtUtc,
                financeIncluded,
                projection.School,
                projection.Candidates,
                projection.Payments,
                projection.Lessons,
                projection.Exams,
                projection.Instructors,
                projection.Vehicles,
                projection.Risks,
                projection.Activities,
                projection.Finance);
            byte[] payload = JsonSerializer.SerializeToUtf8Bytes(envelope, JsonOptions);
            // Checked before any network traffic; nothing is sent for an oversized payload.
            if (payload.Length > MaximumPayloadBytes)
            {
                PublishStatus(MobileOperationalSyncState.PayloadTooLarge);
                return;
            }

            using HttpResponseMessage response = await SendAsync(
                payload,
                session,
                cancellationToken).ConfigureAwait(false);
            // One renewal attempt only; a second 401 on the retry is mapped by HandleResponse to
            // NotConnected.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                string? renewed = await _licenseService.GetDeviceSessionTokenAsync(true, cancellationToken).ConfigureAwait(false);
                if (string.IsNullOrWhiteSpace(renewed))
                {
                    PublishStatus(MobileOperationalSyncState.NotConnected);
                    return;
                }

                using HttpResponseMessage retry = await SendAsync(payload, renewed, cancellationToken).ConfigureAwait(false);
                HandleResponse(retry);
            }
            else
            {
                HandleResponse(response);
            }
        }
        catch (OperationCanceledException) when (uploadGroup?.IsCancellationRequested ?? false)
        {
        }
        catch
        {
            // Any other failure, such as an HTTP timeout, a network error or a projection error.
            if (_enabled && !_disposed)
            {
                PublishStatus(MobileOperationalSyncState.Unavailable);
                Schedule(TimeSpan.FromMinutes(1));
            }
        }
        finally
        {
            lock (_scheduleLock)
            {
                // Cleared only if no newer upload has replaced it.
                if (ReferenceEquals(_activeUpload, uploadGroup))
                {
                    _activeUpload = null;
                }
            }

            uploadGroup?.Dispose();
            // Released last, so a follow-up upload cannot begin before this one's state is cleaned
            // up.
            _uploadGate.Release();
        }
    }

    private static async Task<HttpResponseMessage> SendAsync(
        byte[] payload,
        string session,
        CancellationToken cancellationToken)
    {
        // Disposing the request also disposes its content; the caller owns and disposes the
        // returned response.
        using var request = new HttpRequestMessage(HttpMethod.Post, Endpoint);
        request.Headers.TryAddWithoutValidation(DeviceSessionHeader, session);
        request.Content = new ByteArrayContent(payload);
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        // Only the headers are awaited, because callers use the status code and never read the
        // body.
        return await Http.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken).ConfigureAwait(false);
    }

    private void HandleResponse(HttpResponseMessage response)
    {
        if (response.IsSuccessStatusCode)
        {
            PublishStatus(MobileOperationalSyncState.Synchronized);
            return;
        }

        if (response.StatusCode == HttpStatusCode.RequestEntityTooLarge)
        {
            PublishStatus(MobileOperationalSyncState.PayloadTooLarge);
            return;
        }

        // Only server errors and 408 are treated as transient and retried a minute later.
        if ((int)response.StatusCode >= 500 || response.StatusCode == HttpStatusCode.RequestTimeout)
        {
            PublishStatus(MobileOperationalSyncState.Unavailable);
            Schedule(TimeSpan.FromMinutes(1));
            return;
        }

        PublishStatus(response.StatusCode is HttpStatusCode.Unauthorized
            or HttpStatusCode.Forbidden
            ? MobileOperationalSyncState.NotConnected
            : MobileOperationalSyncState.Rejected);
    }

    /// <summary>
    /// Schedule ignores events while disabled or disposed.
    /// </summary>
    private void OnOperationalDataChanged(object? sender, EventArgs e) =>
        Schedule(OperationalChangeDebounce);

    private void PublishStatus(MobileOperationalSyncState state)
    {
        try
        {
            // Callback exceptions are swallowed so that a failing handler cannot abort an upload
            // or trigger the failure retry.
            _statusChanged(state);
        }
        catch
        {
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Disabling before cancelling makes failure handlers that run afterwards skip their status
        // and retry.
        _enabled = false;
        AppDbContext.OperationalDataChanged -= OnOperationalDataChanged;
        // Cancelling the lifetime source first propagates to every linked scheduled and upload
        // source.
        _lifetime.Cancel();
        lock (_scheduleLock)
        {
            _scheduled?.Cancel();
            _scheduled?.Dispose();
            _scheduled = null;
            _activeUpload?.Cancel();
        }

        _lifetime.Dispose();
    }

    /// <summary>
    /// Serialized with web defaults, so property names go out in camelCase; Finance is filled from
    /// the projection.
    /// </summary>
    private sealed record MobileOperationalSnapshotEnvelope(
        string ProductCode,
        DateTime RequestedOnUtc,
        string Nonce,
        int SchemaVersion,
        string SnapshotId,
        long Revision,
        DateTime GeneratedAtUtc,
        bool IsFinanceIncluded,
        MobileSchoolSnapshot School,
        IReadOnlyList<MobileCandidateSnapshot> Candidates,
        IReadOnlyList<MobilePaymentSnapshot> Payments,
        IReadOnlyList<MobileLessonSnapshot> Lessons,
        IReadOnlyList<MobileExamSnapshot> Exams,
        IReadOnlyList<MobileInstructorSnapshot> Instructors,
        IReadOnlyList<MobileVehicleSnapshot> Vehicles,
        IReadOnlyList<MobileCandidateRiskSnapshot> Risks,
        IReadOnlyList<MobileActivitySnapshot> Activities,
        MobileFinanceSnapshot? Finance = null);
}
