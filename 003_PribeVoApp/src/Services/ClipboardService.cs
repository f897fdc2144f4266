using System.Runtime.InteropServices;
using System.Threading;

namespace PribeVo.App.Services;

/// <summary>
/// Handles Windows' expected, temporary ownership conflicts when another
/// process has the shared clipboard open. It does not retry semantic data-format
/// failures or an unexpected exception, which remains visible to the caller.
/// </summary>
public static class ClipboardService
{
    /// <summary>
    /// The CLIPBRD_E_CANT_OPEN HRESULT, raised while another process holds the clipboard open.
    /// </summary>
    internal const int CannotOpenClipboardHResult = unchecked((int)0x800401D0);
    private const int DefaultAttemptCount = 5;

    /// <summary>
    /// Thread.Sleep blocks the calling thread. With five attempts the four waits add up to 300 ms
    /// at most.
    /// </summary>
    public static bool TrySetText(string text)
        => TrySetText(
            text,
            global::System.Windows.Clipboard.SetText,
            delay => Thread.Sleep(delay),
            DefaultAttemptCount);

    /// <summary>
    /// The setter and the delay are parameters so retry behaviour can run without the real
    /// clipboard or real sleeping.
    /// </summary>
    internal static bool TrySetText(
        string text,
        Action<string> setText,
        Action<TimeSpan> delay,
        int attemptCount)
    {
        ArgumentNullException.ThrowIfNull(setText);
        ArgumentNullException.ThrowIfNull(delay);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(attemptCount);

        // WPF clears the clipboard for null/empty data. Never turn a clear operation
        // into stale success or report a destructive clear as a successful copy.
        if (string.IsNullOrEmpty(text)) return false;

        for (var attempt = 1; attempt <= attemptCount; attempt++)
        {
            try
            {
                setText(text);
                return true;
            }
            catch (ExternalException ex) when (ex.HResult == CannotOpenClipboardHResult)
            {
                // No wait after the last attempt. An attemptCount of 1 means one try and no delay.
                if (attempt == attemptCount) return false;

                // 20, 40, 80, then 160 ms: short enough for a user action and
                // long enough to span clipboard-manager/peer-app interactions.
                delay(TimeSpan.FromMilliseconds(20d * (1 << (attempt - 1))));
            }
        }

        return false;
    }
}
