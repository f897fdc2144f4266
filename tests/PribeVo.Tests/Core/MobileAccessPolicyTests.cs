/*
 * Exercises the mobile-access policies through their static methods, using small in-memory users,
 * team members and devices, and asserts the decision each one returns. Staff, Device and Member
 * build the fixtures. Member always grants the scope set that MobileAccessScopePolicy yields for
 * an admin, so any scope filtering seen in the routing tests comes from the device scopes alone.
 * The tests cover remote grant revocation, account-change triggers, phone management rights,
 * contact routing, capture inbox origins, device permission ceilings and presets, server scope
 * confirmation and pairing completion.
 */
using PribeVo.Core.Models;
using PribeVo.Core.Services;

namespace PribeVo.Tests.Core;

public sealed class MobileAccessPolicyTests
{
    /// <summary>
    /// The routing tests expect this scope on a contact target, and a device with an explicit empty
    /// scope list must not receive it.
    /// </summary>
    private const string Execute = "candidate.contact.execute";
    /// <summary>
    /// Fixed UTC reference instant, so device last-seen and pairing times stay deterministic.
    /// </summary>
    private static readonly DateTime Seen = new(2026, 5, 27, 8, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Builds a non-admin user whose public id is u1. An empty mapped means the user has no locally
    /// stored team member id.
    /// </summary>
    private static User Staff(string mapped = "", bool viewOnly = false) =>
        new() { PublicId = "u1", Role = Role.User, MobileTeamMemberId = mapped, IsViewOnly = viewOnly };

    /// <summary>
    /// The id doubles as the device name, and the device is seen and paired seenHoursAgo before
    /// Seen. Leaving scopes null gives the device no explicit scope list, which the legacy
    /// assertion below relies on.
    /// </summary>
    private static MobileTeamDeviceDescriptor Device(string id, int seenHoursAgo = 0, bool active = true, IReadOnlyList<string>? scopes = null, string status = "") =>
        new(id, id, "Android", Seen.AddHours(-seenHoursAgo), active, Status: status, Scopes: scopes, PairedAtUtc: Seen.AddHours(-seenHoursAgo));

    /// <summary>
    /// The reference is what gets matched against the user's public id. The member carries the
    /// admin scope set and the given devices.
    /// </summary>
    private static MobileTeamMemberDescriptor Member(string id, string reference, string status = "enabled", params MobileTeamDeviceDescriptor[] devices) =>
        new(id, "Membre " + id, reference, status, MobileAccessScopePolicy.ForUser(new User { Role = Role.Admin }).ToArray(), devices);

    [Theory]
    [InlineData("single", "", MobileAccessRevocationDecisionKind.Revoke, "")]
    [InlineData("single", "m9", MobileAccessRevocationDecisionKind.Conflict, "mapping_disagreement")]
    [InlineData("two_references", "", MobileAccessRevocationDecisionKind.Conflict, "ambiguous_user_reference")]
    [InlineData("unreferenced_member", "", MobileAccessRevocationDecisionKind.Conflict, "unidentifiable_active_member")]
    [InlineData("disabled_member", "m1", MobileAccessRevocationDecisionKind.NoActiveGrant, "")]
    [InlineData("mapped_member_unreferenced", "m2", MobileAccessRevocationDecisionKind.Conflict, "mapping_disagreement")]
    public void Remote_grant_is_revoked_only_when_the_user_is_identified_for_sure(string remote, string mapped,
        MobileAccessRevocationDecisionKind kind, string reason)
    {
        // Each remote layout isolates one outcome. In "single", one member's reference matches u1
        // only after trimming and case folding. In "two_references", members with statuses enabled
        // and active both claim u1. In "unreferenced_member", an active member has no reference.
        // In "disabled_member", the matched member is disabled. The default branch also serves the
        // row where the user is mapped but no member references them.
        var members = remote switch
        {
            "single" => new[] { Member("m1", " U1 "), Member("m2", "other") },
            "two_references" => [Member("m1", "u1"), Member("m2", "u1", "active")],
            "unreferenced_member" => [Member("m2", "")],
            "disabled_member" => [Member("m1", "u1", "disabled")],
            _ => [Member("m2", "")]
        };
        var user = Staff(mapped);

        var decision = MobileAccessLifecyclePolicy.ResolveRemoteGrant(user, members);

        // A mapping to a different member (m9) than the one the reference points at (m1) is a
        // Conflict, not a Revoke. Revocation happens only when the reference identifies one member
        // and the mapping is empty or agrees with it.
        Assert.Equal((kind, reason), (decision.Kind, decision.Reason));
        // Only a Revoke decision names a member; every other outcome leaves MemberId empty.
        Assert.Equal(kind == MobileAccessRevocationDecisionKind.Revoke ? "m1" : "", decision.MemberId);
        // The local mapping is cleared exactly when the decision is NoActiveGrant, as in the row
        // where m1 is mapped but disabled remotely.
        Assert.Equal(kind == MobileAccessRevocationDecisionKind.NoActiveGrant, MobileAccessLifecyclePolicy.ShouldClearStaleLocalMapping(user, decision));
    }

    [Theory]
    [InlineData(false, Role.User, false, false, true, false)]
    [InlineData(true, Role.Admin, false, false, false, true)]
    [InlineData(true, Role.User, true, false, false, true)]
    [InlineData(true, Role.User, false, true, false, true)]
    [InlineData(true, Role.User, false, false, false, false)]
    public void Account_changes_revoke_on_deactivation_and_sync_on_rights(bool active, Role role, bool viewOnly, bool payments, bool revoke, bool sync)
    {
        // Every row compares its proposed values against this single baseline account.
        var current = Staff();

        // Per the rows, only deactivation requires revocation. Changes to role, view-only or the
        // payment right require a permission sync instead, and the last row expects neither.
        Assert.Equal(revoke, MobileAccessLifecyclePolicy.RequiresRevocation(current, active, role, viewOnly, payments));
        Assert.Equal(sync, MobileAccessLifecyclePolicy.RequiresPermissionSync(current, active, role, viewOnly, payments));
    }

    [Theory]
    [InlineData(Role.Admin, true, false, false, true)]
    [InlineData(Role.User, true, false, false, false)]
    [InlineData(Role.Admin, false, false, false, false)]
    [InlineData(Role.Admin, true, true, false, false)]
    [InlineData(Role.Admin, true, false, true, false)]
    public void Only_an_active_writing_admin_manages_phones(Role role, bool active, bool viewOnly, bool readOnlyLicence, bool allowed)
    {
        // Each row switches off one condition of the single allowed case: an active admin that is
        // not view-only, under a writable licence.
        var user = new User { Role = role, IsActive = active, IsViewOnly = viewOnly };

        Assert.Equal(allowed, MobileAccessManagementPolicy.CanManage(user, readOnlyLicence));
    }

    [Fact]
    public void Contact_targets_are_the_users_own_capable_devices_preferred_first()
    {
        // Among m1's devices, scanner lacks the contact scope and gone is inactive, so only old
        // and recent qualify. Old comes first even though it was seen five hours ago, because it
        // is the user's preferred session.
        var member = Member("m1", "u1", "enabled",
            Device("old", seenHoursAgo: 5), Device("recent", seenHoursAgo: 1), Device("scanner", scopes: ["document.capture.create"]),
            Device("gone", active: false));
        var user = Staff();
        user.PreferredMobileSessionId = "old";

        // Member m2 references someone else, so its foreign device is never offered to this user.
        var targets = MobileAccessRoutingPolicy.AuthorizedTargets(user, [member, Member("m2", "someone-else", "enabled", Device("foreign"))]);

        Assert.Equal(["old", "recent"], targets.Select(target => target.MobileSessionId));
        // Exact target matching trims and ignores case on both the member id and the session id.
        Assert.True(MobileAccessRoutingPolicy.ContainsExactTarget(targets, " M1 ", "RECENT"));
        Assert.False(MobileAccessRoutingPolicy.ContainsExactTarget(targets, "m1", "scanner"));
        // A view-only user gets no targets. So does a user mapped to m9 while the reference
        // matches m1.
        Assert.Empty(MobileAccessRoutingPolicy.AuthorizedTargets(Staff(viewOnly: true), [member]));
        Assert.Empty(MobileAccessRoutingPolicy.AuthorizedTargets(Staff(mapped: "m9"), [member]));
    }

    [Theory]
    [InlineData("portal_owner", "owner", "", "s1", true)]
    [InlineData("portal_owner", "owner", "m1", "s1", false)]
    [InlineData("Team_Member", "m1", "M1", "s1", true)]
    [InlineData("team_member", "m2", "m1", "s1", false)]
    [InlineData("team_member", "m1", "m1", " ", false)]
    [InlineData("", "m1", "m1", "s1", false)]
    public void Capture_inbox_origin_must_name_a_consistent_principal(string type, string principal, string member, string session, bool valid)
    {
        // Per the rows, a portal_owner origin must carry no member id, and a team_member origin
        // must name the same member as its principal, ignoring case. The type is case-insensitive,
        // and a blank session or an empty type is rejected.
        Assert.Equal(valid, MobileAccessRoutingPolicy.IsValidDocumentCaptureInboxOrigin(type, principal, member, session));
    }

    [Fact]
    public void Device_scopes_stay_under_the_users_ceiling_and_pull_in_implied_reads()
    {
        // The view-only ceiling holds only read scopes; the admin ceiling is the wider bound used
        // by the later assertions.
        var viewer = MobileDevicePermissionPolicy.CeilingFor(Staff(viewOnly: true));
        var admin = MobileDevicePermissionPolicy.CeilingFor(new User { Role = Role.Admin });

        Assert.Equal(["school.summary.read", "candidate.all.read", "candidate.contact.read", "schedule.read"], viewer);
        Assert.Equal(["school.summary.read", "candidate.all.read", "candidate.contact.read"],
            MobileDevicePermissionPolicy.ForPreset(MobileDevicePermissionPreset.Communications, viewer));
        // Normalize trims and lower-cases the requested entries, drops the unknown one and adds
        // implied read scopes ahead of them. Three requested entries therefore yield five scopes.
        Assert.Equal(["school.summary.read", "candidate.all.read", "candidate.contact.read", "candidate.contact.write", "finance.read"],
            MobileDevicePermissionPolicy.Normalize([" Candidate.Contact.Write ", "FINANCE.READ", "x.unknown"], admin));
        // A lone capture scope is recognised as the Scanner preset, while a set that fits no
        // preset is Custom.
        Assert.Equal(MobileDevicePermissionPreset.Scanner, MobileDevicePermissionPolicy.DetectPreset(["document.capture.create"], admin));
        Assert.Equal(MobileDevicePermissionPreset.Custom, MobileDevicePermissionPolicy.DetectPreset(["finance.read"], admin));
        // A device with a null scope list inherits the whole ceiling, whereas an explicit empty
        // list grants nothing, not even the execute scope.
        Assert.Equal(admin, MobileDevicePermissionPolicy.EffectiveScopes(Device("legacy"), admin));
        Assert.DoesNotContain(Execute, MobileDevicePermissionPolicy.EffectiveScopes(Device("none", scopes: []), admin));
    }

    [Theory]
    [InlineData("finance.read,schedule.read", " SCHEDULE.READ ,finance.read,finance.read", true)]
    [InlineData("finance.read", "finance.read,schedule.read", false)]
    [InlineData("", "", false)]
    [InlineData("finance.read", null, false)]
    public void Server_must_confirm_exactly_the_expected_scopes(string expected, string? confirmed, bool matches)
    {
        // Matching ignores case, surrounding spaces and duplicates, but the two sets must be
        // equal. An empty expected set or a null confirmation never matches.
        Assert.Equal(matches, MobileDevicePermissionPolicy.MatchesAuthoritativeScopeConfirmation(
            expected.Split(',', StringSplitOptions.RemoveEmptyEntries), confirmed?.Split(',', StringSplitOptions.RemoveEmptyEntries)));
    }

    [Theory]
    [InlineData("b", "a", "b")]
    [InlineData("revoked", "a", null)]
    [InlineData(null, "a", "b")]
    [InlineData(null, "", null)]
    [InlineData(null, "a,b", null)]
    public void Pairing_completes_on_the_reported_or_single_new_active_device(string? reported, string baseline, string? expected)
    {
        // The baseline lists device ids known before pairing. The revoked device exists, but not
        // as an active one.
        var member = Member("m1", "u1", "enabled", Device("a"), Device("b"), Device("revoked", status: "revoked"));

        // A reported device is returned if it is active and belongs to the member, and a reported
        // revoked device yields null. Without a report, the result is the single active device
        // missing from the baseline: b when the baseline is a. When zero or two candidates remain,
        // the result is null; an empty baseline leaves both a and b as candidates.
        var device = MobilePairingCompletionPolicy.ResolveAuthorizedDevice(" M1 ", reported, baseline.Split(','), [member]);

        Assert.Equal(expected, device?.Id);
    }
}
