/*
 * Decides whether a phone counts as available. It must be connected, use notification or
 * foreground delivery, and have a reachability proof no older than 15 seconds and at most 2
 * seconds ahead of now.
 */
namespace PribeVo.Core.Services;

public static class MobilePhonePresencePolicy
{
    public const string NotificationDeliveryMode = "notification";
    public const string ForegroundDeliveryMode = "foreground";
    public static readonly TimeSpan NotificationProofFreshness = TimeSpan.FromSeconds(15);

    // Device clocks may be slightly ahead of the desktop clock.
    private static readonly TimeSpan AllowedServerClockLead = TimeSpan.FromSeconds(2);

    /// <summary>
    /// The mode is trimmed and matched case-insensitively.
    /// </summary>
    public static bool IsNotificationDelivery(string? deliveryMode)
    {
        return string.Equals(deliveryMode?.Trim(), NotificationDeliveryMode, StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsAvailable(
        bool connected,
        string? deliveryMode,
        DateTime? lastSeenOnUtc,
        DateTime? reachabilityVerifiedOnUtc,
        DateTime nowUtc)
    {
        var isNotificationDelivery = IsNotificationDelivery(deliveryMode)
            || string.Equals(deliveryMode?.Trim(), ForegroundDeliveryMode, StringComparison.OrdinalIgnoreCase);
        // With now at 12:00:00, proofs from 11:59:45 up to 12:00:02 pass; a missing proof fails.
        return connected
            && isNotificationDelivery
            && reachabilityVerifiedOnUtc is { } verifiedOnUtc
            && verifiedOnUtc >= nowUtc - NotificationProofFreshness
            && verifiedOnUtc <= nowUtc + AllowedServerClockLead;
    }
}
