/*
 * Checks a requested full name and user name for an existing user and applies them to the passed
 * entity without saving. It reports an error code, the admin and current-user flags, whether the
 * user name changed, and the resulting user name. The account named exactly "admin" and the
 * signed-in user can change only their full name. Any other user may also be renamed, unless the
 * new name is "admin" in any case or another user already holds it.
 */
using Microsoft.EntityFrameworkCore;
using PribeVo.Core.Models;

namespace PribeVo.Data;

/// <summary>
/// Backend policy for changing a local user's visible identity. It is kept in the
/// data layer so UI input controls can be transparent without having to protect
/// administration, current-session correctness, or reserved identifiers.
/// Persistence deliberately remains the caller's responsibility inside an
/// undoable local-operation candidate.
/// </summary>
public static class UserAccountIdentityUpdater
{
    public static async Task<UserAccountIdentityUpdateResult> ApplyAsync(
        AppDbContext db,
        User persistedUser,
        int currentUserId,
        string? requestedFullName,
        string? requestedUserName,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(db);
        ArgumentNullException.ThrowIfNull(persistedUser);

        string fullName = requestedFullName?.Trim() ?? string.Empty;
        string userName = requestedUserName?.Trim() ?? string.Empty;
        bool isProtectedAdmin = string.Equals(persistedUser.UserName, "admin", StringComparison.Ordinal);
        bool isCurrentUser = persistedUser.Id == currentUserId;
        bool canEditUserName = !isProtectedAdmin && !isCurrentUser;

        // Both fields are checked even when the user name will not be applied, so a blank user
        // name rejects a full-name-only edit.
        if (string.IsNullOrWhiteSpace(fullName) || string.IsNullOrWhiteSpace(userName))
            return new UserAccountIdentityUpdateResult(UserAccountIdentityUpdateError.RequiredFieldsMissing, isProtectedAdmin, isCurrentUser, false, persistedUser.UserName);

        bool reservedAdminIdentifier = canEditUserName
            && string.Equals(userName, "admin", StringComparison.OrdinalIgnoreCase);

        // The other user names are compared in memory, so the duplicate test is ordinal and
        // ignores case whatever the database collation. The user's own row is excluded, so a
        // case-only rename of itself passes.
        List<string> otherUserNames = canEditUserName
            ? await db.Users
                .AsNoTracking()
                .Where(candidate => candidate.Id != persistedUser.Id)
                .Select(candidate => candidate.UserName)
                .ToListAsync(cancellationToken)
            : new List<string>();

        bool duplicateExists = otherUserNames.Any(existing =>
            string.Equals(existing, userName, StringComparison.OrdinalIgnoreCase));

        if (reservedAdminIdentifier || duplicateExists)
            return new UserAccountIdentityUpdateResult(UserAccountIdentityUpdateError.UserNameAlreadyExists, isProtectedAdmin, isCurrentUser, false, persistedUser.UserName);

        // The comparison is ordinal, so renaming "ali" to "Ali" reports a change. Nothing on the
        // entity is modified before this point, so every rejected request leaves it untouched.
        bool userNameChanged = canEditUserName
            && !string.Equals(persistedUser.UserName, userName, StringComparison.Ordinal);
        persistedUser.FullName = fullName;
        if (canEditUserName)
            persistedUser.UserName = userName;

        return new UserAccountIdentityUpdateResult(UserAccountIdentityUpdateError.None, isProtectedAdmin, isCurrentUser, userNameChanged, persistedUser.UserName);
    }
}
