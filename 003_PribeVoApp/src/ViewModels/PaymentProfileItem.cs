/*
 * Summarises one student's payments from the student record plus a count and last-payment facts
 * supplied by the caller. Remaining balance, progress percentage and payment state are recomputed
 * from the student's final and paid prices on every read.
 */
using PribeVo.Core.Models;

namespace PribeVo.App.ViewModels;

public enum PaymentProfileState
{
    NoContract,
    Unpaid,
    Partial,
    Paid
}

public sealed class PaymentProfileItem
{
    public required Student Student { get; init; }
    public required int PaymentCount { get; init; }
    public required DateTime? LastPaymentDate { get; init; }
    public required decimal LastPaymentAmount { get; init; }

    public int StudentId => Student.Id;
    public string FullName => Student.FullName;
    public string RegistrationNumber => Student.RegistrationNumber;
    public string Phone => Student.Phone;
    public string LicenseCategory => Student.LicenseCategory;

    public decimal BasePrice => Student.BasePrice;
    public decimal ReductionAmount => Student.ReductionAmount;
    public decimal FinalPrice => Student.FinalPrice;
    public decimal PaidAmount => Student.PaidAmount;
    /// <summary>
    /// Overpayment is floored to zero, so 120 paid on a price of 100 leaves 0, not -20.
    /// </summary>
    public decimal RemainingAmount => Math.Max(0, FinalPrice - PaidAmount);
    public bool HasPayments => PaymentCount > 0;
    public bool CanAcceptPayment => FinalPrice > 0 && RemainingAmount > 0;
    /// <summary>
    /// Rounded and clamped: 250 paid of 750 gives 33, and any overpayment caps at 100.
    /// </summary>
    public int PaidPercent => FinalPrice <= 0
        ? 0
        : (int)Math.Clamp(Math.Round(PaidAmount * 100m / FinalPrice), 0, 100);

    public PaymentProfileState State
    {
        get
        {
            // Checks run in order, so a zero price means NoContract even when money was paid.
            if (FinalPrice <= 0) return PaymentProfileState.NoContract;
            if (PaidAmount <= 0) return PaymentProfileState.Unpaid;
            if (PaidAmount >= FinalPrice) return PaymentProfileState.Paid;
            return PaymentProfileState.Partial;
        }
    }

    public string Initials
    {
        get
        {
            if (string.IsNullOrWhiteSpace(FullName))
                return "??";

            var parts = FullName.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
                return "??";

            // Takes the first letter of the first and last words, so "ana maria lopez" gives "AL"
            // and a single word gives one letter.
            var first = char.ToUpperInvariant(parts[0][0]);
            var last = parts.Length > 1 ? char.ToUpperInvariant(parts[^1][0]) : ' ';
            return last == ' ' ? $"{first}" : $"{first}{last}";
        }
    }
}
