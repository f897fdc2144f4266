/*
 * Checks that the shortcuts the shell relies on can be found, and that no two catalog ids clash.
 */
using PribeVo.Core.Services;

namespace PribeVo.Core.Tests;

public sealed class KeyboardShortcutCatalogTests
{
    [Fact]
    public void Catalog_expose_les_raccourcis_utilises()
    {
        Assert.NotNull(KeyboardShortcutCatalog.Find("search"));
        Assert.NotNull(KeyboardShortcutCatalog.Find("new"));
        Assert.NotNull(KeyboardShortcutCatalog.Find("refresh"));
        Assert.NotNull(KeyboardShortcutCatalog.Find("scale.up"));
        Assert.NotNull(KeyboardShortcutCatalog.Find("scale.down"));
        Assert.NotNull(KeyboardShortcutCatalog.Find("scale.reset"));
    }

    [Fact]
    public void Catalog_utilise_des_identifiants_uniques()
    {
        var ids = KeyboardShortcutCatalog.All.Select(item => item.Id).ToArray();

        // Distinct uses the same case-insensitive comparison as Find, so ids that differ only by
        // case also fail the test.
        Assert.Equal(ids.Length, ids.Distinct(StringComparer.OrdinalIgnoreCase).Count());
    }
}
