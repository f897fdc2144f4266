/*
 * Keeps one display-scale choice, stored as a percentage string, for each user and form in a
 * single JSON file under local application data. The file is keyed first by the user id as text,
 * then by a lower-case form key. The public Load, Save and ResetAll methods forward to internal
 * overloads that take the file path. Each of those reads the whole file inside one shared lock,
 * and the writers rewrite the whole file through a temporary copy. Bad user ids, form keys, modes
 * or paths make Load return "100" and make the writers do nothing, and file errors are swallowed.
 * ToScale turns a mode into a multiplier.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace PribeVo.App.Services;

internal static class FormDisplayScalePreferenceService
{
    /// <summary>
    /// Returned whenever nothing valid is stored, and written for every form by ResetAll. It is
    /// also listed in ModeValues, so it passes IsSupportedMode.
    /// </summary>
    public const string DefaultMode = "100";

    public const string StudentsFormKey = "students";
    public const string LessonsFormKey = "lessons";
    public const string ExamsFormKey = "exams";
    public const string ExpensesFormKey = "expenses";
    public const string InstructorsFormKey = "instructors";
    public const string PaymentsFormKey = "payments";
    public const string PermitsFormKey = "permits";
    public const string VehiclesFormKey = "vehicles";

    private static readonly string PreferencesPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "PribeVo",
        "form-display-scale-preferences.json");

    /// <summary>
    /// TryNormalizeFormKey lower-cases its input before looking it up, so every entry here must
    /// stay lower-case or it could never be matched.
    /// </summary>
    private static readonly IReadOnlyList<string> FormKeyValues = Array.AsReadOnly(
    [
        StudentsFormKey,
        LessonsFormKey,
        ExamsFormKey,
        ExpensesFormKey,
        InstructorsFormKey,
        PaymentsFormKey,
        PermitsFormKey,
        VehiclesFormKey
    ]);

    /// <summary>
    /// ToScale parses these with NumberStyles.None, so each entry must be a plain unsigned integer.
    /// </summary>
    private static readonly IReadOnlyList<string> ModeValues = Array.AsReadOnly(["85", "90", "100", "110", "125"]);
    private static readonly HashSet<string> SupportedFormKeySet = new(FormKeyValues, StringComparer.Ordinal);
    private static readonly HashSet<string> SupportedModeSet = new(ModeValues, StringComparer.Ordinal);
    /// <summary>
    /// A lock on this object orders reads and writes only within this process.
    /// </summary>
    private static readonly object FileGate = new();

    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true
    };

    public static IReadOnlyList<string> SupportedFormKeys => FormKeyValues;
    public static IReadOnlyList<string> SupportedModes => ModeValues;

    public static string Load(int userId, string formKey)
        => Load(userId, formKey, PreferencesPath);

    public static void Save(int userId, string formKey, string mode)
        => Save(userId, formKey, mode, PreferencesPath);

    public static void ResetAll(int userId)
        => ResetAll(userId, PreferencesPath);

    public static bool IsSupportedFormKey(string formKey)
        => TryNormalizeFormKey(formKey, out _);

    /// <summary>
    /// The mode is trimmed before the lookup, and a null or blank mode is rejected before Trim is
    /// reached.
    /// </summary>
    public static bool IsSupportedMode(string mode)
        => !string.IsNullOrWhiteSpace(mode) && SupportedModeSet.Contains(mode.Trim());

    public static double ToScale(string mode)
    {
        // For example, "125" passes both checks and gives 1.25, while "150" is not supported and
        // gives 1.0.
        return IsSupportedMode(mode) && int.TryParse(mode, NumberStyles.None, CultureInfo.InvariantCulture, out var percent)
            ? percent / 100.0
            : 1.0;
    }

    internal static string Load(int userId, string formKey, string preferencesPath)
    {
        if (userId <= 0 || !TryNormalizeFormKey(formKey, out var normalizedFormKey) || string.IsNullOrWhiteSpace(preferencesPath))
        {
            return DefaultMode;
        }

        lock (FileGate)
        {
            var preferences = ReadPreferences(preferencesPath);
            // JSON object keys are strings, so the user id is written with the invariant culture,
            // and Save and ResetAll must build the key the same way.
            var userKey = userId.ToString(CultureInfo.InvariantCulture);
            // The stored value is checked again because the file may hold a value outside
            // ModeValues; the trimmed value is returned.
            return preferences.TryGetValue(userKey, out var formPreferences) &&
                   formPreferences.TryGetValue(normalizedFormKey, out var mode) &&
                   IsSupportedMode(mode)
                ? mode.Trim()
                : DefaultMode;
        }
    }

    internal static void Save(int userId, string formKey, string mode, string preferencesPath)
    {
        if (userId <= 0 ||
            !TryNormalizeFormKey(formKey, out var normalizedFormKey) ||
            !IsSupportedMode(mode) ||
            string.IsNullOrWhiteSpace(preferencesPath))
        {
            return;
        }

        lock (FileGate)
        {
            // The JSON goes to a sibling ".tmp" file first and is then moved over the target, so a
            // failed write leaves the earlier file in place rather than a partial one.
            var temporaryPath = preferencesPath + ".tmp";

            try
            {
                // ReadPreferences returns an empty map when the file is missing or unreadable, and
                // the rewrite then starts from that empty map.
                var preferences = ReadPreferences(preferencesPath);
                var userKey = userId.ToString(CultureInfo.InvariantCulture);
                if (!preferences.TryGetValue(userKey, out var formPreferences))
                {
                    formPreferences = new Dictionary<string, string>(StringComparer.Ordinal);
                    preferences[userKey] = formPreferences;
                }

                formPreferences[normalizedFormKey] = mode.Trim();
                // The PribeVo folder may not exist before the first save; this call does nothing
                // when the folder already exists.
                Directory.CreateDirectory(Path.GetDirectoryName(preferencesPath)!);

                File.WriteAllText(temporaryPath, JsonSerializer.Serialize(preferences, SerializerOptions));
                File.Move(temporaryPath, preferencesPath, overwrite: true);
            }
            catch
            {
            }
            finally
            {
                // This runs whether the write worked or not. After a successful Move the temporary
                // file is gone, so it only removes leftovers from a failed write, and its own
                // errors are ignored.
                try
                {
                    if (File.Exists(temporaryPath))
                    {
                        File.Delete(temporaryPath);
                    }
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// Writes "100" for every known form rather than removing the user's entry. Load then returns
    /// the default for each form, and other users' entries are rewritten unchanged.
    /// </summary>
    internal static void ResetAll(int userId, string preferencesPath)
    {
        if (userId <= 0 || string.IsNullOrWhiteSpace(preferencesPath))
        {
            return;
        }

        lock (FileGate)
        {
            var temporaryPath = preferencesPath + ".tmp";
            try
            {
                var preferences = ReadPreferences(preferencesPath);
                var userKey = userId.ToString(CultureInfo.InvariantCulture);
                if (!preferences.TryGetValue(userKey, out var formPreferences))
                {
                    formPreferences = new Dictionary<string, string>(StringComparer.Ordinal);
                    preferences[userKey] = formPreferences;
                }

                foreach (var formKey in FormKeyValues)
                {
                    formPreferences[formKey] = DefaultMode;
                }

                Directory.CreateDirectory(Path.GetDirectoryName(preferencesPath)!);

                File.WriteAllText(temporaryPath, JsonSerializer.Serialize(preferences, SerializerOptions));
                File.Move(temporaryPath, preferencesPath, overwrite: true);
            }
            catch
            {
            }
            finally
            {
                try
                {
                    if (File.Exists(temporaryPath))
                    {
                        File.Delete(temporaryPath);
                    }
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// Any exception, such as a permission error or malformed JSON, gives an empty map, and so does
    /// a file holding JSON null (through the ?? fallback), so callers never see read errors.
    /// </summary>
    private static Dictionary<string, Dictionary<string, string>> ReadPreferences(string preferencesPath)
    {
        try
        {
            if (!File.Exists(preferencesPath))
            {
                return new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
            }

            return JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(preferencesPath)) ??
                   new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
        }
        catch
        {
            return new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
        }
    }

    /// <summary>
    /// A null key becomes the empty string, which is not in the set. " Students " becomes
    /// "students" and matches.
    /// </summary>
    private static bool TryNormalizeFormKey(string formKey, out string normalizedFormKey)
    {
        normalizedFormKey = formKey?.Trim().ToLowerInvariant() ?? string.Empty;
        return SupportedFormKeySet.Contains(normalizedFormKey);
    }
}
