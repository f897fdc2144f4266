using System.Reflection;
using System.Runtime.Loader;
using PribeVo.Core.Intelligence.Documents;

namespace PribeVo.App.Services.Ocr;

/// <summary>
/// Optional Document AI add-on, installed by <see cref="DocumentAiComponentInstaller"/> into a
/// "current" folder and loaded from there on demand. Without it the local result is kept as is.
/// </summary>
internal static class DocumentAiLocalOcrEnhancer
{
    private const string AssemblyFileName = "PribeVo.DocumentAi.dll";
    private const string PluginTypeName = "PribeVo.DocumentAi.DocumentAiOcrPlugin";

    /// <summary>Set on the first successful load and kept for the process.</summary>
    private static MethodInfo? _entryPoint;

    /// <summary>
    /// The installer's root is this folder; the add-on itself lives in its "current" subfolder.
    /// </summary>
    internal static string DefaultRoot { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "PribeVo",
        "Components",
        "DocumentAi");

    /// <summary>
    /// Checks a component folder (by default the installed "current" one) without loading it: it
    /// counts as installed when the add-on assembly is there.
    /// </summary>
    public static DocumentAiComponentStatus GetStatus(string? componentFolder = null)
    {
        var folder = componentFolder ?? Path.Combine(DefaultRoot, "current");
        return File.Exists(Path.Combine(folder, AssemblyFileName))
            ? new DocumentAiComponentStatus(true, "installed", "The Document AI component is installed on this device.", folder)
            : new DocumentAiComponentStatus(false, "not-installed", "The Document AI component is not installed; local OCR is used alone.", folder);
    }

    /// <summary>
    /// Hands the image and the local result to the add-on. Any failure, or an add-on that is
    /// missing or returns nothing usable, gives back the baseline.
    /// </summary>
    public static async Task<LocalOcrReadResult> TryEnhanceAsync(
        string filePath,
        LocalOcrReadResult baseline,
        DocumentAnalysisResult? preliminaryAnalysis,
        bool force,
        CancellationToken cancellationToken = default)
    {
        var status = GetStatus();
        if (!status.IsInstalled)
            return baseline;

        try
        {
            var method = _entryPoint ??= LoadEntryPoint(status.Root!);
            var task = method?.Invoke(null, new object?[] { filePath, baseline, preliminaryAnalysis, force, cancellationToken }) as Task<LocalOcrReadResult>;
            return task is null ? baseline : await task.ConfigureAwait(false);
        }
        catch (Exception) when (!cancellationToken.IsCancellationRequested)
        {
            return baseline;
        }
    }

    private static MethodInfo? LoadEntryPoint(string folder)
    {
        // Its own load context, so the add-on's dependencies resolve from its folder first.
        var context = new AssemblyLoadContext("PribeVo.DocumentAi");
        context.Resolving += (loadContext, name) =>
        {
            var candidate = Path.Combine(folder, name.Name + ".dll");
            return File.Exists(candidate) ? loadContext.LoadFromAssemblyPath(candidate) : null;
        };
        var assembly = context.LoadFromAssemblyPath(Path.Combine(folder, AssemblyFileName));
        return assembly.GetType(PluginTypeName, throwOnError: false)
            ?.GetMethod("TryEnhanceAsync", BindingFlags.Public | BindingFlags.Static);
    }
}
