using System.Windows;

namespace PribeVo.App;

/// <summary>
/// The application. Only the handled-error log lives here so far; the start-up sequence comes with
/// the shell.
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Appends a caught exception, tagged with where it was caught, to logs\crash.log under the
    /// PribeVo data folder. Never throws: a failed write is dropped.
    /// </summary>
    internal static void LogHandledException(Exception exception, string source)
    {
        try
        {
            var folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PribeVo", "logs");
            Directory.CreateDirectory(folder);
            File.AppendAllText(
                Path.Combine(folder, "crash.log"),
                $"{DateTime.UtcNow:O} [{source}] handled: {exception}{Environment.NewLine}");
        }
        catch
        {
        }
    }
}
