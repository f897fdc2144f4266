/*
 * Remembers which columns a user confirmed for an import layout and later suggests those
 * column-to-field assignments for headers that look alike. Headers are normalized and hashed with
 * HMAC-SHA256 under a random per-store key, so the JSON store holds only hashes, column counts,
 * field choices, timestamps and counts. LearnConfirmedAsync and FindSimilarAsync each take a
 * process-wide semaphore, load the store through a primary-then-backup recovery chain, prune by
 * age and count, and write back through a temp file. A match score blends multiset overlap, column
 * order, column count and file kind. Stored mappings are re-pointed to the new column positions by
 * header hash plus its occurrence index.
 */
using PribeVo.Core.Importing;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PribeVo.App.Services.Importing;

/// <summary>
/// Stores confirmed Smart Import structures separately from imported records.
/// Headers are keyed with a persistent random HMAC key, preventing reversible rainbow-table lookup.
/// </summary>
public sealed class SmartImportFormatFingerprintService
{
    /// <summary>
    /// Written into every new document and into the fingerprint id payload; a stored document with
    /// a higher value is refused rather than overwritten, and a lower one is treated as corrupt.
    /// </summary>
    public const int CurrentSchemaVersion = 1;
    /// <summary>
    /// Default cutoff on the blended 0..1 score produced by CreateMatch; a fingerprint scoring
    /// below it is not returned.
    /// </summary>
    public const double DefaultMinimumSimilarity = 0.62;

    /// <summary>
    /// Upper bound on header count, enforced for inputs by ValidateHeaders and for stored
    /// fingerprints by IsValidDocument.
    /// </summary>
    private const int MaximumColumns = 250;
    private const int MaximumResults = 20;
    /// <summary>
    /// 2 MiB; a store file larger than this, or empty, is reported as corrupt without being parsed.
    /// </summary>
    private const long MaximumStoreBytes = 2L * 1024L * 1024L;
    /// <summary>
    /// How many quarantined copies of each store file name are kept; older ones are deleted after
    /// each quarantine.
    /// </summary>
    private const int MaximumCorruptArchives = 3;
    private const string StoreFileName = "confirmed-format-fingerprints.v1.json";

    /// <summary>
    /// Static, so every instance in the process shares one gate, even instances pointed at
    /// different directories; each public operation holds it across its whole load-modify-write
    /// sequence.
    /// </summary>
    private static readonly SemaphoreSlim StoreGate = new(1, 1);
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    private readonly SmartImportFormatRetentionPolicy _retention;
    private readonly TimeProvider _timeProvider;

