using System.ComponentModel;
using PribeVo.Core.Services;

namespace PribeVo.App.Services;

public sealed partial class AppLanguageService : ILanguageService, INotifyPropertyChanged
{
    /// <summary>
    /// Empty body; all setup happens in the overload receiving null.
    /// </summary>
    public AppLanguageService() : this(null) { }

    /// <summary>
    /// Builds the French and Arabic tables and starts in the culture saved by the last SwitchTo
    /// (French when none is saved or it is unknown). A null path means the user's own
    /// %LOCALAPPDATA%\PribeVo\language.txt. _settingsPath is assigned only here, so the path never
    /// changes afterward.
    /// </summary>
    public AppLanguageService(string? settingsPath)
    {
        _settingsPath = settingsPath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PribeVo",
            "language.txt");
        _resources = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal)
        {
            ["fr"] = new(StringComparer.Ordinal)
            {
                ["FirstPage"] = "Première page",
                ["PreviousPage"] = "Page précédente",
                ["NextPage"] = "Page suivante",
                ["LastPage"] = "Dernière page",
            },
            ["ar"] = new(StringComparer.Ordinal)
            {
                ["FirstPage"] = "الصفحة الأولى",
                ["PreviousPage"] = "الصفحة السابقة",
                ["NextPage"] = "الصفحة التالية",
                ["LastPage"] = "الصفحة الأخيرة",
            },
        };
        AddApplicationResources();
        AddPermitEditorResources();
        AddTransferActivityResources();
        AddFormDisplayScaleResources();
        AddCandidateJourneyResources();
        AddAdministrationResources();
        AddShellResources();
        AddStartResources();
        RepairMojibakeResources();

        try
        {
            // SwitchTo writes the file without creating its folder.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_settingsPath))!);
            var saved = File.Exists(_settingsPath) ? File.ReadAllText(_settingsPath).Trim() : string.Empty;
            if (_resources.ContainsKey(saved))
            {
                CurrentCulture = saved;
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // An unreadable setting leaves the program in French.
        }

        ApplyRuntimeCulture(CurrentCulture);
    }
}
