using Microsoft.EntityFrameworkCore;
using PribeVo.Core.PaymentIntelligence;

namespace PribeVo.Data;

/// <summary>
/// Bounded duplicate lookup for one proof candidate. Candidate fingerprints are
/// not future checking evidence; only the small accepted metadata needed to
/// explain the deterministic hash/reference decision is projected from the
/// accepted registry. Never keep a shared long-lived DbContext for this lookup.
/// </summary>
public sealed class PaymentProofDuplicateLookupService
{
    private readonly IAppDbContextFactory _dbContextFactory;
    private readonly PaymentProofDuplicateDetector _detector;

    public PaymentProofDuplicateLookupService(IAppDbContextFactory dbContextFactory)
    {
        _dbContextFactory = dbContextFactory;
        _detector = new PaymentProofDuplicateDetector();
    }

    /// <summary>
    /// Cheap exact-file check used before expensive OCR/DataMatrix decoding.
    /// It never reads candidate rows and never copies accepted audit metadata.
    /// </summary>
    public async Task<bool> IsAcceptedHashAsync(
        string fileSha256,
        CancellationToken cancellationToken = default)
    {
        // The hash is normalised before comparing, so the same digest in a different spelling
        // still matches the stored value.
        string hash = PaymentProofNormalization.NormalizeSha256(fileSha256);
        await using var db = _dbContextFactory.CreateDbContext();
        return await db.PaymentProofRecords
            .AsNoTracking()
            .AnyAsync(record => record.FileSha256 == hash, cancellationToken);
    }

    public async Task<AcceptedPaymentProofMetadata?> FindAcceptedByHashAsync(
        string fileSha256,
        CancellationToken cancellationToken = default)
    {
        string hash = PaymentProofNormalization.NormalizeSha256(fileSha256);
        await using var db = _dbContextFactory.CreateDbContext();
        // SingleOrDefault throws if two accepted records share a hash; the lookup assumes a hash
        // is accepted at most once.
        return await Project(db.PaymentProofRecords
            .AsNoTracking()
            .Where(record => record.FileSha256 == hash))
            .SingleOrDefaultAsync(cancellationToken);
    }

    public async Task<PaymentProofDuplicateAssessment> AssessAsync(
        PaymentProofFacts proof,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(proof);
        string hash = PaymentProofNormalization.NormalizeSha256(proof.FileSha256);
        string reference = proof.TransactionReferenceKey;
        // A fresh context per call, disposed on return, so no tracked state outlives one
        // assessment.
        await using var db = _dbContextFactory.CreateDbContext();

        var query = db.PaymentProofRecords.AsNoTracking();
        // References shorter than six characters are too weak to match on, so only the file hash
        // is used for them.
        query = reference.Length >= 6
            ? query.Where(record => record.FileSha256 == hash || record.TransactionReferenceKey == reference)
            : query.Where(record => record.FileSha256 == hash);

        // Newest records first, capped at 50, so one widely shared reference cannot pull the whole
        // registry into memory.
        var matches = await Project(query.OrderByDescending(record => record.Id))
            .Take(50)
            .ToArrayAsync(cancellationToken);

        return _detector.Assess(proof, matches);
    }

    /// <summary>
    /// Only these seven columns leave the database; other record fields are never loaded for
    /// duplicate checks.
    /// </summary>
    private static IQueryable<AcceptedPaymentProofMetadata> Project(
        IQueryable<Core.Models.PaymentProofRecord> records) =>
        records.Select(record => new AcceptedPaymentProofMetadata(
            record.Id,
            record.StudentId,
            record.PaymentId,
            record.FileSha256,
            record.TransactionReferenceKey,
            record.DetectedAmount,
            record.DetectedPaidAt));
}
