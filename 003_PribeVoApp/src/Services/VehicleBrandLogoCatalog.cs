using System.Collections;
using System.Resources;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PribeVo.Core.Services;

namespace PribeVo.App.Services;

/// <summary>
/// Finds the logo of a vehicle brand among the App's resources, as
/// Assets/VehicleBrandLogos/{brand}.png where {brand} is the catalogue spelling in lower case with
/// every other character turned into '-' ("Mercedes-Benz" gives "mercedes-benz.png"). A brand with
/// no such file has no logo, and the views then show their placeholder.
/// </summary>
public static class VehicleBrandLogoCatalog
{
    private const string Folder = "assets/vehiclebrandlogos/";
    private static readonly Lazy<HashSet<string>> Available = new(LoadAvailable);
    private static readonly Dictionary<string, ImageSource?> Cache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The brand may be written with an alias ("vw"); an unknown or blank brand gives null.
    /// </summary>
    public static ImageSource? Find(string? brand)
    {
        var canonical = VehicleCatalog.FindCanonicalBrand(brand ?? string.Empty);
        if (canonical.Length == 0)
        {
            return null;
        }

        lock (Cache)
        {
            if (!Cache.TryGetValue(canonical, out var logo))
            {
                var name = ResourceName(canonical);
                logo = Available.Value.Contains(name) ? Load(name) : null;
                Cache[canonical] = logo;
            }

            return logo;
        }
    }

    internal static string ResourceName(string brand)
        => Folder + new string(brand.Trim().ToLowerInvariant().Select(ch => char.IsLetterOrDigit(ch) ? ch : '-').ToArray()) + ".png";

    private static ImageSource Load(string name)
    {
        var image = new BitmapImage();
        image.BeginInit();
        image.UriSource = new Uri($"pack://application:,,,/PribeVo.App;component/{name}");
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.EndInit();
        image.Freeze();
        return image;
    }

    /// <summary>
    /// WPF keeps the Resource items in the "{assembly}.g.resources" table, keyed by lower-case path.
    /// </summary>
    private static HashSet<string> LoadAvailable()
    {
        var names = new HashSet<string>(StringComparer.Ordinal);
        var assembly = typeof(VehicleBrandLogoCatalog).Assembly;
        using var stream = assembly.GetManifestResourceStream($"{assembly.GetName().Name}.g.resources");
        if (stream is null)
        {
            return names;
        }

        using var reader = new ResourceReader(stream);
        foreach (DictionaryEntry entry in reader)
        {
            if (entry.Key is string key && key.StartsWith(Folder, StringComparison.Ordinal))
            {
                names.Add(key);
            }
        }

        return names;
    }
}
