/*
 * A category value with its display label and description; Fallback uses the raw value for all
 * three.
 */
namespace PribeVo.App.ViewModels;

public sealed record PermitCategoryChoiceOption(string Value, string Label, string Description)
{
    public static PermitCategoryChoiceOption Fallback(string category) => new(category, category, category);
}
