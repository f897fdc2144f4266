/*
 * Immutable record pairing a student with preformatted display text and brush values for one
 * payment-aging candidate entry.
 */
using PribeVo.Core.Models;

namespace PribeVo.App.ViewModels;

/// <summary>
/// Value equality spans every parameter, including Student.
/// </summary>
public sealed record PaymentAgingCandidateItem(
    int StudentId,
    Student Student,
    string Initials,
    string FullName,
    string RegistrationNumber,
    string PhoneText,
    string RemainingAmountText,
    string DaysText,
    string PendingSinceText,
    string BucketLabel,
    int DaysPending,
    string AccentBrush,
    string BackgroundBrush);
