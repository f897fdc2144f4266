namespace PribeVo.Core.Services;

/// <summary>Decides whether a stale cursor may survive connector uncertainty.</summary>
public static class MobileDocumentCaptureCursorPolicy
{
    /// <summary>
    /// Keeps durable uploads replayable after an uncertain exchange, clears durable
    /// asynchronous failures, and lets inline canonical writes advance to a proven cursor.
    /// </summary>
    public static bool RetainCursor(bool replaySafe, bool hasMore, bool hasCursor) =>
        hasCursor && (!replaySafe || hasMore);
}
