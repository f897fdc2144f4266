/*
 * Display models for the audit log: AuditLogItem wraps one AuditLog entry with preformatted texts,
 * a tone and an icon, and AuditLogDayGroup gathers items under a date and label.
 */
using MaterialDesignThemes.Wpf;
using PribeVo.Core.Models;

namespace PribeVo.App.ViewModels;

public sealed class AuditLogItem
{
    public required AuditLog Log { get; init; }

    public required string Title { get; init; }

    public required string Description { get; init; }

    public required string Area { get; init; }

    public required string UserLabel { get; init; }

    public required string CreatedDate { get; init; }

    public required string CreatedTime { get; init; }

    public required string ActionTone { get; init; }

    public PackIconKind Icon { get; init; }

    /// <summary>
    /// Formatted straight from Log.CreatedAt as day/month/year with a 24-hour clock, separate from
    /// the precomputed date and time strings.
    /// </summary>
    public string CreatedAtText => Log.CreatedAt.ToString("dd/MM/yyyy HH:mm");
}

public sealed class AuditLogDayGroup
{
    public required DateTime Date { get; init; }

    public required string Label { get; init; }

    public required IReadOnlyList<AuditLogItem> Items { get; init; }

    public int Count => Items.Count;
}
