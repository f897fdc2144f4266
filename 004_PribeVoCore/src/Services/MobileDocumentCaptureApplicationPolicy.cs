/*
 * Builds an index-ordered application batch from mobile capture parts and compares it with stored
 * receipts to report whether the batch was applied whole, not at all, or inconsistently. Create
 * rejects any part set that is incomplete or internally inconsistent, and Evaluate takes such a
 * batch and matches each item to exactly one receipt by capture ID. Both paths pass input through
 * the private Normalize overloads first, so that trimming and hash form do not affect comparisons.
 */
namespace PribeVo.Core.Services;

/// <summary>Represents a durable validation or canonical reference for an atomic mobile application batch.</summary>
public sealed record MobileDocumentCaptureApplicationPart(
    string CaptureId,
    string BatchId,
    int ItemIndex,
    int ItemCount,
    string ContentSha256);

/// <summary>Describes a durable desktop or canonical application receipt fact for deterministic acknowledgement convergence.</summary>
public sealed record MobileDocumentCaptureAppliedPart(
    string CaptureId,
    string BatchId,
    int ItemIndex,
    int ItemCount,
    string ContentSha256);

/// <summary>Names the deterministic result of comparing an authoritative mobile batch with durable receipts.</summary>
public enum MobileDocumentCaptureApplicationState
{
    NotApplied = 0,
    Applied = 1,
    Conflict = 2,
    /// <summary>No batch to look up, such as loose captures outside a batch.</summary>
    Unavailable = 3,
}

/// <summary>Describes a complete deterministic mobile application batch.</summary>
public sealed record MobileDocumentCaptureApplicationBatch(
    string BatchId,
    IReadOnlyList<MobileDocumentCaptureApplicationPart> Items)
{
    public int ItemCount => Items.Count;
}

/// <summary>Provides provider-independent atomic application policy without knowing where receipts are stored.</summary>
public static class MobileDocumentCaptureApplicationPolicy
{
    public static MobileDocumentCaptureApplicationBatch Create(
        IEnumerable<MobileDocumentCaptureApplicationPart> parts)
    {
        ArgumentNullException.ThrowIfNull(parts);
        // Parts are normalized before any check, so padded IDs compare equal and null IDs count as
        // blank. They are then sorted by ItemIndex, and the returned batch keeps this order.
        var ordered = parts.Select(Normalize).OrderBy(part => part.ItemIndex).ToArray();
        if (ordered.Length == 0)
        {
            throw new ArgumentException(
                "A mobile application batch cannot be empty.", nameof(parts));
        }
        var first = ordered[0];
        // The first part's BatchId and ItemCount set what every part must match. Example: three
        // parts with ItemCount 3 and indexes 2, 1, 3 sort to 1, 2, 3 and pass. Indexes 1, 1, 3
        // fail the sequence check, and two parts claiming 3 fail the length check. Capture IDs
        // must also be distinct ignoring case, and each hash must be 64 hex digits of either case.
        if (string.IsNullOrWhiteSpace(first.BatchId)
            || first.ItemCount <= 0
            || ordered.Length != first.ItemCount
            || ordered.Any(part => string.IsNullOrWhiteSpace(part.CaptureId)
                || !string.Equals(part.BatchId, first.BatchId, StringComparison.OrdinalIgnoreCase)
                || part.ItemCount != first.ItemCount
                || part.ItemIndex < 1
                || part.ItemIndex > first.ItemCount
                || part.ContentSha256.Length != 64
                || part.ContentSha256.Any(character => !Uri.IsHexDigit(character)))
            || ordered.Select(part => part.CaptureId)
                .Distinct(StringComparer.OrdinalIgnoreCase).Count() != first.ItemCount
            || !ordered.Select(part => part.ItemIndex).SequenceEqual(Enumerable.Range(1, first.ItemCount)))
        {
            throw new ArgumentException(
                "The authoritative mobile batch metadata is incomplete or inconsistent.",
                nameof(parts));
        }
        return new MobileDocumentCaptureApplicationBatch(first.BatchId, ordered);
    }

    public static MobileDocumentCaptureApplicationState Evaluate(
        MobileDocumentCaptureApplicationBatch batch,
        IEnumerable<MobileDocumentCaptureAppliedPart> receipts)
    {
        ArgumentNullException.ThrowIfNull(batch);
        ArgumentNullException.ThrowIfNull(receipts);
        // Receipts get the same normalization as batch parts. The batch itself is not re-validated
        // here.
        var durable = receipts.Select(Normalize).ToArray();
        // No receipts means nothing was applied, and any other receipt count that differs from the
        // batch is a conflict. Example: a three-item batch gives NotApplied with zero receipts and
        // Conflict with two.
        if (durable.Length == 0)
        {
            return MobileDocumentCaptureApplicationState.NotApplied;
        }
        if (durable.Length != batch.Items.Count)
        {
            return MobileDocumentCaptureApplicationState.Conflict;
        }
        // Grouping by capture ID, ignoring case, exposes duplicate receipts. Two receipts sharing
        // an ID make fewer groups than receipts, which is a conflict.
        var byCaptureId = durable.GroupBy(part => part.CaptureId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.ToArray(), StringComparer.OrdinalIgnoreCase);
        if (byCaptureId.Count != durable.Length)
        {
            return MobileDocumentCaptureApplicationState.Conflict;
        }
        foreach (var expected in batch.Items)
        {
            if (!byCaptureId.TryGetValue(expected.CaptureId, out var matches) || matches.Length != 1)
            {
                return MobileDocumentCaptureApplicationState.Conflict;
            }
            var actual = matches[0];
            // Batch, index and count must agree, and the hashes must be equal under ordinal
            // comparison. Both sides therefore depend on receiving the same normalized hash form.
            if (!string.Equals(actual.BatchId, expected.BatchId, StringComparison.OrdinalIgnoreCase)
                || actual.ItemIndex != expected.ItemIndex
                || actual.ItemCount != expected.ItemCount
                || !string.Equals(actual.ContentSha256, expected.ContentSha256, StringComparison.Ordinal))
            {
                return MobileDocumentCaptureApplicationState.Conflict;
            }
        }
        return MobileDocumentCaptureApplicationState.Applied;
    }

    /// <summary>
    /// Null identifiers become empty strings, so the later blank checks reject them instead of
    /// throwing.
    /// </summary>
    private static MobileDocumentCaptureApplicationPart Normalize(
        MobileDocumentCaptureApplicationPart part) =>
        part with
        {
            CaptureId = part.CaptureId?.Trim() ?? string.Empty,
            BatchId = part.BatchId?.Trim() ?? string.Empty,
            ContentSha256 = MobileDocumentCaptureFilePolicy.NormalizeSha256(part.ContentSha256),
        };

    private static MobileDocumentCaptureAppliedPart Normalize(
        MobileDocumentCaptureAppliedPart part) =>
        part with
        {
            CaptureId = part.CaptureId?.Trim() ?? string.Empty,
            BatchId = part.BatchId?.Trim() ?? string.Empty,
            ContentSha256 = MobileDocumentCaptureFilePolicy.NormalizeSha256(part.ContentSha256),
        };
}
