/*
 * Turns remote device and member descriptors into display values: a lifecycle state for each
 * device, a status summary for a member, and a short device label. Summarize and
 * CanPermanentlyDeleteHistory both rely on ResolveLifecycle, so its precedence decides which
 * devices are counted and which history may be deleted.
 */
namespace PribeVo.Core.Services;

public static class MobileAccessPresentationPolicy
{
    private const int ShortReferenceLength = 8;

    public static MobileAccessDeviceLifecycle ResolveLifecycle(
        MobileTeamDeviceDescriptor device)
    {
        ArgumentNullException.ThrowIfNull(device);

        // Recognized status strings are matched exactly and with case and take priority. Otherwise
        // a revocation timestamp beats the active flag, and everything else counts as expired.
        return device.EffectiveStatus switch
        {
            "revoked" => MobileAccessDeviceLifecycle.Revoked,
            "expired" => MobileAccessDeviceLifecycle.Expired,
            "active" or "enabled" => MobileAccessDeviceLifecycle.Active,
            _ when device.RevokedAtUtc.HasValue => MobileAccessDeviceLifecycle.Revoked,
            _ when device.IsActive => MobileAccessDeviceLifecycle.Active,
            _ => MobileAccessDeviceLifecycle.Expired
        };
    }

    public static bool CanPermanentlyDeleteHistory(
        MobileAccessDeviceLifecycle lifecycle) =>
        lifecycle == MobileAccessDeviceLifecycle.Revoked;

    public static MobileAccessStatusSummary Summarize(
        MobileTeamMemberDescriptor? member)
    {
        if (member is null)
        {
            return MobileAccessStatusSummary.Empty;
        }

        // Revoked devices are left out of every count, so the remaining non-active devices, the
        // expired ones, are counted as read-only.
        var devices = (member.Devices ?? Array.Empty<MobileTeamDeviceDescriptor>())
            .Where(device => ResolveLifecycle(device) != MobileAccessDeviceLifecycle.Revoked)
            .ToArray();
        var activeDevices = devices.Count(device =>
            ResolveLifecycle(device) == MobileAccessDeviceLifecycle.Active);
        var readOnlyDevices = devices.Length - activeDevices;
        // Last seen comes from active devices only.
        var lastSeenAtUtc = devices
            .Where(device => ResolveLifecycle(device) == MobileAccessDeviceLifecycle.Active)
            .Select(device => device.LastSeenAtUtc)
            .Max();

        return new MobileAccessStatusSummary(
            member.IsEnabled,
            devices.Length,
            activeDevices,
            readOnlyDevices,
            lastSeenAtUtc);
    }

    public static string ShortReference(MobileTeamDeviceDescriptor device)
    {
        ArgumentNullException.ThrowIfNull(device);
        if (!string.IsNullOrWhiteSpace(device.Reference))
        {
            return device.Reference.Trim().ToUpperInvariant();
        }

        var identifier = device.Id.Trim();
        if (Guid.TryParse(identifier, out var parsedGuid))
        {
            // A GUID id shows its first eight hex digits, e.g.
            // 3f2504e0-4f89-11d3-9a0c-0305e82c3301 gives "3F2504E0".
            return parsedGuid.ToString("N")[..ShortReferenceLength].ToUpperInvariant();
        }

        var token = new string(identifier
            .Where(character => char.IsLetterOrDigit(character))
            .ToArray());
        if (token.Length == 0)
        {
            return "—";
        }

        // Only letters and digits are kept, and a token over eight characters keeps four from each
        // end: "dev_abc-123456789" gives token "devabc123456789" and label "DEVA…6789".
        return token.Length <= ShortReferenceLength
            ? token.ToUpperInvariant()
            : string.Concat(token[..4].ToUpperInvariant(), "…", token[^4..].ToUpperInvariant());
    }
}
