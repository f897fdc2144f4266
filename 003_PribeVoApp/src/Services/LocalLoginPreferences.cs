/*
 * Remembers the last local user name in a text file under local application data. Reads give null
 * when the file is missing, blank or unreadable, and writes silently ignore failures.
 */
using System.IO;

namespace PribeVo.App.Services;

internal static class LocalLoginPreferences
{
    private static readonly string PreferencesPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "PribeVo",
        "last-local-user.txt");

    public static async Task<string?> ReadLastUserNameAsync()
    {
        try
        {
            if (!File.Exists(PreferencesPath))
            {
                return null;
            }

            // The text is trimmed, so a file holding only whitespace reads as null.
            var value = (await File.ReadAllTextAsync(PreferencesPath)).Trim();
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }
        catch
        {
            return null;
        }
    }

    public static async Task SaveLastUserNameAsync(string userName)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PreferencesPath)!);
            // The name is trimmed before it is written; a null name throws inside the try and is
            // ignored.
            await File.WriteAllTextAsync(PreferencesPath, userName.Trim());
        }
        catch
        {
        }
    }
}
