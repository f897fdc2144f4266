/*
 * Stores one OCR processing mode per user in a JSON object whose keys are user ids and whose
 * values are mode names. By default the file lives under local application data, and both Load and
 * Save accept another path. Load falls back to Automatic when the file or key is missing, when the
 * value does not parse, or when any exception occurs. Save reads the whole map, sets one entry and
 * writes the result through a temporary file; it ignores every error.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace PribeVo.App.Services;

internal static class OcrProcessingModePreferenceService
{
    private static readonly string PreferencesPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "PribeVo",
        "ocr-processing-preferences.json");

    public static OcrProcessingMode Load(int userId, string? preferencesPath = null)
    {
        try
        {
            var path = preferencesPath ?? PreferencesPath;
            if (!File.Exists(path)) return OcrProcessingMode.Automatic;
            var preferences = JsonSerializer.Deserialize<Dictionary<string, string>>(
                File.ReadAllText(path));
            // The invariant culture makes the key plain digits, such as "42", the same form that
            // Save writes.
            var key = userId.ToString(CultureInfo.InvariantCulture);
            return preferences is not null
                && preferences.TryGetValue(key, out var value)
                && Enum.TryParse<OcrProcessingMode>(value, ignoreCase: true, out var mode)
                    ? mode
                    : OcrProcessingMode.Automatic;
        }
        catch
        {
            return OcrProcessingMode.Automatic;
        }
    }

    public static void Save(
        int userId,
        OcrProcessingMode mode,
        string? preferencesPath = null)
    {
        // Values that name no member, for example an integer cast to the enum, are dropped without
        // writing anything.
        if (!Enum.IsDefined(mode)) return;
        try
        {
            var path = preferencesPath ?? PreferencesPath;
            // A file holding JSON null starts an empty map. Malformed JSON throws, and the catch
            // leaves the file untouched.
            var preferences = File.Exists(path)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path))
                    ?? new Dictionary<string, string>()
                : new Dictionary<string, string>();
            preferences[userId.ToString(CultureInfo.InvariantCulture)] = mode.ToString();
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Write to a temporary file first so a crash/power loss cannot
            // truncate the user's existing OCR preferences.
            var temporaryPath = path + ".tmp";
            File.WriteAllText(
                temporaryPath,
                JsonSerializer.Serialize(preferences));
            // Overwriting replaces the existing file in one move, so readers see either the old
            // map or the new one.
            File.Move(temporaryPath, path, overwrite: true);
        }
        catch
        {
            // Preferences are non-critical; OCR remains usable without them.
        }
    }

    /// <summary>
    /// Enum.TryParse also accepts numeric text such as "99", so IsDefined rejects numbers that name
    /// no member.
    /// </summary>
    public static bool TryParse(string? value, out OcrProcessingMode mode) =>
        Enum.TryParse(value, ignoreCase: true, out mode) && Enum.IsDefined(mode);
}
