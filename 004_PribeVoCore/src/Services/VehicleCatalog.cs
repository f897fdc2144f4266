/*
 * Provides accent-insensitive, typo-tolerant autocomplete over vehicle brands and models. Static
 * field initializers build everything once, and their textual order matters. The curated table is
 * merged with an optional JSON snapshot embedded in the assembly, deduplicated, then summarized
 * per brand. SearchBrands and SearchModels normalize the query and score each candidate with
 * Score, which tries exact, prefix, substring, subsequence and small edit-distance matches.
 * Results are then ranked by score, popularity and name. FindCanonicalBrand turns free text or an
 * alias into a catalog brand name, so a model search can be narrowed to one brand.
 */
using System.Globalization;
using System.Reflection;
using System.Text;

namespace PribeVo.Core.Services;

public static class VehicleCatalog
{
    /// <summary>
    /// Each helper call expands to one entry per model, with that brand's base popularity lowered
    /// by the model's position. It must stay declared before Entries, because BuildEntries and
    /// LoadSnapshotEntries read it during initialization.
    /// </summary>
    private static readonly VehicleCatalogEntry[] CuratedEntries =
    [
        ..Car("Peugeot", 100, "208", "206", "207", "301", "307", "308", "407", "508", "2008"),
        ..Van("Peugeot", 96, "Partner", "Expert", "Boxer"),
        ..Car("Renault", 100, "Clio 2", "Clio 3", "Clio 4", "Clio 5", "Symbol", "Mégane", "Fluence", "Twingo", "Captur", "Kadjar"),
        ..Van("Renault", 97, "Kangoo", "Trafic", "Master"),
        ..Car("Dacia", 99, "Logan", "Sandero", "Duster", "Stepway", "Lodgy"),
        ..Van("Dacia", 92, "Dokker"),
        ..Car("Citroën", 97, "C-Elysée", "C3", "C4", "Saxo", "C5"),
        ..Van("Citroën", 94, "Berlingo", "Jumpy", "Jumper"),
        ..Car("Volkswagen", 96, "Golf 4", "Golf 5", "Golf 6", "Golf 7", "Polo", "Passat", "Tiguan", "Jetta"),
        ..Van("Volkswagen", 90, "Caddy", "Transporter", "Crafter"),
        ..Car("Hyundai", 96, "Atos", "i10", "i20", "Accent", "Elantra", "Tucson", "Santa Fe"),
        ..Truck("Hyundai", 84, "HD65", "HD72", "HD78"), ..Bus("Hyundai", 82, "County"),
        ..Car("Kia", 95, "Picanto", "Rio", "Cerato", "Sportage", "Sorento"),
        ..Car("Toyota", 94, "Yaris", "Corolla", "Auris", "Avensis", "RAV4", "Hilux", "Land Cruiser"), ..Van("Toyota", 82, "Hiace"), ..Bus("Toyota", 80, "Coaster"),
        ..Car("Nissan", 92, "Micra", "Sunny", "Qashqai", "Juke", "Navara", "Patrol"), ..Van("Nissan", 82, "NV200", "NV300"), ..Truck("Nissan", 78, "Cabstar"), ..Bus("Nissan", 75, "Civilian"),
        ..Car("Suzuki", 91, "Alto", "Celerio", "Swift", "Baleno", "Vitara", "Jimny"),
        ..Car("Fiat", 90, "Punto", "Panda", "Tipo", "500", "Siena"), ..Van("Fiat", 84, "Doblo", "Fiorino", "Scudo", "Ducato"),
        ..Car("Seat", 88, "Ibiza", "Leon", "Cordoba", "Toledo"), ..Car("Škoda", 82, "Fabia", "Octavia", "Rapid", "Superb"),
        ..Car("Opel", 89, "Corsa", "Astra", "Insignia", "Mokka"), ..Van("Opel", 80, "Combo", "Vivaro", "Movano"),
        ..Car("Ford", 88, "Fiesta", "Focus", "Fusion", "Kuga", "Ranger"), ..Van("Ford", 84, "Transit"),
        ..Car("Chevrolet", 82, "Spark", "Aveo", "Cruze", "Captiva"),
        ..Car("Mercedes-Benz", 87, "Classe A", "Classe B", "C180", "C200", "C220", "Classe E", "GLA", "GLC"),
        ..Van("Mercedes-Benz", 82, "Vito", "Viano", "Sprinter"), ..Truck("Mercedes-Benz", 80, "Atego", "Axor", "Actros", "Arocs"),
        ..Car("BMW", 77, "Série 1", "Série 3", "Série 5", "X1", "X3", "X5"),
        ..Car("Audi", 76, "A1", "A3", "A4", "A6", "Q3", "Q5"),
        ..Car("Honda", 83, "Civic", "Accord", "City", "CR-V"), ..Moto("Honda", 84, "PCX 125", "Forza 125", "CB125F", "CBR 500"),
        ..Car("Mitsubishi", 80, "Lancer", "Pajero", "L200", "ASX"), ..Truck("Mitsubishi", 74, "Canter"),
        ..Car("Mazda", 79, "Mazda 2", "Mazda 3", "Mazda 6", "CX-3", "CX-5"),
        ..Car("Chery", 84, "QQ", "A1", "Tiggo 2", "Tiggo 3", "Tiggo 4", "Tiggo 7"),
        ..Car("Geely", 82, "CK", "MK", "Emgrand", "Coolray"),
        ..Car("BYD", 75, "F0", "F3", "S6", "Dolphin", "Atto 3"),
        ..Car("JAC", 76, "J3", "S2", "S3", "S4"), ..Truck("JAC", 73, "N55", "N75", "N90"),
        ..Van("DFSK", 78, "K01", "K05", "C31", "C35"), ..Car("Great Wall", 72, "C30", "Haval H2", "Haval H6", "Wingle"),
        ..Moto("Yamaha", 94, "YBR 125", "NMAX 125", "XMAX 125", "MT-07", "MT-09", "TMAX"),
        ..Moto("SYM", 93, "Jet 14 125", "Orbit II 125", "Symphony 125", "Cruisym 300"),
        ..Moto("Kymco", 89, "Agility 125", "People S 125", "Downtown 350", "AK 550"),
        ..Moto("Kawasaki", 80, "Ninja 400", "Ninja 650", "Z400", "Z650"),
        ..Moto("Piaggio", 82, "Vespa Primavera 125", "Vespa GTS 300", "Liberty 125"),
        ..Moto("Benelli", 79, "TNT 125", "TRK 502", "Leoncino 500"),
        ..Moto("KTM", 78, "Duke 125", "Duke 390", "Adventure 390"),
        ..Moto("Suzuki", 79, "Address 125", "Burgman 125", "GSX-R 600"),
        ..Truck("Iveco", 78, "Daily", "Eurocargo", "Stralis", "S-Way"),
        ..Truck("Isuzu", 78, "NPR", "NQR", "FVR"),
        ..Truck("Hino", 70, "Hino 300", "Hino 500"), ..Truck("Scania", 72, "P Series", "G Series", "R Series"),
        ..Truck("DAF", 68, "LF", "CF", "XF"), ..Truck("MAN", 69, "TGL", "TGM", "TGS", "TGX"), ..Truck("Volvo", 69, "FL", "FM", "FH"),
        ..Truck("Foton", 72, "Aumark", "Auman"), ..Truck("Shacman", 68, "X3000", "F3000"), ..Truck("Sinotruk", 68, "HOWO"),
        ..Tractor("Massey Ferguson", 74, "MF 240", "MF 260", "MF 375"), ..Tractor("John Deere", 70, "5075E", "5090E", "6110B"),
        ..Tractor("New Holland", 72, "TD5.75", "T4.75", "TT75"), ..Tractor("Sonalika", 66, "DI 60", "DI 75")
    ];

