using System.Globalization;
using PribeVo.Core.Services;

namespace PribeVo.App.Services;

/// <summary>
/// Remembers until when the urgent-alert popup stays silent on this workstation: an hour after
/// "remind later", or until midnight after "hide for today" (Algeria business time). The moment is
/// kept in a small local file; every I/O failure is swallowed and then the popup shows.
/// </summary>
internal static class StartupAlertPreferenceService
{
    internal static readonly TimeSpan RemindLaterDelay = TimeSpan.FromHours(1);

    private static readonly string PreferencesPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "PribeVo",
        "startup-alert-suppressed-until.txt");

    public static bool IsSuppressed() => IsSuppressed(PreferencesPath, AlgeriaBusinessTime.LocalNow);

    public static void RemindLater() => SuppressUntil(PreferencesPath, AlgeriaBusinessTime.LocalNow + RemindLaterDelay);

    public static void HideForToday() => SuppressUntil(PreferencesPath, AlgeriaBusinessTime.Today.AddDays(1));

    internal static bool IsSuppressed(string path, DateTime localNow)
    {
        try
        {
            return File.Exists(path)
                && DateTime.TryParse(File.ReadAllText(path).Trim(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var until)
                && localNow < until;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// A later moment already stored is kept, so "remind later" never shortens "hide for today".
    /// </summary>
    internal static void SuppressUntil(string path, DateTime until)
    {
        try
        {
            if (IsSuppressed(path, until))
            {
                return;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, until.ToString("s", CultureInfo.InvariantCulture));
        }
        catch
        {
        }
    }
}
