using PribeVo.Core.Models;

namespace PribeVo.Core.Services;

/// <summary>
/// Translates user-friendly workstation device presets into the stable, server-enforced scope contract.
/// Every result is intersected with the confirming user's authorization ceiling before persistence or presentation.
/// </summary>
public static class MobileDevicePermissionPolicy
{
    /// <summary>Stable scope contract consumed by the mobile client.</summary>
    public const string SetupPendingScope = "device.setup.pending";

    private static readonly string[] StableScopeOrder =
    [
        "school.summary.read",
        "candidate.all.read",
        "candidate.contact.read",
        "candidate.contact.execute",
        "candidate.contact.write",
        "schedule.read",
        "finance.read",
        "document.capture.create"
    ];

    private static readonly string[] CommunicationScopes =
    [
        "school.summary.read",
        "candidate.all.read",
        "candidate.contact.read",
        "candidate.contact.execute",
        "candidate.contact.write"
    ];

    private static readonly string[] ScannerScopes =
    [
        "school.summary.read",
        "document.capture.create"
    ];

    /// <summary>
    /// Matches only a list holding exactly the pending scope once, compared as written with no
    /// trimming or lowercasing; any extra scope makes it false.
    /// </summary>
    public static bool IsSetupPending(IEnumerable<string> scopes) =>
        scopes.SequenceEqual([SetupPendingScope]);

    /// <summary>Returns the stable scope ceiling for the named user's effective role.</summary>
    public static IReadOnlyList<string> CeilingFor(User user)
    {
        ArgumentNullException.ThrowIfNull(user);
        // The role ceiling is normalized against itself, so implied scopes appear only if the role
        // already holds them.
        return Normalize(MobileAccessScopePolicy.ForUser(user), MobileAccessScopePolicy.ForUser(user));
    }

    public static IReadOnlyList<string> ForPreset(
        MobileDevicePermissionPreset preset,
        IEnumerable<string> ceiling,
        IEnumerable<string>? customScopes = null)
    {
        ArgumentNullException.ThrowIfNull(ceiling);
        // Materialized once because the ceiling is read again for every preset.
        var limit = ceiling.ToArray();

        return preset switch
        {
            MobileDevicePermissionPreset.Full => Normalize(limit, limit),
            MobileDevicePermissionPreset.Communications => Normalize(CommunicationScopes, limit),
            MobileDevicePermissionPreset.Scanner => Normalize(ScannerScopes, limit),
            _ => Normalize(customScopes ?? [], limit)
        };
    }

    public static IReadOnlyList<string> Normalize(IEnumerable<string> requestedScopes, IEnumerable<string> ceiling)
    {
        ArgumentNullException.ThrowIfNull(requestedScopes);
        ArgumentNullException.ThrowIfNull(ceiling);

        var rawScopes = requestedScopes.ToArray();
        // A pending-setup request bypasses the ceiling entirely and comes back unchanged.
        if (IsSetupPending(rawScopes))
        {
            return [SetupPendingScope];
        }

        // Ceiling entries get the same trim and lowercase as requests, so " Finance.Read" in
        // either list matches; blank entries are dropped.
        var allowed = ceiling
            .Select(NormalizeScope)
            .Where(scope => scope.Length > 0)
            .ToHashSet(StringComparer.Ordinal);
        var requested = rawScopes
            .Select(NormalizeScope)
            .Where(scope => scope.Length > 0 && allowed.Contains(scope))
            .ToHashSet(StringComparer.Ordinal);

        // School-wide status is non-personal; scope-scoped reads and actions need explicit candidate authority.
        if (allowed.Contains("school.summary.read"))
        {
            // Added whenever the ceiling allows it, even if not requested, so an empty custom list
            // with that ceiling still yields ["school.summary.read"].
            requested.Add("school.summary.read");
        }

        if (requested.Contains("candidate.contact.read") ||
            requested.Contains("candidate.contact.execute") ||
            requested.Contains("candidate.contact.write") ||
            requested.Contains("schedule.read") ||
            requested.Contains("finance.read"))
        {
            // Contact, schedule and finance scopes pull in the candidate read, but only when the
            // ceiling contains it; otherwise they stay without it.
            AddIfAllowed(requested, allowed, "candidate.all.read");
        }

        // Mirrors the system-client invariant: execute/write imply read, read does not imply either narrower action.
        if (requested.Contains("candidate.contact.execute") ||
            requested.Contains("candidate.contact.write"))
        {
            AddIfAllowed(requested, allowed, "candidate.contact.read");
        }

        // Known scopes keep the fixed contract order; unknown ones that survive the ceiling follow
        // in ordinal order, e.g. ["x.b", "finance.read", "x.a"] gives finance.read (with
        // candidate.all.read and school.summary.read ahead of it, if allowed), then x.a, x.b.
        return StableScopeOrder
            .Where(requested.Contains)
            .Concat(requested
                .Where(scope => !StableScopeOrder.Contains(scope, StringComparer.Ordinal))
                .OrderBy(scope => scope, StringComparer.Ordinal))
            .ToArray();
    }

