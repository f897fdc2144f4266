/*
 * Decides which mobile devices a local user may reach for candidate contact or document capture,
 * and whether an incoming document capture's origin is acceptable. The public wrappers pass a
 * fixed scope to the private AuthorizedTargets, which keeps enabled team members holding that
 * scope, requires exactly one of them bound to the user, and then lists that member's active
 * devices whose effective scopes include the scope. Inbox-origin checks first validate the shape
 * of the origin fields, then authorize a portal owner by the user's role and flags, or a team
 * member by an exact match against the target list. Identifiers are trimmed and compared
 * case-insensitively, while scopes are compared ordinally.
 */
using PribeVo.Core.Models;

namespace PribeVo.Core.Services;

public sealed record MobileAccessStatusSummary(
    bool IsAccountAccessActive,
    int TotalCount,
    int ActiveCount,
    int AttentionCount,
    DateTime? LatestActivityAtUtc)
{
    /// <summary>
    /// Shared default meaning no account access, zero counts and no recorded activity.
    /// </summary>
    public static MobileAccessStatusSummary Empty { get; } = new(false, 0, 0, 0, null);
}

public static class MobileAccessRoutingPolicy
{
    public const string PortalOwnerPrincipalType = "portal_owner";
    public const string TeamMemberPrincipalType = "team_member";

    public static IReadOnlyList<MobileCommunicationTarget> AuthorizedTargets(
        User localUser,
        IEnumerable<MobileTeamMemberDescriptor> members)
        => AuthorizedTargets(localUser, members, "candidate.contact.execute");

    public static IReadOnlyList<MobileCommunicationTarget> AuthorizedDocumentCaptureTargets(
        User localUser,
        IEnumerable<MobileTeamMemberDescriptor> members)
        => AuthorizedTargets(localUser, members, "document.capture.create");

