/*
 * Checks vehicle type detection from brand and model text, and the search over the bundled vehicle
 * catalogue. Detection reports which clue decided the result. The catalogue tests pin the dataset
 * version, popularity figures and ranking, so any change to the shipped data shows up here.
 */
using PribeVo.Core.Services;

namespace PribeVo.Tests.Core;

public sealed class VehicleCatalogTests
{
    [Theory]
    [InlineData("Renault Trucks", "Premium", "Truck", "C", "Renault Trucks", "model")]
    [InlineData("Yamaha", "YBR 125cc", "Motorcycle", "A1", "Yamaha", "engine-capacity")]
    [InlineData("Kawasaki", "Z900", "Motorcycle", "A", "Kawasaki", "brand")]
    [InlineData("Mercedes-Benz", "Sprinter Bus", "Bus", "D", "Mercedes-Benz", "model")]
    [InlineData("Merco", "Sprinter", "Van", "B", "Mercedes-Benz", "model")]
    [InlineData("", "remorque Citroën", "Trailer", "B(E)", "Citroën", "body")]
    [InlineData("Dacia", "XYZ", "Car", "B", "Dacia", "brand")]
    [InlineData("Lada", "Niva", "Unknown", "", "", "")]
    [InlineData(" ", null, "Unknown", "", "", "")]
    public void Vehicle_type_and_permit_are_suggested_from_brand_and_model(string brand, string? model, string kind, string permit, string detectedBrand, string basis)
    {
        // In the last row, model! passes a null model, which must still yield an Unknown
        // suggestion with empty fields.
        var suggestion = VehicleTypeDetector.Detect(brand, model!);

        // DetectionBasis names the deciding clue: a model keyword, the engine capacity, the brand
        // alone or the body type. An aliased brand resolves to its canonical name.
        Assert.Equal((kind, permit, detectedBrand, basis), (suggestion.VehicleKind, suggestion.PermitCategory, suggestion.DetectedBrand, suggestion.DetectionBasis));
    }

    [Fact]
    public void Catalogue_merges_the_shipped_dataset_below_the_curated_models()
    {
        // Pinned dataset version; changing the shipped dataset means updating this value and the
        // popularity figures below.
        Assert.Equal("2026.08.2", VehicleCatalog.DatasetVersion);
        // The popularities 24 and 58 come from the shipped dataset, and the last assertion
        // requires a curated model to rank above 58.
        var kerax = Assert.Single(VehicleCatalog.SearchModels("renault trucks", "kerax"));
        Assert.Equal(("Truck", "C", 24), (kerax.VehicleKind, kerax.PermitCategory, kerax.Popularity));
        var express = Assert.Single(VehicleCatalog.SearchModels("Renault", "express"));
        Assert.Equal(("Van", "B", 58), (express.VehicleKind, express.PermitCategory, express.Popularity));
        Assert.Equal(("Motorcycle", "A1"), VehicleCatalog.SearchModels("Piaggio", "liberty 50").Select(item => (item.VehicleKind, item.PermitCategory)).Single());
        var symbol = Assert.Single(VehicleCatalog.SearchModels("Renault", "symbol"));
        Assert.True(symbol.Popularity > 58);
    }

    [Theory]
    [InlineData("vw", "Volkswagen")]
    [InlineData("citroen", "Citroën")]
    [InlineData("peugot", "Peugeot")]
    [InlineData("merc", "Mercedes-Benz")]
    public void Brand_search_finds_aliases_accents_prefixes_and_typos(string query, string brand)
    {
        // The top brand result must cope with an abbreviation, a missing accent, a typo and a
        // prefix.
        Assert.Equal(brand, VehicleCatalog.SearchBrands(query)[0].Brand);
    }

    [Fact]
    public void Model_search_ranks_prefix_matches_then_popularity_within_the_brand()
    {
        var models = VehicleCatalog.SearchModels("RENAULT", "clio", 3);

        // The limit of 3 caps the results, all under the same brand mark, even though the brand
        // was queried in upper case.
        Assert.Equal(["Clio 2", "Clio 3", "Clio 4"], models.Select(item => item.Model));
        Assert.All(models, item => Assert.Equal("RE", item.BrandMark));
        // Canonical brand lookup trims and ignores case, and returns empty for a brand absent from
        // the catalogue.
        Assert.Equal("Mercedes-Benz", VehicleCatalog.FindCanonicalBrand(" mercedes "));
        Assert.Equal(string.Empty, VehicleCatalog.FindCanonicalBrand("Lada"));
    }
}
