/*
 * Declares immutable record types for remembering import file formats. A probe holds a file kind
 * and its headers, and a learning sample adds user-confirmed column-to-field mappings. A learn
 * result and a format match report a fingerprint, its confirmation count and its last confirmation
 * time; a match also carries similarity and per-column confidence.
 */
using System.Security.Cryptography;
using System.Text.Json;
using PribeVo.Core.Importing;

namespace PribeVo.App.Services.Importing;

public sealed record SmartImportFormatProbe(
    SmartImportFileKind FileKind,
    IReadOnlyList<string> Headers);

public sealed record SmartImportConfirmedColumnMapping(
    int ColumnIndex,
    SmartImportField Field);

public sealed record SmartImportFormatLearningSample(
    SmartImportFileKind FileKind,
    IReadOnlyList<string> Headers,
    IReadOnlyList<SmartImportConfirmedColumnMapping> ConfirmedMappings);

public sealed record SmartImportLearnResult(
    string FingerprintId,
    bool Created,
    int ConfirmationCount,
    DateTimeOffset LastConfirmedAtUtc);

public sealed record SmartImportLearnedColumnMapping(
    int ColumnIndex,
    SmartImportField Field,
    double Confidence);

public sealed record SmartImportFormatMatch(
    string FingerprintId,
    double Similarity,
    int ConfirmationCount,
    DateTimeOffset LastConfirmedAtUtc,
    IReadOnlyList<SmartImportLearnedColumnMapping> Mappings);

public sealed record SmartImportFormatRetentionPolicy
{
    /// <summary>
    /// The defaults cap storage at 128 fingerprints and an age of 730 days. Callers can override
    /// either value with an object initializer.
    /// </summary>
    public const int DefaultMaximumFingerprints = 128;
    public static readonly TimeSpan DefaultMaximumAge = TimeSpan.FromDays(730);

    public int MaximumFingerprints { get; init; } = DefaultMaximumFingerprints;

    public TimeSpan MaximumAge { get; init; } = DefaultMaximumAge;
}
