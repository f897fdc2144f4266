namespace PribeVo.App.Services;

/// <summary>
/// Decides which listed captures this computer may take. Each capture names the member it is
/// destined for: one concrete member id, "*" when any member may take it, or an id under "relay:"
/// when only the cloud relay handles it and no computer may download it.
/// </summary>
internal static class MobileDocumentRouteSelectionPolicy
{
    internal const string AnyMemberRoute = "*";
    internal const string RelayRoutePrefix = "relay:";

    /// <summary>
    /// A capture belongs to a route only when it names that very member and phone session
    /// (trimmed, ignoring case); a blank, shared or relay-only destination never matches.
    /// </summary>
    public static bool Matches(
        string? destinationMemberId,
        string? mobileSessionId,
        string memberId,
        string targetMobileSessionId)
        => IsConcreteRoute(destinationMemberId)
            && !IsRelayOnlyRoute(destinationMemberId)
            && string.Equals(destinationMemberId!.Trim(), memberId?.Trim(), StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(mobileSessionId)
            && string.Equals(mobileSessionId.Trim(), targetMobileSessionId?.Trim(), StringComparison.OrdinalIgnoreCase);

    public static bool IsConcreteRoute(string? destinationMemberId)
        => !string.IsNullOrWhiteSpace(destinationMemberId) && destinationMemberId.Trim() != AnyMemberRoute;

    public static bool IsRelayOnlyRoute(string? destinationMemberId)
        => destinationMemberId?.Trim().StartsWith(RelayRoutePrefix, StringComparison.OrdinalIgnoreCase) == true;
}
