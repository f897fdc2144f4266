using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using PribeVo.App.Services;
using PribeVo.Core.Models;
using PribeVo.Core.Services;
using PribeVo.Data.Mobile;
using PribeVo.Tests.Data;
using PribeVo.Tests.Licensing;
using Wellalia.Licensing;

namespace PribeVo.Tests.App;

/// <summary>
/// The phone jobs as far as they run here: each request ends at the licence stand-in, which
/// refuses the device session the maker's cloud would need. The licence service has a key
/// installed by hand, so the session request really reaches the stand-in.
/// </summary>
[Collection("Data")]
public sealed class MobilePhoneJobTests(LicenceServerFixture server) : IClassFixture<LicenceServerFixture>, IDisposable
{
    /// <summary>
    /// Each test gets its own database, disposed in Dispose.
    /// </summary>
    private readonly TestDatabase _data = new();
    /// <summary>
    /// The store is lazy so that the tests can assert it was never created. Creating it would need
    /// DPAPI.
    /// </summary>
    private readonly Lazy<MobileSnapshotIdentityStore> _identities = new(() => new MobileSnapshotIdentityStore());

    public void Dispose() => _data.Dispose();

    [Fact]
    public async Task PhoneCaptureRequest_MeetsTheRefusedSession_FailsAndKeepsNothing()
    {
        var licence = await RefusedLicenceAsync();
        using var capture = new PribeVoMobileDocumentCaptureService(_data.Factory, licence, _data.License, _data.Session,
            _identities, new PribeVoMobileTeamAccessService(licence), _data.Admin);
        var phone = new MobileCommunicationTarget("member-1", "session-1", "Admin", "Galaxy", "Android", null);

        var discovery = await capture.DiscoverTargetsAsync();
        // Asking for a batch of 3 is refused because the licence session is refused.
        var failure = await Assert.ThrowsAsync<MobileDocumentCaptureException>(() => capture.CreateBatchAsync(phone, 3));

        Assert.False(discovery.EndpointAvailable);
        Assert.Contains("reconnect", discovery.Message);
        Assert.Equal("not_authorized", failure.Code);
        var row = Assert.Single(capture.TransferStates);
        // The transfer row id joins member, session and batch size. The row is kept as Failed
        // while nothing stays pending.
        Assert.Equal(("request:member-1:session-1:3", MobileDocumentTransferStage.Failed), (row.Id, row.Stage));
        Assert.Equal(0, capture.PendingCount);
        Assert.False(_identities.IsValueCreated);
        // This checks the real local application data folder: a refused request must not create
        // the incoming-documents folder.
        Assert.False(Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PribeVo", "IncomingDocuments")));
    }

    [Fact]
    public async Task SnapshotUpload_StopsAtTheRefusedSession_AsNotConnected_WithoutSpendingARevision()
    {
        var states = new List<MobileOperationalSyncState>();
        _data.Add(new Student { RegistrationNumber = "R1", FullName = "Amina" });
        using var publisher = new PribeVoOperationalSnapshotPublisher(_data.Factory, await RefusedLicenceAsync(),
            () => new MobileSchoolSnapshot("Ecole", "Oran"), () => true, states.Add, enabled: true, _identities);

        await publisher.RequestPublishAsync();

        // The publisher reports Waiting, then Syncing, then stops at NotConnected. The identity
        // store is never created on the way.
        Assert.Equal([MobileOperationalSyncState.Waiting, MobileOperationalSyncState.Syncing, MobileOperationalSyncState.NotConnected], states);
        Assert.False(_identities.IsValueCreated);
    }

    [Fact]
    public async Task PhoneAccess_ListIsUnavailable_AndChangesAreRefusedAsNotConnected()
    {
        var team = new PribeVoMobileTeamAccessService(await RefusedLicenceAsync());

        var list = await team.ListAsync();
        var pairing = await Assert.ThrowsAsync<MobileTeamAccessException>(() =>
            team.CreateAsync("Admin", "user-ref", "administrator", ["school.summary.read"], ["device.setup.pending"]));

        Assert.False(list.EndpointAvailable);
        Assert.Empty(list.Members);
        // The team service reports the refused session as not_connected, whereas the capture
        // service above reports not_authorized.
        Assert.Equal("not_connected", pairing.Code);
    }

    /// <summary>
    /// The identity store keeps its secret with DPAPI, which Linux lacks, so the snapshot id and
    /// the candidate id encoder the poll takes from it are given here.
    /// </summary>
    [Fact]
    public async Task ContactInbox_ImportsAPageOnce_AndAReadPageAgainAddsNothing()
    {
        var student = _data.Add(new Student { RegistrationNumber = "R1", FullName = "Sofiane", Phone = "0555123456" })[0];
        var refreshed = 0;
        using var inbox = new PribeVoMobileContactInboxService(_data.Factory, await RefusedLicenceAsync(), _data.License,
            _data.Session, _identities, _data.Admin, () => { refreshed++; return Task.CompletedTask; }, enabled: false);
        // The candidate id "c-{Id}" matches the encoder passed to ImportAsync, so every action
        // resolves to this student.
        MobileContactInboxAction Action(string id, long sequence) => new(id, sequence, "snap-1", $"c-{student.Id}", "call",
            "contacted", null, DateTime.UtcNow.AddMinutes(-5), null, DateTime.UtcNow, null, "Admin", null, "Phone", "android");

        // The page arrives out of sequence order, and both actions are still imported.
        var first = await inbox.ImportAsync([Action("act-2", 2), Action("act-1", 1)], "snap-1", id => $"c-{id}", default);
        // act-1 and act-2 were already imported, so only act-3 is added.
        var again = await inbox.ImportAsync([Action("act-1", 1), Action("act-2", 2), Action("act-3", 3)], "snap-1", id => $"c-{id}", default);

        // Two rows come from the first page and one from the second. The refresh callback ran once
        // per import here.
        Assert.Equal((2, 1), (first, again));
        Assert.Equal(2, refreshed);
        await using var db = _data.Factory.CreateDbContext();
        Assert.Equal(3, await db.CandidateCallLogs.CountAsync());
        // The sync state keeps the highest sequence imported, 3.
        Assert.Equal(3, (await db.MobileContactSyncStates.SingleAsync()).LastServerSequence);
    }

    private async Task<WellaliaLocalLicenseService> RefusedLicenceAsync()
    {
        var licence = server.CreateService();
        await File.WriteAllTextAsync(licence.LicensePath, JsonSerializer.Serialize(new { activationKey = "PRIBEVO-UNKNOWN-0009" }));
        return licence;
    }
}
