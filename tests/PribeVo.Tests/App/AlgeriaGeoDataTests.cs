/*
 * Checks the Algerian wilaya and commune reference data: the size and order of the lists,
 * resolving wilayas and communes from French, Arabic, numbered and prefixed spellings, commune
 * lookup restricted to its wilaya or to names that occur once, translation between French and
 * Arabic, and placing OCR text on the geography with a conflict flag.
 */
using PribeVo.App.Services;

namespace PribeVo.Tests.App;

public sealed class AlgeriaGeoDataTests
{
    [Fact]
    public void The_list_holds_the_58_wilayas_in_number_order_and_their_1541_communes()
    {
        Assert.Equal(58, AlgeriaGeoData.Wilayas.Count);
        // The list is zero-based and in number order, so wilaya 16 sits at index 15 and wilaya 58
        // at index 57.
        Assert.Equal("Alger", AlgeriaGeoData.Wilayas[15]);
        Assert.Equal("El Meniaa", AlgeriaGeoData.Wilayas[57]);
        Assert.Equal(1541, AlgeriaGeoData.GetOfficialLocations().Count);
        Assert.All(AlgeriaGeoData.Wilayas, wilaya => Assert.NotEmpty(AlgeriaGeoData.GetCommunes(wilaya)));
        // Communes of the 2019 wilayas are no longer listed under the wilaya they came from.
        Assert.DoesNotContain("Timimoun", AlgeriaGeoData.GetCommunes("Adrar"));
        Assert.Contains("Timimoun", AlgeriaGeoData.GetCommunes("Timimoun"));
    }

    /// <summary>
    /// Case, accents, hyphens, apostrophes, Arabic script, a two-digit number, a "number - name"
    /// form and a "Wilaya de" or Arabic "ولاية" prefix all lead to one canonical French name.
    /// </summary>
    [Theory]
    [InlineData("BEJAIA", "Béjaïa")]
    [InlineData("بجاية", "Béjaïa")]
    [InlineData("06", "Béjaïa")]
    [InlineData("06 - Béjaïa", "Béjaïa")]
    [InlineData("Wilaya de Béjaïa", "Béjaïa")]
    [InlineData("ولاية بجاية", "Béjaïa")]
    [InlineData("tizi-ouzou", "Tizi Ouzou")]
    [InlineData("MSILA", "M'Sila")]
    [InlineData("Sidi Bel Abbes", "Sidi Bel Abbès")]
    public void A_wilaya_resolves_from_the_spellings_documents_and_imports_use(string value, string expected)
    {
        Assert.True(AlgeriaGeoData.TryResolveWilaya(value, out var wilaya));
        Assert.Equal(expected, wilaya);
    }

    [Theory]
    [InlineData("16 - Oran")]
    [InlineData("59")]
    [InlineData("Paris")]
    [InlineData("")]
    public void A_wilaya_number_that_contradicts_the_name_or_an_unknown_place_does_not_resolve(string value)
    {
        // "16 - Oran" fails because 16 is Alger, and 59 is past the 58 wilayas; a failure leaves
        // an empty string, not null.
        Assert.False(AlgeriaGeoData.TryResolveWilaya(value, out var wilaya));
        Assert.Equal(string.Empty, wilaya);
    }

    [Theory]
    [InlineData("Alger", "BAB EZZOUAR", true, "Bab Ezzouar")]
    [InlineData("الجزائر", "باب الزوار", true, "Bab Ezzouar")]
    [InlineData("16", "Commune de Bab-Ezzouar", true, "Bab Ezzouar")]
    [InlineData("Oran", "Bab Ezzouar", false, "")]
    public void A_commune_resolves_only_inside_its_wilaya(string wilaya, string commune, bool found, string expected)
    {
        // A wilaya given as its number works, but Bab Ezzouar named under Oran fails and leaves an
        // empty canonical name.
        Assert.Equal(found, AlgeriaGeoData.TryResolveCommune(wilaya, commune, out var canonical));
        Assert.Equal(expected, canonical);
    }

    [Fact]
    public void A_commune_alone_gives_its_wilaya_only_when_the_name_is_unique()
    {
        // The lowercase, unaccented spelling still matches; an ambiguous name fails with both
        // outputs empty.
        Assert.True(AlgeriaGeoData.TryResolveUniqueCommune("draa ben khedda", out var wilaya, out var commune));
        Assert.Equal(("Tizi Ouzou", "Draâ Ben Khedda"), (wilaya, commune));
        // El Marsa is a commune of Alger, Chlef and Skikda.
        Assert.False(AlgeriaGeoData.TryResolveUniqueCommune("El Marsa", out wilaya, out commune));
        Assert.Equal((string.Empty, string.Empty), (wilaya, commune));
    }

    [Fact]
    public void Names_show_in_the_chosen_language_and_unknown_values_are_kept()
    {
        // Localize works in both directions, LocalizeCommune needs the wilaya to find the commune,
        // and unknown values such as "Paris" or " Zone 5 " come back as given, only trimmed.
        Assert.Equal("تيزي وزو", AlgeriaGeoData.Localize("tizi ouzou", "ar"));
        Assert.Equal("Tizi Ouzou", AlgeriaGeoData.Localize("تيزي وزو", "fr"));
        Assert.Equal("القبة", AlgeriaGeoData.LocalizeCommune("Alger", "kouba", "ar"));
        Assert.Equal("Oran", AlgeriaGeoData.CanonicalWilaya("  oran "));
        Assert.Equal("Zone 5", AlgeriaGeoData.CanonicalCommune("Oran", " Zone 5 "));
        Assert.Equal("Paris", AlgeriaGeoData.Localize("Paris", "ar"));
    }

    [Theory]
    [InlineData("ولاية: تيزي وزو\nبلدية: ذراع بن خدة", "Tizi Ouzou", "Draâ Ben Khedda", false)]
    [InlineData("Adresse: Cité 200 logements\nCommune: Bab Ezzouar", "Alger", "Bab Ezzouar", false)]
    [InlineData("Commune: El Marsa", "", "", true)]
    [InlineData("Wilaya: Oran\nCommune: Bab Ezzouar", "Oran", "", true)]
    // The wilaya's name is not read as its same-named chief commune.
    [InlineData("Wilaya: Oran", "Oran", "", false)]
    public void Ocr_text_is_placed_on_the_official_geography(string text, string wilaya, string commune, bool conflict)
    {
        // A commune whose name is ambiguous without a wilaya gives both empty and a conflict; a
        // commune outside the named wilaya keeps the wilaya, drops the commune and flags a
        // conflict.
        var resolution = new AlgerianOcrGeoResolver().Resolve(text);

        Assert.Equal((wilaya, commune, conflict), (resolution.Wilaya, resolution.Commune, resolution.HasConflict));
    }
}
