/*
 * Decides whether startup may go ahead when the update authority cannot be reached. A known
 * mandatory release blocks first, then a missing checkpoint blocks, then a checkpoint more than
 * five minutes in the future blocks. Otherwise startup is allowed only while the time since the
 * last check is within the grace period, which defaults to 72 hours.
 */
namespace PribeVo.Core.Licensing;

public static class RequiredUpdateStartupPolicy
{
    public static readonly TimeSpan DefaultOfflineGracePeriod = TimeSpan.FromHours(72);

    public static RequiredUpdateOfflineDecision EvaluateUnavailableAuthority(
        DateTimeOffset nowUtc,
        DateTimeOffset? lastSuccessfulCheckUtc,
        bool hasKnownMandatoryRelease,
        TimeSpan? offlineGracePeriod = null)
    {
        if (hasKnownMandatoryRelease)
        {
            return RequiredUpdateOfflineDecision.BlockKnownMandatoryRelease;
        }

        if (!lastSuccessfulCheckUtc.HasValue)
        {
            return RequiredUpdateOfflineDecision.BlockUntilAuthorityIsReachable;
        }

        var grace = offlineGracePeriod ?? DefaultOfflineGracePeriod;
        // The grace period is checked only after the earlier returns, so a negative value throws
        // only when a timestamp exists and no mandatory release is known.
        if (grace < TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(offlineGracePeriod));
        }

        // Clock skew and future timestamps are treated as untrusted, not as proof.
        if (lastSuccessfulCheckUtc.Value > nowUtc.AddMinutes(5))
        {
            return RequiredUpdateOfflineDecision.BlockUntilAuthorityIsReachable;
        }

        // With the default 72 hours, a check 70 hours ago allows and one 73 hours ago blocks. A
        // timestamp up to five minutes ahead gives a negative difference and also allows.
        return nowUtc - lastSuccessfulCheckUtc.Value <= grace
            ? RequiredUpdateOfflineDecision.AllowWithinGracePeriod
            : RequiredUpdateOfflineDecision.BlockUntilAuthorityIsReachable;
    }
}
