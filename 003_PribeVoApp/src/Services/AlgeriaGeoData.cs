using System.Globalization;
using System.Text;

namespace PribeVo.App.Services;

/// <summary>
/// The 58 wilayas of Algeria with their dairas and communes, in French and Arabic, read once from
/// AlgeriaGeoData.tsv (shipped inside the App). The French name is the canonical value stored in
/// the database; Arabic and other spellings (case, accents, hyphens, apostrophes, the wilaya
/// number, a "wilaya de" or "ولاية" label) resolve to it.
/// </summary>
public static class AlgeriaGeoData
{
    private static readonly Lazy<Catalog> Data = new(Load);

    /// <summary>Canonical (French) wilaya names, in official number order.</summary>
    public static IReadOnlyList<string> Wilayas => Data.Value.Wilayas.Select(wilaya => wilaya.French).ToArray();

    public static IReadOnlyList<AlgerianGeoLocation> GetOfficialLocations() => Data.Value.Locations;

    /// <summary>
    /// Canonical names of the communes of a wilaya given in any accepted spelling, in French
    /// alphabetical order; empty when the wilaya is not recognised.
    /// </summary>
    public static IReadOnlyList<string> GetCommunes(string? wilaya) =>
        FindWilaya(wilaya) is { } found
            ? found.Communes.Select(location => location.Commune).Order(StringComparer.Create(CultureInfo.InvariantCulture, true)).ToArray()
            : [];

    public static bool TryResolveWilaya(string? value, out string wilaya)
    {
        wilaya = FindWilaya(value)?.French ?? string.Empty;
        return wilaya.Length > 0;
    }

    public static bool TryResolveCommune(string? wilaya, string? commune, out string canonicalCommune)
    {
        var location = FindWilaya(wilaya) is { } found ? FindCommunes(commune).FirstOrDefault(item => item.WilayaCode == found.Code) : null;
        canonicalCommune = location?.Commune ?? string.Empty;
        return location is not null;
    }

    /// <summary>
    /// Resolves a commune given without its wilaya; fails when the name is shared by communes of
    /// different wilayas.
    /// </summary>
    public static bool TryResolveUniqueCommune(string? commune, out string wilaya, out string canonicalCommune)
    {
        var matches = FindCommunes(commune).Take(2).ToArray();
        wilaya = matches.Length == 1 ? matches[0].Wilaya : string.Empty;
        canonicalCommune = matches.Length == 1 ? matches[0].Commune : string.Empty;
        return matches.Length == 1;
    }

    /// <summary>The canonical wilaya, or the value trimmed when it is not recognised.</summary>
    public static string CanonicalWilaya(string? value) =>
        TryResolveWilaya(value, out var wilaya) ? wilaya : value?.Trim() ?? string.Empty;

    public static string CanonicalCommune(string? wilaya, string? commune) =>
        TryResolveCommune(wilaya, commune, out var canonical) ? canonical : commune?.Trim() ?? string.Empty;

    /// <summary>
    /// The wilaya's name in the culture ("ar" gives Arabic, any other culture French); an
    /// unrecognised value is returned trimmed.
    /// </summary>
    public static string Localize(string? wilaya, string? culture) =>
        FindWilaya(wilaya) is { } found
            ? IsArabic(culture) ? found.Arabic : found.French
            : wilaya?.Trim() ?? string.Empty;

    public static string LocalizeCommune(string? wilaya, string? commune, string? culture)
    {
        var location = FindWilaya(wilaya) is { } found ? FindCommunes(commune).FirstOrDefault(item => item.WilayaCode == found.Code) : null;
        return location is null
            ? commune?.Trim() ?? string.Empty
            : IsArabic(culture) ? location.CommuneArabic : location.Commune;
    }

    private static bool IsArabic(string? culture) =>
        culture is not null && culture.StartsWith("ar", StringComparison.OrdinalIgnoreCase);

    private static WilayaEntry? FindWilaya(string? value)
    {
        var key = Key(value, WilayaLabels);
        if (key.Length == 0) return null;
        var catalog = Data.Value;
        if (catalog.WilayaByKey.TryGetValue(key, out var named)) return named;

        // "16", "16 - Alger" or "Alger (16)": a number alone picks the wilaya; with a name, both
        // must name the same one.
        var number = new string(key.Where(char.IsAsciiDigit).ToArray());
        var name = new string(key.Where(character => !char.IsAsciiDigit(character)).ToArray());
        if (!int.TryParse(number, NumberStyles.None, CultureInfo.InvariantCulture, out var code)
            || code < 1 || code > catalog.Wilayas.Count) return null;
        var byCode = catalog.Wilayas[code - 1];
        return name.Length == 0 || catalog.WilayaByKey.TryGetValue(name, out var other) && other == byCode ? byCode : null;
    }

