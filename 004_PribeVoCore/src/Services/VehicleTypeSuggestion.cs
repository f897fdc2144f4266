/*
 * Classifies a vehicle from free-text brand and model strings and suggests the driving-permit
 * category it needs. Detect normalizes both inputs to lowercase, accent-free, space-separated
 * words and joins them into one text. It then runs an ordered cascade of whole-word keyword tests,
 * and the first rule that matches decides the kind, permit, confidence and basis. The brand, found
 * separately from the alias table, is carried into every result. If no model keyword matches, the
 * brand alone decides.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace PribeVo.Core.Services;

public sealed record VehicleBrandSuggestion(
    string Brand,
    string BrandMark,
    int ModelCount,
    int Popularity);

public sealed record VehicleModelSuggestion(
    string Brand,
    string Model,
    string VehicleKind,
    string PermitCategory,
    string BrandMark,
    int Popularity);

public readonly record struct VehicleTypeSuggestion(
    string VehicleKind,
    string PermitCategory,
    double Confidence,
    string DetectedBrand,
    string DetectionBasis)
{
    /// <summary>
    /// Carries an empty brand, so both IsKnown and IsBrandKnown are false.
    /// </summary>
    public static VehicleTypeSuggestion Unknown => new("Unknown", string.Empty, 0, string.Empty, string.Empty);

    public bool IsKnown => VehicleKind != "Unknown";
    public bool IsBrandKnown => !string.IsNullOrWhiteSpace(DetectedBrand);
    /// <summary>
    /// Example: a confidence of 0.94 gives 94.
    /// </summary>
    public int ConfidencePercent => (int)Math.Round(Confidence * 100, MidpointRounding.AwayFromZero);
}

public static partial class VehicleTypeDetector
{
    /// <summary>
    /// Order matters because DetectBrand returns the first entry whose alias matches. For example,
    /// "Renault Trucks" precedes "Renault", so a brand of "renault trucks" resolves to the truck
    /// maker. Aliases are normalized at construction, so "mercedes-benz" and "mercedes benz"
    /// compare alike.
    /// </summary>
    private static readonly BrandAlias[] BrandAliases =
    {
        Brand("Mercedes-Benz", "mercedes benz", "mercedes", "merco"),
        Brand("Volkswagen", "volkswagen", "vw"),
        Brand("BMW", "bmw"),
        Brand("Audi", "audi"),
        Brand("Alfa Romeo", "alfa romeo", "alfa"),
        Brand("Land Rover", "land rover", "range rover"),
        Brand("Great Wall", "great wall", "gwm"),
        Brand("Harley-Davidson", "harley davidson", "harley"),
        Brand("Massey Ferguson", "massey ferguson", "massey"),
        Brand("John Deere", "john deere"),
        Brand("New Holland", "new holland"),
        Brand("Renault Trucks", "renault trucks", "renault truck"),
        Brand("Peugeot", "peugeot"), Brand("Renault", "renault"), Brand("Citroën", "citroen"),
        Brand("Dacia", "dacia"), Brand("Fiat", "fiat"), Brand("Seat", "seat"), Brand("Škoda", "skoda"),
        Brand("Toyota", "toyota"), Brand("Hyundai", "hyundai"), Brand("Kia", "kia"), Brand("Nissan", "nissan"),
        Brand("Suzuki", "suzuki"), Brand("Honda", "honda"), Brand("Mitsubishi", "mitsubishi"),
        Brand("Mazda", "mazda"), Brand("Ford", "ford"), Brand("Chevrolet", "chevrolet", "chevy"), Brand("Opel", "opel"),
        Brand("Chery", "chery"), Brand("Geely", "geely"), Brand("JAC", "jac"), Brand("BYD", "byd"),
        Brand("DFSK", "dfsk", "sokon"), Brand("JMC", "jmc"), Brand("Foton", "foton"), Brand("Dongfeng", "dongfeng", "dfm"),
        Brand("Yamaha", "yamaha"), Brand("Kawasaki", "kawasaki"), Brand("Kymco", "kymco"),
        Brand("Piaggio", "piaggio", "vespa"), Brand("SYM", "sym"), Brand("Benelli", "benelli"),
        Brand("KTM", "ktm"), Brand("Ducati", "ducati"), Brand("Iveco", "iveco"), Brand("Isuzu", "isuzu"),
        Brand("Hino", "hino"), Brand("Scania", "scania"), Brand("DAF", "daf"), Brand("MAN", "man"),
        Brand("Volvo", "volvo"), Brand("Shacman", "shacman"), Brand("Sinotruk", "sinotruk", "howo"),
        Brand("Sonalika", "sonalika"), Brand("Deutz-Fahr", "deutz fahr", "deutz"),
    };

    public static VehicleTypeSuggestion Detect(string brand, string model)
    {
        var normalizedBrand = Normalize(brand ?? string.Empty);
        var normalizedModel = Normalize(model ?? string.Empty);
        // Empty parts are dropped before joining, so a missing brand leaves no leading space and
        // two blank inputs yield an empty string.
        var allText = Join(normalizedBrand, normalizedModel);

        if (string.IsNullOrWhiteSpace(allText))
        {
            return VehicleTypeSuggestion.Unknown;
        }

        // The brand is resolved once up front so every later return, including the final Unknown
        // one, reports it.
        var detectedBrand = DetectBrand(normalizedBrand, allText);

        // Rule order is significant: earlier, more specific kinds win. "sprinter bus" is caught
        // here as a bus before the van rule's "sprinter", and "renault trucks" reaches the truck
        // rule before any brand fallback.
        if (Has(allText, "semi remorque", "semi trailer", "remorque", "trailer"))
        {
            return Known("Trailer", "B(E)", 0.97, detectedBrand, "body");
        }

        if (Has(allText, "autobus", "autocar", "minibus", "coach", "coaster", "county", "civilian", "rosa bus", "sprinter bus", "master bus", "ducato minibus", "transit minibus"))
        {
            return Known("Bus", "D", 0.97, detectedBrand, "model");
        }

        if (Has(allText, "tracteur agricole", "tractor", "moissonneuse", "combine harvester", "5075e", "5090e", "td5", "t4 75", "mf 240", "mf 260", "mf 375"))
        {
            return Known("Tractor", "F", 0.98, detectedBrand, "model");
        }

        if (Has(allText, "actros", "atego", "axor", "arocs", "scania r", "scania p", "scania g", "daf xf", "daf cf",
            "daf lf", "man tgx", "man tgs", "man tgm", "volvo fh", "volvo fm", "iveco stralis", "iveco s way",
            "eurocargo", "renault trucks", "isuzu npr", "isuzu nqr", "isuzu fvr", "hino 300", "hino 500",
            "foton aumark", "mitsubishi canter", "nissan cabstar", "hyundai hd65", "hyundai hd72", "hyundai hd78",
            "shacman", "sinotruk", "howo", "poids lourd", "heavy truck", "tracteur routier"))
        {
            return Known("Truck", "C", 0.98, detectedBrand, "model");
        }

        if (Has(allText, "master", "trafic", "kangoo", "partner", "berlingo", "transit", "sprinter", "iveco daily", "ducato", "boxer", "jumper", "doblo", "combo", "caddy", "crafter", "dokker", "fiorino", "scudo", "expert", "jumpy", "vito", "viano", "transporter", "hiace", "nv200", "nv300", "utilitaire", "fourgon", "panel van"))
        {
            return Known("Van", "B", 0.94, detectedBrand, "model");
        }

        // Model keywords alone are enough, and so is a motorcycle-only brand with no recognizable
        // model, which gives the lower confidence of 0.91.
        var isMotorcycle = Has(allText, "moto", "motorcycle", "scooter", "moped", "ybr", "mt 07", "mt 09", "nmax", "xmax", "tmax", "jet 14", "sym orbit", "agility", "people s", "pcx", "forza", "cb125", "cbr", "ninja", "z650", "duke", "pulsar", "vespa");
        var motorcycleBrand = HasBrand(detectedBrand, "Yamaha", "Kawasaki", "Kymco", "Piaggio", "SYM", "Benelli", "KTM", "Ducati", "Harley-Davidson");
        if (isMotorcycle || motorcycleBrand)
        {
            var engine = ExtractEngineCapacity(allText);
            // && binds tighter than ||, so this reads as a 1–125 cc engine or an explicit moped/a1
            // word. Example: "yamaha ybr 125cc" gives engine 125, so permit A1, confidence 0.97,
            // basis "engine-capacity". "honda cbr 600 cc" gives permit A.
            var isA1 = engine > 0 && engine <= 125 || Has(allText, "moped", "cyclomoteur", "a1");
            var confidence = isMotorcycle ? 0.97 : 0.91;
            return Known("Motorcycle", isA1 ? "A1" : "A", confidence, detectedBrand, engine > 0 ? "engine-capacity" : (isMotorcycle ? "model" : "brand"));
        }

        if (Has(allText, "clio", "symbol", "megane", "twingo", "fluence", "captur", "kadjar", "logan", "sandero", "duster",
            "golf", "polo", "passat", "206", "207", "208", "2008", "301", "307", "308", "407", "508", "c elysee", "c3", "c4", "saxo",
            "picanto", "rio", "i10", "i20", "accent", "atos", "corolla", "yaris", "auris", "hilux", "d max", "dmax",
            "navara", "ranger", "fiesta", "focus", "astra", "corsa", "ibiza", "fabia", "octavia", "swift", "alto",
            "baleno", "sunny", "micra", "lancer", "mazda 2", "mazda 3", "c180", "c200", "c220", "voiture", "berline",
            "sedan", "citadine", "hatchback", "suv", "crossover", "pickup"))
        {
            return Known("Car", "B", 0.96, detectedBrand, "model");
        }

        // Brand-only fallbacks run only after every model rule fails. Brands absent from these
        // lists, such as Toyota or Renault, fall through to the Unknown result with the brand
        // still filled in.
        var passengerBrand = HasBrand(detectedBrand, "Dacia", "Peugeot", "Citroën", "Volkswagen", "BMW", "Audi", "Seat", "Škoda", "Kia", "Hyundai", "Mazda", "Chevrolet", "Opel", "Chery", "Geely", "BYD", "Great Wall");
        if (passengerBrand)
        {
            return Known("Car", "B", 0.82, detectedBrand, "brand");
        }

        var tractorBrand = HasBrand(detectedBrand, "John Deere", "Massey Ferguson", "New Holland", "Sonalika", "Deutz-Fahr");
        if (tractorBrand)
        {
            return Known("Tractor", "F", 0.94, detectedBrand, "brand");
        }

        var heavyBrand = HasBrand(detectedBrand, "Scania", "DAF", "Shacman", "Sinotruk");
        if (heavyBrand)
        {
            return Known("Truck", "C", 0.93, detectedBrand, "brand");
        }

        // Unlike VehicleTypeSuggestion.Unknown, this keeps the detected brand, so IsBrandKnown can
        // be true while IsKnown is false.
        return new VehicleTypeSuggestion("Unknown", string.Empty, 0, detectedBrand, string.Empty);
    }

    /// <summary>
    /// Maps a kind to its base permit. Motorcycles always get "A" here, never "A1", and any
    /// unrecognized kind, including "Unknown", falls back to "B".
    /// </summary>
    public static string SuggestedPermit(string vehicleKind) => vehicleKind switch
    {
        "Motorcycle" => "A", "Car" or "Van" => "B", "Truck" => "C", "Bus" => "D", "Tractor" or "Special" => "F", "Trailer" => "B(E)", _ => "B",
    };

    private static VehicleTypeSuggestion Known(string kind, string permit, double confidence, string brand, string basis)
        => new(kind, permit, confidence, brand, basis);

    /// <summary>
    /// Searches the dedicated brand field across the whole table first, then the combined text. An
    /// explicit brand therefore beats a brand name that merely appears in the model, such as a
    /// brand "Peugeot" with a model "boxer renault". Returns an empty string when nothing matches.
    /// </summary>
    private static string DetectBrand(string normalizedBrand, string allText)
    {
        foreach (var item in BrandAliases)
        {
            if (item.Aliases.Any(alias => ContainsPhrase(normalizedBrand, alias)))
            {
                return item.CanonicalName;
            }
        }

        foreach (var item in BrandAliases)
        {
            if (item.Aliases.Any(alias => ContainsPhrase(allText, alias)))
            {
                return item.CanonicalName;
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Returns 0 when no capacity token is present. A match always holds 2–4 digits, so the parse
    /// cannot overflow.
    /// </summary>
    private static int ExtractEngineCapacity(string text)
    {
        var match = EngineCapacityRegex().Match(text);
        return match.Success && int.TryParse(match.Groups[1].Value, out var value) ? value : 0;
    }

    /// <summary>
    /// Compares against canonical names, not aliases, so callers must use the exact CanonicalName
    /// spellings from BrandAliases.
    /// </summary>
    private static bool HasBrand(string actual, params string[] brands)
        => brands.Any(brand => string.Equals(actual, brand, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Terms are normalized on every call, so they may be written with hyphens or accents.
    /// </summary>
    private static bool Has(string text, params string[] terms)
        => terms.Any(term => ContainsPhrase(text, Normalize(term)));

    private static bool ContainsPhrase(string text, string phrase)
    {
        if (string.IsNullOrWhiteSpace(text) || string.IsNullOrWhiteSpace(phrase))
        {
            return false;
        }

        // Padding both sides with spaces restricts matches to whole words. For example, "c3"
        // matches "citroen c3" but not "citroen c30", and "rio" does not match inside "mario".
        return $" {text} ".Contains($" {phrase} ", StringComparison.Ordinal);
    }

    private static string Join(string left, string right)
        => string.Join(' ', new[] { left, right }.Where(value => !string.IsNullOrWhiteSpace(value)));

    private static string Normalize(string value)
    {
        // FormD decomposition splits accented letters into a base letter plus combining marks,
        // which the loop drops. "Citroën" becomes "citroen".
        var decomposed = value.Trim().ToLowerInvariant().Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder(decomposed.Length);
        // Starting as true suppresses separators before the first letter or digit.
        var previousSpace = true;

        foreach (var character in decomposed)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(character) == UnicodeCategory.NonSpacingMark)
            {
                continue;
            }

            // Every run of punctuation or whitespace collapses into one space. "C-Elysée" becomes
            // "c elysee" and "MT-07" becomes "mt 07".
            if (char.IsLetterOrDigit(character))
            {
                builder.Append(character);
                previousSpace = false;
            }
            else if (!previousSpace)
            {
                builder.Append(' ');
                previousSpace = true;
            }
        }

        // The trim removes a single trailing space left by trailing punctuation.
        return builder.ToString().Trim().Normalize(NormalizationForm.FormC);
    }

    private static BrandAlias Brand(string canonicalName, params string[] aliases)
        => new(canonicalName, aliases.Select(Normalize).ToArray());

    private sealed record BrandAlias(string CanonicalName, string[] Aliases);

    /// <summary>
    /// The number must stand alone as a token followed by cc or cm3, as in "125cc" or "125 cm3". A
    /// number glued to letters on its left, as in "cbr600cc", does not count.
    /// </summary>
    [GeneratedRegex(@"(?:^|\s)(\d{2,4})\s*(?:cc|cm3)(?:\s|$)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex EngineCapacityRegex();
}