    public static MobileDevicePermissionPreset DetectPreset(
        IEnumerable<string> scopes,
        IEnumerable<string> ceiling)
    {
        ArgumentNullException.ThrowIfNull(scopes);
        ArgumentNullException.ThrowIfNull(ceiling);
        var limit = ceiling.ToArray();
        var normalized = Normalize(scopes, limit);

        // Full is tested first, so when presets coincide (a ceiling of only the scanner scopes
        // makes Full and Scanner equal) the result is Full, never Scanner.
        if (SetEquals(normalized, ForPreset(MobileDevicePermissionPreset.Full, limit))) return MobileDevicePermissionPreset.Full;
        if (SetEquals(normalized, ForPreset(MobileDevicePermissionPreset.Communications, limit))) return MobileDevicePermissionPreset.Communications;
        if (SetEquals(normalized, ForPreset(MobileDevicePermissionPreset.Scanner, limit))) return MobileDevicePermissionPreset.Scanner;
        return MobileDevicePermissionPreset.Custom;
    }

    /// <summary>
    /// Returns the effective device scope set. A null authoritative device list means legacy unrestricted and
    /// therefore inherits the member ceiling; an explicit empty list remains empty.
    /// </summary>
    public static IReadOnlyList<string> EffectiveScopes(
        MobileTeamDeviceDescriptor device,
        IEnumerable<string> memberScopes)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(memberScopes);
        var ceiling = memberScopes.ToArray();
        return device.Scopes is null
            ? Normalize(ceiling, ceiling)
            : Normalize(device.Scopes, ceiling);
    }

    /// <summary>
    /// Returns true only when a mobile mutation confirms the exact authoritative scope contract. An empty expected
    /// set is invalid because absent device catalog metadata defaults to no access rather than device-wide access.
    /// </summary>
    public static bool MatchesAuthoritativeScopeConfirmation(
        IEnumerable<string> expectedScopes,
        IEnumerable<string>? confirmedScopes)
    {
        ArgumentNullException.ThrowIfNull(expectedScopes);
        // A missing confirmation never counts as a match.
        if (confirmedScopes is null) return false;

        var expected = expectedScopes
            .Select(NormalizeScope)
            .Where(scope => scope.Length > 0)
            .ToHashSet(StringComparer.Ordinal);
        var confirmed = confirmedScopes
            .Select(NormalizeScope)
            .Where(scope => scope.Length > 0)
            .ToHashSet(StringComparer.Ordinal);
        // An empty expected set never matches, even against an empty confirmation; duplicates and
        // case differences collapse before comparing.
        return expected.Count > 0 && expected.SetEquals(confirmed);
    }

    /// <summary>
    /// Validates the structured permission projection returned by the server-owned catalog. Candidate/contact
    /// convenience fields are derived from device scopes, so any divergent value is treated as an authority mismatch.
    /// </summary>
    public static bool MatchesAuthoritativePermissionProjection(
        IEnumerable<string> confirmedScopes,
        string? candidateAccess,
        bool canCall,
        bool canSms,
        bool canWhatsApp,
        bool canViewSchedule,
        string? scheduleAccess,
        bool canViewFinance,
        bool canCaptureDocuments)
    {
        ArgumentNullException.ThrowIfNull(confirmedScopes);
        var scopes = confirmedScopes
            .Select(NormalizeScope)
            .Where(scope => scope.Length > 0)
            .ToHashSet(StringComparer.Ordinal);

        var canExecuteContact = scopes.Contains("candidate.contact.execute");
        var canReadAllCandidates = scopes.Contains("candidate.all.read");
        var canReadSchedule = scopes.Contains("schedule.read");
        // Null or blank text fields never match, since the expected values are always
        // "all_active"/"none" or "all"/"none"; the comparison is case-sensitive after trimming.
        return string.Equals(
                (candidateAccess ?? string.Empty).Trim(),
                canReadAllCandidates ? "all_active" : "none",
                StringComparison.Ordinal) &&
               canCall == canExecuteContact &&
               canSms == canExecuteContact &&
               canWhatsApp == canExecuteContact &&
               canViewSchedule == canReadSchedule &&
               string.Equals(
                   (scheduleAccess ?? string.Empty).Trim(),
                   canReadSchedule ? "all" : "none",
                   StringComparison.Ordinal) &&
               canViewFinance == scopes.Contains("finance.read") &&
               canCaptureDocuments == scopes.Contains("document.capture.create");
    }

    private static void AddIfAllowed(ISet<string> requested, ISet<string> allowed, string scope)
    {
        if (allowed.Contains(scope)) requested.Add(scope);
    }

    private static bool SetEquals(IEnumerable<string> left, IEnumerable<string> right) =>
        left.ToHashSet(StringComparer.Ordinal).SetEquals(right);

    /// <summary>
    /// Null becomes empty, which every caller then filters out.
    /// </summary>
    private static string NormalizeScope(string? scope) => (scope ?? string.Empty).Trim().ToLowerInvariant();
}
