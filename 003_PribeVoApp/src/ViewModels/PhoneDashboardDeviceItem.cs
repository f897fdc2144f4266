/*
 * Builds an immutable display row for one paired phone from a device descriptor and its member's
 * scopes. All texts are resolved once in the constructor through the language service; nothing
 * updates afterwards. The lifecycle decides activity, attention, status text and history marker.
 * The permission scopes then choose an access summary, and a pending setup overrides status and
 * summary.
 */
using System.Globalization;
using PribeVo.App.Services;
using PribeVo.Core.Services;

namespace PribeVo.App.ViewModels;

public sealed class PhoneDashboardDeviceItem
{
    private PhoneDashboardDeviceItem(
        MobileTeamDeviceDescriptor device,
        MobileTeamMemberDescriptor member,
        bool isPreferred,
        ILanguageService language)
    {
        Id = device.Id;
        // A blank label falls back to "PribeVo Mobile".
        Label = string.IsNullOrWhiteSpace(device.Label)
            ? "PribeVo Mobile"
            : device.Label.Trim();
        Platform = FriendlyPlatform(device.Platform);
        // A leading v is stripped, so "v2.1" becomes "2.1". The combined text adds one "v" back,
        // as in "iPhone · v2.1".
        AppVersion = device.AppVersion.Trim().TrimStart('v', 'V');
        PairedAtUtc = device.PairedAtUtc;
        FirstPairedAtUtc = device.EffectiveFirstPairedAtUtc;
        LastSeenAtUtc = device.LastSeenAtUtc;
        Lifecycle = MobileAccessPresentationPolicy.ResolveLifecycle(device);
        IsActive = Lifecycle == MobileAccessDeviceLifecycle.Active;
        // A device only shows as preferred while it is active.
        IsPreferred = isPreferred && IsActive;
        RequiresAttention = Lifecycle == MobileAccessDeviceLifecycle.Expired;
        Reference = device.EffectiveReference;
        DeviceReferenceText = string.Format(
            language["PhoneDeviceReference"],
            MobileAccessPresentationPolicy.ShortReference(device));
        // A link sequence above 1 counts as a relink unless the device is revoked. Revoked wins
        // the history marker, so a revoked device with sequence 3 shows "previously linked", not
        // the relink count.
        IsRelinked = Lifecycle != MobileAccessDeviceLifecycle.Revoked
            && device.EffectiveLinkSequence > 1;
        IsPreviouslyLinked = Lifecycle == MobileAccessDeviceLifecycle.Revoked;
        HistoryMarkerText = IsPreviouslyLinked
            ? language["PhoneDevicePreviouslyLinked"]
            : IsRelinked
                ? string.Format(language["PhoneDeviceRelinked"], device.EffectiveLinkSequence)
                : string.Empty;
        HasHistoryMarker = HistoryMarkerText.Length > 0;
        PlatformAndVersionText = string.IsNullOrWhiteSpace(AppVersion)
            ? Platform
            : $"{Platform} · v{AppVersion}";
        // Dates are shifted from UTC with AlgeriaBusinessTime and formatted with the invariant
        // culture, so the digit layout is the same in every language.
        PairedText = PairedAtUtc.HasValue
            ? string.Format(language["PhoneDevicePairedOn"],
                AlgeriaBusinessTime.FromUtc(PairedAtUtc.Value).ToString("dd/MM/yyyy", CultureInfo.InvariantCulture))
            : language["PhoneDevicePairingDateUnknown"];
        LastActivityText = LastSeenAtUtc.HasValue
            ? string.Format(language["PhoneDeviceLastActivity"],
                AlgeriaBusinessTime.FromUtc(LastSeenAtUtc.Value).ToString("dd/MM/yyyy · HH:mm", CultureInfo.InvariantCulture))
            : language["PhoneDeviceNoActivity"];
        StatusText = Lifecycle switch
        {
            MobileAccessDeviceLifecycle.Active => language["PhoneDeviceAuthorized"],
            MobileAccessDeviceLifecycle.Expired => language["PhoneDeviceExpired"],
            _ => language["PhoneDeviceRevoked"],
        };
        PreferredText = language["PhoneDevicePreferred"];
        var effectiveScopes = MobileDevicePermissionPolicy.EffectiveScopes(device, member.Scopes);
        PermissionSummaryText = MobileDevicePermissionPolicy.DetectPreset(effectiveScopes, member.Scopes) switch
        {
            MobileDevicePermissionPreset.Full => language["PhoneDeviceAccessFull"],
            MobileDevicePermissionPreset.Communications => language["PhoneDeviceAccessCommunications"],
            MobileDevicePermissionPreset.Scanner => language["PhoneDeviceAccessScanner"],
            _ => language["PhoneDeviceAccessCustom"],
        };
        // For an active device whose scopes still need setup, it is flagged for attention. Fixed
        // texts, picked by IsRightToLeft rather than looked up by key, replace both the status and
        // the summary. The replacement texts are Arabic for right-to-left and French otherwise.
        if (MobileDevicePermissionPolicy.IsSetupPending(effectiveScopes) && IsActive)
        {
            RequiresAttention = true;
            StatusText = language.IsRightToLeft ? "بانتظار الموافقة" : "À autoriser";
            PermissionSummaryText = language.IsRightToLeft
                ? "حدد الصلاحيات لتفعيل الوصول"
                : "Définissez les droits pour activer l’accès";
        }
        else if (IsPreviouslyLinked)
        {
            PermissionSummaryText = language["PhoneDeviceNoCurrentAccess"];
        }
    }

    public string Id { get; }
    public string Label { get; }
    public string Platform { get; }
    public string AppVersion { get; }
    public string PlatformAndVersionText { get; }
    /// <summary>
    /// Same text as PlatformAndVersionText under a second name.
    /// </summary>
    public string MetadataText => PlatformAndVersionText;
    public string Reference { get; }
    public string DeviceReferenceText { get; }
    public string HistoryMarkerText { get; }
    public string PairedText { get; }
    public string LastActivityText { get; }
    public string ActivityText => LastActivityText;
    public string StatusText { get; }
    public string PreferredText { get; }
    public string PermissionSummaryText { get; }
    public DateTime? PairedAtUtc { get; }
    public DateTime? FirstPairedAtUtc { get; }
    public DateTime? LastSeenAtUtc { get; }
    public MobileAccessDeviceLifecycle Lifecycle { get; }
    public bool IsPreferred { get; }
    public bool IsActive { get; }
    public bool RequiresAttention { get; }
    public bool IsRelinked { get; }
    public bool IsPreviouslyLinked { get; }
    public bool HasHistoryMarker { get; }

    /// <summary>
    /// Checks each argument for null before building the item.
    /// </summary>
    public static PhoneDashboardDeviceItem Create(
        MobileTeamDeviceDescriptor device,
        MobileTeamMemberDescriptor member,
        bool isPreferred,
        ILanguageService language)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(member);
        ArgumentNullException.ThrowIfNull(language);
        return new PhoneDashboardDeviceItem(device, member, isPreferred, language);
    }

    /// <summary>
    /// Null, blank or unknown platforms become "Mobile". Matching ignores case and surrounding
    /// spaces, so " Expo " maps to Android.
    /// </summary>
    private static string FriendlyPlatform(string? platform)
        => platform?.Trim().ToLowerInvariant() switch
        {
            "ios" or "iphone" => "iPhone",
            "android" or "expo" => "Android",
            _ => "Mobile",
        };
}
