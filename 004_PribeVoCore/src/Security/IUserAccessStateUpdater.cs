/*
 * Write methods on IUserAccessState: apply the state from a User, or clear it.
 */
using PribeVo.Core.Models;

namespace PribeVo.Core.Security;

public interface IUserAccessStateUpdater : IUserAccessState
{
    void Apply(User user);
    void Clear();
}
