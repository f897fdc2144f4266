/*
 * Tracks which phone-captured documents of a batch have already been applied to a candidate.
 * GetStateAsync loads the stored receipts for the batch's capture ids and passes them to the
 * application policy, which decides the state. StageReceiptsAsync uses that state: it returns
 * quietly when the batch is already applied, throws on a conflict, and otherwise adds one receipt
 * per item. The receipts are only added to the context and not saved, so the caller's own
 * SaveChanges commits them together with its other changes.
 */
using Microsoft.EntityFrameworkCore;
using PribeVo.Core.Models;
using PribeVo.Core.Services;

namespace PribeVo.Data.Mobile;

public static class MobileDocumentCaptureApplicationReceiptStore
{
    public static async Task<MobileDocumentCaptureApplicationState> GetStateAsync(
        AppDbContext db,
        MobileDocumentCaptureApplicationBatch batch,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(batch);
        var captureIds = batch.Items.Select(item => item.CaptureId).ToArray();
        // Only receipts whose capture id appears in the batch are read, and each is reduced to the
        // fields the policy compares.
        var receipts = await db.MobileDocumentCaptureApplicationReceipts.AsNoTracking()
            .Where(item => captureIds.Contains(item.CaptureId))
            .Select(item => new MobileDocumentCaptureAppliedPart(
                item.CaptureId,
                item.BatchId,
                item.BatchItemIndex,
                item.BatchItemCount,
                item.ContentSha256))
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        return MobileDocumentCaptureApplicationPolicy.Evaluate(batch, receipts);
    }

    public static async Task StageReceiptsAsync(
        AppDbContext db,
        MobileDocumentCaptureApplicationBatch batch,
        int candidateId,
        int? appliedByUserId,
        DateTime appliedAtUtc,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(db);
        ArgumentNullException.ThrowIfNull(batch);
        // Candidate ids must be positive, and zero or a negative value throws before any database
        // read.
        if (candidateId <= 0) throw new ArgumentOutOfRangeException(nameof(candidateId));
        var state = await GetStateAsync(db, batch, cancellationToken).ConfigureAwait(false);
        if (state == MobileDocumentCaptureApplicationState.Applied)
        {
            return;
        }
        if (state == MobileDocumentCaptureApplicationState.Conflict)
        {
            throw new InvalidOperationException("A conflicting local receipt already exists for this phone document batch.");
        }
        var utc = AlgeriaBusinessTime.EnsureUtc(appliedAtUtc);
        // Each receipt copies the item's batch position and content hash, so a later GetStateAsync
        // can compare them.
        foreach (var item in batch.Items)
        {
            db.MobileDocumentCaptureApplicationReceipts.Add(new MobileDocumentCaptureApplicationReceipt
            {
                CaptureId = item.CaptureId,
                BatchId = item.BatchId,
                BatchItemIndex = item.ItemIndex,
                BatchItemCount = item.ItemCount,
                ContentSha256 = item.ContentSha256,
                CandidateId = candidateId,
                AppliedByUserId = appliedByUserId,
                AppliedAtUtc = utc
            });
        }
    }
}
