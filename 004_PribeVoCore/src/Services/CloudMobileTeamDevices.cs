/*
 * Models paired mobile devices and messaging targets, and turns a User into a mobile role name and
 * a list of granted access scopes. The descriptor's Effective properties supply fallbacks when
 * optional fields are blank or out of range. RoleForUser and ForUser read the same user flags but
 * apply them separately.
 */
#nullable enable

using PribeVo.Core.Models;

namespace PribeVo.Core.Services;

public sealed record MobileTeamDeviceDescriptor(
    string Id,
    string Label,
    string Platform,
    DateTime? LastSeenAtUtc,
    bool IsActive,
    string AppVersion = "",
    DateTime? PairedAtUtc = null,
    string Status = "",
    DateTime? RevokedAtUtc = null,
    IReadOnlyList<string>? Scopes = null,
    string PermissionPreset = "",
    string Reference = "",
    int LinkSequence = 1,
    int LinkCount = 1,
    DateTime? FirstPairedAtUtc = null)
{
    /// <summary>
    /// An explicit Status wins after trimming and lowercasing, so " Paused " gives "paused".
    /// Otherwise the value is active when IsActive is set, revoked when a revocation time exists,
    /// and expired in all other cases.
    /// </summary>
    public string EffectiveStatus => !string.IsNullOrWhiteSpace(Status)
        ? Status.Trim().ToLowerInvariant()
        : IsActive
            ? "active"
            : (RevokedAtUtc.HasValue ? "revoked" : "expired");

    public string EffectiveReference => string.IsNullOrWhiteSpace(Reference)
        ? Id.Trim()
        : Reference.Trim();

    /// <summary>
    /// LinkSequence is clamped to at least 1, so 0 or a negative value gives 1.
    /// </summary>
    public int EffectiveLinkSequence => Math.Max(1, LinkSequence);

    /// <summary>
    /// The count is never below the sequence: LinkSequence 3 with LinkCount 1 gives a count of 3.
    /// </summary>
    public int EffectiveLinkCount => Math.Max(EffectiveLinkSequence, LinkCount);

    public DateTime? EffectiveFirstPairedAtUtc => FirstPairedAtUtc ?? PairedAtUtc;
}

public sealed record MobileCommunicationTarget(
    string MemberId,
    string MobileSessionId,
    string MemberDisplayName,
    string DeviceLabel,
    string Platform,
    DateTime? LastSeenAtUtc)
{
    public string DisplayLabel => $"{MemberDisplayName} · {DeviceLabel}";
}

public static class MobileAccessScopePolicy
{
    public const string SchoolSummaryReadScope = "school.summary.read";
    public const string CandidateAllReadScope = "candidate.all.read";
    public const string CandidateContactReadScope = "candidate.contact.read";
    public const string CandidateContactExecuteScope = "candidate.contact.execute";
    public const string CandidateContactWriteScope = "candidate.contact.write";
    public const string ScheduleReadScope = "schedule.read";
    public const string FinanceReadScope = "finance.read";
    public const string DocumentCaptureCreateScope = "document.capture.create";

    public const string AdministratorRole = "administrator";
    public const string StaffRole = "staff";
    public const string ViewerRole = "viewer";

    public static string RoleForUser(User user)
    {
        ArgumentNullException.ThrowIfNull(user);

        // Admin is checked first, so an admin flagged view-only still maps to administrator.
        return user.Role == Role.Admin
            ? AdministratorRole
            : user.IsViewOnly
                ? ViewerRole
                : StaffRole;
    }

    public static IReadOnlyCollection<string> ForUser(User user)
    {
        ArgumentNullException.ThrowIfNull(user);

        var scopes = new List<string>
        {
            SchoolSummaryReadScope,
            CandidateAllReadScope,
            CandidateContactReadScope,
            ScheduleReadScope
        };

        // Finance read goes to admins and to anyone allowed to manage payments.
        if (user.Role == Role.Admin || user.CanManagePayments)
            scopes.Add(FinanceReadScope);

        // A view-only user, even an admin, gets none of the execute, write or capture scopes.
        if (!user.IsViewOnly)
        {
            scopes.Add(CandidateContactExecuteScope);
            scopes.Add(CandidateContactWriteScope);
            scopes.Add(DocumentCaptureCreateScope);
        }

        return scopes;
    }
}
