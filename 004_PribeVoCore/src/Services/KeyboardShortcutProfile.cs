/*
 * Holds the current gesture for every catalog action, starting from the catalog defaults. An
 * editable action may take only an allowed gesture that no other action holds. Rebinding and
 * resetting both check the map for conflicts before they write. FromOverrides rebuilds a profile
 * by replaying TryRebind for each stored override and keeps the default wherever an override
 * fails.
 */
namespace PribeVo.Core.Services;

/// <summary>
/// Pure desired keyboard-shortcut mappings. The profile is the complete source
/// of truth and can represent its default state without requiring a preference
/// entry per action. It never consults the runtime WPF input system.
/// </summary>
public sealed class KeyboardShortcutProfile
{
    /// <summary>
    /// Every catalog id is present from construction, and ids compare without regard to case.
    /// </summary>
    private readonly Dictionary<string, string> _gestures = KeyboardShortcutCatalog.All.ToDictionary(
        item => item.Id,
        item => item.DefaultGesture,
        StringComparer.OrdinalIgnoreCase);

    public IReadOnlyDictionary<string, string> Gestures => _gestures;

    public string GetGesture(string actionId)
    {
        // An unknown id throws instead of yielding a default.
        var definition = KeyboardShortcutCatalog.Find(actionId)
            ?? throw new ArgumentOutOfRangeException(nameof(actionId));
        return _gestures.TryGetValue(definition.Id, out var gesture) ? gesture : definition.DefaultGesture;
    }

    public string? Resolve(string canonicalGesture)
    {
        canonicalGesture = KeyboardShortcutGesturePolicy.Normalize(canonicalGesture);
        if (string.IsNullOrWhiteSpace(canonicalGesture))
        {
            return null;
        }

        // Yields the matching action id, or null when none matches, because the default pair has a
        // null Key.
        return _gestures.FirstOrDefault(item => string.Equals(
            item.Value,
            canonicalGesture,
            StringComparison.OrdinalIgnoreCase)).Key;
    }

    public bool TryRebind(string actionId, string canonicalGesture, out string error)
    {
        // Checks run in a fixed order and only the first failure is reported: unknown_action,
        // fixed_action, invalid_gesture, then gesture_conflict.
        error = string.Empty;
        var definition = KeyboardShortcutCatalog.Find(actionId);
        if (definition is null)
        {
            error = "unknown_action";
            return false;
        }

        if (!definition.IsEditable)
        {
            error = "fixed_action";
            return false;
        }

        canonicalGesture = KeyboardShortcutGesturePolicy.Normalize(canonicalGesture);
        if (!KeyboardShortcutGesturePolicy.IsAllowed(canonicalGesture))
        {
            error = "invalid_gesture";
            return false;
        }

        // The action's own entry is excluded, so rebinding an action to the gesture it already
        // holds succeeds.
        var current = _gestures.FirstOrDefault(item =>
            !string.Equals(item.Key, definition.Id, StringComparison.OrdinalIgnoreCase)
            && string.Equals(
                item.Value,
                canonicalGesture,
                StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrWhiteSpace(current.Key))
        {
            error = "gesture_conflict";
            return false;
        }

        _gestures[definition.Id] = canonicalGesture;
        return true;
    }

    public bool TryReset(string actionId, out string error)
    {
        error = string.Empty;
        var definition = KeyboardShortcutCatalog.Find(actionId);
        if (definition is null)
        {
            error = "unknown_action";
            return false;
        }

        // Does not check IsEditable. It fails if another action currently holds this action's
        // default, and the map is then left unchanged.
        var current = _gestures.FirstOrDefault(item =>
            !string.Equals(item.Key, definition.Id, StringComparison.OrdinalIgnoreCase)
            && string.Equals(
                item.Value,
                definition.DefaultGesture,
                StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrWhiteSpace(current.Key))
        {
            error = "gesture_conflict";
            return false;
        }

        _gestures[definition.Id] = definition.DefaultGesture;
        return true;
    }

    public void Reset(string actionId)
    {
        _ = TryReset(actionId, out _);
    }

    /// <summary>
    /// Restores every default in one pass with no conflict check, since all rebound gestures are
    /// replaced together.
    /// </summary>
    public void ResetAll()
    {
        foreach (var definition in KeyboardShortcutCatalog.All)
        {
            _gestures[definition.Id] = definition.DefaultGesture;
        }
    }

    public static KeyboardShortcutProfile FromOverrides(
        IReadOnlyDictionary<string, string>? overrides)
    {
        var profile = new KeyboardShortcutProfile();
        if (overrides is null)
        {
            return profile;
        }

        // Applied in catalog order and to editable actions only. A refused override leaves the
        // default, including one that collides with a default or with an earlier override already
        // in the map. Override keys that are not catalog ids are never looked up.
        foreach (var definition in KeyboardShortcutCatalog.All.Where(item => item.IsEditable))
        {
            if (overrides.TryGetValue(definition.Id, out var gesture))
            {
                profile.TryRebind(definition.Id, gesture, out _);
            }
        }

        return profile;
    }
}
