/*
 * Saves each user's keyboard shortcut changes as a JSON file named after the user id, and converts
 * WPF key presses into canonical gesture strings. Load turns the stored overrides into a
 * KeyboardShortcutProfile and falls back to a new profile when the file is missing or unreadable.
 * TrySave stores only editable catalog entries whose gesture differs from the catalog default.
 * FromInput builds the canonical "Ctrl+Alt+Shift+Win+Key" text, Display rewrites it with spaces
 * and symbols, and IsSafeEditableGesture rejects reserved keys before asking
 * KeyboardShortcutGesturePolicy.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Windows.Input;
using PribeVo.Core.Services;

namespace PribeVo.App.Services;

internal static class KeyboardShortcutPreferenceService
{
    private static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PribeVo", "keyboard-shortcuts");
    /// <summary>
    /// The Web defaults give camelCase property names and case-insensitive reading, so the file
    /// holds "version" and "overrides".
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public static KeyboardShortcutProfile Load(int userId)
    {
        try
        {
            var path = GetPath(userId);
            if (!File.Exists(path))
            {
                return new KeyboardShortcutProfile();
            }

            // Deserialize returns null for a JSON null document, and in that case the ?. passes
            // null Overrides on to FromOverrides.
            return KeyboardShortcutProfile.FromOverrides(JsonSerializer.Deserialize<ShortcutState>(File.ReadAllText(path), JsonOptions)?.Overrides);
        }
        catch
        {
            return new KeyboardShortcutProfile();
        }
    }

    public static bool TrySave(int userId, KeyboardShortcutProfile profile)
    {
        try
        {
            Directory.CreateDirectory(Folder);
            var path = GetPath(userId);
            var temporaryPath = path + ".tmp";
            // The comparison ignores case, so a gesture that differs from its default only in
            // letter case is not stored. A duplicate id would make ToDictionary throw, and the
            // catch turns that into false.
            var overrides = KeyboardShortcutCatalog.All
                .Where(item => item.IsEditable)
                .Where(item => !string.Equals(profile.GetGesture(item.Id), item.DefaultGesture, StringComparison.OrdinalIgnoreCase))
                .ToDictionary(item => item.Id, item => profile.GetGesture(item.Id), StringComparer.OrdinalIgnoreCase);
            // Version 1 is written here, but Load does not read it.
            File.WriteAllText(temporaryPath, JsonSerializer.Serialize(new ShortcutState(1, overrides), JsonOptions));
            File.Move(temporaryPath, path, overwrite: true);
            return true;
        }
        catch
        {
            return false;
        }
    }

    public static string FromInput(Key key, ModifierKeys modifiers)
    {
        // Keypad digits map to the main-row digit keys by their offset, for example NumPad5
        // becomes D5, and keypad plus and minus map to the OEM keys. As a result, both sources
        // produce the same gesture.
        key = key switch
        {
            >= Key.NumPad0 and <= Key.NumPad9 => Key.D0 + (key - Key.NumPad0),
            Key.OemPlus or Key.Add => Key.OemPlus,
            Key.OemMinus or Key.Subtract => Key.OemMinus,
            _ => key
        };
        // Dropping Shift here means Ctrl+Shift+OemPlus and Ctrl+OemPlus both give "Ctrl+Plus".
        if (key == Key.OemPlus && modifiers.HasFlag(ModifierKeys.Control))
        {
            modifiers &= ~ModifierKeys.Shift;
        }
        // Modifiers are added in a fixed order, so Shift+Ctrl+D1 always gives "Ctrl+Shift+1"
        // however it was pressed.
        var parts = new List<string>(4);
        if (modifiers.HasFlag(ModifierKeys.Control)) parts.Add("Ctrl");
        if (modifiers.HasFlag(ModifierKeys.Alt)) parts.Add("Alt");
        if (modifiers.HasFlag(ModifierKeys.Shift)) parts.Add("Shift");
        if (modifiers.HasFlag(ModifierKeys.Windows)) parts.Add("Win");
        parts.Add(KeyName(key));
        return string.Join('+', parts);
    }

    public static string Display(string canonicalGesture)
    {
        // The modifier prefixes are expanded first, so "Ctrl+Plus" becomes "Ctrl + Plus" and then
        // "Ctrl + +". Minus becomes a minus sign.
        return canonicalGesture
            .Replace("Ctrl+", "Ctrl + ", StringComparison.Ordinal)
            .Replace("Alt+", "Alt + ", StringComparison.Ordinal)
            .Replace("Shift+", "Shift + ", StringComparison.Ordinal)
            .Replace("Win+", "Win + ", StringComparison.Ordinal)
            .Replace("Comma", ",", StringComparison.Ordinal)
            .Replace("Plus", "+", StringComparison.Ordinal)
            .Replace("Minus", "−", StringComparison.Ordinal);
    }

    public static bool IsSafeEditableGesture(Key key, ModifierKeys modifiers)
    {
        // Rejects editing and arrow keys, bare modifier keys, the Apps key, any Windows-key
        // combination, and Alt+F4 only when Alt is the sole modifier. Ctrl+Alt+F4 passes this
        // check and goes to the policy.
        if (key is Key.None or Key.Back or Key.Tab or Key.Enter or Key.Escape or Key.Space or Key.Left or Key.Up or Key.Right or Key.Down or Key.Delete or
            Key.LWin or Key.RWin or Key.LeftShift or Key.RightShift or Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt ||
            key == Key.Apps || modifiers.HasFlag(ModifierKeys.Windows) ||
            (modifiers == ModifierKeys.Alt && key == Key.F4))
        {
            return false;
        }

        // The policy receives the canonical string, so keypad and main-row variants are judged the
        // same way.
        return KeyboardShortcutGesturePolicy.IsAllowed(FromInput(key, modifiers));
    }

    private static string KeyName(Key key) => key switch
    {
        >= Key.D0 and <= Key.D9 => ((int)key - (int)Key.D0).ToString(CultureInfo.InvariantCulture),
        Key.OemPlus => "Plus",
        Key.OemMinus => "Minus",
        Key.OemComma => "Comma",
        _ => key.ToString()
    };

    private static string GetPath(int userId) => Path.Combine(Folder, $"user-{userId}.json");

    private sealed record ShortcutState(int Version, Dictionary<string, string> Overrides);
}
