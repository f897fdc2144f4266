/*
 * Holds one wilaya, commune and daira match with its confidence, conflict flag and evidence
 * strings.
 */
using PribeVo.Data;

namespace PribeVo.App.Services;

public sealed record AlgerianOcrGeoResolution(
    string Wilaya,
    string Commune,
    string Daira,
    double Confidence,
    bool HasConflict,
    IReadOnlyList<string> Evidence)
{
    public static AlgerianOcrGeoResolution Empty { get; } = new(string.Empty, string.Empty, string.Empty, 0, false, Array.Empty<string>());

    /// <summary>
    /// Daira alone does not count as a location.
    /// </summary>
    public bool HasLocation => !string.IsNullOrWhiteSpace(Wilaya) || !string.IsNullOrWhiteSpace(Commune);
}
