/*
 * Stores the time of the last successful required-update check as an indented JSON file and reads
 * it back. Load turns a missing file, a file holding JSON null, or a read or parse failure into a
 * checkpoint with no timestamp, so callers see "never checked" instead of an exception.
 * SaveSuccessfulCheck writes a sibling .tmp file and then moves it over the target, so a reader
 * finds either the old content or the new content.
 */
using System.Text.Json;

namespace PribeVo.Core.Licensing;

public sealed record RequiredUpdateGateCheckpoint(DateTimeOffset? LastSuccessfulCheckUtc);

public sealed class RequiredUpdateGateCheckpointStore
{
    /// <summary>
    /// Web defaults write camelCase names and read them case-insensitively, so the file holds a
    /// lastSuccessfulCheckUtc key.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    private readonly string _path;

    public RequiredUpdateGateCheckpointStore(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new ArgumentException("A checkpoint path is required.", nameof(path));
        }

        // The path is resolved once here, so later changes to the working directory do not move
        // the file.
        _path = Path.GetFullPath(path);
    }

    public RequiredUpdateGateCheckpoint Load()
    {
        try
        {
            if (!File.Exists(_path))
            {
                return new RequiredUpdateGateCheckpoint(default);
            }

            // Deserialize returns null when the file contains the JSON literal null, and the
            // fallback maps that to an empty checkpoint.
            return JsonSerializer.Deserialize<RequiredUpdateGateCheckpoint>(
                File.ReadAllText(_path),
                JsonOptions) ?? new RequiredUpdateGateCheckpoint(default);
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or JsonException)
        {
            // A damaged local timestamp must fail closed without crashing startup.
            return new RequiredUpdateGateCheckpoint(default);
        }
    }

    public void SaveSuccessfulCheck(DateTimeOffset checkedOnUtc)
    {
        // GetDirectoryName returns null for a root path, and that case cannot hold a file beside
        // it.
        var directory = Path.GetDirectoryName(_path)
            ?? throw new InvalidOperationException("The checkpoint path has no directory.");
        Directory.CreateDirectory(directory);
        // The temporary file sits in the same directory as the target, so the move stays within
        // one folder.
        var temporaryPath = _path + ".tmp";
        var json = JsonSerializer.Serialize(
            new RequiredUpdateGateCheckpoint(checkedOnUtc.ToUniversalTime()),
            JsonOptions);
        File.WriteAllText(temporaryPath, json);
        File.Move(temporaryPath, _path, overwrite: true);
    }
}
