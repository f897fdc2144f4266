/*
 * Carries an identity-update error code and status flags; success means the error is None.
 */
using Microsoft.EntityFrameworkCore;

namespace PribeVo.Data;

public sealed record UserAccountIdentityUpdateResult(
    UserAccountIdentityUpdateError Error,
    bool IsProtectedAdmin,
    bool IsCurrentUser,
    bool UserNameChanged,
    string EffectiveUserName)
{
    public bool Succeeded => Error == UserAccountIdentityUpdateError.None;

    /// <summary>
    /// Either flag on its own locks the user name.
    /// </summary>
    public bool IsUserNameLocked => IsProtectedAdmin || IsCurrentUser;
}
