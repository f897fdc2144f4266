/*
 * Immutable positional records that carry read-only snapshots of receipts, finance totals,
 * lessons, exams and instructors, with value equality and no behaviour of their own.
 */
using System;
using System.Collections.Generic;

namespace PribeVo.Data.Mobile;

public sealed record MobileFinanceReceiptSnapshot(
    DateTime PaidOnUtc,
    decimal Amount,
    string Method);

/// <summary>
/// TotalReceived is stored as given, not summed from Receipts, so the two agree only if the
/// producer keeps them in step.
/// </summary>
public sealed record MobileFinanceSnapshot(
    decimal TotalReceived,
    IReadOnlyList<MobileFinanceReceiptSnapshot> Receipts);

/// <summary>
/// Each id travels with a display name or label, so it can be shown without resolving the id.
/// </summary>
public sealed record MobileLessonSnapshot(
    string Id,
    string CandidateId,
    string CandidateName,
    string InstructorId,
    string InstructorName,
    string VehicleId,
    string VehicleLabel,
    string Type,
    string Status,
    DateTime StartsOnUtc,
    DateTime EndsOnUtc);

public sealed record MobileExamSnapshot(
    string Id,
    string CandidateId,
    string CandidateName,
    string Type,
    string Status,
    DateTime StartsOnUtc,
    string Location);

public sealed record MobileInstructorSnapshot(
    string Id,
    string DisplayName,
    string Phone,
    string Status);
