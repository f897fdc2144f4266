/*
 * Decides which document-capture inbox items may be shown for review, and whether a set of parts
 * forms one complete batch. SelectReviewableItemIds keeps unbatched non-mobile items plus the
 * items of every batch that IsCompleteBatch accepts. IsCompleteMobileBatch applies the same check
 * only to batches of mobile origin. A batch is complete when all parts agree on origin, batch,
 * principal, member, session and count, each has a valid route identity, and together they cover
 * indexes 1 through the count with distinct IDs. IsCompleteReviewStage separately compares two key
 * lists as duplicate-free, case-insensitive sets.
 */
namespace PribeVo.Core.Services;

/// <summary>Represents a durable document-capture inbox fact without binding the policy to a provider entity.</summary>
public sealed record MobileDocumentCaptureBatchPart(
    string Id,
    string Origin,
    string BatchId,
    int ItemIndex,
    int ItemCount,
    string MemberId,
    string MobileSessionId,
    string OriginPrincipalType = "",
    string OriginPrincipalId = "");

/// <summary>Provides deterministic complete-batch policy for document reception.</summary>
public static class MobileDocumentCaptureBatchPolicy
{
    /// <summary>
    /// This caps the declared ItemCount, so a batch claiming 13 items is never complete.
    /// </summary>
    public const int MaximumItemCount = 12;

    /// <summary>Returns only legacy items and complete batches; partial batches remain invisible.</summary>
    public static IReadOnlySet<string> SelectReviewableItemIds(IEnumerable<MobileDocumentCaptureBatchPart> parts)
    {
        ArgumentNullException.ThrowIfNull(parts);
        var materialized = parts.ToArray();
        var selected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Unbatched items are selected only when not of mobile origin. A mobile item without a
        // batch ID is never returned.
        foreach (var item in materialized.Where(part =>
            !IsMobileOrigin(part.Origin) && string.IsNullOrWhiteSpace(part.BatchId)))
        {
            if (!string.IsNullOrWhiteSpace(item.Id))
            {
                selected.Add(item.Id.Trim());
            }
        }
        // Batched items are grouped by trimmed batch ID, ignoring case. A partial group
        // contributes nothing.
        foreach (var batch in materialized.Where(part => !string.IsNullOrWhiteSpace(part.BatchId))
            .GroupBy(part => part.BatchId.Trim(), StringComparer.OrdinalIgnoreCase))
        {
            var group = batch.ToArray();
            if (!IsCompleteBatch(group))
            {
                continue;
            }
            foreach (var item in group)
            {
                // IsCompleteBatch has already rejected blank IDs, so Trim never meets a null here.
                selected.Add(item.Id.Trim());
            }
        }
        return selected;
    }

    public static bool IsCompleteMobileBatch(IEnumerable<MobileDocumentCaptureBatchPart> parts)
    {
        ArgumentNullException.ThrowIfNull(parts);
        var materialized = parts.ToArray();
        // Only the first part's origin is checked for mobile. IsCompleteBatch then requires every
        // part to share that origin.
        return materialized.Length > 0 && IsMobileOrigin(materialized[0].Origin) && IsCompleteBatch(materialized);
    }

    public static bool IsCompleteBatch(IEnumerable<MobileDocumentCaptureBatchPart> parts)
    {
        ArgumentNullException.ThrowIfNull(parts);
        var materialized = parts.ToArray();
        if (materialized.Length == 0)
        {
            return false;
        }

        var first = materialized[0];
        // The first part sets the expected values. Example: ItemCount 3 with only two parts fails
        // here.
        if (string.IsNullOrWhiteSpace(first.BatchId)
            || !HasValidRouteIdentity(first)
            || first.ItemCount is <= 0 or > MaximumItemCount
            || materialized.Length != first.ItemCount)
        {
            return false;
        }
        if (materialized.Any(item =>
            !string.Equals(item.Origin?.Trim(), first.Origin?.Trim(), StringComparison.OrdinalIgnoreCase)
            || string.IsNullOrWhiteSpace(item.Id)
            || !HasValidRouteIdentity(item)
            || !string.Equals(item.BatchId?.Trim(), first.BatchId?.Trim(), StringComparison.OrdinalIgnoreCase)
            || !string.Equals(item.OriginPrincipalType?.Trim(), first.OriginPrincipalType?.Trim(), StringComparison.OrdinalIgnoreCase)
            || !string.Equals(item.OriginPrincipalId?.Trim(), first.OriginPrincipalId?.Trim(), StringComparison.OrdinalIgnoreCase)
            || !string.Equals(item.MemberId?.Trim(), first.MemberId?.Trim(), StringComparison.OrdinalIgnoreCase)
            || !string.Equals(item.MobileSessionId?.Trim(), first.MobileSessionId?.Trim(), StringComparison.OrdinalIgnoreCase)
            || item.ItemCount != first.ItemCount
            || item.ItemIndex < 1
            || item.ItemIndex > first.ItemCount))
        {
            return false;
        }
        // IDs must be distinct ignoring case and surrounding spaces. The earlier blank check keeps
        // Trim from meeting null.
        if (materialized.Select(item => item.Id.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).Count()
            != first.ItemCount)
        {
            return false;
        }
        var indexes = materialized
            .Select(item => item.ItemIndex)
            .OrderBy(index => index)
            .ToArray();
        // The sorted indexes must be exactly 1 to ItemCount. Example: with ItemCount 3, indexes 1,
        // 3, 3 fail even though each one lies in range.
        return indexes.SequenceEqual(Enumerable.Range(1, first.ItemCount));
    }

    public static bool IsCompleteReviewStage(
        IEnumerable<string> expectedItemKeys,
        IEnumerable<string> stagedItemKeys)
    {
        ArgumentNullException.ThrowIfNull(expectedItemKeys);
        ArgumentNullException.ThrowIfNull(stagedItemKeys);
        var expected = expectedItemKeys.ToArray();
        var staged = stagedItemKeys.ToArray();
        // An empty expected list or any blank key fails. Example: expected a, B against staged b,
        // A passes, while staged a, a, B fails because the duplicate makes the set smaller than
        // its list.
        if (expected.Length == 0 || expected.Any(string.IsNullOrWhiteSpace)
            || staged.Any(string.IsNullOrWhiteSpace))
        {
            return false;
        }
        var expectedSet = new HashSet<string>(expected, StringComparer.OrdinalIgnoreCase);
        var stagedSet = new HashSet<string>(staged, StringComparer.OrdinalIgnoreCase);
        return expectedSet.Count == expected.Length
            && stagedSet.Count == staged.Length
            && expectedSet.SetEquals(stagedSet);
    }

    private static bool IsMobileOrigin(string? origin) =>
        string.Equals(origin?.Trim(), "mobile", StringComparison.OrdinalIgnoreCase);

    private static bool HasValidRouteIdentity(
        MobileDocumentCaptureBatchPart item)
    {
        // A non-mobile part passes only when its origin is desktop and its session ID is not
        // blank. Mobile parts are checked by MobileAccessRoutingPolicy with their principal,
        // member and session.
        if (!IsMobileOrigin(item.Origin))
        {
            return string.Equals(item.Origin?.Trim(), "desktop", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(item.MobileSessionId);
        }
        return MobileAccessRoutingPolicy.IsValidDocumentCaptureInboxOrigin(
            item.OriginPrincipalType,
            item.OriginPrincipalId,
            item.MemberId,
            item.MobileSessionId);
    }
}
