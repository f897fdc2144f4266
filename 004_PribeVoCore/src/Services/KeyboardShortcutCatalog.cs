/*
 * Holds the fixed table of keyboard shortcuts; each entry pairs a stable id with a default
 * gesture, resource keys for its label and group, and two flags. Find looks up one entry by id,
 * ignoring case, and returns null when no id matches. The tests check that ids stay unique, so a
 * lookup can never be shadowed by an earlier duplicate.
 */
namespace PribeVo.Core.Services;

public static class KeyboardShortcutCatalog
{
    /// <summary>
    /// A linear scan that returns the first match; if two entries shared an id, the later one could
    /// never be found.
    /// </summary>
    public static KeyboardShortcutDefinition? Find(string id)
    {
        return All.FirstOrDefault(item => string.Equals(item.Id, id, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Built once, on first use of the class. The navigation entries map Alt+1 to Alt+9 in the
    /// order the screens are listed. The last two flags are IsEditable and IsHandledByShell. Select
    /// all, copy, context actions, open and delete are marked as neither editable nor handled by
    /// the shell. Search, guide and the scale entries are handled by the shell but cannot be
    /// edited.
    /// </summary>
    public static IReadOnlyList<KeyboardShortcutDefinition> All { get; } =
    [
        new KeyboardShortcutDefinition("navigate.dashboard", "Alt+1", "Dashboard", "KeyboardShortcutsNavigation", true, true),
        new KeyboardShortcutDefinition("navigate.actioncenter", "Alt+2", "ActionCenter", "KeyboardShortcutsNavigation", true, true),
        new KeyboardShortcutDefinition("navigate.students", "Alt+3", "Students", "KeyboardShortcutsNavigation", true, true),
        new KeyboardShortcutDefinition("navigate.dossiers", "Alt+4", "Dossiers", "KeyboardShortcutsNavigation", true, true),
        new KeyboardShortcutDefinition("navigate.instructors", "Alt+5", "Instructors", "KeyboardShortcutsNavigation", true, true),
        new KeyboardShortcutDefinition("navigate.lessons", "Alt+6", "Lessons", "KeyboardShortcutsNavigation", true, true),
        new KeyboardShortcutDefinition("navigate.payments", "Alt+7", "Payments", "KeyboardShortcutsNavigation", true, true),
        new KeyboardShortcutDefinition("navigate.exams", "Alt+8", "Exams", "KeyboardShortcutsNavigation", true, true),
        new KeyboardShortcutDefinition("navigate.vehicles", "Alt+9", "Vehicles", "KeyboardShortcutsNavigation", true, true),
        new KeyboardShortcutDefinition("search", "Ctrl+K", "GlobalSearchTitle", "KeyboardShortcutsActions", false, true),
        new KeyboardShortcutDefinition("new", "Ctrl+N", "KeyboardShortcutNew", "KeyboardShortcutsActions", true, true),
        new KeyboardShortcutDefinition("refresh", "F5", "KeyboardShortcutRefresh", "KeyboardShortcutsActions", true, true),
        new KeyboardShortcutDefinition("settings", "Ctrl+Comma", "Settings", "KeyboardShortcutsActions", true, true),
        new KeyboardShortcutDefinition("selectall", "Ctrl+A", "KeyboardShortcutSelectAll", "KeyboardShortcutsActions", false, false),
        new KeyboardShortcutDefinition("copy", "Ctrl+C", "KeyboardShortcutCopy", "KeyboardShortcutsActions", false, false),
        new KeyboardShortcutDefinition("context", "Shift+F10", "KeyboardShortcutContextActions", "KeyboardShortcutsActions", false, false),
        new KeyboardShortcutDefinition("open", "Enter", "KeyboardShortcutOpen", "KeyboardShortcutsActions", false, false),
        new KeyboardShortcutDefinition("delete", "Delete", "KeyboardShortcutDelete", "KeyboardShortcutsActions", false, false),
        new KeyboardShortcutDefinition("guide", "F1", "KeyboardShortcutShowGuide", "KeyboardShortcutsActions", false, true),
        new KeyboardShortcutDefinition("scale.up", "Ctrl+Plus", "KeyboardShortcutScaleUp", "KeyboardShortcutsDisplay", false, true),
        new KeyboardShortcutDefinition("scale.down", "Ctrl+Minus", "KeyboardShortcutScaleDown", "KeyboardShortcutsDisplay", false, true),
        new KeyboardShortcutDefinition("scale.reset", "Ctrl+0", "KeyboardShortcutScaleReset", "KeyboardShortcutsDisplay", false, true)
    ];
}
