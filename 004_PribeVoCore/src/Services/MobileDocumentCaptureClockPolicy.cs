/*
 * Computes a client clock offset toward server time, capped at one hour either way, applies that
 * offset, and tests expiry inclusively.
 */
namespace PribeVo.Core.Services;

/// <summary>Calculates a bounded client clock correction without treating local time as authoritative.</summary>
public static class MobileDocumentCaptureClockPolicy
{
    public static readonly TimeSpan MaximumCorrection = TimeSpan.FromHours(1);

    public static TimeSpan BoundedOffset(DateTime localUtc, DateTime? serverUtc)
    {
        // A missing or default server time gives no correction.
        if (serverUtc is not { } acceptedServerUtc || acceptedServerUtc == default)
        {
            return TimeSpan.Zero;
        }
        // Local and Unspecified kinds go through ToUniversalTime, which treats both as local time.
        var normalizedLocalUtc = localUtc.Kind == DateTimeKind.Utc
            ? localUtc
            : localUtc.ToUniversalTime();
        var normalizedServerUtc = acceptedServerUtc.Kind == DateTimeKind.Utc
            ? acceptedServerUtc
            : acceptedServerUtc.ToUniversalTime();
        // Example: server 10:00 and local 12:30 give −2.5 hours, which is clamped to −1 hour.
        var offset = normalizedServerUtc - normalizedLocalUtc;
        return offset > MaximumCorrection
            ? MaximumCorrection
            : offset < -MaximumCorrection
                ? -MaximumCorrection
                : offset;
    }

    /// <summary>
    /// Expiry is inclusive: at exactly expiresOnUtc the item counts as expired.
    /// </summary>
    public static bool IsExpired(DateTime expiresOnUtc, DateTime nowUtc) => expiresOnUtc <= nowUtc;

    public static DateTime Adjust(DateTime localUtc, TimeSpan offset)
    {
        var normalizedLocalUtc = localUtc.Kind == DateTimeKind.Utc
            ? localUtc
            : localUtc.ToUniversalTime();
        // The offset is clamped again, so a caller-supplied offset beyond one hour cannot shift
        // time further.
        var bounded = offset > MaximumCorrection
            ? MaximumCorrection
            : offset < -MaximumCorrection ? -MaximumCorrection : offset;
        return normalizedLocalUtc + bounded;
    }
}
