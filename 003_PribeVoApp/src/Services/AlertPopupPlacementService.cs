using System.Globalization;
using System.Windows;

namespace PribeVo.App.Services;

/// <summary>
/// Remembers where the user dragged the urgent-alert popup, in
/// %LOCALAPPDATA%\PribeVo\urgent-alert-position.txt as "left;top".
/// </summary>
public static class AlertPopupPlacementService
{
    private static string SettingPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PribeVo", "urgent-alert-position.txt");

    /// <summary>
    /// The saved spot, only when a popup of this size placed there lies wholly on the screens now
    /// attached; false when none is saved, the file is unreadable or the screens changed.
    /// </summary>
    public static bool TryRestore(double width, double height, out Point position)
    {
        position = default;
        try
        {
            var parts = File.Exists(SettingPath) ? File.ReadAllText(SettingPath).Split(';') : [];
            if (parts.Length != 2
                || !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var left)
                || !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var top))
            {
                return false;
            }

            var screen = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
                SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
            if (!screen.Contains(new Rect(left, top, width, height)))
            {
                return false;
            }

            position = new Point(left, top);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// A failed write is dropped; the popup then opens at its default spot next time.
    /// </summary>
    public static void Save(double left, double top)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingPath)!);
            File.WriteAllText(SettingPath, string.Create(CultureInfo.InvariantCulture, $"{left};{top}"));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }
}
