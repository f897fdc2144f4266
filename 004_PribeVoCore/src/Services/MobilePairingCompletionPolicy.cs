/*
 * Picks which device of an enabled team member a finished pairing belongs to.
 * ResolveAuthorizedDevice accepts a reported device id only if that device is active for the
 * member. Without a reported id it falls back to FindNewAuthorizedDevice, which looks for an
 * active device missing from the baseline list. Both return null rather than guess when no device
 * fits, or when several do.
 */
namespace PribeVo.Core.Services;

public static class MobilePairingCompletionPolicy
{
    public static MobileTeamDeviceDescriptor? ResolveAuthorizedDevice(
        string memberId,
        string? reportedDeviceId,
        IEnumerable<string> baselineDeviceIds,
        IEnumerable<MobileTeamMemberDescriptor> members)
    {
        ArgumentNullException.ThrowIfNull(baselineDeviceIds);
        ArgumentNullException.ThrowIfNull(members);

        var normalizedMemberId = (memberId ?? string.Empty).Trim();
        if (normalizedMemberId.Length == 0)
        {
            return null;
        }

        // Ids compare trimmed and case-insensitively; SingleOrDefault throws if two enabled
        // members match.
        var member = members.SingleOrDefault(item =>
            item.IsEnabled
            && string.Equals(item.Id.Trim(), normalizedMemberId, StringComparison.OrdinalIgnoreCase));
        if (member is null)
        {
            return null;
        }

        // A reported device is admitted only when that exact device is active
        // for this member.
        var normalizedDeviceId = reportedDeviceId?.Trim() ?? string.Empty;
        // There is no fallback to the baseline check here: a reported device that is unknown or
        // inactive yields null.
        if (normalizedDeviceId.Length > 0)
        {
            return (member.Devices ?? Array.Empty<MobileTeamDeviceDescriptor>())
                .FirstOrDefault(device =>
                    MobileAccessPresentationPolicy.ResolveLifecycle(device) == MobileAccessDeviceLifecycle.Active
                    && string.Equals(device.Id.Trim(), normalizedDeviceId, StringComparison.OrdinalIgnoreCase));
        }

        // The member list is narrowed to the member already found, so the lookup repeats against
        // that one entry.
        return FindNewAuthorizedDevice(normalizedMemberId, baselineDeviceIds, new[] { member });
    }

    public static MobileTeamDeviceDescriptor? FindNewAuthorizedDevice(
        string memberId,
        IEnumerable<string> baselineDeviceIds,
        IEnumerable<MobileTeamMemberDescriptor> members)
    {
        ArgumentNullException.ThrowIfNull(baselineDeviceIds);
        ArgumentNullException.ThrowIfNull(members);

        var normalizedMemberId = (memberId ?? string.Empty).Trim();
        if (normalizedMemberId.Length == 0)
        {
            return null;
        }

        var member = members.SingleOrDefault(item =>
            item.IsEnabled
            && string.Equals(item.Id.Trim(), normalizedMemberId, StringComparison.OrdinalIgnoreCase));
        if (member is null)
        {
            return null;
        }

        // Blank baseline ids are dropped and the rest are trimmed, matching how device ids are
        // compared.
        var baseline = baselineDeviceIds
            .Where(item => !string.IsNullOrWhiteSpace(item))
            .Select(item => item.Trim())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Two items are enough to tell one new device from several. With baseline {A}, active
        // devices A and B give B, while A, B and C give null.
        var candidates = (member.Devices ?? Array.Empty<MobileTeamDeviceDescriptor>())
            .Where(device => MobileAccessPresentationPolicy.ResolveLifecycle(device) == MobileAccessDeviceLifecycle.Active)
            .Where(device => !baseline.Contains(device.Id.Trim()))
            .OrderByDescending(device => device.PairedAtUtc ?? device.LastSeenAtUtc ?? DateTime.MinValue)
            .Take(2)
            .ToArray();

        // More than one new device is ambiguous, so none is chosen.
        return candidates.Length == 1 ? candidates[0] : null;
    }
}
