/*
 * Declares two immutable records carrying data: public timeline entries with icon, text,
 * timestamp, color strings and category, and internal journey stages.
 */
using PribeVo.App.Services;
using MaterialDesignThemes.Wpf;

namespace PribeVo.App.ViewModels;

public sealed record StudentTimelineItem(PackIconKind Icon, string Title, string Subtitle, DateTime When, string Background, string Foreground, string Category);

/// <summary>
/// When may be null, so a stage can lack a date; callers may omit ResultExamType, which is then
/// null.
/// </summary>
internal sealed record JourneyStageDefinition(
    PackIconKind Icon,
    string Title,
    string Detail,
    bool IsCompleted,
    DateTime? When,
    string? ResultExamType = null);
