/*
 * Pairs a stored payment with the student's name and registration number for list display, passing
 * each payment field through so every read reflects the current payment.
 */
namespace PribeVo.App.ViewModels;

public sealed class PaymentListItem
{
    public required PribeVo.Core.Models.Payment Payment { get; init; }
    public required string StudentName { get; init; }
    public required string RegistrationNumber { get; init; }

    public int Id => Payment.Id;
    public DateTime PaidAt => Payment.PaidAt;
    public decimal Amount => Payment.Amount;
    public string Method => Payment.Method;
    public string Purpose => Payment.Purpose;
    /// <summary>
    /// A cancelled payment always shows the fixed text "Annule", whatever its stored status.
    /// </summary>
    public string Status => Payment.IsCancelled ? "Annule" : Payment.Status;
    public bool IsCancelled => Payment.IsCancelled;
    public string? CancellationReason => Payment.CancellationReason;
    public string? Reference => Payment.Reference;
    public string? Notes => Payment.Notes;
}
