/*
 * Immutable records carry mobile team access data: an access snapshot with endpoint availability
 * and members, a pairing challenge with code, URI, expiry, scopes and permissions, and a pairing
 * status whose state string drives the redeemed and terminal checks.
 */
using PribeVo.Core.Services;

namespace PribeVo.App.Services;

internal sealed record MobileTeamAccessSnapshot(
    bool EndpointAvailable,
    IReadOnlyList<MobileTeamMemberDescriptor> Members,
    string Message)
{
    /// <summary>
    /// Fallback with endpoint unavailable, no members and a fixed message; one shared instance is
    /// returned on every access.
    /// </summary>
    public static MobileTeamAccessSnapshot Unsupported { get; } = new(
        false,
        Array.Empty<MobileTeamMemberDescriptor>(),
        "Mobile team access is not available on this Velora server yet.");
}

internal sealed record MobilePairingChallenge(
    MobileTeamMemberDescriptor Member,
    Guid PairingId,
    string PairingCode,
    string PairingUri,
    DateTime ExpiresAtUtc,
    IReadOnlyList<string> Scopes,
    MobilePairingPermissions Permissions);

internal sealed record MobilePairingPermissions(
    string CandidateAccess,
    bool CanCall,
    bool CanSms,
    bool CanWhatsApp,
    bool CanViewSchedule,
    string ScheduleAccess,
    bool CanViewFinance,
    bool CanCaptureDocuments);

internal sealed record MobilePairingStatus(
    Guid PairingId,
    string MemberId,
    string State,
    DateTime? CreatedAtUtc,
    DateTime ExpiresAtUtc,
    DateTime? RedeemedAtUtc,
    DateTime ServerTimeUtc,
    string DeviceId = "",
    string DeviceReference = "")
{
    /// <summary>
    /// Ordinal comparison is case-sensitive, so "Redeemed" does not count as redeemed.
    /// </summary>
    public bool IsRedeemed => string.Equals(State, "redeemed", StringComparison.Ordinal);
    /// <summary>
    /// Any state string outside these four values is treated as still in progress.
    /// </summary>
    public bool IsTerminal => IsRedeemed || State is "expired" or "locked" or "cancelled";
}
