namespace PribeVo.Core.Services;

public enum MobileDocumentCaptureApplicationState
{
    /// <summary>
    /// NotApplied is the zero value, so an unset state means nothing was applied.
    /// </summary>
    NotApplied,
    Applied,
    Conflict,
}
