/*
 * Holds one sheet's classification result: chosen type, confidence, header row, per-type scores
 * and evidence.
 */
using System.Collections.Generic;

namespace PribeVo.Core.Importing;

public sealed record SmartImportSheetClassification(
    SmartImportSheetType SheetType,
    double Confidence,
    int HeaderRowNumber,
    IReadOnlyList<SmartImportSheetTypeScore> Scores,
    IReadOnlyList<SmartImportClassificationEvidence> Evidence)
{
    /// <summary>
    /// Review is needed for Unknown or confidence below 0.72, so 0.71 needs review but 0.72 does
    /// not.
    /// </summary>
    public bool RequiresReview => SheetType == SmartImportSheetType.Unknown || Confidence < 0.72;
}
