/*
 * Checks that the language service switches between French and Arabic, saves the choice for the
 * next start, and ignores unsupported cultures and unknown keys. Each test instance uses its own
 * settings path. The fields capture the process cultures before any switch, so Dispose can put
 * them back after the Arabic switch has changed them. The last test reads the private resource
 * tables by reflection and checks that every key exists in both languages with the same
 * placeholder indices.
 */
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using PribeVo.App.Services;

namespace PribeVo.Tests.App;

public sealed class AppLanguageServiceTests : IDisposable
{
    /// <summary>
    /// A new GUID-named folder per test instance, so a language saved by one test never becomes the
    /// starting language of another.
    /// </summary>
    private readonly string _settingsPath = Path.Combine(Path.GetTempPath(), $"pribevo-language-{Guid.NewGuid():N}", "language.txt");
    /// <summary>
    /// Read at construction, before any test switches language, so Dispose can restore what the
    /// runner started with.
    /// </summary>
    private readonly CultureInfo _culture = CultureInfo.CurrentCulture;
    private readonly CultureInfo? _defaultCulture = CultureInfo.DefaultThreadCurrentCulture;
    private readonly CultureInfo? _defaultUiCulture = CultureInfo.DefaultThreadCurrentUICulture;

    [Fact]
    public void Switching_to_arabic_changes_texts_and_direction_and_is_kept_for_the_next_start()
    {
        var language = new AppLanguageService(_settingsPath);
        // Read before the switch, to show that the default language is French.
        var french = language["FormDisplayScaleCandidate"];
        var changed = new List<string?>();
        // Records the name of every change notification the switch raises.
        language.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        language.SwitchTo("ar");

        Assert.Equal("Candidat", french);
        Assert.Equal("المترشح", language["FormDisplayScaleCandidate"]);
        Assert.True(language.IsRightToLeft);
        // "Item[]" is the name that bindings to the indexer listen for; raising it makes every
        // bound text refresh at once.
        Assert.Contains("Item[]", changed);
        // Choosing Arabic also moves the process culture to the Algerian Arabic culture, so
        // numbers and dates follow it.
        Assert.Equal("ar-DZ", CultureInfo.CurrentCulture.Name);
        // A second service on the same path stands for the next start and must read "ar" back from
        // the file.
        Assert.Equal("ar", new AppLanguageService(_settingsPath).CurrentCulture);
    }

    [Fact]
    public void Unknown_culture_is_ignored_and_unknown_key_shows_the_key()
    {
        var language = new AppLanguageService(_settingsPath);

        // "en" is not a supported language, so the French choice must stay and no settings file
        // may be written.
        language.SwitchTo("en");

        Assert.Equal("fr", language.CurrentCulture);
        Assert.False(File.Exists(_settingsPath));
        // A missing key falls back to the key text itself.
        Assert.Equal("NoSuchKey", language["NoSuchKey"]);
    }

    [Fact]
    public void Every_text_has_an_arabic_twin_with_the_same_placeholders()
    {
        // The private _resources field maps a culture code to that language's key/text table.
        var tables = (Dictionary<string, Dictionary<string, string>>)typeof(AppLanguageService)
            .GetField("_resources", BindingFlags.NonPublic | BindingFlags.Instance)!
            .GetValue(new AppLanguageService(_settingsPath))!;
        // Collects the distinct indices that follow each "{", sorted and joined, so "{1} sur
        // {0:N0} ({0})" gives "0,1"; any format after the index is ignored.
        static string Placeholders(string text) => string.Join(",",
            Regex.Matches(text, @"\{(\d+)").Select(match => match.Groups[1].Value).Distinct().Order());

        // A key fails if either table lacks it or if its two texts use different sets of indices.
        var mismatched = tables["fr"].Keys.Union(tables["ar"].Keys)
            .Where(key => !tables["fr"].TryGetValue(key, out var french)
                || !tables["ar"].TryGetValue(key, out var arabic)
                || Placeholders(french) != Placeholders(arabic));

        Assert.Empty(mismatched);
    }

    public void Dispose()
    {
        // Undoes the culture change made by the Arabic switch, so later tests in the process
        // format numbers and dates as before.
        CultureInfo.CurrentCulture = CultureInfo.CurrentUICulture = _culture;
        CultureInfo.DefaultThreadCurrentCulture = _defaultCulture;
        CultureInfo.DefaultThreadCurrentUICulture = _defaultUiCulture;
        // Removes the per-test folder together with any settings file saved in it.
        Directory.Delete(Path.GetDirectoryName(_settingsPath)!, recursive: true);
    }
}
