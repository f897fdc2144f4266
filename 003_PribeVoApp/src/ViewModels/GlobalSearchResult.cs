/*
 * Immutable record for one global search hit, with its module, entity id, icon, display text and
 * navigation query.
 */
namespace PribeVo.App.ViewModels;

/// <summary>
/// Equality compares all fields; IsArchived is false when omitted.
/// </summary>
public sealed record GlobalSearchResult(
    string ModuleKey,
    int EntityId,
    MaterialDesignThemes.Wpf.PackIconKind Icon,
    string Title,
    string Subtitle,
    string Category,
    string NavigationQuery,
    bool IsArchived = false);