    private static IEnumerable<AlgerianGeoLocation> FindCommunes(string? commune) =>
        Data.Value.CommunesByKey[Key(commune, CommuneLabels)];

    private static readonly string[] WilayaLabels = ["wilaya de", "wilaya d", "wilaya", "ولاية"];
    private static readonly string[] CommuneLabels = ["commune de", "commune d", "commune", "بلدية"];

    /// <summary>
    /// A name's comparison key: its folded form without spaces, so "Tizi-Ouzou", "Tizi Ouzou" and
    /// "TiziOuzou", or "M'Sila" and "Msila", meet.
    /// </summary>
    private static string Key(string? name, string[] labels) =>
        Fold(name, labels).Replace(" ", string.Empty, StringComparison.Ordinal);

    /// <summary>
    /// Lower case without accents, Arabic diacritics or tatweel, the Arabic letter variants folded
    /// (alef forms, ta marbuta, alef maqsura, hamza seats), any other character a single space, and
    /// a leading label such as "wilaya de" removed. "Béjaïa" and "BEJAIA" both give "bejaia".
    /// </summary>
    private static string Fold(string? value, string[] labels)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        var builder = new StringBuilder(value.Length);
        foreach (var raw in value.Normalize(NormalizationForm.FormD))
        {
            if (CharUnicodeInfo.GetUnicodeCategory(raw) == UnicodeCategory.NonSpacingMark || raw == '\u0640') continue;
            var character = raw switch
            {
                'آ' or 'أ' or 'إ' or '\u0671' => 'ا',
                'ى' or 'ئ' => 'ي',
                'ؤ' => 'و',
                'ة' => 'ه',
                _ => char.ToLowerInvariant(raw)
            };
            builder.Append(char.IsLetterOrDigit(character) ? character : ' ');
        }

        var folded = string.Join(' ', builder.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries));
        foreach (var label in labels.Select(label => Fold(label, [])))
        {
            if (folded.StartsWith(label + " ", StringComparison.Ordinal))
                return folded[(label.Length + 1)..];
        }
        return folded;
    }

    /// <summary>
    /// The file has one line per place, tab-separated, its level given by its leading tabs: a
    /// wilaya (number, French, Arabic), then its dairas (French, Arabic) one tab in, each followed
    /// by its communes (French, Arabic) two tabs in.
    /// </summary>
    private static Catalog Load()
    {
        using var stream = typeof(AlgeriaGeoData).Assembly.GetManifestResourceStream("PribeVo.App.Services.AlgeriaGeoData.tsv")
            ?? throw new InvalidOperationException("The Algerian geography list is missing from the program.");
        using var reader = new StreamReader(stream, Encoding.UTF8);
        var wilayas = new List<WilayaEntry>();
        WilayaEntry? wilaya = null;
        string[] daira = [];
        while (reader.ReadLine() is { } line)
        {
            if (string.IsNullOrWhiteSpace(line) || line.StartsWith('#')) continue;
            var fields = line.Split('\t');
            var depth = fields.TakeWhile(field => field.Length == 0).Count();
            var parts = fields[depth..];
            switch (depth)
            {
                case 0:
                    wilaya = new WilayaEntry(int.Parse(parts[0], CultureInfo.InvariantCulture), parts[1], parts[2], []);
                    wilayas.Add(wilaya);
                    break;
                case 1:
                    daira = parts;
                    break;
                default:
                    wilaya!.Communes.Add(new AlgerianGeoLocation(wilaya.Code, wilaya.French, wilaya.Arabic, daira[0], daira[1], parts[0], parts[1]));
                    break;
            }
        }

        var byKey = new Dictionary<string, WilayaEntry>(StringComparer.Ordinal);
        foreach (var entry in wilayas)
        {
            byKey.TryAdd(Key(entry.French, WilayaLabels), entry);
            byKey.TryAdd(Key(entry.Arabic, WilayaLabels), entry);
        }
        var locations = wilayas.SelectMany(entry => entry.Communes).ToArray();
        var communesByKey = locations
            .SelectMany(location => new[] { location.Commune, location.CommuneArabic }
                .Select(name => Key(name, CommuneLabels)).Distinct().Select(key => (key, location)))
            .ToLookup(pair => pair.key, pair => pair.location, StringComparer.Ordinal);
        return new Catalog(wilayas, byKey, communesByKey, locations);
    }

    private sealed record WilayaEntry(int Code, string French, string Arabic, List<AlgerianGeoLocation> Communes);

    private sealed record Catalog(
        IReadOnlyList<WilayaEntry> Wilayas,
        IReadOnlyDictionary<string, WilayaEntry> WilayaByKey,
        ILookup<string, AlgerianGeoLocation> CommunesByKey,
        IReadOnlyList<AlgerianGeoLocation> Locations);
}
