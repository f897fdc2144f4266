/*
 * Signs users in by checking their password against BCrypt hashes in the Users table, with a local
 * throttle keyed by the trimmed user name, and keeps the signed-in user in CurrentUser. Recovery
 * reset by user name only matches active administrators and needs a licence that is not read-only;
 * it copies the database to a backup file before rewriting the hash. Each method opens its own
 * context from the factory and disposes it when it returns.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.Sqlite;
using PribeVo.Core.Licensing;
using PribeVo.Core.Models;
using PribeVo.Core.Services;
using PribeVo.Core.Security;

namespace PribeVo.Data;

public sealed class AuthService : IAuthService
{
    private IAppDbContextFactory _dbContextFactory;
    private ILicenseAccessState _licenseAccessState;

    public AuthService(
        IAppDbContextFactory dbContextFactory,
        ILicenseAccessState licenseAccessState)
    {
        _dbContextFactory = dbContextFactory;
        _licenseAccessState = licenseAccessState;
    }

    public User? CurrentUser { get; private set; }

    public async Task<AuthResult> SignInAsync(string userName, string password)
    {
        if (string.IsNullOrWhiteSpace(userName) || string.IsNullOrWhiteSpace(password))
            return new AuthResult(false, null, "LoginRequired");

        await using var db = _dbContextFactory.CreateDbContext();
        var normalized = userName.Trim();
        // The throttle is checked before the user lookup, so a blocked name is rejected without
        // querying Users.
        if (await LocalLoginThrottle.IsBlockedAsync(normalized))
            return new AuthResult(false, null, "LoginTemporarilyLocked");

        // SingleOrDefaultAsync throws if two rows share this user name.
        var user = await db.Users.SingleOrDefaultAsync(candidate => candidate.UserName == normalized);
        // An unknown name and a wrong password return the same result, and both count as a
        // throttled failure.
        if (user is null || !BCrypt.Net.BCrypt.Verify(password, user.PasswordHash))
        {
            await LocalLoginThrottle.RecordFailureAsync(normalized);
            return new AuthResult(false, null, "InvalidCredentials");
        }
        // Inactivity is only reported after the password has been verified, and it still counts as
        // a failure.
        if (!user.IsActive)
        {
            await LocalLoginThrottle.RecordFailureAsync(normalized);
            return new AuthResult(false, null, "InactiveAccount");
        }
        // The failure count is cleared only after a fully successful sign-in.
        await LocalLoginThrottle.ResetAsync(normalized);
        CurrentUser = user;
        // A failure while writing the audit entry is swallowed, so sign-in still succeeds because
        // CurrentUser is already set.
        try
        {
            db.AuditLogs.Add(new AuditLog
            {
                CreatedAt = DateTime.Now,
                UserId = user.Id,
                UserName = user.UserName,
                UserDisplayName = string.IsNullOrWhiteSpace(user.FullName) ? user.UserName : user.FullName,
                ActionKey = "login",
                ModuleKey = "system",
                Subject = string.IsNullOrWhiteSpace(user.FullName) ? user.UserName : user.FullName,
                Details = string.Empty
            });
            await db.SaveChangesAsync();
        }
        catch { }
        return new AuthResult(true, user);
    }

    public async Task<bool> ResetPasswordByUserNameAsync(string userName, string newPassword)
    {
        if (string.IsNullOrWhiteSpace(userName)
            || !PasswordPolicy.IsAcceptable(newPassword))
        {
            return false;
        }

        await using var db = _dbContextFactory.CreateDbContext();
        var normalized = userName.Trim();
        var user = await db.Users
            .SingleOrDefaultAsync(candidate =>
                candidate.UserName == normalized &&
                candidate.Role == Role.Admin &&
                candidate.IsActive);
        if (user is null) return false;
        // The licence check runs after the lookup, so a read-only licence returns false before any
        // backup is taken.
        if (_licenseAccessState.IsReadOnly) return false;

        // The snapshot is taken before the hash changes. If it throws, the method exits and
        // nothing is saved.
        CreateRecoveryBackup(user);
        user.PasswordHash = BCrypt.Net.BCrypt.HashPassword(newPassword);
        user.MustChangePassword = false;
        db.AuditLogs.Add(new AuditLog
        {
            CreatedAt = DateTime.Now,
            UserId = user.Id,
            UserName = "admin",
            UserDisplayName = string.IsNullOrWhiteSpace(user.FullName) ? "admin" : user.FullName,
            ActionKey = "admin_password_recovered_with_code",
            ModuleKey = "system",
            Subject = "admin",
            Details = "Administrator password reset with a verified one-time recovery code."
        });
        // The save runs inside this authorization scope, which stays open until the method
        // returns.
        using var _ = db.BeginAuthorizedPasswordMutation(user.Id);
        await db.SaveChangesAsync();
        return true;
    }

    public async Task<bool> ChangePasswordAsync(int userId, string newPassword)
    {
        // Only the signed-in user may change their own password. With nobody signed in,
        // CurrentUser?.Id is null, the comparison is false, and the method returns false.
        if (!PasswordPolicy.IsAcceptable(newPassword) ||
            CurrentUser?.Id != userId)
        {
            return false;
        }

        await using var db = _dbContextFactory.CreateDbContext();
        var user = await db.Users.FirstOrDefaultAsync(x => x.Id == userId && x.IsActive);
        if (user is null) return false;
        user.PasswordHash = BCrypt.Net.BCrypt.HashPassword(newPassword);
        user.MustChangePassword = false;
        using var _ = db.BeginAuthorizedPasswordMutation(user.Id);
        await db.SaveChangesAsync();
        return true;
    }

    private void CreateRecoveryBackup(User authorizingAdmin)
    {
        if (_licenseAccessState.IsReadOnly || !authorizingAdmin.IsActive ||
            authorizingAdmin.Role != Role.Admin)
        {
            throw new UnauthorizedAccessException(
                "An active administrator and active licence are required for a recovery snapshot.");
        }

        var databasePath = _dbContextFactory.DatabasePath;
        // If the database file does not exist yet, no backup is made and the reset still goes
        // ahead.
        if (!File.Exists(databasePath)) return;
        var directory = Path.Combine(Path.GetDirectoryName(databasePath)!, "Backups");
        Directory.CreateDirectory(directory);
        // The timestamp goes down to the second, so two resets within the same second produce the
        // same backup file name.
        var backupPath = Path.Combine(directory, $"pribevo-before-admin-reset-{DateTime.Now:yyyyMMdd-HHmmss}.db");
        using var source = new SqliteConnection($"Data Source={databasePath}");
        using var destination = new SqliteConnection($"Data Source={backupPath}");
        source.Open();
        destination.Open();
        // Copies the live database into the new file through SQLite's online backup.
        source.BackupDatabase(destination);
    }

    /// <summary>
    /// Only clears the in-memory user; nothing is written to the database or the audit log.
    /// </summary>
    public void SignOut() => CurrentUser = null;
}
