/*
 * Describes one catalog shortcut; shell handling defaults to true.
 */
namespace PribeVo.Core.Services;

public sealed record KeyboardShortcutDefinition(
    string Id,
    string DefaultGesture,
    string LabelKey,
    string GroupKey,
    bool IsEditable,
    bool IsHandledByShell = true);
