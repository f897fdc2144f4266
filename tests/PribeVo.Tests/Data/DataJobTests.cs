/*
 * Exercises the data layer through the shared TestDatabase. Each test adds rows with its Add
 * helper, as the signed-in administrator or as a session it applies. It then calls one service,
 * recorder or query on a fresh context from the same factory, and checks what was stored or
 * returned. xUnit builds a new instance of the class for each test, so every test gets its own
 * sealed database folder. Dispose clears the SQLite pools before that folder is deleted. The Data
 * collection runs these tests one after another because each one repoints XDG_DATA_HOME for the
 * whole process.
 */
using Microsoft.EntityFrameworkCore;
using PribeVo.Core.Models;
using PribeVo.Core.PaymentIntelligence;
using PribeVo.Core.Security;
using PribeVo.Core.Services;
using PribeVo.Data;
using PribeVo.Data.Mobile;

namespace PribeVo.Tests.Data;

[Collection("Data")]
public sealed class DataJobTests : IDisposable
{
    /// <summary>
    /// Built once per test instance, so each test starts from a sealed database with the
    /// administrator signed in and no other rows added.
    /// </summary>
    private readonly TestDatabase _data = new();

    public void Dispose() => _data.Dispose();

    [Fact]
    public async Task NewDatabaseListsOnePermitTypePerOfficialCategoryOnce()
    {
        // The database was made as at start-up: the schema is created, then created again when
        // initialization is sealed, so a second creation adds no row.
        await using var db = _data.Factory.CreateDbContext();
        // Ordering by Id lines the rows up in insertion order against OfficialCategories, so a
        // duplicate row from the second schema creation would make the two sequences differ.
        var permits = await db.PermitTypes.OrderBy(permit => permit.Id).ToListAsync();
        Assert.Equal(PermitType.OfficialCategories, permits.Select(permit => permit.Category));
        Assert.All(permits, permit => Assert.True(permit.IsActive));
    }

    [Fact]
    public async Task SignInForcesPasswordChangeThenAcceptsNewPassword()
    {
        // The user is stored while the administrator is signed in. Clearing the session afterwards
        // shows that sign-in, the password change and their audit rows all succeed with nobody
        // signed in.
        _data.Add(new User { UserName = "nadia", FullName = "Nadia", MustChangePassword = true, PasswordHash = BCrypt.Net.BCrypt.HashPassword("temp-123") });
        _data.Session.Clear();
        var auth = new AuthService(_data.Factory, _data.License);

        // The name has a leading space and the sign-in is still expected to succeed, so the lookup
        // tolerates surrounding whitespace.
        var first = await auth.SignInAsync(" nadia", "temp-123");
        Assert.True(first.Succeeded);
        Assert.True(first.User!.MustChangePassword);
        // The password change is keyed by the user's Id, and the second sign-in below checks that
        // it also cleared MustChangePassword.
        Assert.True(await auth.ChangePasswordAsync(first.User.Id, "new-pass-9"));

        var second = await auth.SignInAsync("nadia", "new-pass-9");
        Assert.True(second.Succeeded);
        Assert.False(second.User!.MustChangePassword);
        await using var db = _data.Factory.CreateDbContext();
        // One login audit row is expected per successful sign-in under the stored user name: two
        // sign-ins give a count of 2.
        Assert.Equal(2, await db.AuditLogs.CountAsync(log => log.ActionKey == "login" && log.UserName == "nadia"));
    }

    [Fact]
    public void WriteGuardChecksFinanceRightsOfTheStoredAccount()
    {
        // Only the name fields are set, and after Session.Apply every later Add runs under this
        // account instead of the administrator.
        var clerk = _data.Add(new User { UserName = "clerk", FullName = "Clerk" })[0];
        _data.Session.Apply(clerk);

        _data.Add(new Student { RegistrationNumber = "R1", FullName = "Without price" });
        // The first student carries no price and saves; setting BasePrice makes the write
        // financial, and under this account it is refused with DataPermissionException.
        Assert.Throws<DataPermissionException>(() => _data.Add(new Student { RegistrationNumber = "R2", FullName = "Priced", BasePrice = 1200 }));
    }

