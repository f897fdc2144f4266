/*
 * Decides how changes to a local user affect that user's mobile team access, by comparing the user
 * with member descriptors from the remote team. ResolveRemoteGrant sorts the remote state into
 * revoke, no active grant, or a named conflict. ShouldClearStaleLocalMapping uses that decision to
 * tell whether the local mapping fields are stale. Identifiers are trimmed and compared without
 * regard to case, and grant resolution ignores disabled members.
 */
using PribeVo.Core.Models;

namespace PribeVo.Core.Services;

/// <summary>
/// Pure policy for local user lifecycle changes that affect mobile access.
/// Persistence adapters can apply the resulting decisions transactionally.
/// </summary>
public static class MobileAccessLifecyclePolicy
{
    public static bool IsPairingIdentityMatch(
        User localUser,
        MobileTeamMemberDescriptor remoteMember,
        string? expectedMemberId = null)
    {
        ArgumentNullException.ThrowIfNull(localUser);
        ArgumentNullException.ThrowIfNull(remoteMember);

        var publicId = Normalize(localUser.PublicId);
        var memberId = Normalize(remoteMember.Id);
        var expected = Normalize(expectedMemberId);
        // A match needs an active local user, non-blank ids on both sides, and a member reference
        // equal to the user's public id; the expected member id narrows the match only when it is
        // non-blank.
        return localUser.IsActive
            && !string.IsNullOrWhiteSpace(publicId)
            && !string.IsNullOrWhiteSpace(memberId)
            && string.Equals(
                Normalize(remoteMember.LocalUserReference),
                publicId,
                StringComparison.OrdinalIgnoreCase)
            && (string.IsNullOrWhiteSpace(expected)
                || string.Equals(memberId, expected, StringComparison.OrdinalIgnoreCase));
    }

    public static bool RequiresRevocation(
        User current,
        bool nextIsActive,
        Role nextRole,
        bool nextIsViewOnly,
        bool nextCanManagePayments)
    {
        ArgumentNullException.ThrowIfNull(current);

        // The result depends only on the next active flag.
        return !nextIsActive;
    }

    public static bool RequiresPermissionSync(
        User current,
        bool nextIsActive,
        Role nextRole,
        bool nextIsViewOnly,
        bool nextCanManagePayments)
    {
        ArgumentNullException.ThrowIfNull(current);

        // Never true for a deactivation, so this and RequiresRevocation cannot both hold for the
        // same change.
        return nextIsActive
            && (current.Role != nextRole
                || current.IsViewOnly != nextIsViewOnly
                || current.CanManagePayments != nextCanManagePayments);
    }

    public static MobileAccessRevocationDecision ResolveRemoteGrant(
        User localUser,
        IEnumerable<MobileTeamMemberDescriptor> remoteMembers)
    {
        ArgumentNullException.ThrowIfNull(localUser);
        ArgumentNullException.ThrowIfNull(remoteMembers);

        var publicId = Normalize(localUser.PublicId);
        var mappedMemberId = Normalize(localUser.MobileTeamMemberId);
        if (string.IsNullOrWhiteSpace(publicId))
        {
            return MobileAccessRevocationDecision.Conflict("missing_user_reference");
        }

        // Materialized once because the sequence is scanned up to three times below.
        var members = remoteMembers.ToArray();
        var matches = members
            .Where(member => member.IsEnabled
                && string.Equals(
                    Normalize(member.LocalUserReference),
                    publicId,
                    StringComparison.OrdinalIgnoreCase))
            .ToArray();
        // More than one enabled member claims this user, so no single member can be chosen for
        // revocation.
        if (matches.Length > 1)
        {
            return MobileAccessRevocationDecision.Conflict("ambiguous_user_reference");
        }

        if (matches.Length == 1)
        {
            var owned = matches[0];
            // An existing local mapping must name the member found by reference; a blank mapping
            // accepts it.
            if (!string.IsNullOrWhiteSpace(mappedMemberId)
                && !string.Equals(
                    Normalize(owned.Id),
                    mappedMemberId,
                    StringComparison.OrdinalIgnoreCase))
            {
                return MobileAccessRevocationDecision.Conflict("mapping_disagreement");
            }

            return MobileAccessRevocationDecision.Revoke(Normalize(owned.Id));
        }

        // No enabled member references the user. Without a local mapping, an enabled member with a
        // blank reference might still belong to this user, so that case is reported as a conflict
        // rather than as no grant.
        if (string.IsNullOrWhiteSpace(mappedMemberId))
        {
            return members.Any(member => member.IsEnabled
                    && string.IsNullOrWhiteSpace(Normalize(member.LocalUserReference)))
                ? MobileAccessRevocationDecision.Conflict("unidentifiable_active_member")
                : MobileAccessRevocationDecision.NoActiveGrant;
        }

        var mappedMatches = members
            .Where(member => member.IsEnabled
                && string.Equals(
                    Normalize(member.Id),
                    mappedMemberId,
                    StringComparison.OrdinalIgnoreCase))
            .ToArray();
        // These members carry the mapped id but do not reference the user. None means the grant is
        // gone, one is a mapping disagreement, and several sharing the id are ambiguous.
        return mappedMatches.Length switch
        {
            0 => MobileAccessRevocationDecision.NoActiveGrant,
            1 => MobileAccessRevocationDecision.Conflict("mapping_disagreement"),
            _ => MobileAccessRevocationDecision.Conflict("ambiguous_member_id")
        };
    }

    public static bool ShouldClearStaleLocalMapping(
        User localUser,
        MobileAccessRevocationDecision decision)
    {
        ArgumentNullException.ThrowIfNull(localUser);
        ArgumentNullException.ThrowIfNull(decision);

        // Only a NoActiveGrant decision clears anything, and only when a member id or preferred
        // session id is set; conflicts keep the mapping.
        return decision.Kind == MobileAccessRevocationDecisionKind.NoActiveGrant
            && (!string.IsNullOrWhiteSpace(localUser.MobileTeamMemberId)
                || !string.IsNullOrWhiteSpace(localUser.PreferredMobileSessionId));
    }

    private static string Normalize(string? value) => (value ?? string.Empty).Trim();
}

/// <summary>
/// Callers branch on Kind. MemberId is filled only for Revoke and Reason only for Conflict; the
/// other field is an empty string.
/// </summary>
public sealed record MobileAccessRevocationDecision(
    MobileAccessRevocationDecisionKind Kind,
    string MemberId,
    string Reason)
{
    public static MobileAccessRevocationDecision NoActiveGrant { get; } =
        new(MobileAccessRevocationDecisionKind.NoActiveGrant, string.Empty, string.Empty);

    public static MobileAccessRevocationDecision Revoke(string memberId)
        => new(MobileAccessRevocationDecisionKind.Revoke, memberId, string.Empty);

    public static MobileAccessRevocationDecision Conflict(string reason)
        => new(MobileAccessRevocationDecisionKind.Conflict, string.Empty, reason);
}
