/*
 * Possible outcomes for a required update while offline: allow within a grace period, or block.
 */
namespace PribeVo.Core.Licensing;

public enum RequiredUpdateOfflineDecision
{
    AllowWithinGracePeriod,
    BlockKnownMandatoryRelease,
    BlockUntilAuthorityIsReachable,
}