    [Fact]
    public async Task QuickExamResultCreatesTheAttemptAndMovesProgress()
    {
        var student = _data.Add(new Student { RegistrationNumber = "R1", FullName = "Karim" })[0];
        await using var db = _data.Factory.CreateDbContext();

        // Records a successful Code result directly on the given context; Created is true because
        // this student had no attempt before.
        var result = await CandidateExamResultRecorder.RecordAsync(db, student.Id, "Code", PlanningStatusPolicy.ResultSucceeded);

        Assert.True(result.Created);
        Assert.Equal("Karim", result.StudentName);
        // AsNoTracking reads the saved row from the database instead of returning a tracked
        // instance, so the status checked is the stored one.
        var stored = await db.Students.AsNoTracking().SingleAsync(item => item.Id == student.Id);
        Assert.Equal(PlanningStatusPolicy.ResultSucceeded, stored.CodeStatus);
    }

    [Fact]
    public async Task PaymentProofLookupFindsAcceptedHashAndSameTransaction()
    {
        var student = _data.Add(new Student { RegistrationNumber = "R1", FullName = "Lina" })[0];
        // A 64-character upper-case value has the shape of a SHA-256 hex digest; the lookup below
        // passes it lower-cased, so hash matching is expected to ignore case.
        var hash = new string('A', 64);
        _data.Add(new PaymentProofRecord { StudentId = student.Id, FileSha256 = hash, TransactionReferenceKey = "TX123456", DetectedAmount = 5000m, MatchScore = 90 });
        var lookup = new PaymentProofDuplicateLookupService(_data.Factory);

        Assert.True(await lookup.IsAcceptedHashAsync(hash.ToLowerInvariant()));
        // A different file hash with the same amount and the reference written as tx-123456 is
        // expected to match the stored TX123456 as the same transaction, despite the case and the
        // hyphen.
        var assessment = await lookup.AssessAsync(new PaymentProofFacts(new string('B', 64), 5000m, null, null, "tx-123456", null, null, null, 80, []));
        Assert.Equal(PaymentProofDuplicateKind.SameTransaction, assessment.Kind);
        Assert.Equal(student.Id, Assert.Single(assessment.Matches).StudentId);
    }

    [Fact]
    public async Task SnapshotProjectsCandidatesPlanningAndFinance()
    {
        // A final price of 30000 less 10000 paid gives the 20000 balance asserted below, both on
        // the candidate and as a BalanceDue risk.
        var student = _data.Add(new Student { RegistrationNumber = "R1", FullName = "Amina", FinalPrice = 30000m, PaidAmount = 10000m })[0];
        var instructor = _data.Add(new Instructor { FullName = "Yacine" })[0];
        // The lesson starts at 10:00 tomorrow in business time, so it is in the future and appears
        // among the projected lessons.
        _data.Add(new Lesson { StudentId = student.Id, InstructorId = instructor.Id, StartsAt = AlgeriaBusinessTime.Today.AddDays(1).AddHours(10) });
        _data.Add(new Payment { StudentId = student.Id, Amount = 10000m });
        await using var db = _data.Factory.CreateDbContext();

        // The lambda turns an entity type and id into a plain text id of the form type-id.
        var projection = await MobileOperationalSnapshotProjectionBuilder.BuildAsync(
            db, new MobileSchoolSnapshot("Ecole", "Oran"), true, (type, id) => $"{type}-{id}", DateTime.UtcNow);

        Assert.Equal(20000m, Assert.Single(projection.Candidates).BalanceDue);
        Assert.Equal("Yacine", Assert.Single(projection.Lessons).InstructorName);
        // Finance is present here, and its 10000 received comes from the single payment row.
        Assert.Equal(10000m, projection.Finance!.TotalReceived);
        Assert.Contains(projection.Risks, risk => risk.Type == CandidateRiskPolicy.BalanceDue && risk.Amount == 20000m);
        // One payment projected, and the false flag says the list was not cut short.
        Assert.Contains(new MobileProjectedEntityCount(MobileEntitySyncCatalog.PaymentEntityType, 1, false), projection.Counts!);
    }

    [Fact]
    public async Task PhoneContactImportAppliesEachActionOnce()
    {
        var student = _data.Add(new Student { RegistrationNumber = "R1", FullName = "Sofiane", Phone = "0555123456" })[0];
        var importer = new MobileContactActionImporter(_data.Factory);
        // The action names the candidate by the c-{id} form, and the same id function is passed to
        // ApplyAsync so the importer can map it back to the student.
        var action = new MobileContactInboxAction("act-1", 1, "snap-1", $"c-{student.Id}", "call", "contacted", "rappel",
            DateTime.UtcNow.AddMinutes(-5), null, DateTime.UtcNow, null, "Admin", null, "Phone", "android");
        var actor = new MobileContactImportActor(_data.Admin.Id, "admin", "Admin");

        // The same action id is applied twice; the second call is still reported as applied but
        // creates no visible record, so a repeated upload has no further effect.
        var first = await importer.ApplyAsync(action, "snap-1", id => $"c-{id}", actor);
        var again = await importer.ApplyAsync(action, "snap-1", id => $"c-{id}", actor);

        Assert.True(first.IsApplied && first.CreatedVisibleRecord);
        Assert.True(again.IsApplied && !again.CreatedVisibleRecord);
        await using var db = _data.Factory.CreateDbContext();
        // The call log takes the number from the student row, and SingleAsync confirms the repeat
        // wrote no second log.
        Assert.Equal("0555123456", (await db.CandidateCallLogs.SingleAsync()).PhoneNumber);
        // A phone action may come without a note.
        Assert.True((await importer.ApplyAsync(action with { ActionId = "act-2", Note = null }, "snap-1", id => $"c-{id}", actor)).IsApplied);
    }

