using System;

namespace PribeVo.App.Services;

internal sealed record MobilePhoneRequest(
    string Id,
    string Status,
    DateTime CreatedOnUtc,
    DateTime ExpiresOnUtc,
    string DeviceLabel);

internal sealed record MobilePhonePresence(
    string DeviceLabel,
    string Platform,
    DateTime? LastSeenOnUtc,
    MobilePhoneDeliveryMode DeliveryMode,
    bool CanCall,
    bool CanSms,
    bool CanWhatsApp)
{
    /// <summary>
    /// True only for the Notification delivery mode; every other mode gives false.
    /// </summary>
    public bool UsesNotificationDelivery =>
        DeliveryMode == MobilePhoneDeliveryMode.Notification;
}

/// <summary>
/// How the phone receives a queued request: while the app is open, or through a system
/// notification it answers in the background.
/// </summary>
internal enum MobilePhoneDeliveryMode
{
    Foreground,
    Notification,
}

internal sealed class MobileCompanionException(string code, string message) : Exception(message)
{
    /// <summary>
    /// Kept apart from Message, which goes to the base Exception.
    /// </summary>
    public string Code { get; } = code;
}