    public SmartImportFormatFingerprintService(
        string? storageDirectory = null,
        SmartImportFormatRetentionPolicy? retentionPolicy = null,
        TimeProvider? timeProvider = null)
    {
        // A caller-supplied directory is resolved to an absolute path once here, so later file
        // operations do not depend on the current working directory.
        StorageDirectory = string.IsNullOrWhiteSpace(storageDirectory)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PribeVo", "SmartImport")
            : Path.GetFullPath(storageDirectory);
        StorePath = Path.Combine(StorageDirectory, StoreFileName);
        BackupPath = StorePath + ".bak";
        // Checked eagerly so an out-of-range policy fails at construction instead of during the
        // first prune.
        _retention = ValidateRetention(retentionPolicy ?? new SmartImportFormatRetentionPolicy());
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    public string StorageDirectory { get; }
    public string StorePath { get; }
    public string BackupPath { get; }

    /// <summary>
    /// Records a user-confirmed layout. Arguments are validated before the gate is taken, so bad
    /// input never touches disk. The fingerprint id comes from the header multiset only, so the
    /// same columns in a new order update the existing entry, replacing its header order and
    /// mappings with this confirmation.
    /// </summary>
    public async Task<SmartImportLearnResult> LearnConfirmedAsync(
        SmartImportFormatLearningSample sample,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(sample);
        ValidateHeaders(sample.Headers);
        // Ignore mappings are dropped here but still claim their column, so a column listed twice
        // throws even when one of the entries is Ignore.
        var confirmedMappings = ValidateAndNormalizeMappings(sample.Headers, sample.ConfirmedMappings);
        if (confirmedMappings.Count == 0)
        {
            throw new ArgumentException("At least one non-ignored confirmed column mapping is required.", nameof(sample));
        }

        await StoreGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var document = await LoadRecoveringAsync(cancellationToken).ConfigureAwait(false);
            // Hashes must use the key of the document just loaded; a freshly created document
            // carries a new random key, so its hashes differ from those made under an earlier key.
            var headerTokens = CreateHeaderTokens(sample.Headers, document.HeaderHashKey);
            var fingerprintId = CreateFingerprintId(headerTokens);
            var now = _timeProvider.GetUtcNow();
            var existing = document.Fingerprints.FirstOrDefault(item => string.Equals(item.Id, fingerprintId, StringComparison.Ordinal));
            // Each mapping is stored by header hash and occurrence rather than by position, which
            // is what lets CreateMatch find the column again after columns move; LearnedOrdinal
            // keeps the original index for validation and ordering.
            var storedMappings = confirmedMappings
                .Select(mapping => new StoredColumnMapping
                {
                    HeaderHash = headerTokens[mapping.ColumnIndex].Hash,
                    HeaderOccurrence = headerTokens[mapping.ColumnIndex].Occurrence,
                    LearnedOrdinal = mapping.ColumnIndex,
                    Field = mapping.Field
                })
                .OrderBy(mapping => mapping.LearnedOrdinal)
                .ToList();
            var created = existing is null;

            if (existing is null)
            {
                existing = new StoredFingerprint
                {
                    Id = fingerprintId,
                    CreatedAtUtc = now,
                    LastConfirmedAtUtc = now,
                    ConfirmationCount = 1
                };
                document.Fingerprints.Add(existing);
            }
            else
            {
                existing.LastConfirmedAtUtc = now;
                // Saturates instead of overflowing once the count reaches int.MaxValue.
                if (existing.ConfirmationCount < int.MaxValue)
                {
                    existing.ConfirmationCount++;
                }
            }

            // Overwritten on every confirmation, so the stored header order and mappings reflect
            // the latest confirmation, not a merge of earlier ones.
            existing.FileKind = sample.FileKind;
            existing.ColumnCount = sample.Headers.Count;
            existing.OrderedHeaderHashes = headerTokens.Select(token => token.Hash).ToList();
            existing.ConfirmedMappings = storedMappings;
            // Pruning runs after the timestamp update, so the entry just confirmed carries the
            // newest time and is favoured when the count limit applies.
            Prune(document, now);
            // updateBackup: true makes the previous primary the new backup as the new content
            // takes its place.
            await WriteDocumentAtomicAsync(document, updateBackup: true, cancellationToken).ConfigureAwait(false);

            return new SmartImportLearnResult(existing.Id, created, existing.ConfirmationCount, existing.LastConfirmedAtUtc);
        }
        finally
        {
            StoreGate.Release();
        }
    }

