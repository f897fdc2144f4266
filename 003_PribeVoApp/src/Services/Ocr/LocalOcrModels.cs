/*
 * Records here describe local OCR outcomes: a per-pass text with confidence, a read result, and an
 * availability diagnostic that reports missing language files. The read result's four-argument
 * constructor sets status, text, mean confidence and message, and defaults passes and spatial
 * suggestions to empty and the engine to a fixed label. The five-argument overload chains to it
 * and then replaces the passes. Cloud use is reported as false on the diagnostic, and defaults to
 * false on the read result, where IsLocalOnly is its negation.
 */
using PribeVo.Core.Intelligence.Documents;

namespace PribeVo.App.Services.Ocr;

/// <summary>
/// Local OCR availability diagnostic. It never uses a cloud fallback.
/// </summary>
public sealed record LocalOcrAvailability(
    bool IsAvailable,
    string Code,
    string Message,
    IReadOnlyList<string> MissingLanguageFiles)
{
    /// <summary>
    /// This is a fixed false rather than a positional parameter, so no constructed availability can
    /// report cloud use.
    /// </summary>
    public bool UsesCloudFallback => false;
}

/// <summary>A preprocessing pass that contributed to the final local OCR result.</summary>
public sealed record LocalOcrTextPass(
    LocalOcrPassKind Kind,
    string Text,
    double Confidence);

/// <summary>Result from local Tesseract processing.</summary>
public sealed record LocalOcrReadResult
{
    public LocalOcrReadResult(LocalOcrReadStatus Status, string Text, double MeanConfidence, string Message)
    {
        this.Status = Status;
        this.Text = Text;
        this.MeanConfidence = MeanConfidence;
        this.Message = Message;
        // Empty arrays rather than null let callers enumerate passes and suggestions without null
        // checks; an object initializer or with-expression can still replace them.
        Passes = Array.Empty<LocalOcrTextPass>();
        SpatialSuggestions = Array.Empty<DocumentFieldSuggestion>();
        Engine = "Tesseract 5.5.2 (local)";
    }

    public LocalOcrReadStatus Status { get; init; }

    public string Text { get; init; }

    public double MeanConfidence { get; init; }

    public string Message { get; init; }

    public LocalOcrReadResult(
        LocalOcrReadStatus status,
        string text,
        double meanConfidence,
        string message,
        IReadOnlyList<LocalOcrTextPass> passes)
        : this(status, text, meanConfidence, message)
    {
        // A null argument falls back to an empty list, keeping Passes non-null; this runs after
        // the chained constructor, so it overwrites that default.
        Passes = passes ?? Array.Empty<LocalOcrTextPass>();
    }

    public IReadOnlyList<LocalOcrTextPass> Passes { get; init; }

    public IReadOnlyList<DocumentFieldSuggestion> SpatialSuggestions { get; init; }

    public bool IsSuccess => Status == LocalOcrReadStatus.Success;

    /// <summary>
    /// Neither constructor sets this, so it stays false unless an initializer or with-expression
    /// sets it.
    /// </summary>
    public bool UsesCloudFallback { get; init; }

    public bool IsLocalOnly => !UsesCloudFallback;

    public bool AuthenticityVerified => false;

    public string Engine { get; init; }

    /// <summary>
    /// Deconstruct yields only the four constructor values, so `var (s, t, c, m) = result` works,
    /// but it leaves out Passes, suggestions and flags.
    /// </summary>
    public void Deconstruct(out LocalOcrReadStatus Status, out string Text, out double MeanConfidence, out string Message)
    {
        Status = this.Status;
        Text = this.Text;
        MeanConfidence = this.MeanConfidence;
        Message = this.Message;
    }
}
