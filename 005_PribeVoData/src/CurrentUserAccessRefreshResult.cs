using Microsoft.EntityFrameworkCore;
using PribeVo.Core.Models;

namespace PribeVo.Data;

/// <summary>
/// Outcome of refreshing the current user's access.
/// </summary>
public enum CurrentUserAccessRefreshResult
{
    /// <summary>
    /// The user record is gone or disabled, so the session should not keep its access.
    /// </summary>
    MissingOrInactive,
    Changed,
    Unchanged
}
