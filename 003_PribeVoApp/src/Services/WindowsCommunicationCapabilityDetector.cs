/*
 * Decides whether the app behind the "whatsapp" URI scheme is installed for the current Windows
 * user by running several independent checks. They cover the shell association for the scheme,
 * Store package family lookup through kernel32, the registry open commands, known executable paths
 * under LocalApplicationData, and the per-user AppModel package repository. Every check catches
 * its own exceptions and reports false, so one failing probe only means "not found here" and the
 * next check still runs.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace PribeVo.App.Services;

internal static class WindowsCommunicationCapabilityDetector
{
    private const string WhatsAppScheme = "whatsapp";
    private const uint AssocStringFriendlyAppName = 4;
    private const int Success = 0;
    /// <summary>
    /// Returned by AssocQueryStringW when no output buffer is given and only the required length is
    /// written back.
    /// </summary>
    private const int BufferRequired = 1;
    /// <summary>
    /// Returned by GetPackagesByPackageFamily when packages exist but the zero-length buffers
    /// cannot hold their names.
    /// </summary>
    private const int InsufficientBuffer = 122;
    private const string AppModelPackagesKey = @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages";
    /// <summary>
    /// Prefixes are matched against subkey names in the AppModel repository, while the full family
    /// names below are passed to GetPackagesByPackageFamily.
    /// </summary>
    private static readonly string[] OfficialStorePackagePrefixes =
    [
        "5319275A.WhatsAppDesktop_",
        "5319275A.51895FA4EA97F_"
    ];

    private static readonly string[] OfficialStorePackageFamilies =
    [
        "5319275A.WhatsAppDesktop_cv1g1gvanyjgm",
        "5319275A.51895FA4EA97F_cv1g1gvanyjgm"
    ];

    /// <summary>
    /// Registry.GetValue takes full hive-qualified paths, and the per-user class key is tried
    /// before the merged classes root.
    /// </summary>
    private static readonly string[] WhatsAppCommandKeys =
    [
        @"HKEY_CURRENT_USER\Software\Classes\whatsapp\shell\open\command",
        @"HKEY_CLASSES_ROOT\whatsapp\shell\open\command"
    ];

    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int AssocQueryStringW(
        uint flags,
        uint str,
        string association,
        string? extra,
        StringBuilder? output,
        ref uint outputLength);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int GetPackagesByPackageFamily(
        string packageFamilyName,
        ref uint count,
        IntPtr packageFullNames,
        ref uint bufferLength,
        IntPtr buffer);

    /// <summary>
    /// The || chain stops at the first check that returns true.
    /// </summary>
    public static bool IsWhatsAppInstalled()
        => HasRegisteredWhatsAppHandler()
            || HasInstalledStorePackageFamily()
            || HasLegacyWhatsAppRegistration()
            || HasKnownWhatsAppExecutable()
            || HasInstalledStorePackage();

    private static bool HasInstalledStorePackageFamily()
    {
        try
        {
            foreach (var packageFamily in OfficialStorePackageFamilies)
            {
                uint count = 0;
                uint bufferLength = 0;
                // With null buffers and zero lengths the call only reports how many packages of
                // the family exist, and count > 0 is what counts as installed.
                var result = GetPackagesByPackageFamily(packageFamily, ref count, IntPtr.Zero, ref bufferLength, IntPtr.Zero);
                if (count > 0 && (result == Success || result == InsufficientBuffer))
                {
                    return true;
                }
            }

            return false;
        }
        catch
        {
            return false;
        }
    }

    private static bool HasRegisteredWhatsAppHandler()
    {
        try
        {
            uint size = 0;
            // The first call passes no buffer so that size receives the needed character count,
            // terminator included.
            var result = AssocQueryStringW(0, AssocStringFriendlyAppName, WhatsAppScheme, null, null, ref size);
            // The pattern binds as (not Success and not BufferRequired) || size <= 1, and a size
            // of 1 means the friendly name is empty.
            if (result is not Success and not BufferRequired || size <= 1)
            {
                return false;
            }

            // The checked cast throws OverflowException for an oversized length, which the catch
            // turns into false.
            var builder = new StringBuilder(checked((int)size));
            result = AssocQueryStringW(0, AssocStringFriendlyAppName, WhatsAppScheme, null, builder, ref size);
            return result == Success && !string.IsNullOrWhiteSpace(builder.ToString());
        }
        catch
        {
            return false;
        }
    }

    private static bool HasLegacyWhatsAppRegistration()
    {
        try
        {
            // string.Empty reads the key's default value, and GetValue gives null for a missing
            // key, which CommandTargetExists rejects.
            return Array.Exists(WhatsAppCommandKeys, key =>
                CommandTargetExists(Registry.GetValue(key, string.Empty, null)?.ToString()));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// For the command "\"C:\Apps\A.exe\" \"%1\"" the text is cut after the first ".exe" to
    /// "\"C:\Apps\A.exe", the quote is trimmed, and the file is checked, while relative paths are
    /// refused.
    /// </summary>
    private static bool CommandTargetExists(string? command)
    {
        if (string.IsNullOrWhiteSpace(command)) return false;

        var expanded = Environment.ExpandEnvironmentVariables(command.Trim());
        var exeIndex = expanded.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        if (exeIndex < 0) return false;

        // Adding 4 keeps the ".exe" extension itself inside the slice.
        var executable = expanded[..(exeIndex + 4)].Trim().Trim('"');
        return System.IO.Path.IsPathRooted(executable) && System.IO.File.Exists(executable);
    }

    private static bool HasKnownWhatsAppExecutable()
    {
        try
        {
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Array.Exists(
                new[]
                {
                    System.IO.Path.Combine(localAppData, "WhatsApp", "WhatsApp.exe"),
                    System.IO.Path.Combine(localAppData, "Programs", "WhatsApp", "WhatsApp.exe")
                },
                System.IO.File.Exists);
        }
        catch
        {
            return false;
        }
    }

    private static bool HasInstalledStorePackage()
    {
        try
        {
            // The package repository key lists one subkey per registered package full name for
            // this user.
            using var packages = Registry.CurrentUser.OpenSubKey(AppModelPackagesKey);
            if (packages is null) return false;

            foreach (var packageName in packages.GetSubKeyNames())
            {
                if (!Array.Exists(OfficialStorePackagePrefixes, prefix =>
                        packageName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
                    continue;

                using var package = packages.OpenSubKey(packageName);
                var root = package?.GetValue("PackageRootFolder")?.ToString();
                // The root folder and its AppxManifest.xml must both exist, so a registry entry
                // whose files are gone is not counted as installed.
                if (!string.IsNullOrWhiteSpace(root)
                    && System.IO.Directory.Exists(root)
                    && System.IO.File.Exists(System.IO.Path.Combine(root, "AppxManifest.xml")))
                {
                    return true;
                }
            }

            return false;
        }
        catch
        {
            return false;
        }
    }
}
