/*
 * Re-reads the signed-in user's stored record by trimmed PublicId through a fresh context. It then
 * overwrites the in-memory user's id, role, active flag and permission flags with the stored
 * values. A blank PublicId, a missing row or an inactive row revokes access: IsActive becomes
 * false and the access state is cleared. Otherwise the change check runs before copying, the
 * updated user is passed to Apply, and the result is Changed or Unchanged.
 */
using Microsoft.EntityFrameworkCore;
using PribeVo.Core.Models;
using PribeVo.Core.Security;

namespace PribeVo.Data;

/// <summary>
/// Resolves current administrator access from durable storage and
/// overwrites the supplied user with the authoritative role and permissions.
/// </summary>
public sealed class CurrentUserAccessRefreshService
{
    private readonly IAppDbContextFactory dbContextFactory;
    private readonly IUserAccessStateUpdater userAccessState;

    public CurrentUserAccessRefreshService(
        IAppDbContextFactory dbContextFactory,
        IUserAccessStateUpdater userAccessState)
    {
        this.dbContextFactory = dbContextFactory;
        this.userAccessState = userAccessState;
    }

    public async Task<CurrentUserAccessRefreshResult> RefreshAsync(
        User currentUser,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(currentUser);

        var publicId = currentUser.PublicId?.Trim();
        if (string.IsNullOrWhiteSpace(publicId))
            return RevokeCurrentAccess(currentUser);

        // A new context is created for each refresh and disposed when the method returns. The
        // query is untracked because the stored user is only read.
        await using var db = dbContextFactory.CreateDbContext();
        // SingleOrDefaultAsync throws if more than one row shares the PublicId, rather than
        // picking one.
        var storedUser = await db.Users.AsNoTracking()
            .SingleOrDefaultAsync(user => user.PublicId == publicId, cancellationToken);

        if (storedUser is null || !storedUser.IsActive)
            return RevokeCurrentAccess(currentUser);

        // This check must run before CopyAuthoritativeAccess; after the copy, both users always
        // compare equal, so every refresh would report Unchanged.
        var changed = HasAccessChanged(currentUser, storedUser);
        CopyAuthoritativeAccess(storedUser, currentUser);
        // Apply runs on every successful refresh, even when nothing changed.
        userAccessState.Apply(currentUser);
        return changed
            ? CurrentUserAccessRefreshResult.Changed
            : CurrentUserAccessRefreshResult.Unchanged;
    }

    private CurrentUserAccessRefreshResult RevokeCurrentAccess(User currentUser)
    {
        currentUser.IsActive = false;
        userAccessState.Clear();
        return CurrentUserAccessRefreshResult.MissingOrInactive;
    }

    /// <summary>
    /// Compares the same nine properties that CopyAuthoritativeAccess copies. A property added to
    /// only one of the two methods would be copied without being reported, or reported without
    /// being copied.
    /// </summary>
    private static bool HasAccessChanged(User currentUser, User storedUser)
    {
        return currentUser.Id != storedUser.Id
            || currentUser.Role != storedUser.Role
            || currentUser.IsActive != storedUser.IsActive
            || currentUser.IsViewOnly != storedUser.IsViewOnly
            || currentUser.CanManagePayments != storedUser.CanManagePayments
            || currentUser.CanManageExpenses != storedUser.CanManageExpenses
            || currentUser.CanDeleteRecords != storedUser.CanDeleteRecords
            || currentUser.CanManageBackups != storedUser.CanManageBackups
            || currentUser.CanViewAuditLog != storedUser.CanViewAuditLog;
    }

    private static void CopyAuthoritativeAccess(User source, User destination)
    {
        destination.Id = source.Id;
        destination.Role = source.Role;
        destination.IsActive = source.IsActive;
        destination.IsViewOnly = source.IsViewOnly;
        destination.CanManagePayments = source.CanManagePayments;
        destination.CanManageExpenses = source.CanManageExpenses;
        destination.CanDeleteRecords = source.CanDeleteRecords;
        destination.CanManageBackups = source.CanManageBackups;
        destination.CanViewAuditLog = source.CanViewAuditLog;
    }
}
