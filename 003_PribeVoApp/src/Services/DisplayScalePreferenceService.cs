/*
 * Stores one display-size mode per user id in a JSON dictionary keyed by the id's invariant
 * string, so 42 becomes "42". Load falls back to automatic mode when the file or key is missing,
 * the value is unsupported, or any read error occurs. Save ignores modes outside the supported
 * list.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace PribeVo.App.Services;

/// <summary>
/// Non-secret, per-user workstation display-size preference, stored in a
/// local JSON file keyed by user id.
/// </summary>
internal static class DisplayScalePreferenceService
{
    public const string AutomaticMode = "auto";
    private static readonly string PreferencesPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "PribeVo", "display-scale-preferences.json");

    private static readonly HashSet<string> SupportedModes =
        new(["auto", "85", "90", "100", "110", "125"], StringComparer.Ordinal);

    public static string Load(int userId)
    {
        try
        {
            if (!File.Exists(PreferencesPath)) return AutomaticMode;
            var preferences = JsonSerializer.Deserialize<Dictionary<string, string>>(
                File.ReadAllText(PreferencesPath));
            var key = userId.ToString(CultureInfo.InvariantCulture);
            return preferences is not null
                   && preferences.TryGetValue(key, out var mode)
                   && IsSupported(mode)
                       ? mode
                       : AutomaticMode;
        }
        catch
        {
            return AutomaticMode;
        }
    }

    public static void Save(int userId, string mode)
    {
        if (!IsSupported(mode)) return;
        try
        {
            var preferences = new Dictionary<string, string>();
            if (File.Exists(PreferencesPath))
                preferences = JsonSerializer.Deserialize<Dictionary<string, string>>(
                    File.ReadAllText(PreferencesPath)) ?? preferences;
            preferences[userId.ToString(CultureInfo.InvariantCulture)] = mode;
            Directory.CreateDirectory(Path.GetDirectoryName(PreferencesPath)!);
            // Writing to a temporary file and then moving it over the target keeps the previous
            // file whole if the write fails partway.
            var temp = PreferencesPath + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(preferences));
            File.Move(temp, PreferencesPath, overwrite: true);
        }
        catch
        {
            // Display preferences are support metadata; a transient filesystem
            // problem must never block work or sign-in.
        }
    }

    public static bool IsSupported(string? mode)
        => !string.IsNullOrWhiteSpace(mode) && SupportedModes.Contains(mode);
}
