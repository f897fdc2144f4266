/*
 * Turns an analysed payment proof file into a saved payment after an operator reviews it.
 * ReviewAndCommitAsync checks permission and input, rejects a file hash already on record, then
 * builds a prefilled PaymentEditViewModel for the caller's dialog. After confirmation, one
 * transaction saves the payment, recomputes the student's paid total and stores a proof record
 * keyed by the file hash. An audit entry follows the commit. A unique-hash conflict on that final
 * save is reported as a duplicate.
 */
using Microsoft.EntityFrameworkCore;
using PribeVo.App.ViewModels;
using PribeVo.Core.Models;
using PribeVo.Core.PaymentIntelligence;
using PribeVo.Core.Services;
using PribeVo.Data;

namespace PribeVo.App.Services;

public sealed class PaymentProofCommitService
{
    private readonly IAppDbContextFactory _dbContextFactory;
    private readonly ILanguageService _language;

    public PaymentProofCommitService(IAppDbContextFactory dbContextFactory, ILanguageService language)
    {
        _dbContextFactory = dbContextFactory;
        _language = language;
    }

    /// <summary>
    /// Every early exit returns a result with Created false. The dialog callback must return true
    /// and leave the view model valid, or nothing is written.
    /// </summary>
    public async Task<PaymentProofCommitResult> ReviewAndCommitAsync(
        PaymentProofCommitRequest request,
        Func<PaymentEditViewModel, Task<bool>> editDialogHost,
        CancellationToken cancellationToken = default)
    {
        if (!AppPermissionService.CanManagePayments)
        {
            return new PaymentProofCommitResult(
                Created: false,
                DuplicateDetected: false,
                PaymentId: null,
                Message: _language["PermissionDenied"]);
        }

        // These inputs are rejected before any database access.
        if (request.StudentId <= 0 || request.Amount <= 0 || editDialogHost is null)
        {
            return new PaymentProofCommitResult(
                Created: false,
                DuplicateDetected: false,
                PaymentId: null,
                Message: _language["Save"]);
        }

        // The same normalized hash is used for the lookup and for the stored record, so that later
        // lookups compare like with like.
        var normalizedHash = PaymentProofNormalization.NormalizeSha256(request.FileSha256);
        await using var readDb = _dbContextFactory.CreateDbContext();
        // This read-only check catches most duplicates early. Two commits racing past it are
        // caught later by the unique-hash handler.
        var hashAlreadyAccepted = await readDb.PaymentProofRecords
            .AsNoTracking()
            .AnyAsync(record => record.FileSha256 == normalizedHash, cancellationToken);
        if (hashAlreadyAccepted)
        {
            return new PaymentProofCommitResult(false, true, null, "accepted_file_hash_already_exists");
        }

        var student = await readDb.Students
            .AsNoTracking()
            .FirstOrDefaultAsync(item => item.Id == request.StudentId, cancellationToken);
        if (student is null)
        {
            return new PaymentProofCommitResult(false, false, null, "candidate_not_found");
        }

        // Only non-cancelled payments count here. A student with one live payment gets "Conduite";
        // a student with none, or only cancelled ones, gets "Inscription".
        var hasPreviousFinancialRecord = await readDb.Payments
            .AsNoTracking()
            .AnyAsync(
                payment => payment.StudentId == student.Id
                    && !payment.IsCancelled,
                cancellationToken);
        var paymentEdit = new PaymentEditViewModel(_language)
        {
            StudentId = student.Id,
            Amount = request.Amount,
            PaidAt = request.PaidAt,
            Method = NormalizePaymentMethod(request.PaymentMethod),
            Purpose = hasPreviousFinancialRecord ? "Conduite" : "Inscription",
            Status = "Paye",
            Reference = request.TransactionReference,
            Notes = _language.IsRightToLeft
                ? "تم تحضير الدفعة من إثبات حُلّل محلياً، وراجعها المستخدم قبل الحفظ."
                : "Paiement préparé depuis une preuve analysée localement et vérifiée par l’opérateur."
        }.WithStudents([new LookupOption(student.Id, $"{student.RegistrationNumber} - {student.FullName}")]);

        // The operator may change any prefilled field, so the entity below comes from the edited
        // model, not from the request.
        var confirmed = await editDialogHost(paymentEdit);
        if (!confirmed || !paymentEdit.IsValid)
        {
            return new PaymentProofCommitResult(false, false, null, "operator_cancelled");
        }

        var payment = paymentEdit.ToEntity();
        try
        {
            await using var writeDb = _dbContextFactory.CreateDbContext();
            // The first SaveChanges assigns payment.Id before the proof record references it. The
            // transaction keeps the payment, the total and the proof record together.
            await using var transaction = await writeDb.Database.BeginTransactionAsync(cancellationToken);
            writeDb.Payments.Add(payment);
            await writeDb.SaveChangesAsync(cancellationToken);

            var managedStudent = await writeDb.Students.FirstAsync(item => item.Id == student.Id, cancellationToken);
            // The sum runs after the new payment is saved, so it includes it. For example, Paye
            // 5000 plus Partiel 3000, with 2000 cancelled, gives 8000. The nullable cast makes an
            // empty set yield null, which becomes 0.
            var paidAmount = await writeDb.Payments
                .Where(item => item.StudentId == student.Id
                    && !item.IsCancelled
                    && (item.Status == "Paye" || item.Status == "Partiel"))
                .SumAsync(item => (decimal?)item.Amount, cancellationToken);
            managedStudent.PaidAmount = paidAmount.GetValueOrDefault();

            writeDb.PaymentProofRecords.Add(new PaymentProofRecord
            {
                StudentId = student.Id,
                PaymentId = payment.Id,
                FileSha256 = normalizedHash,
                TransactionReferenceKey = PaymentProofNormalization.NormalizeReference(request.TransactionReference),
                DetectedAmount = request.DetectedAmount,
                DetectedPaidAt = request.DetectedPaidAt,
                DetectedMethod = request.DetectedMethod,
                MatchScore = Math.Clamp(request.MatchScore, 0, 100),
                IntelligenceVersion = "payment-proof-parser/1",
                AcceptedAtUtc = DateTime.UtcNow,
                AcceptedBy = AuditLogService.CurrentUserName
            });

            await writeDb.SaveChangesAsync(cancellationToken);
            await transaction.CommitAsync(cancellationToken);
            // The audit entry is written after the commit through the factory, so an audit failure
            // cannot undo the payment.
            await AuditLogService.RecordAsync(
                _dbContextFactory,
                "payment_proof_accepted",
                "payments",
                $"{student.FullName} ({student.RegistrationNumber})",
                payment.Id,
                $"{payment.Amount:N0} DA - {payment.Method} - local intelligence review");

            return new PaymentProofCommitResult(true, false, payment.Id, _language["Save"]);
        }
        catch (DbUpdateException exception) when (IsUniqueHashConflict(exception))
        {
            return new PaymentProofCommitResult(false, true, null, "accepted_file_hash_already_exists");
        }
    }

    /// <summary>
    /// Unrecognised labels become "Autre". "BaridiMob" and "CCP" both map to "CCP".
    /// </summary>
    private static string NormalizePaymentMethod(string method)
    {
        return method switch
        {
            "BaridiMob" or "CCP" => "CCP",
            "Carte CIB" => "Carte",
            "Virement" => "Virement",
            "Especes" => "Especes",
            _ => "Autre"
        };
    }

    /// <summary>
    /// The conflict is recognised only by the inner exception's message naming the hash column,
    /// compared ignoring case. A null inner exception yields false.
    /// </summary>
    private static bool IsUniqueHashConflict(DbUpdateException exception)
    {
        return exception.InnerException?.Message.Contains(
            "PaymentProofRecords.FileSha256",
            StringComparison.OrdinalIgnoreCase) == true;
    }
}
