/*
 * Immutable records that carry one financial report: its period, revenue and expense totals,
 * candidate and schedule counts, and lists of metrics and breakdowns under the Pdf namespace.
 */
using System;
using System.Collections.Generic;

namespace PribeVo.App.Services.Pdf;

/// <summary>
/// As a positional record it has value equality, but the list properties compare by reference, so
/// two snapshots with equal contents but different list instances are unequal.
/// </summary>
public sealed record FinancialReportSnapshot(
    DateTime GeneratedAt,
    DateTime PeriodStart,
    DateTime PeriodEnd,
    string PeriodLabel,
    decimal TotalRevenue,
    decimal CurrentMonthRevenue,
    decimal CurrentMonthExpenses,
    decimal CurrentMonthNet,
    decimal PendingBalances,
    int TotalCandidates,
    int ActiveCandidates,
    int UpcomingLessons,
    int UpcomingExams,
    IReadOnlyList<FinancialReportMetric> Metrics,
    IReadOnlyList<FinancialReportBreakdown> PermitBreakdown,
    IReadOnlyList<FinancialReportBreakdown> ExpenseBreakdown,
    IReadOnlyList<FinancialReportBreakdown> PaymentStatusBreakdown,
    IReadOnlyList<FinancialReportBreakdown> PaymentAgingBuckets,
    IReadOnlyList<FinancialReportPaymentAgingCandidate> PaymentAgingCandidates,
    IReadOnlyList<FinancialReportUpcomingItem> UpcomingItems);

/// <summary>
/// Value is stored as text, so any number or currency formatting has to be done before a metric is
/// built.
/// </summary>
public sealed record FinancialReportMetric(string Title, string Value, string Detail);