    public static bool ContainsExactTarget(
        IEnumerable<MobileCommunicationTarget> authorizedTargets,
        string memberId,
        string mobileSessionId)
    {
        ArgumentNullException.ThrowIfNull(authorizedTargets);

        // A blank member or session id never matches, even against a target with blank ids, and
        // both ids must match the same target.
        var member = Normalize(memberId);
        var session = Normalize(mobileSessionId);
        return member.Length > 0 &&
            session.Length > 0 &&
            authorizedTargets.Any(target =>
                string.Equals(Normalize(target.MemberId), member, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(Normalize(target.MobileSessionId), session, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Portal-owner captures need an admin who is active and not view-only; no team-member binding
    /// is consulted.
    /// </summary>
    public static bool CanReceivePortalOwnerDocumentCaptures(User localUser)
    {
        ArgumentNullException.ThrowIfNull(localUser);
        return localUser.Role == Role.Admin &&
            localUser.IsActive &&
            !localUser.IsViewOnly;
    }

    public static bool IsValidDocumentCaptureInboxOrigin(
        string originPrincipalType,
        string originPrincipalId,
        string memberId,
        string mobileSessionId)
    {
        var type = Normalize(originPrincipalType).ToLowerInvariant();
        var principalId = Normalize(originPrincipalId);
        var member = Normalize(memberId);
        var session = Normalize(mobileSessionId);
        // A principal id and a session id are required for every origin type.
        if (principalId.Length == 0 || session.Length == 0)
            return false;

        // A portal owner must not carry a member id, while a team member's member id must equal
        // its principal id, so principal " m1 " with member "M1" passes.
        return type switch
        {
            PortalOwnerPrincipalType => member.Length == 0,
            TeamMemberPrincipalType => member.Length > 0 &&
                string.Equals(principalId, member, StringComparison.OrdinalIgnoreCase),
            _ => false
        };
    }

    public static bool IsAuthorizedDocumentCaptureInboxOrigin(
        User localUser,
        IEnumerable<MobileCommunicationTarget> authorizedTargets,
        string originPrincipalType,
        string originPrincipalId,
        string memberId,
        string mobileSessionId)
    {
        ArgumentNullException.ThrowIfNull(localUser);
        ArgumentNullException.ThrowIfNull(authorizedTargets);
        if (!IsValidDocumentCaptureInboxOrigin(
            originPrincipalType,
            originPrincipalId,
            memberId,
            mobileSessionId))
        {
            return false;
        }

        // The type is normalized the same way again so the switch agrees with the validation
        // above.
        return Normalize(originPrincipalType).ToLowerInvariant() switch
        {
            PortalOwnerPrincipalType => CanReceivePortalOwnerDocumentCaptures(localUser),
            TeamMemberPrincipalType => ContainsExactTarget(
                authorizedTargets,
                memberId,
                mobileSessionId),
            _ => false
        };
    }

    private static IReadOnlyList<MobileCommunicationTarget> AuthorizedTargets(
        User localUser,
        IEnumerable<MobileTeamMemberDescriptor> members,
        string requiredScope)
    {
        ArgumentNullException.ThrowIfNull(localUser);
        ArgumentNullException.ThrowIfNull(members);

        var publicId = Normalize(localUser.PublicId);
        // An inactive or view-only user, or one without a public id, gets no targets.
        if (!localUser.IsActive || localUser.IsViewOnly || string.IsNullOrWhiteSpace(publicId))
            return [];

        var eligible = members
            .Where(member =>
                member.IsEnabled &&
                member.Scopes.Contains(requiredScope, StringComparer.Ordinal))
            .ToArray();

        var memberId = Normalize(localUser.MobileTeamMemberId);
        // With a member id set, a member must match both that id and the public id; without one,
        // the public-id reference alone binds.
        var bound = (string.IsNullOrWhiteSpace(memberId)
            ? eligible.Where(member => string.Equals(
                Normalize(member.LocalUserReference),
                publicId,
                StringComparison.OrdinalIgnoreCase))
            : eligible.Where(member =>
                string.Equals(Normalize(member.Id), memberId, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(
                    Normalize(member.LocalUserReference),
                    publicId,
                    StringComparison.OrdinalIgnoreCase)))
            .ToArray();
        // Zero matches or several (two members referencing the same user) both yield no targets.
        if (bound.Length != 1)
            return [];

        var preferredSession = Normalize(localUser.PreferredMobileSessionId);
        // The device check combines device and member scopes through MobileDevicePermissionPolicy;
        // blank labels and platforms get fixed defaults.
        return bound
            .SelectMany(member => member.Devices
                .Where(device => device.IsActive &&
                    MobileDevicePermissionPolicy.EffectiveScopes(device, member.Scopes)
                        .Contains(requiredScope, StringComparer.Ordinal))
                .Select(device => new MobileCommunicationTarget(
                    Normalize(member.Id),
                    Normalize(device.Id),
                    member.DisplayName.Trim(),
                    string.IsNullOrWhiteSpace(device.Label) ? "PribeVo Mobile" : device.Label.Trim(),
                    string.IsNullOrWhiteSpace(device.Platform) ? "Android" : device.Platform.Trim(),
                    device.LastSeenAtUtc)))
            .Where(target =>
                !string.IsNullOrWhiteSpace(target.MemberId) &&
                !string.IsNullOrWhiteSpace(target.MobileSessionId))
            .OrderByDescending(target =>
                !string.IsNullOrWhiteSpace(preferredSession) &&
                string.Equals(target.MobileSessionId, preferredSession, StringComparison.OrdinalIgnoreCase))
            .ThenByDescending(target => target.LastSeenAtUtc)
            .ThenBy(target => target.MemberDisplayName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(target => target.DeviceLabel, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Null becomes empty, so callers can test Length without a null check.
    /// </summary>
    private static string Normalize(string value) => (value ?? string.Empty).Trim();
}

public sealed record MobileTeamMemberDescriptor(
    string Id,
    string DisplayName,
    string LocalUserReference,
    string Status,
    IReadOnlyList<string> Scopes,
    IReadOnlyList<MobileTeamDeviceDescriptor> Devices,
    string Role = "")
{
    /// <summary>
    /// Status counts as enabled when it is "enabled" or "active", ignoring case and surrounding
    /// spaces.
    /// </summary>
    public bool IsEnabled => string.Equals(Status.Trim(), "enabled", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(Status.Trim(), "active", StringComparison.OrdinalIgnoreCase);
}