    [Fact]
    public async Task IdentityUpdateRenamesAndRefusesTakenNames()
    {
        _data.Add(new User { UserName = "omar", FullName = "Omar" });
        var target = _data.Add(new User { UserName = "sara", FullName = "Sara" })[0];
        await using var db = _data.Factory.CreateDbContext();
        var user = await db.Users.SingleAsync(item => item.Id == target.Id);

        // OMAR clashes with the stored omar, so name uniqueness is expected to ignore case.
        Assert.Equal(UserAccountIdentityUpdateError.UserNameAlreadyExists,
            (await UserAccountIdentityUpdater.ApplyAsync(db, user, _data.Admin.Id, "Sara B", "OMAR")).Error);
        var renamed = await UserAccountIdentityUpdater.ApplyAsync(db, user, _data.Admin.Id, "Sara B", "sara.b");
        // ApplyAsync only changes the tracked user; the test saves it itself before reading it
        // back.
        await db.SaveChangesAsync();

        Assert.True(renamed.Succeeded && renamed.UserNameChanged);
        Assert.True(await db.Users.AsNoTracking().AnyAsync(item => item.UserName == "sara.b" && item.FullName == "Sara B"));
    }

    [Fact]
    public async Task AccessRefreshAppliesStoredRightsAndRevokesDeactivatedAccounts()
    {
        var clerk = _data.Add(new User { UserName = "clerk", FullName = "Clerk" })[0];
        // The session user carries only the ids and the name, so the rights that end up in Session
        // must come from the stored row.
        var session = new User { Id = clerk.Id, PublicId = clerk.PublicId, UserName = "clerk" };
        // The refresh writes into the shared Session object, which the assertions read afterwards.
        var refresh = new CurrentUserAccessRefreshService(_data.Factory, _data.Session);
        await using (var db = _data.Factory.CreateDbContext())
        {
            (await db.Users.SingleAsync(item => item.Id == clerk.Id)).CanManagePayments = true;
            await db.SaveChangesAsync();
        }

        // Changed, because the stored CanManagePayments was set after the account was created;
        // Session then holds the clerk's id with that right.
        Assert.Equal(CurrentUserAccessRefreshResult.Changed, await refresh.RefreshAsync(session));
        Assert.True(_data.Session.CanManagePayments && _data.Session.UserId == clerk.Id);

        // The administrator is signed back in so that the deactivation below can be saved.
        _data.Session.Apply(_data.Admin);
        await using (var db = _data.Factory.CreateDbContext())
        {
            (await db.Users.SingleAsync(item => item.Id == clerk.Id)).IsActive = false;
            await db.SaveChangesAsync();
        }
        // The stored account is now inactive, so the refresh reports MissingOrInactive and signs
        // Session out.
        Assert.Equal(CurrentUserAccessRefreshResult.MissingOrInactive, await refresh.RefreshAsync(session));
        Assert.False(_data.Session.IsAuthenticated);
    }

    [Fact]
    public async Task FinancialReadScopeHidesFeesFromQueriesWithoutFinanceRights()
    {
        _data.Add(new Student { RegistrationNumber = "R1", FullName = "Rania", FinalPrice = 30000m, PaidAmount = 5000m });
        await using var db = _data.Factory.CreateDbContext();

        // Without finance the row is still returned with its name, but FinalPrice and PaidAmount
        // come back as 0.
        var hidden = await db.Students.WithFinancialScope(includeFinance: false).SingleAsync();
        var shown = await db.Students.WithFinancialScope(includeFinance: true).SingleAsync();

        Assert.Equal(("Rania", 0m, 0m), (hidden.FullName, hidden.FinalPrice, hidden.PaidAmount));
        Assert.Equal(30000m, shown.FinalPrice);
    }
}
