/*
 * Turns free-form gesture text such as "shift + ctrl + a" into one canonical spelling, and decides
 * whether a gesture may be bound to an action. Normalize checks the modifier syntax and emits
 * modifiers in a fixed order. IsAllowed normalizes its input again before applying the reserved
 * list and the key and modifier rules, so callers may pass raw or canonical text to either method.
 */
namespace PribeVo.Core.Services;

/// <summary>
/// Canonical, toolkit-independent parsing and validation for rebindable
/// keyboard gestures. Platform adapters may translate these tokens into native
/// input machinery, but this policy owns the portable invariants.
/// </summary>
public static class KeyboardShortcutGesturePolicy
{
    /// <summary>
    /// Matched after normalization and without regard to case, so "ctrl+c" is refused as Ctrl+C;
    /// entries use the canonical modifier order so they can equal Normalize output.
    /// </summary>
    private static readonly HashSet<string> ReservedEditingGestures = new(
        StringComparer.OrdinalIgnoreCase)
    {
        "Ctrl+A",
        "Ctrl+C",
        "Ctrl+V",
        "Ctrl+X",
        "Ctrl+Z",
        "Ctrl+Y",
        "Ctrl+Insert",
        "Shift+Insert",
        "Shift+Delete",
        "Alt+F4",
        "Enter",
        "Escape",
        "Tab",
        "Delete",
        "Back",
        "Space",
        "Left",
        "Right",
        "Up",
        "Down",
        "Apps",
        "Shift+F10"
    };

    /// <summary>
    /// Defines both which tokens count as modifiers and the order they are emitted in.
    /// </summary>
    private static readonly string[] ModifierOrder = ["Ctrl", "Alt", "Shift"];

    public static string Normalize(string? gesture)
    {
        if (string.IsNullOrWhiteSpace(gesture))
        {
            return string.Empty;
        }

        // Empty segments are dropped, so "Ctrl++" becomes just "Ctrl"; a plus key has to be
        // spelled "Plus".
        var parts = gesture.Split(
            '+',
            StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
        {
            return string.Empty;
        }

        var modifiers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var index = 0;
        // Every part except the last must be a known modifier that has not appeared yet; an
        // unknown token like "Win" or a repeat like "Ctrl+ctrl" empties the whole gesture.
        for (; index < parts.Length - 1; index++)
        {
            var modifier = ModifierOrder.FirstOrDefault(item =>
                item.Equals(parts[index], StringComparison.OrdinalIgnoreCase));
            if (modifier is null || !modifiers.Add(modifier))
            {
                return string.Empty;
            }
        }

        var key = parts[^1];
        // Named punctuation gets fixed casing and a single character is upper-cased; only a
        // lowercase 'f' prefix followed by a number is rewritten, so "f05" becomes "F5", while
        // "F5" passes through as typed.
        key = key.Equals("comma", StringComparison.OrdinalIgnoreCase)
            ? "Comma"
            : key.Equals("plus", StringComparison.OrdinalIgnoreCase)
                ? "Plus"
                : key.Equals("minus", StringComparison.OrdinalIgnoreCase)
                    ? "Minus"
                    : key.Length == 1
                    ? key.ToUpperInvariant()
                    : key.StartsWith('f') && int.TryParse(key[1..], out var functionNumber)
                        ? $"F{functionNumber}"
                        : key;

        // Shift+Equal is the common us-keyboard encoding of Plus. Normalize that
        // unambiguous variant while preserving other non-Ctrl Shift chords.
        if (key == "Plus" && modifiers.Contains("Ctrl"))
        {
            modifiers.Remove("Shift");
        }

        // Output follows ModifierOrder, not input order: "shift+ctrl+a" becomes "Ctrl+Shift+A".
        return string.Join('+', ModifierOrder.Where(modifiers.Contains).Append(key));
    }

    public static bool IsAllowed(string? canonicalGesture)
    {
        // Bad syntax normalizes to empty and is refused here.
        canonicalGesture = Normalize(canonicalGesture);
        if (string.IsNullOrWhiteSpace(canonicalGesture)
            || ReservedEditingGestures.Contains(canonicalGesture))
        {
            return false;
        }

        var parts = canonicalGesture.Split(
            '+',
            StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length is < 1 or > 4)
        {
            return false;
        }

        var modifiers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var index = 0; index < parts.Length - 1; index++)
        {
            if (!ModifierOrder.Any(item => item.Equals(parts[index], StringComparison.OrdinalIgnoreCase))
                || !modifiers.Add(parts[index]))
            {
                return false;
            }
        }

        // AltGr commonly transports Alt+Ctrl on Windows. Such a layer chord is
        // not a portable, unambiguous application shortcut.
        if (modifiers.Contains("Ctrl") && modifiers.Contains("Alt"))
        {
            return false;
        }

        var key = parts[^1];
        if (string.IsNullOrWhiteSpace(key) || key.Equals("Win", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Only F2 through F12 qualify; F1 falls through and is refused.
        var isFunctionKey = key.Length >= 2
            && key[0] == 'F'
            && int.TryParse(key[1..], out var functionNumber)
            && functionNumber is >= 2 and <= 12;
        var isCharacterKey = key.Length == 1 && char.IsLetterOrDigit(key[0]);
        var isSafePunctuationKey = key.Equals("Comma", StringComparison.OrdinalIgnoreCase)
            || key.Equals("Plus", StringComparison.OrdinalIgnoreCase)
            || key.Equals("Minus", StringComparison.OrdinalIgnoreCase);

        // A function key may stand alone, but a letter, digit or named punctuation key needs a
        // modifier: "F5" and "Ctrl+K" pass, "K" does not.
        return isFunctionKey || isCharacterKey || isSafePunctuationKey
            ? modifiers.Count > 0 || isFunctionKey
            : false;
    }
}
