/*
 * Discovery is due with no selected target, with a non-positive interval, or once a full interval
 * has elapsed since the last run, compared in UTC.
 */
namespace PribeVo.Core.Services;

public static class MobileTargetDiscoveryRefreshPolicy
{
    public static bool IsDue(
        bool hasSelectedTarget,
        DateTime lastDiscoveryOnUtc,
        DateTime nowUtc,
        TimeSpan refreshInterval)
    {
        if (!hasSelectedTarget)
        {
            return true;
        }

        if (refreshInterval <= TimeSpan.Zero)
        {
            return true;
        }

        return nowUtc.ToUniversalTime() - lastDiscoveryOnUtc.ToUniversalTime() >= refreshInterval;
    }
}
