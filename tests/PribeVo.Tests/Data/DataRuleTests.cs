/*
 * Checks the rules the data layer enforces whatever the caller does: the sign-in lockout and
 * refusal of inactive accounts in AuthService, the write guard for read-only licences, view-only
 * users and signed-out sessions, the append-only audit log, the initialization seal, and two
 * projection rules of the mobile snapshot. Each test starts from its own sealed database with the
 * administrator signed in, then changes License or Session before acting. BuildAsync builds the
 * snapshot on a fresh context for the two projection tests.
 */
using Microsoft.EntityFrameworkCore;
using PribeVo.Core.Licensing;
using PribeVo.Core.Models;
using PribeVo.Core.Security;
using PribeVo.Core.Services;
using PribeVo.Data;
using PribeVo.Data.Mobile;

namespace PribeVo.Tests.Data;

[Collection("Data")]
public sealed class DataRuleTests : IDisposable
{
    private readonly TestDatabase _data = new();

    public void Dispose() => _data.Dispose();

    [Fact]
    public async Task WrongPasswordsLockTheNameEvenForTheRightPassword()
    {
        _data.Add(new User { UserName = "tariq", PasswordHash = BCrypt.Net.BCrypt.HashPassword("right-pass") });
        var auth = new AuthService(_data.Factory, _data.License);

        // Five wrong passwords in a row, each still answered with InvalidCredentials.
        for (var attempt = 0; attempt < 5; attempt++)
            Assert.Equal("InvalidCredentials", (await auth.SignInAsync("tariq", "wrong-pass")).ErrorKey);

        // The next attempt uses the right password and an upper-case name, yet it is locked: the
        // lock follows the name regardless of case and takes precedence over a correct password.
        Assert.Equal("LoginTemporarilyLocked", (await auth.SignInAsync("TARIQ", "right-pass")).ErrorKey);
    }

    [Fact]
    public async Task InactiveAccountIsRefusedWithTheRightPassword()
    {
        _data.Add(new User { UserName = "idle", IsActive = false, PasswordHash = BCrypt.Net.BCrypt.HashPassword("right-pass") });
        var result = await new AuthService(_data.Factory, _data.License).SignInAsync("idle", "right-pass");
        Assert.Equal((false, "InactiveAccount"), (result.Succeeded, result.ErrorKey));
    }

    [Theory]
    [InlineData("read-only licence", typeof(LicenseReadOnlyException))]
    [InlineData("view-only user", typeof(DataPermissionException))]
    [InlineData("signed out", typeof(DataPermissionException))]
    public void WritesAreRefused(string situation, Type expected)
    {
        // The view-only user is created while the administrator is still signed in, so in every
        // case this setup write succeeds and only the switch below differs.
        var viewer = _data.Add(new User { UserName = "viewer", IsViewOnly = true })[0];
        switch (situation)
        {
            case "read-only licence": _data.License.IsReadOnly = true; break;
            case "view-only user": _data.Session.Apply(viewer); break;
            // The default branch covers the signed-out situation.
            default: _data.Session.Clear(); break;
        }

        // A read-only licence gives LicenseReadOnlyException; a view-only or missing session gives
        // DataPermissionException.
        Assert.Throws(expected, () => _data.Add(new Student { RegistrationNumber = "R1", FullName = "Refused" }));
    }

    [Fact]
    public async Task AuditLogIsAppendOnly()
    {
        // With nobody signed in and the licence read-only, the audit row below is still inserted,
        // so adding audit entries passes the write guard.
        _data.Session.Clear();
        _data.License.IsReadOnly = true;
        _data.Add(new AuditLog { ActionKey = "login" });
        _data.License.IsReadOnly = false;
        _data.Session.Apply(_data.Admin);

        await using var db = _data.Factory.CreateDbContext();
        (await db.AuditLogs.SingleAsync()).Details = "rewritten";
        // Even the administrator with a writable licence cannot change an existing audit row; the
        // refusal comes when the change is saved.
        await Assert.ThrowsAsync<DataPermissionException>(() => db.SaveChangesAsync());
    }

    [Fact]
    public async Task InitializationIsRefusedOnceSealed()
    {
        Assert.True(File.Exists(_data.Factory.DatabasePath));
        // After the seal applied in TestDatabase, both the initialization context and a second
        // initialization are refused.
        Assert.Throws<InvalidOperationException>(() => _data.Factory.CreateInitializationDbContext());
        await Assert.ThrowsAsync<InvalidOperationException>(() => AppDatabaseInitializer.InitializeAsync(_data.Factory));
    }

    [Fact]
    public async Task CancelledLessonDoesNotCountAsRecentActivity()
    {
        var student = _data.Add(new Student { RegistrationNumber = "R1", FullName = "Walid", RegistrationDate = AlgeriaBusinessTime.Today.AddDays(-90) })[0];
        var instructor = _data.Add(new Instructor { FullName = "Yacine" })[0];
        // Registered 90 days ago, with a cancelled lesson 5 days ago as the only activity; the
        // lesson is ignored, so the waiting days count from registration: 90.
        _data.Add(new Lesson { StudentId = student.Id, InstructorId = instructor.Id, StartsAt = AlgeriaBusinessTime.Today.AddDays(-5), Status = PlanningStatusPolicy.LessonCancelled });

        var projection = await BuildAsync();

        Assert.Contains(projection.Risks, risk => risk.Type == CandidateRiskPolicy.Inactive && risk.WaitingDays == 90);
    }

    [Fact]
    public async Task ActivitiesBeyondTheLimitAreReportedTruncated()
    {
        // ActivityLimit + 1 audit rows, one more than the projection keeps.
        _data.Add(Enumerable.Range(0, MobileEntitySyncCatalog.ActivityLimit + 1).Select(i => new AuditLog { ActionKey = $"a{i}" }).ToArray());

        var projection = await BuildAsync();

        Assert.Equal(MobileEntitySyncCatalog.ActivityLimit, projection.Activities.Count);
        // The count reports ActivityLimit items with the truncated flag set to true.
        Assert.Contains(new MobileProjectedEntityCount(MobileEntitySyncCatalog.ActivityEntityType, MobileEntitySyncCatalog.ActivityLimit, true), projection.Counts!);
    }

    private async Task<MobileOperationalSnapshotProjection> BuildAsync()
    {
        await using var db = _data.Factory.CreateDbContext();
        // Passes false where the finance test in DataJobTests passes true; neither rule tested
        // here reads Finance.
        return await MobileOperationalSnapshotProjectionBuilder.BuildAsync(
            db, new MobileSchoolSnapshot("Ecole", "Oran"), false, (type, id) => $"{type}-{id}", DateTime.UtcNow);
    }
}
