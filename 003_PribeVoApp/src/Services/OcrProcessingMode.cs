namespace PribeVo.App.Services;

/// <summary>
/// How candidate documents are read. Stored by name in the per-user OCR preferences, so members
/// may be added but not renamed. Automatic is the default when nothing valid is stored.
/// </summary>
public enum OcrProcessingMode
{
    Automatic,
    Local,
    /// <summary>Skips the Paddle enhancer.</summary>
    Fast,
    /// <summary>Runs the Paddle enhancer in its advanced form.</summary>
    Advanced,
    /// <summary>Adds the online recovery when the local result is weak.</summary>
    CloudRecovery,
    /// <summary>Uses the installed Document AI component.</summary>
    DocumentAi
}