    /// <summary>
    /// Scores every stored fingerprint against the probe headers and returns up to maximumResults
    /// matches at or above minimumSimilarity, best first, breaking ties by confirmation count and
    /// then recency. Matches with no mapping that lands on a current column are dropped whatever
    /// their score.
    /// </summary>
    public async Task<IReadOnlyList<SmartImportFormatMatch>> FindSimilarAsync(
        SmartImportFormatProbe probe,
        double minimumSimilarity = DefaultMinimumSimilarity,
        int maximumResults = 5,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(probe);
        ValidateHeaders(probe.Headers);
        // NaN is rejected explicitly because every comparison with it is false, so it would
        // otherwise pass the range pattern.
        if (!double.IsFinite(minimumSimilarity) || minimumSimilarity is < 0 or > 1)
        {
            throw new ArgumentOutOfRangeException(nameof(minimumSimilarity));
        }
        if (maximumResults is < 1 or > MaximumResults)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumResults));
        }

        await StoreGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var document = await LoadRecoveringAsync(cancellationToken).ConfigureAwait(false);
            var now = _timeProvider.GetUtcNow();
            // Expired or excess entries are removed before scoring, and the store is rewritten
            // only when pruning removed something, so a plain lookup normally leaves the file
            // untouched.
            if (Prune(document, now))
            {
                await WriteDocumentAtomicAsync(document, updateBackup: true, cancellationToken).ConfigureAwait(false);
            }

            var currentTokens = CreateHeaderTokens(probe.Headers, document.HeaderHashKey);
            var currentHashes = currentTokens.Select(token => token.Hash).ToArray();
            // Keys are unique because occurrence numbers within one hash are distinct; for headers
            // Date, Amount, date the two date columns hash alike and become (h,0) mapped to 0 and
            // (h,1) mapped to 2.
            var currentLookup = currentTokens.ToDictionary(token => new HeaderOccurrenceKey(token.Hash, token.Occurrence), token => token.Ordinal);
            return document.Fingerprints
                .Select(fingerprint => CreateMatch(fingerprint, probe.FileKind, currentHashes, currentLookup))
                .Where(match => match.Similarity >= minimumSimilarity && match.Mappings.Count > 0)
                .OrderByDescending(match => match.Similarity)
                .ThenByDescending(match => match.ConfirmationCount)
                .ThenByDescending(match => match.LastConfirmedAtUtc)
                .Take(maximumResults)
                .ToArray();
        }
        finally
        {
            StoreGate.Release();
        }
    }

    /// <summary>
    /// Same scoring as FindSimilarAsync with the result count fixed at 1; returns null when nothing
    /// clears the threshold or has a usable mapping.
    /// </summary>
    public async Task<SmartImportFormatMatch?> FindBestMatchAsync(
        SmartImportFormatProbe probe,
        double minimumSimilarity = DefaultMinimumSimilarity,
        CancellationToken cancellationToken = default)
        => (await FindSimilarAsync(probe, minimumSimilarity, 1, cancellationToken).ConfigureAwait(false)).FirstOrDefault();

    /// <summary>
    /// Deletes the primary, backup, leftover temp file and quarantined copies; deletion errors are
    /// swallowed, so a file that cannot be removed stays without an exception. The next load then
    /// starts a fresh document with a new hash key.
    /// </summary>
    public async Task ClearAsync(CancellationToken cancellationToken = default)
    {
        await StoreGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            DeleteIfExists(StorePath);
            DeleteIfExists(BackupPath);
            DeleteIfExists(StorePath + ".tmp");
            if (Directory.Exists(StorageDirectory))
            {
                // The pattern covers both primary and backup quarantine names, since the backup
                // name also starts with the store file name.
                foreach (var corruptFile in Directory.EnumerateFiles(StorageDirectory, StoreFileName + "*.corrupt-*", SearchOption.TopDirectoryOnly))
                {
                    DeleteIfExists(corruptFile);
                }
            }
        }
        finally
        {
            StoreGate.Release();
        }
    }

    /// <summary>
    /// Worked example: stored A,B,C against current A,C,B,D with the same file kind gives multiset
    /// 3/4 = 0.75, order 2/4 = 0.5, count 1 - 1/4 = 0.75 and kind 1, so 0.45 + 0.125 + 0.075 + 0.05
    /// = 0.70, above the 0.62 default.
    /// </summary>
    private static SmartImportFormatMatch CreateMatch(
        StoredFingerprint fingerprint,
        SmartImportFileKind fileKind,
        IReadOnlyList<string> currentHashes,
        IReadOnlyDictionary<HeaderOccurrenceKey, int> currentLookup)
    {
        var multisetScore = CalculateMultisetJaccard(fingerprint.OrderedHeaderHashes, currentHashes);
        var orderScore = CalculateOrderSimilarity(fingerprint.OrderedHeaderHashes, currentHashes);
        var countScore = 1d - ((double)Math.Abs(fingerprint.ColumnCount - currentHashes.Count) / Math.Max(1, Math.Max(fingerprint.ColumnCount, currentHashes.Count)));
        var kindScore = fingerprint.FileKind == fileKind ? 1d : 0d;
        // The weights sum to 1 and each part lies in 0..1, so header overlap dominates at 60
        // percent and a file-kind mismatch costs only 0.05.
        var similarity = Math.Clamp((multisetScore * 0.60d) + (orderScore * 0.25d) + (countScore * 0.10d) + (kindScore * 0.05d), 0d, 1d);

        // Each stored mapping is re-pointed to whichever current column has the same header hash
        // and occurrence; mappings whose header is absent are dropped, and every surviving mapping
        // carries the overall similarity as its score.
        var mappings = fingerprint.ConfirmedMappings
            .Select(mapping =>
            {
                var occurrence = new HeaderOccurrenceKey(mapping.HeaderHash, mapping.HeaderOccurrence);
                return currentLookup.TryGetValue(occurrence, out var currentOrdinal)
                    ? new SmartImportLearnedColumnMapping(currentOrdinal, mapping.Field, similarity)
                    : null;
            })
            .Where(mapping => mapping is not null)
            .Cast<SmartImportLearnedColumnMapping>()
            .OrderBy(mapping => mapping.ColumnIndex)
            .ToArray();

        return new SmartImportFormatMatch(
            fingerprint.Id,
            similarity,
            fingerprint.ConfirmationCount,
            fingerprint.LastConfirmedAtUtc,
            mappings);
    }

    /// <summary>
    /// Recovery order: a valid primary wins; a newer-schema file throws so it is never overwritten;
    /// a corrupt primary is moved aside and the backup is tried the same way. A valid backup is
    /// written back as the primary; if neither file is usable, an empty document with a fresh
    /// random key is returned in memory only, reaching disk when a caller saves it.
    /// </summary>
    private async Task<FormatStoreDocument> LoadRecoveringAsync(CancellationToken cancellationToken)
    {
        // Created here so the write and quarantine paths find the directory in place.
        Directory.CreateDirectory(StorageDirectory);

        var primary = await TryReadDocumentAsync(StorePath, cancellationToken).ConfigureAwait(false);
        if (primary.Status == StoreReadStatus.Valid)
        {
            return primary.Document!;
        }
        if (primary.Status == StoreReadStatus.Incompatible)
        {
            throw new InvalidDataException($"Smart Import format store schema {primary.SchemaVersion} is newer than supported schema {CurrentSchemaVersion}.");
        }
        if (primary.Status == StoreReadStatus.Corrupt)
        {
            QuarantineCorruptFile(StorePath);
        }

        var backup = await TryReadDocumentAsync(BackupPath, cancellationToken).ConfigureAwait(false);
        if (backup.Status == StoreReadStatus.Valid)
        {
            // updateBackup: false leaves the good backup as it is while the primary is restored
            // from it.
            await WriteDocumentAtomicAsync(backup.Document!, updateBackup: false, cancellationToken).ConfigureAwait(false);
            return backup.Document!;
        }
        if (backup.Status == StoreReadStatus.Incompatible)
        {
            throw new InvalidDataException($"Smart Import backup schema {backup.SchemaVersion} is newer than supported schema {CurrentSchemaVersion}.");
        }
        if (backup.Status == StoreReadStatus.Corrupt)
        {
            QuarantineCorruptFile(BackupPath);
        }

        return CreateEmptyDocument();
    }

    /// <summary>
    /// Anything short of a valid or newer-schema document is reported as Corrupt, and listed I/O
    /// and access errors are folded into Corrupt as well, which sends the file to quarantine.
    /// </summary>
    private static async Task<StoreReadResult> TryReadDocumentAsync(string path, CancellationToken cancellationToken)
    {
        if (!File.Exists(path))
        {
            return new StoreReadResult(StoreReadStatus.Missing);
        }

        try
        {
            var fileInfo = new FileInfo(path);
            if (fileInfo.Length < 1 || fileInfo.Length > MaximumStoreBytes)
            {
                return new StoreReadResult(StoreReadStatus.Corrupt);
            }

            await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 16 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
            var document = await JsonSerializer.DeserializeAsync<FormatStoreDocument>(stream, JsonOptions, cancellationToken).ConfigureAwait(false);
            if (document is null)
            {
                return new StoreReadResult(StoreReadStatus.Corrupt);
            }
            // Checked before full validation so a newer file is reported with its version instead
            // of being quarantined.
            if (document.SchemaVersion > CurrentSchemaVersion)
            {
                return new StoreReadResult(StoreReadStatus.Incompatible, null, document.SchemaVersion);
            }
            // An older version, including 0, counts as corrupt; a JSON object with no
            // schemaVersion property keeps the initializer value and passes this check.
            if (document.SchemaVersion != CurrentSchemaVersion || !IsValidDocument(document))
            {
                return new StoreReadResult(StoreReadStatus.Corrupt);
            }
            return new StoreReadResult(StoreReadStatus.Valid, document, document.SchemaVersion);
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException or ArgumentOutOfRangeException or IOException or UnauthorizedAccessException)
        {
            return new StoreReadResult(StoreReadStatus.Corrupt);
        }
    }

    /// <summary>
    /// Serializes to a .tmp file flushed through to disk and only then puts it in the primary's
    /// place, so a failure mid-write leaves the old primary as it was. With updateBackup the old
    /// primary becomes the backup; the temp file is removed in finally whether or not the swap
    /// succeeded.
    /// </summary>
    private async Task WriteDocumentAtomicAsync(FormatStoreDocument document, bool updateBackup, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(StorageDirectory);
        var temporaryPath = StorePath + ".tmp";
        // The CreateNew open below fails if a temp file is already there, so any leftover is
        // removed first.
        DeleteIfExists(temporaryPath);

        try
        {
            await using (var stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 16 * 1024, FileOptions.Asynchronous | FileOptions.WriteThrough))
            {
                await JsonSerializer.SerializeAsync(stream, document, JsonOptions, cancellationToken).ConfigureAwait(false);
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
                stream.Flush(flushToDisk: true);
            }

            // First save: there is no old primary to keep, so the backup is seeded with a copy of
            // the new content.
            if (!File.Exists(StorePath))
            {
                File.Move(temporaryPath, StorePath);
                if (updateBackup)
                {
                    File.Copy(StorePath, BackupPath, overwrite: true);
                }
                return;
            }

            if (updateBackup)
            {
                try
                {
                    // Replace swaps in the temp file and moves the old primary to the backup path
                    // in one file-system call.
                    File.Replace(temporaryPath, StorePath, BackupPath, ignoreMetadataErrors: true);
                    return;
                }
                catch (PlatformNotSupportedException)
                {
                    // Fall back where replace backup is unavailable on the host file system.
                }
                catch (IOException)
                {
                    // A lock contention or invalid old backup shape is recoverable by refreshing the snapshot.
                }
                // Fallback reaching the same end state in two steps: the old primary is copied to
                // the backup, then the temp file overwrites the primary.
                File.Copy(StorePath, BackupPath, overwrite: true);
            }

            File.Move(temporaryPath, StorePath, overwrite: true);
        }
        finally
        {
            DeleteIfExists(temporaryPath);
        }
    }

    /// <summary>
    /// Structural checks that keep later code from indexing out of range or decoding a bad key; any
    /// failure marks the whole document corrupt rather than dropping single entries.
    /// </summary>
    private static bool IsValidDocument(FormatStoreDocument document)
    {
        // 44 base64 characters encode exactly 32 bytes, the key size CreateEmptyDocument
        // generates.
        if (document.HeaderHashKey.Length != 44 || !TryDecodeHashKey(document.HeaderHashKey, out _))
        {
            return false;
        }
        // 512 is also the highest MaximumFingerprints that ValidateRetention allows.
        if (document.Fingerprints.Count > 512)
        {
            return false;
        }

        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var fingerprint in document.Fingerprints)
        {
            if (string.IsNullOrWhiteSpace(fingerprint.Id) || !ids.Add(fingerprint.Id))
            {
                return false;
            }
            // Mappings cannot outnumber columns because each must sit on a distinct ordinal, which
            // the loop below enforces.
            if (fingerprint.ColumnCount is < 1 or > MaximumColumns
                || fingerprint.OrderedHeaderHashes.Count != fingerprint.ColumnCount
                || fingerprint.ConfirmationCount < 1
                || fingerprint.ConfirmedMappings.Count > fingerprint.ColumnCount)
            {
                return false;
            }
            if (fingerprint.OrderedHeaderHashes.Any(hash => !IsValidHash(hash)))
            {
                return false;
            }

            var mappedOrdinals = new HashSet<int>();
            foreach (var mapping in fingerprint.ConfirmedMappings)
            {
                if (!IsValidHash(mapping.HeaderHash)
                    || mapping.HeaderOccurrence < 0
                    || mapping.LearnedOrdinal < 0
                    || mapping.LearnedOrdinal >= fingerprint.ColumnCount
                    || mapping.Field == SmartImportField.Ignore
                    || !Enum.IsDefined(mapping.Field)
                    || !mappedOrdinals.Add(mapping.LearnedOrdinal))
                {
                    return false;
                }
            }
        }

        return true;
    }

    private static FormatStoreDocument CreateEmptyDocument()
        => new()
        {
            SchemaVersion = CurrentSchemaVersion,
            HeaderHashKey = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
        };

    /// <summary>
    /// Hashes each normalized header with the document's key and numbers repeats: occurrence is the
    /// zero-based count of earlier headers with the same hash. An undecodable key throws
    /// InvalidDataException.
    /// </summary>
    private static List<HeaderToken> CreateHeaderTokens(IReadOnlyList<string> headers, string encodedHashKey)
    {
        if (!TryDecodeHashKey(encodedHashKey, out var key))
        {
            throw new InvalidDataException("The Smart Import format-store hash key is invalid.");
        }

        using var hmac = new HMACSHA256(key);
        var occurrences = new Dictionary<string, int>(StringComparer.Ordinal);
        var tokens = new List<HeaderToken>(headers.Count);
        for (var ordinal = 0; ordinal < headers.Count; ordinal++)
        {
            var normalized = NormalizeHeader(headers[ordinal]);
            // ToHexString of the 32-byte digest yields 64 uppercase hex characters, the exact
            // shape IsValidHash requires.
            var hash = Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes(normalized)));
            occurrences.TryGetValue(hash, out var occurrence);
            occurrences[hash] = occurrence + 1;
            tokens.Add(new HeaderToken(ordinal, hash, occurrence));
        }
        return tokens;
    }

    /// <summary>
    /// Makes equivalent-looking headers hash alike by trimming, compatibility decomposition,
    /// dropping combining marks, lowercasing, folding Arabic letter variants and collapsing each
    /// run of non-letter, non-digit characters into one space. For example "  Café-Name " becomes
    /// "cafe name" and "Price (USD)" becomes "price usd". Blank or all-punctuation headers map to
    /// the shared placeholder.
    /// </summary>
    private static string NormalizeHeader(string header)
    {
        if (string.IsNullOrWhiteSpace(header))
        {
            return "<blank>";
        }
        var normalized = header.Trim().Normalize(NormalizationForm.FormKD);
        var builder = new StringBuilder(normalized.Length);
        var pendingSeparator = false;
        foreach (var character in normalized)
        {
            var category = CharUnicodeInfo.GetUnicodeCategory(character);
            // FormKD splits accented letters into a base letter plus combining marks, so skipping
            // the marks leaves the bare letter.
            if (category is UnicodeCategory.NonSpacingMark or UnicodeCategory.SpacingCombiningMark or UnicodeCategory.EnclosingMark)
            {
                continue;
            }

            var candidate = NormalizeArabicCharacter(char.ToLowerInvariant(character));
            if (char.IsLetterOrDigit(candidate))
            {
                builder.Append(candidate);
                pendingSeparator = false;
            }
            else if (!pendingSeparator && builder.Length > 0)
            {
                builder.Append(' ');
                pendingSeparator = true;
            }
        }

        var value = builder.ToString().Trim();
        return value.Length == 0 ? "<blank>" : value;
    }

    /// <summary>
    /// Maps the hamza, madda and wasla alef forms to plain alef, alef maksura to yeh and teh
    /// marbuta to heh, and turns tatweel into a space so the caller treats it as a separator.
    /// </summary>
    private static char NormalizeArabicCharacter(char character)
        => character switch
        {
            'أ' or 'إ' or 'آ' or 'ٱ' => 'ا',
            'ى' => 'ي',
            'ة' => 'ه',
            'ـ' => ' ',
            _ => character
        };

    /// <summary>
    /// The id depends only on which hashes appear and how often, not on their order, so reordered
    /// columns reuse the same fingerprint. Output is the first 16 bytes of SHA-256 as 32 hex
    /// characters.
    /// </summary>
    private static string CreateFingerprintId(IReadOnlyList<HeaderToken> tokens)
    {
        var ordered = string.Join('|', tokens
            .GroupBy(token => token.Hash, StringComparer.Ordinal)
            .OrderBy(group => group.Key, StringComparer.Ordinal)
            .Select(group => $"{group.Key}:{group.Count()}"));
        var payload = Encoding.UTF8.GetBytes($"v{CurrentSchemaVersion}|{ordered}");
        return Convert.ToHexString(SHA256.HashData(payload).AsSpan(0, 16));
    }

    /// <summary>
    /// Counts each hash on both sides; the intersection sums the smaller counts and the union the
    /// larger. For A,A,B against A,B,C: intersection 1+1+0 = 2, union 2+1+1 = 4, giving 0.5.
    /// </summary>
    private static double CalculateMultisetJaccard(IReadOnlyList<string> left, IReadOnlyList<string> right)
    {
        var leftCounts = left.GroupBy(value => value, StringComparer.Ordinal).ToDictionary(group => group.Key, group => group.Count(), StringComparer.Ordinal);
        var rightCounts = right.GroupBy(value => value, StringComparer.Ordinal).ToDictionary(group => group.Key, group => group.Count(), StringComparer.Ordinal);
        var keys = leftCounts.Keys.Concat(rightCounts.Keys).Distinct(StringComparer.Ordinal);
        var intersection = 0;
        var union = 0;
        foreach (var key in keys)
        {
            leftCounts.TryGetValue(key, out var leftCount);
            rightCounts.TryGetValue(key, out var rightCount);
            intersection += Math.Min(leftCount, rightCount);
            union += Math.Max(leftCount, rightCount);
        }
        return union == 0 ? 0 : (double)intersection / union;
    }

    /// <summary>
    /// Longest common subsequence length divided by the longer list, computed with two rolling
    /// rows. For A,B,C against A,C,B,D that length is 2, so the score is 2/4 = 0.5; identical lists
    /// score 1.
    /// </summary>
    private static double CalculateOrderSimilarity(IReadOnlyList<string> left, IReadOnlyList<string> right)
    {
        if (left.Count == 0 || right.Count == 0)
        {
            return 0;
        }

        var previous = new int[right.Count + 1];
        var current = new int[right.Count + 1];
        for (var row = 0; row < left.Count; row++)
        {
            // Index 0 stays zero as the empty-prefix base case; the swap after each row makes the
            // finished row the previous one, so the answer ends up in previous.
            Array.Clear(current);
            for (var column = 0; column < right.Count; column++)
            {
                current[column + 1] = string.Equals(left[row], right[column], StringComparison.Ordinal)
                    ? previous[column] + 1
                    : Math.Max(previous[column + 1], current[column]);
            }
            (previous, current) = (current, previous);
        }

        return (double)previous[right.Count] / Math.Max(left.Count, right.Count);
    }

    /// <summary>
    /// Throws on out-of-range columns, undefined fields and repeated columns; returns only the
    /// non-Ignore mappings, in input order.
    /// </summary>
    private static List<SmartImportConfirmedColumnMapping> ValidateAndNormalizeMappings(
        IReadOnlyList<string> headers,
        IReadOnlyList<SmartImportConfirmedColumnMapping> mappings)
    {
        ArgumentNullException.ThrowIfNull(mappings);
        var result = new List<SmartImportConfirmedColumnMapping>(mappings.Count);
        var columns = new HashSet<int>();
        foreach (var mapping in mappings)
        {
            if (mapping.ColumnIndex < 0 || mapping.ColumnIndex >= headers.Count)
            {
                throw new ArgumentOutOfRangeException(nameof(mappings), "A confirmed mapping references a missing column.");
            }
            if (!Enum.IsDefined(mapping.Field))
            {
                throw new ArgumentOutOfRangeException(nameof(mappings), "A confirmed mapping contains an unknown field.");
            }
            if (!columns.Add(mapping.ColumnIndex))
            {
                throw new ArgumentException("A column can only have one confirmed mapping.", nameof(mappings));
            }
            if (mapping.Field != SmartImportField.Ignore)
            {
                result.Add(mapping);
            }
        }
        return result;
    }

    /// <summary>
    /// Whitespace-only headers are allowed and hash as the blank placeholder; only null or
    /// over-512-character headers are rejected.
    /// </summary>
    private static void ValidateHeaders(IReadOnlyList<string> headers)
    {
        ArgumentNullException.ThrowIfNull(headers);
        if (headers.Count is < 1 or > MaximumColumns)
        {
            throw new ArgumentOutOfRangeException(nameof(headers), $"Header count must be between 1 and {MaximumColumns}.");
        }
        if (headers.Any(header => header is null || header.Length > 512))
        {
            throw new ArgumentException("Headers cannot be null or longer than 512 characters.", nameof(headers));
        }
    }

    /// <summary>
    /// Drops entries last confirmed before now minus MaximumAge, then, if still over the limit,
    /// keeps the most recently confirmed with confirmation count as tie-breaker. Returns true when
    /// anything was removed so callers can skip a write.
    /// </summary>
    private bool Prune(FormatStoreDocument document, DateTimeOffset now)
    {
        var before = document.Fingerprints.Count;
        var minimumDate = now - _retention.MaximumAge;
        document.Fingerprints.RemoveAll(item => item.LastConfirmedAtUtc < minimumDate);
        if (document.Fingerprints.Count > _retention.MaximumFingerprints)
        {
            var kept = document.Fingerprints
                .OrderByDescending(item => item.LastConfirmedAtUtc)
                .ThenByDescending(item => item.ConfirmationCount)
                .Take(_retention.MaximumFingerprints)
                .ToList();
            document.Fingerprints.Clear();
            document.Fingerprints.AddRange(kept);
        }
        return document.Fingerprints.Count != before;
    }

    /// <summary>
    /// Allowed ranges are 1 to 512 fingerprints and one day to 3650 days.
    /// </summary>
    private static SmartImportFormatRetentionPolicy ValidateRetention(SmartImportFormatRetentionPolicy retention)
    {
        if (retention.MaximumFingerprints is < 1 or > 512)
        {
            throw new ArgumentOutOfRangeException(nameof(retention), "Maximum fingerprints must be between 1 and 512.");
        }
        if (retention.MaximumAge < TimeSpan.FromDays(1) || retention.MaximumAge > TimeSpan.FromDays(3650))
        {
            throw new ArgumentOutOfRangeException(nameof(retention), "Retention age must be between one day and ten years.");
        }
        return retention;
    }

    /// <summary>
    /// Moves a bad file aside under a millisecond timestamp suffix and keeps only the newest
    /// MaximumCorruptArchives copies for that file name, judged by last write time. If the move
    /// throws, for instance because a file with that name already exists, the error is swallowed
    /// and the bad file stays where it is.
    /// </summary>
    private void QuarantineCorruptFile(string path)
    {
        if (!File.Exists(path))
        {
            return;
        }

        try
        {
            Directory.CreateDirectory(StorageDirectory);
            var timestamp = _timeProvider.GetUtcNow().ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture);
            var destination = Path.Combine(StorageDirectory, Path.GetFileName(path) + ".corrupt-" + timestamp);
            File.Move(path, destination, overwrite: false);

            // Limited to archives of the file just quarantined, so primary and backup archives are
            // counted separately.
            var archives = Directory.EnumerateFiles(StorageDirectory, Path.GetFileName(path) + ".corrupt-*", SearchOption.TopDirectoryOnly)
                .OrderByDescending(File.GetLastWriteTimeUtc)
                .Skip(MaximumCorruptArchives);
            foreach (var archive in archives)
            {
                DeleteIfExists(archive);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // The live store has already been replaced by its backup or a fresh document; archive failure must
            // not disable the import itself.
        }
    }

    /// <summary>
    /// True only when the text is valid base64 decoding to exactly 32 bytes.
    /// </summary>
    private static bool TryDecodeHashKey(string encoded, out byte[] key)
    {
        try
        {
            key = Convert.FromBase64String(encoded);
            return key.Length == 32;
        }
        catch (FormatException)
        {
            key = Array.Empty<byte>();
            return false;
        }
    }

    /// <summary>
    /// Accepts only the 64-character uppercase hex form that Convert.ToHexString produces for a
    /// 32-byte digest.
    /// </summary>
    private static bool IsValidHash(string hash)
        => hash.Length == 64 && hash.All(character => character is >= '0' and <= '9' || character is >= 'A' and <= 'F');

    /// <summary>
    /// Best effort: I/O and access errors are ignored, so callers cannot tell from here whether the
    /// file is gone.
    /// </summary>
    private static void DeleteIfExists(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    private sealed record StoreReadResult(StoreReadStatus Status, FormatStoreDocument? Document = null, int SchemaVersion = 0);
    private enum StoreReadStatus { Missing, Valid, Corrupt, Incompatible }
    /// <summary>
    /// Ordinal is the column position in the current header list; Occurrence tells apart headers
    /// that normalize to the same text.
    /// </summary>
    private sealed record HeaderToken(int Ordinal, string Hash, int Occurrence);
    /// <summary>
    /// Record value equality lets separately built keys find the same dictionary entry.
    /// </summary>
    private sealed record HeaderOccurrenceKey(string Hash, int Occurrence);

    /// <summary>
    /// Root of the JSON store; HeaderHashKey is the base64 HMAC key that every hash in Fingerprints
    /// depends on.
    /// </summary>
    private sealed class FormatStoreDocument
    {
        public int SchemaVersion { get; set; } = CurrentSchemaVersion;
        public string HeaderHashKey { get; set; } = string.Empty;
        public List<StoredFingerprint> Fingerprints { get; set; } = [];
    }

    /// <summary>
    /// OrderedHeaderHashes keeps one hash per column in original order for the order and multiset
    /// scores, while ConfirmedMappings holds only the columns assigned to a field.
    /// </summary>
    private sealed class StoredFingerprint
    {
        public string Id { get; set; } = string.Empty;
        public SmartImportFileKind FileKind { get; set; }
        public int ColumnCount { get; set; }
        public List<string> OrderedHeaderHashes { get; set; } = [];
        public List<StoredColumnMapping> ConfirmedMappings { get; set; } = [];
        public DateTimeOffset CreatedAtUtc { get; set; }
        public DateTimeOffset LastConfirmedAtUtc { get; set; }
        public int ConfirmationCount { get; set; }
    }

    private sealed class StoredColumnMapping
    {
        public string HeaderHash { get; set; } = string.Empty;
        public int HeaderOccurrence { get; set; }
        public int LearnedOrdinal { get; set; }
        public SmartImportField Field { get; set; }
    }
}
