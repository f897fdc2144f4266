/*
 * Immutable records that carry ready-to-show report data for metric cards, breakdown rows,
 * upcoming entries and payment aging buckets, with colours held as brush strings.
 */
using System;
using MaterialDesignThemes.Wpf;

namespace PribeVo.App.ViewModels;

public sealed record ReportMetricItem(PackIconKind Icon, string Title, string Value, string Detail, string AccentBrush, string BackgroundBrush);

/// <summary>
/// Share is a plain double that nothing here bounds or normalizes.
/// </summary>
public sealed record ReportBreakdownItem(string Title, string Subtitle, string Value, double Share, string AccentBrush);

/// <summary>
/// Date stays a DateTime rather than preformatted text.
/// </summary>
public sealed record ReportUpcomingItem(PackIconKind Icon, string KindLabel, DateTime Date, string Title, string Subtitle, string AccentBrush, string BackgroundBrush);

public sealed record PaymentAgingBucketItem(string Title, string CountText, string AmountText, string AccentBrush, string BackgroundBrush);
