using System.Globalization;
using PribeVo.App.Services;

namespace PribeVo.Tests.App;

public sealed class AppLanguageServiceTests : IDisposable
{
    private readonly string _settingsPath = Path.Combine(Path.GetTempPath(), $"pribevo-language-{Guid.NewGuid():N}", "language.txt");
    private readonly CultureInfo _culture = CultureInfo.CurrentCulture;
    private readonly CultureInfo? _defaultCulture = CultureInfo.DefaultThreadCurrentCulture;
    private readonly CultureInfo? _defaultUiCulture = CultureInfo.DefaultThreadCurrentUICulture;

    [Fact]
    public void Switching_to_arabic_changes_texts_and_direction_and_is_kept_for_the_next_start()
    {
        var language = new AppLanguageService(_settingsPath);
        var french = language["FormDisplayScaleCandidate"];
        var changed = new List<string?>();
        language.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        language.SwitchTo("ar");

        Assert.Equal("Candidat", french);
        Assert.Equal("المترشح", language["FormDisplayScaleCandidate"]);
        Assert.True(language.IsRightToLeft);
        Assert.Contains("Item[]", changed);
        Assert.Equal("ar-DZ", CultureInfo.CurrentCulture.Name);
        Assert.Equal("ar", new AppLanguageService(_settingsPath).CurrentCulture);
    }

    [Fact]
    public void Unknown_culture_is_ignored_and_unknown_key_shows_the_key()
    {
        var language = new AppLanguageService(_settingsPath);

        language.SwitchTo("en");

        Assert.Equal("fr", language.CurrentCulture);
        Assert.False(File.Exists(_settingsPath));
        Assert.Equal("NoSuchKey", language["NoSuchKey"]);
    }

    public void Dispose()
    {
        CultureInfo.CurrentCulture = CultureInfo.CurrentUICulture = _culture;
        CultureInfo.DefaultThreadCurrentCulture = _defaultCulture;
        CultureInfo.DefaultThreadCurrentUICulture = _defaultUiCulture;
        Directory.Delete(Path.GetDirectoryName(_settingsPath)!, recursive: true);
    }
}
