using PhoneNumbers;

namespace Wellalia.Licensing.Wpf;

/// <summary>
/// One row for country-code + dial-code pickers (flag + names + code).
/// </summary>
public sealed record CountryDialOption(string Iso2, string Name, string DialCode)
{
    /// <summary>
    /// Computed on each read, so a with-copy that changes Iso2 also gets the matching flag.
    /// </summary>
    public string Flag => CountryDialOptions.FlagFromIso2(Iso2);

    /// <summary>
    /// Combined text for substring search (ISO2, name, dial code).
    /// </summary>
    public string SearchText => $"{Iso2} {Name} {DialCode}";
}
