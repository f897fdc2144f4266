/*
 * Folds a cloud OCR recovery into a local OCR result as one extra pass and keeps the local passes.
 * When the cloud was not used or returned blank text, the baseline comes back unchanged. Otherwise
 * the texts are joined, confidence is averaged again and the result is marked as using the cloud
 * fallback.
 */
using PribeVo.Core;

namespace PribeVo.App.Services.Ocr;

/// <summary>
/// Keeps paid/cloud recovery additive: a cloud pass is appended to the local passes
/// and never replaces them.
/// </summary>
internal static class CloudOcrResultMerger
{
    internal static LocalOcrReadResult Merge(LocalOcrReadResult baseline, CloudOcrRecoveryResult recovery)
    {
        ArgumentNullException.ThrowIfNull(baseline);
        ArgumentNullException.ThrowIfNull(recovery);

        if (!recovery.CloudUsed || string.IsNullOrWhiteSpace(recovery.Text))
            return baseline;

        // The cloud confidence is clamped to 0..1 before it joins the average.
        var cloudPass = new LocalOcrTextPass(
            LocalOcrPassKind.CloudRecovery,
            recovery.Text.Trim(),
            Math.Clamp(recovery.MeanConfidence, 0, 1));

        var passes = baseline.Passes.Concat([cloudPass]).ToArray();
        var readablePasses = passes.Where(item => !string.IsNullOrWhiteSpace(item.Text)).ToArray();
        // Blank baseline text is dropped, so the joined text never starts with an empty line.
        var combinedText = string.Join(
            Environment.NewLine,
            new[] { baseline.Text, cloudPass.Text }.Where(value => !string.IsNullOrWhiteSpace(value)));

        // Only passes with non-blank text are averaged: local passes at 0.9 and a blank one at
        // 0.0, plus cloud at 0.6, give 0.75.
        return baseline with
        {
            Text = combinedText,
            MeanConfidence = readablePasses.Length == 0
                ? baseline.MeanConfidence
                : Math.Clamp(readablePasses.Average(item => item.Confidence), 0, 1),
            Passes = passes,
            UsesCloudFallback = true,
            Engine = baseline.Engine + " + Google Cloud Vision",
            Message = "Local OCR was supplemented by optional cloud recovery. Review every suggested value; this is not an authenticity check."
        };
    }
}
