using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Windows;
using PribeVo.Core.Services;

namespace PribeVo.App.Services;

/// <summary>
/// Service de gestion de la langue de l'application.
/// Charge les ressources au démarrage, permet le changement de langue a chaud
/// sans avoir a redémarrer. Chaque binding UI ecoute PropertyChanged et se met a jour.
/// </summary>
public sealed partial class AppLanguageService : ILanguageService, INotifyPropertyChanged
{
    /// <summary>
    /// _resources maps a culture code to its key/value table; CurrentCulture is only ever set to a
    /// code that is a key here (SwitchTo checks it), apart from the "fr" default.
    /// </summary>
    private readonly string _settingsPath;
    private readonly Dictionary<string, Dictionary<string, string>> _resources;

    public event PropertyChangedEventHandler? PropertyChanged;

    public string CurrentCulture { get; private set; } = "fr";
    /// <summary>
    /// Only the exact lowercase code "ar" is right-to-left; every other culture lays out
    /// left-to-right.
    /// </summary>
    public bool IsRightToLeft => CurrentCulture == "ar";

    public string this[string key]
    {
        get
        {
            if (_resources[CurrentCulture].TryGetValue(key, out var value))
                return value;
            return key; // fallback: affiche la cle si pas de traduction
        }
    }

    /// <summary>
    /// Repairs values in place across every culture table, so a repaired value replaces the stored
    /// one for the rest of the session.
    /// </summary>
    private void RepairMojibakeResources()
    {
        foreach (var culture in _resources.Values)
        {
            // The keys are copied first so that values can be replaced while iterating.
            foreach (var key in culture.Keys.ToArray())
            {
                if (LooksMojibake(culture[key]))
                    culture[key] = RepairMojibake(culture[key]);
            }
        }
    }

    /// <summary>
    /// These characters are what UTF-8 text looks like when read as Windows-1252: 'Ã' and 'â' for
    /// accented Latin letters, 'Ø' and 'Ù' for Arabic.
    /// </summary>
    private static bool LooksMojibake(string value)
        => value.Contains('Ø') || value.Contains('Ù') || value.Contains('Ã') || value.Contains('â');

    /// <summary>
    /// Re-encodes the text as Windows-1252 to recover the original bytes, then decodes them as
    /// UTF-8. If code page 1252 cannot be obtained, the catch returns the value unchanged.
    /// </summary>
    private static string RepairMojibake(string value)
    {
        try
        {
            var bytes = System.Text.Encoding.GetEncoding(1252).GetBytes(value);
            var repaired = System.Text.Encoding.UTF8.GetString(bytes);
            return repaired.Contains('\uFFFD') ? value : repaired;
        }
        catch
        {
            return value;
        }
    }

    public void SwitchTo(string culture)
    {
        // An unknown culture, or the current one, is a no-op: nothing is written and nothing is
        // raised.
        if (!_resources.ContainsKey(culture) || culture == CurrentCulture)
            return;

        CurrentCulture = culture;
        // The thread cultures are set before bindings are notified, so refreshed bindings format
        // numbers and dates in the new culture.
        ApplyRuntimeCulture(culture);

        // Persistance dans le fichier settings (un seul champ : le code culture)
        File.WriteAllText(_settingsPath, culture);

        // Notifie tous les bindings UI
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentCulture)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsRightToLeft)));
        // "Item[]" is the property name WPF uses for indexer bindings, so every language[key]
        // binding re-reads its text.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
    }

    private static void ApplyRuntimeCulture(string culture)
    {
        // "ar" in any case maps to ar-DZ; every other code maps to fr-DZ.
        var info = CultureInfo.GetCultureInfo(
            string.Equals(culture, "ar", StringComparison.OrdinalIgnoreCase) ? "ar-DZ" : "fr-DZ");
        CultureInfo.CurrentCulture = info;
        CultureInfo.CurrentUICulture = info;
        // The defaults make threads and tasks started later use the same culture.
        CultureInfo.DefaultThreadCurrentCulture = info;
        CultureInfo.DefaultThreadCurrentUICulture = info;
    }
}
