namespace PribeVo.App.Services;

/// <summary>
/// Where automatic (start-up and exit) backups go until the user picks another folder.
/// </summary>
public static class AutomaticBackupCoordinator
{
    /// <summary>
    /// Documents\PribeVo\Backups, beside the PDF exports and away from the data folder, so the
    /// copies survive a reset of %LOCALAPPDATA%\PribeVo and are easy to find or copy elsewhere.
    /// </summary>
    public static string DefaultBackupFolder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        "PribeVo",
        "Backups");
}
