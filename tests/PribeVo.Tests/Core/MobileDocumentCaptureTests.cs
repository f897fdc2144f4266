/*
 * Checks the helpers a mobile document capture passes through. These build and verify application
 * batches from parts, choose which captured items are reviewable, validate an uploaded file,
 * decide whether to keep a paging cursor, hold idempotency keys per route and bound a server clock
 * offset. Receipts and hashes are given in altered casing, with prefixes and quotes, to show that
 * comparisons are normalised. Only the idempotency test shares mutable state: one store driven
 * through an ordered series of calls.
 */
using PribeVo.Core.Services;

namespace PribeVo.Tests.Core;

public sealed class MobileDocumentCaptureTests
{
    /// <summary>
    /// Two distinct 64-character digests, used to produce matching and mismatching hashes.
    /// </summary>
    private static readonly string HashA = new('a', 64);
    private static readonly string HashB = new('b', 64);
    /// <summary>
    /// Leading bytes passed to Validate as the file signature for the png and jpeg rows.
    /// </summary>
    private static readonly byte[] Png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];
    private static readonly byte[] Jpeg = [0xFF, 0xD8, 0xFF, 0xE0];

    /// <summary>
    /// Every part belongs to batch-1, and the hash defaults to HashA when none is given.
    /// </summary>
    private static MobileDocumentCaptureApplicationPart Part(string id, int index, int count = 2, string hash = "") =>
        new(id, "batch-1", index, count, hash.Length == 0 ? HashA : hash);

    [Fact]
    public void Application_batch_must_be_whole_and_consistent()
    {
        // Create trims ids and orders items by index, so parts given as 2 then 1 come back as c1,
        // c2.
        var batch = MobileDocumentCaptureApplicationPolicy.Create([Part("c2", 2), Part(" c1 ", 1)]);

        Assert.Equal(["c1", "c2"], batch.Items.Select(item => item.CaptureId));
        // Indexes must run from 1 to the count without gaps, and ids must be unique ignoring case.
        // A short hash such as abc is rejected.
        Assert.Throws<ArgumentException>(() => MobileDocumentCaptureApplicationPolicy.Create([Part("c1", 1), Part("c2", 3)]));
        Assert.Throws<ArgumentException>(() => MobileDocumentCaptureApplicationPolicy.Create([Part("c1", 1), Part("C1", 2)]));
        Assert.Throws<ArgumentException>(() => MobileDocumentCaptureApplicationPolicy.Create([Part("c1", 1, count: 1, hash: "abc")]));
    }

    [Theory]
    [InlineData("", MobileDocumentCaptureApplicationState.NotApplied)]
    [InlineData("c1:1:A,C2:2:A", MobileDocumentCaptureApplicationState.Applied)]
    [InlineData("c1:1:A", MobileDocumentCaptureApplicationState.Conflict)]
    [InlineData("c1:1:A,c2:2:B", MobileDocumentCaptureApplicationState.Conflict)]
    [InlineData("c1:1:A,c1:2:A", MobileDocumentCaptureApplicationState.Conflict)]
    [InlineData("c1:2:A,c2:1:A", MobileDocumentCaptureApplicationState.Conflict)]
    public void Receipts_prove_a_batch_applied_only_when_they_match_it_exactly(string receipts, MobileDocumentCaptureApplicationState expected)
    {
        var batch = MobileDocumentCaptureApplicationPolicy.Create([Part("c1", 1), Part("c2", 2)]);
        // Each receipt text has the form id:index:letter. Letter A becomes HashA upper-cased with
        // a sha256= prefix, and the batch id is upper-cased, so a match must ignore the prefix and
        // the casing.
        var applied = receipts.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(text => text.Split(':')).Select(part =>
            new MobileDocumentCaptureAppliedPart(part[0], "BATCH-1", int.Parse(part[1]), 2, part[2] == "A" ? "sha256=" + HashA.ToUpperInvariant() : HashB));

        // No receipts means NotApplied. A partial set, a wrong hash, a repeated id or swapped
        // indexes is a Conflict rather than Applied.
        Assert.Equal(expected, MobileDocumentCaptureApplicationPolicy.Evaluate(batch, applied));
    }

    [Fact]
    public void Review_shows_legacy_items_and_complete_batches_only()
    {
        // Builds a team_member part whose member and principal are both m1, with session s1 unless
        // overridden.
        MobileDocumentCaptureBatchPart Mobile(string id, string batch, int index, int count, string session = "s1") =>
            new(id, "mobile", batch, index, count, "m1", session, "team_member", "m1");
        // Only desktop legacy items and batches that are complete and share one member and one
        // session are reviewable. Loose has no batch, b2 is missing part 2, b3 mixes sessions s1
        // and s2, and forged names member m2 under principal m1.
        var parts = new[]
        {
            new MobileDocumentCaptureBatchPart("legacy", "desktop", "", 0, 0, "", ""),
            new MobileDocumentCaptureBatchPart("loose", "mobile", "", 0, 0, "m1", "s1", "team_member", "m1"),
            Mobile("whole-1", "b1", 1, 2), Mobile("whole-2", " B1 ", 2, 2),
            Mobile("partial-1", "b2", 1, 2),
            Mobile("mixed-1", "b3", 1, 2), Mobile("mixed-2", "b3", 2, 2, session: "s2"),
            new MobileDocumentCaptureBatchPart("forged", "mobile", "b4", 1, 1, "m2", "s1", "team_member", "m1")
        };

        Assert.Equal(["legacy", "whole-1", "whole-2"], MobileDocumentCaptureBatchPolicy.SelectReviewableItemIds(parts).Order());
        // Batch ids are compared after trimming and ignoring case, since whole-2 names its batch "
        // B1 ".
        Assert.True(MobileDocumentCaptureBatchPolicy.IsCompleteMobileBatch(parts[2..4]));
    }

    [Theory]
    [InlineData("png", 1000, "image/png", "", true, "")]
    [InlineData("jpeg", MobileDocumentCaptureFilePolicy.MaxBytes, "Image/JPEG; q=1", "", true, "")]
    [InlineData("png", MobileDocumentCaptureFilePolicy.MaxBytes + 1, "image/png", "", false, "invalid_length")]
    [InlineData("png", 0, "image/png", "", false, "invalid_length")]
    [InlineData("gif", 1000, "image/gif", "", false, "invalid_signature")]
    [InlineData("jpeg", 1000, "image/png", "", false, "mime_mismatch")]
    [InlineData("png", 1000, "image/png", "other", false, "hash_mismatch")]
    public void Captured_file_is_checked_for_size_format_type_and_digest(string format, long length, string contentType, string actual, bool valid, string error)
    {
        // Any other format gets a GIF header, so the signature check fails.
        byte[] signature = format switch { "png" => Png, "jpeg" => Jpeg, _ => "GIF89a"u8.ToArray() };
        // The matching actual hash is quoted and prefixed, while the expected digest is
        // upper-cased, so Validate must normalise both sides.
        var actualHash = actual.Length == 0 ? "\"sha256=" + HashA + "\"" : HashB;

        // Each row fails on one point. A length of zero or over MaxBytes gives invalid_length,
        // unknown bytes give invalid_signature, a JPEG declared as image/png gives mime_mismatch
        // and a different digest gives hash_mismatch. The content type is matched ignoring case
        // and parameters.
        var result = MobileDocumentCaptureFilePolicy.Validate(signature, length, contentType, HashA.ToUpperInvariant(), actualHash);

        Assert.Equal((valid, error), (result.IsValid, result.ErrorCode));
        // The extension follows the detected signature and is empty on failure.
        Assert.Equal(valid ? (format == "png" ? ".png" : ".jpg") : "", result.Extension);
    }

    [Theory]
    [InlineData(false, false, true, true)]
    [InlineData(true, true, true, true)]
    [InlineData(true, false, true, false)]
    [InlineData(false, true, false, false)]
    public void Cursor_is_kept_while_replay_is_unsafe_or_more_pages_remain(bool replaySafe, bool hasMore, bool hasCursor, bool retained)
    {
        // The cursor is kept when more pages remain, or when replay is unsafe. It is dropped when
        // replay is safe and no pages remain, and it is never kept when there is no cursor.
        Assert.Equal(retained, MobileDocumentCaptureCursorPolicy.RetainCursor(replaySafe, hasMore, hasCursor));
    }

    [Fact]
    public void Idempotency_key_is_stable_per_route_until_expiry_or_completion()
    {
        // One store serves the whole sequence, so each step depends on the keys that earlier steps
        // created or completed.
        var store = new MobileDocumentCaptureIdempotencyStore();
        var now = new DateTime(2026, 5, 27, 8, 0, 0, DateTimeKind.Utc);

        var key = store.GetOrCreate("route", now);
        // Route names ignore case, and at 14 minutes the first key is still live.
        Assert.Equal(key, store.GetOrCreate("ROUTE", now.AddMinutes(14)));
        // A request at exactly DefaultLifetime after creation already gets a new key.
        var renewed = store.GetOrCreate("route", now.Add(MobileDocumentCaptureIdempotencyStore.DefaultLifetime));
        Assert.NotEqual(key, renewed);
        // Completing the superseded key leaves the current one in place.
        store.Complete("route", key);
        Assert.Equal(renewed, store.GetOrCreate("route", now.AddMinutes(16)));
        store.Complete("route", renewed);
        // Completing the current key forces a fresh key on the next request.
        Assert.NotEqual(renewed, store.GetOrCreate("route", now.AddMinutes(16)));
    }

    [Theory]
    [InlineData(180, 60)]
    [InlineData(-180, -60)]
    [InlineData(-5, -5)]
    public void Clock_correction_from_the_server_is_bounded_to_one_hour(int serverAheadMinutes, int expectedMinutes)
    {
        var local = new DateTime(2026, 5, 27, 8, 0, 0, DateTimeKind.Utc);

        // The offset is clamped to one hour either way: a server 180 minutes ahead gives 60, one
        // 180 minutes behind gives -60, and 5 minutes behind passes through as -5.
        Assert.Equal(TimeSpan.FromMinutes(expectedMinutes), MobileDocumentCaptureClockPolicy.BoundedOffset(local, local.AddMinutes(serverAheadMinutes)));
    }
}
