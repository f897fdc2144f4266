/*
 * Builds, once at type initialization, a list of dialing-code choices from libphonenumber's
 * supported regions, naming each from a fixed override or RegionInfo's English name and dropping
 * regions with no code or no name. The list puts a fixed priority set first, then sorts the rest
 * alphabetically; Algeria is looked up from it, and flag emoji are derived from two-letter codes.
 */
using System.Globalization;
using PhoneNumbers;

namespace Wellalia.Licensing.Wpf;

public static class CountryDialOptions
{
    /// <summary>
    /// Throws if the list has no DZ entry.
    /// </summary>
    public static CountryDialOption Algeria =>
        All.First(country => string.Equals(country.Iso2, "DZ", StringComparison.OrdinalIgnoreCase));

    public static string FlagFromIso2(string? iso2)
    {
        if (string.IsNullOrWhiteSpace(iso2) || iso2.Length != 2)
        {
            return string.Empty;
        }

        var normalized = iso2.ToUpperInvariant();
        if (!normalized.All(char.IsAsciiLetterUpper))
        {
            return string.Empty;
        }

        // Each uppercase letter maps to its Unicode regional indicator, since 127397 is U+1F1E6
        // minus 'A'; "dz" gives 'D' (68) + 127397 = U+1F1E9, then U+1F1FF for 'Z'.
        return string.Concat(normalized.Select(letter => char.ConvertFromUtf32(127397 + letter)));
    }

    private static IReadOnlyList<CountryDialOption> Build()
    {
        var phoneUtil = PhoneNumberUtil.GetInstance();
        var priority = PriorityCountryCodes
            .Select((code, index) => (code, index))
            .ToDictionary(item => item.code, item => item.index, StringComparer.OrdinalIgnoreCase);

        // Regions outside the priority list sort with int.MaxValue, so they all follow US (index
        // 14), ordered by name.
        return phoneUtil.GetSupportedRegions()
            .Where(region => region.Length == 2)
            .Select(region => Create(phoneUtil, region))
            .OfType<CountryDialOption>()
            .OrderBy(country => priority.TryGetValue(country.Iso2, out var index) ? index : int.MaxValue)
            .ThenBy(country => country.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static CountryDialOption? Create(PhoneNumberUtil phoneUtil, string iso2)
    {
        var normalizedIso2 = iso2.ToUpperInvariant();
        var countryCode = phoneUtil.GetCountryCodeForRegion(normalizedIso2);
        if (countryCode <= 0)
        {
            return null;
        }

        var name = GetCountryName(normalizedIso2);
        return string.IsNullOrWhiteSpace(name)
            ? null
            : new CountryDialOption(normalizedIso2, name, $"+{countryCode.ToString(CultureInfo.InvariantCulture)}");
    }

    private static string GetCountryName(string iso2)
    {
        // Overrides are checked first so these codes get a name even if RegionInfo rejects them.
        if (SpecialCountryNames.TryGetValue(iso2, out var specialName))
        {
            return specialName;
        }

        try
        {
            return new RegionInfo(iso2).EnglishName;
        }
        catch (ArgumentException)
        {
            return string.Empty;
        }
    }

    private static readonly string[] PriorityCountryCodes = ["DZ", "FR", "MA", "TN", "EG", "SA", "AE", "TR", "ES", "IT", "DE", "GB", "BE", "CA", "US"];

    private static readonly IReadOnlyDictionary<string, string> SpecialCountryNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["AC"] = "Ascension Island",
        ["TA"] = "Tristan da Cunha",
        ["XK"] = "Kosovo"
    };

    /// <summary>
    /// Must stay after the two static fields above: static initializers run in textual order, so
    /// moving it up would make Build see them as null.
    /// </summary>
    public static IReadOnlyList<CountryDialOption> All { get; } = Build();
}
