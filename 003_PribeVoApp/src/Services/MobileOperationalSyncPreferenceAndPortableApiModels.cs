/*
 * Keeps a per-user on/off flag for mobile read sync as a small text file, and declares the result
 * records and exception used for mobile routing and team permission changes. Load and Save share
 * only the file path and never throw.
 */
using PribeVo.Core.Services;

namespace PribeVo.App.Services;

public static class MobileOperationalSyncPreferenceService
{
    private static readonly string PreferencePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "PribeVo",
        "mobile-read-sync-enabled.txt");

    public static bool Load()
    {
        // Any read error counts as disabled, and so does any content other than "true" in any
        // letter case after trimming, so " TRUE\n" loads as enabled.
        try { return File.Exists(PreferencePath) && string.Equals(File.ReadAllText(PreferencePath).Trim(), "true", StringComparison.OrdinalIgnoreCase); }
        catch { return false; }
    }

    public static void Save(bool enabled)
    {
        // Any failure is swallowed, and the previous value, if any, stays in effect.
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PreferencePath)!);
            // The value is written to a sibling temp file and then moved over the real one with
            // overwrite, so Load never reads a half-written file.
            var temp = PreferencePath + ".tmp";
            File.WriteAllText(temp, enabled ? "true" : "false", System.Text.Encoding.UTF8);
            File.Move(temp, PreferencePath, true);
        }
        catch { }
    }
}

internal sealed record MobileRoutingDiscovery(bool EndpointAvailable, IReadOnlyList<MobileCommunicationTarget> Targets, string? Message);

internal sealed record MobileDocumentCapturePermissionResult(
    bool Changed,
    bool RePairRequired,
    MobileTeamMemberDescriptor Member);

internal sealed record MobileMemberPermissionUpdateResult(
    bool Changed,
    bool ReAuthenticationRequired,
    MobileTeamMemberDescriptor Member);

internal sealed record MobileDevicePermissionUpdateResult(
    bool Changed,
    bool ReAuthenticationRequired,
    MobileTeamDeviceDescriptor Device);

internal sealed class MobileTeamAccessException : Exception
{
    /// <summary>
    /// The code is kept apart from the message so callers can act on it.
    /// </summary>
    public MobileTeamAccessException(string code, string message) : base(message)
    {
        Code = code;
    }

    public string Code { get; }
}
