using System.Text.Json;

namespace PribeVo.App.Services;

/// <summary>
/// Counts how often each brand, and each brand and model pair, was saved on this workstation, so
/// the vehicle editor lists the school's usual choices first. The counts are kept in a small local
/// JSON file; every I/O failure is swallowed and then no boost applies.
/// </summary>
internal static class VehicleSuggestionHistory
{
    private static readonly object Sync = new();
    private static readonly string HistoryPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "PribeVo", "vehicle-suggestion-history.json");

    /// <summary>
    /// A null model gives the brand's count; otherwise the count of that exact pair. Case and
    /// surrounding spaces are ignored.
    /// </summary>
    public static int GetBoost(string? brand, string? model) => GetBoost(HistoryPath, brand, model);

    /// <summary>
    /// A blank brand records nothing; a blank model counts for the brand only.
    /// </summary>
    public static void Record(string? brand, string? model) => Record(HistoryPath, brand, model);

    internal static int GetBoost(string path, string? brand, string? model)
    {
        if (string.IsNullOrWhiteSpace(brand))
        {
            return 0;
        }

        lock (Sync)
        {
            return Load(path).TryGetValue(Key(brand, model), out var count) ? count : 0;
        }
    }

    internal static void Record(string path, string? brand, string? model)
    {
        if (string.IsNullOrWhiteSpace(brand))
        {
            return;
        }

        lock (Sync)
        {
            try
            {
                var counts = Load(path);
                counts[Key(brand, null)] = counts.GetValueOrDefault(Key(brand, null)) + 1;
                if (!string.IsNullOrWhiteSpace(model))
                {
                    counts[Key(brand, model)] = counts.GetValueOrDefault(Key(brand, model)) + 1;
                }

                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllText(path, JsonSerializer.Serialize(counts));
            }
            catch
            {
            }
        }
    }

    private static string Key(string brand, string? model)
        => model is null ? brand.Trim().ToUpperInvariant() : $"{brand.Trim().ToUpperInvariant()}|{model.Trim().ToUpperInvariant()}";

    private static Dictionary<string, int> Load(string path)
    {
        try
        {
            return File.Exists(path)
                ? JsonSerializer.Deserialize<Dictionary<string, int>>(File.ReadAllText(path)) ?? []
                : [];
        }
        catch
        {
            return [];
        }
    }
}