    /// <summary>
    /// Declared before Entries so the snapshot loader's assignment survives: static initializers
    /// run top to bottom, and a later declaration would reset this back to "curated" after
    /// BuildEntries ran.
    /// </summary>
    private static string datasetVersion = "curated";

    /// <summary>
    /// Curated entries plus any snapshot entries, with one entry kept per normalized brand, model
    /// and kind.
    /// </summary>
    private static readonly VehicleCatalogEntry[] Entries = BuildEntries();
    /// <summary>
    /// A brand's popularity is the highest of its entries. The sort order here also decides which
    /// brand FindCanonicalBrand returns first when several match.
    /// </summary>
    private static readonly BrandInfo[] Brands = Entries.GroupBy(entry => entry.Brand, StringComparer.OrdinalIgnoreCase)
        .Select(group => new BrandInfo(group.Key, group.Max(x => x.Popularity), BrandMark(group.Key), BrandAliases(group.Key)))
        .OrderByDescending(x => x.Popularity).ThenBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase).ToArray();

    public static int BrandCount => Brands.Length;
    public static int ModelCount => Entries.Length;
    public static string DatasetVersion => datasetVersion;

    /// <summary>
    /// With an empty or null query, Score returns 1 for every brand, so all pass the filter and the
    /// order falls back to popularity then name. The result count is clamped to 1..20, so maximum 0
    /// yields one suggestion and 50 yields twenty.
    /// </summary>
    public static IReadOnlyList<VehicleBrandSuggestion> SearchBrands(string query, int maximum = 8)
    {
        string normalized = Normalize(query ?? string.Empty);
        return Brands
            .Select(brand => new { Brand = brand, Score = Score(normalized, brand.Name, brand.Aliases) })
            .Where(x => normalized.Length == 0 || x.Score > 0)
            .OrderByDescending(x => x.Score).ThenByDescending(x => x.Brand.Popularity).ThenBy(x => x.Brand.Name, StringComparer.CurrentCultureIgnoreCase)
            .Take(Math.Clamp(maximum, 1, 20))
            .Select(x => new VehicleBrandSuggestion(x.Brand.Name, x.Brand.Mark, Entries.Count(e => e.Brand == x.Brand.Name), x.Brand.Popularity))
            .ToArray();
    }

    /// <summary>
    /// A blank or unrecognized brand leaves canonicalBrand empty, and the search then spans every
    /// entry of every brand. Models are scored without aliases, and the count is clamped exactly as
    /// in SearchBrands.
    /// </summary>
    public static IReadOnlyList<VehicleModelSuggestion> SearchModels(string brand, string query, int maximum = 8)
    {
        string canonicalBrand = FindCanonicalBrand(brand);
        string normalized = Normalize(query ?? string.Empty);
        return (string.IsNullOrWhiteSpace(canonicalBrand) ? Entries.AsEnumerable() : Entries.Where(entry => string.Equals(entry.Brand, canonicalBrand, StringComparison.OrdinalIgnoreCase)))
            .Select(entry => new { Entry = entry, Score = Score(normalized, entry.Model, Array.Empty<string>()) })
            .Where(x => normalized.Length == 0 || x.Score > 0)
            .OrderByDescending(x => x.Score).ThenByDescending(x => x.Entry.Popularity).ThenBy(x => x.Entry.Model, StringComparer.CurrentCultureIgnoreCase)
            .Take(Math.Clamp(maximum, 1, 20))
            .Select(x => new VehicleModelSuggestion(x.Entry.Brand, x.Entry.Model, x.Entry.VehicleKind, x.Entry.PermitCategory, BrandMark(x.Entry.Brand), x.Entry.Popularity))
            .ToArray();
    }

    /// <summary>
    /// Matches on normalized text, so "vw", " Citroen " and "mercedes" resolve to "Volkswagen",
    /// "Citroën" and "Mercedes-Benz". Returns an empty string rather than null when nothing
    /// matches.
    /// </summary>
    public static string FindCanonicalBrand(string value)
    {
        string normalized = Normalize(value ?? string.Empty);
        if (normalized.Length == 0) return string.Empty;
        return Brands.FirstOrDefault(brand => Normalize(brand.Name) == normalized || brand.Aliases.Any(alias => Normalize(alias) == normalized))?.Name ?? string.Empty;
    }

    /// <summary>
    /// Expects an already normalized query. Every alias and the primary name are tried, and the
    /// best tier wins. Example: "clio" against "clio 4" is a prefix, giving 850 - 6 + 4 = 848.
    /// "cruiser" inside "land cruiser" at index 5 gives 645. "renualt" against "renault" is neither
    /// prefix, substring nor subsequence but is two edits away, giving 300. A result of 0 means no
    /// match.
    /// </summary>
    private static int Score(string query, string primary, IReadOnlyCollection<string> aliases)
    {
        if (query.Length == 0) return 1;
        // Normalizing the aliases makes duplicates such as "Škoda" and "Skoda" collapse to the
        // same text, which Distinct removes.
        string[] values = aliases.Append(primary).Select(Normalize).Distinct().ToArray();
        int best = 0;
        foreach (string value in values)
        {
            if (value == query) best = Math.Max(best, 1000);
            else if (value.StartsWith(query, StringComparison.Ordinal)) best = Math.Max(best, 850 - value.Length + query.Length);
            else if (value.Contains(query, StringComparison.Ordinal)) best = Math.Max(best, 650 - value.IndexOf(query, StringComparison.Ordinal));
            else if (IsSubsequence(query, value)) best = Math.Max(best, 420 - value.Length + query.Length);
            else if (query.Length >= 4 && EditDistance(query, value) <= 2) best = Math.Max(best, 300);
        }
        return best;
    }

    /// <summary>
    /// Greedy scan: each query character must appear in the candidate in order, with gaps allowed,
    /// so "mrcds" matches "mercedes benz".
    /// </summary>
    private static bool IsSubsequence(string query, string candidate)
    {
        int index = 0;
        foreach (char character in candidate) if (index < query.Length && character == query[index]) index++;
        return index == query.Length;
    }

    /// <summary>
    /// Levenshtein distance kept in two rows. Callers only test for "at most 2", so a length gap
    /// above 2 returns 3 immediately; the distance can never be smaller than the length difference.
    /// </summary>
    private static int EditDistance(string left, string right)
    {
        if (Math.Abs(left.Length - right.Length) > 2) return 3;
        int[] previous = Enumerable.Range(0, right.Length + 1).ToArray();
        for (int i = 1; i <= left.Length; i++)
        {
            // Column 0 is the cost of deleting the first i characters of left.
            int[] current = new int[right.Length + 1]; current[0] = i;
            for (int j = 1; j <= right.Length; j++) current[j] = Math.Min(Math.Min(current[j - 1] + 1, previous[j] + 1), previous[j - 1] + (left[i - 1] == right[j - 1] ? 0 : 1));
            previous = current;
        }
        return previous[^1];
    }

    /// <summary>
    /// Example: "  Citroën C-Elysée " becomes "citroen c elysee". The text is trimmed and
    /// lower-cased, FormD splits "ë" into "e" plus a combining mark, the mark is dropped, the
    /// hyphen becomes a space, and runs of spaces collapse into one.
    /// </summary>
    private static string Normalize(string value)
    {
        string formD = value.Trim().ToLowerInvariant().Normalize(NormalizationForm.FormD);
        StringBuilder builder = new(formD.Length);
        foreach (char ch in formD)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark) continue;
            builder.Append(char.IsLetterOrDigit(ch) ? ch : ' ');
        }
        return string.Join(' ', builder.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>
    /// Only these brands get extra search terms. Aliases are normalized when compared, so their
    /// case and accents do not matter.
    /// </summary>
    private static string[] BrandAliases(string brand) => brand switch
    {
        "Mercedes-Benz" => ["Mercedes", "Merco"], "Volkswagen" => ["VW"], "Citroën" => ["Citroen"], "Škoda" => ["Skoda"],
        "Great Wall" => ["GWM"], "Massey Ferguson" => ["Massey"], "Sinotruk" => ["Howo"], _ => Array.Empty<string>()
    };

    /// <summary>
    /// Short badge text. A single word gives its first two letters in upper case ("Peugeot" → "PE",
    /// "BYD" → "BY"). Words split on spaces or hyphens give two initials ("Mercedes-Benz" → "MB",
    /// "Great Wall" → "GW").
    /// </summary>
    private static string BrandMark(string brand)
    {
        string[] parts = brand.Split([' ', '-'], StringSplitOptions.RemoveEmptyEntries);
        return parts.Length <= 1 ? brand[..Math.Min(2, brand.Length)].ToUpperInvariant() : new string(parts.Take(2).Select(word => char.ToUpperInvariant(word[0])).ToArray());
    }

    private static VehicleCatalogEntry[] Car(string brand, int popularity, params string[] models) => Make(brand, "Car", "B", popularity, models);
    private static VehicleCatalogEntry[] Van(string brand, int popularity, params string[] models) => Make(brand, "Van", "B", popularity, models);
    private static VehicleCatalogEntry[] Truck(string brand, int popularity, params string[] models) => Make(brand, "Truck", "C", popularity, models);
    private static VehicleCatalogEntry[] Bus(string brand, int popularity, params string[] models) => Make(brand, "Bus", "D", popularity, models);
    private static VehicleCatalogEntry[] Moto(string brand, int popularity, params string[] models) => Make(brand, "Motorcycle", "A", popularity, models);
    private static VehicleCatalogEntry[] Tractor(string brand, int popularity, params string[] models) => Make(brand, "Tractor", "F", popularity, models);

    /// <summary>
    /// Popularity drops by one per position, capped at 12: Peugeot's "2008" at index 9 gets 100 - 9
    /// = 91, and any model past index 12 would share the index-12 value.
    /// </summary>
    private static VehicleCatalogEntry[] Make(string brand, string kind, string permit, int popularity, string[] models) =>
        models.Select((model, index) => new VehicleCatalogEntry(brand, model, kind, PermitForModel(kind, permit, model), popularity - Math.Min(index, 12))).ToArray();

    /// <summary>
    /// Only motorcycles whose model text contains "125" get "A1". For example "PCX 125" gets "A1"
    /// while "CBR 500" keeps the fallback "A".
    /// </summary>
    private static string PermitForModel(string kind, string fallback, string model) => kind == "Motorcycle" && model.Contains("125", StringComparison.OrdinalIgnoreCase) ? "A1" : fallback;

    /// <summary>
    /// Curated entries are added first, and every curated popularity is at least 65 while snapshot
    /// entries get at most 58. So when a snapshot row duplicates a curated one, the curated entry
    /// is the one kept.
    /// </summary>
    private static VehicleCatalogEntry[] BuildEntries()
    {
        var merged = new List<VehicleCatalogEntry>(CuratedEntries);
        merged.AddRange(LoadSnapshotEntries());
        return merged.GroupBy(entry => $"{Normalize(entry.Brand)}|{Normalize(entry.Model)}|{entry.VehicleKind}", StringComparer.Ordinal)
            .Select(group => group.OrderByDescending(entry => entry.Popularity).First()).ToArray();
    }

    /// <summary>
    /// Any failure, whether a missing resource, malformed JSON, an unexpected shape or duplicate
    /// make keys in ToDictionary, lands in the catch and yields no entries. The catalog then runs
    /// on curated data alone.
    /// </summary>
    private static IEnumerable<VehicleCatalogEntry> LoadSnapshotEntries()
    {
        try
        {
            Assembly assembly = typeof(VehicleCatalog).Assembly;
            string? name = assembly.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("vehiclesdb-v2026.08.2.min.json", StringComparison.OrdinalIgnoreCase));
            if (name is null) return [];
            using Stream? stream = assembly.GetManifestResourceStream(name);
            if (stream is null) return [];
            using var document = System.Text.Json.JsonDocument.Parse(stream);
            var root = document.RootElement;
            // Also sets the shared datasetVersion as a side effect. A missing or null "v" property
            // falls back to a fixed string.
            datasetVersion = root.TryGetProperty("v", out var version) ? version.GetString() ?? "2026.08.2" : "2026.08.2";
            // Rows of "makes" map a source key at index 0 to a display brand at index 1, matched
            // case-insensitively. Rows with fewer than two items are ignored.
            var brands = root.GetProperty("makes").EnumerateArray().Where(item => item.GetArrayLength() >= 2)
                .ToDictionary(item => item[0].GetString() ?? string.Empty, item => item[1].GetString() ?? string.Empty, StringComparer.OrdinalIgnoreCase);
            var result = new List<VehicleCatalogEntry>();
            foreach (var item in root.GetProperty("models").EnumerateArray())
            {
                // Model rows are read at index 0 (make key), index 2 (model) and index 3 (kind).
                // Shorter rows are skipped.
                if (item.GetArrayLength() < 4) continue;
                string brand = item[0].GetString() ?? string.Empty;
                string model = item[2].GetString() ?? string.Empty;
                string sourceKind = item[3].GetString() ?? string.Empty;
                // Rows whose make key is not in the makes table, or with a blank brand or model,
                // are skipped.
                if (!brands.TryGetValue(brand, out string? canonicalBrand) || string.IsNullOrWhiteSpace(canonicalBrand) || string.IsNullOrWhiteSpace(model)) continue;
                var (kind, permit) = MapSnapshotKind(sourceKind);
                if (kind.Length == 0) continue;
                // Brands that also appear in the curated table get a higher base popularity (58
                // against 24), so they rank above snapshot-only brands.
                int basePopularity = CuratedEntries.Any(entry => string.Equals(entry.Brand, canonicalBrand, StringComparison.OrdinalIgnoreCase)) ? 58 : 24;
                result.Add(new VehicleCatalogEntry(canonicalBrand, model, kind, permit, basePopularity));
            }
            return result;
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// Unlisted kinds map to empty strings and the caller skips them, so the snapshot never yields
    /// tractors.
    /// </summary>
    private static (string Kind, string Permit) MapSnapshotKind(string sourceKind) => sourceKind.ToLowerInvariant() switch
    {
        "car" => ("Car", "B"), "van" => ("Van", "B"), "truck" => ("Truck", "C"), "bus" => ("Bus", "D"),
        "motorcycle" => ("Motorcycle", "A"), "moped" => ("Motorcycle", "A1"), _ => (string.Empty, string.Empty)
    };

    /// <summary>
    /// Popularity drives ranking, and PermitCategory is passed through unchanged into model
    /// suggestions.
    /// </summary>
    private sealed record VehicleCatalogEntry(string Brand, string Model, string VehicleKind, string PermitCategory, int Popularity);
    private sealed record BrandInfo(string Name, int Popularity, string Mark, string[] Aliases);
}
