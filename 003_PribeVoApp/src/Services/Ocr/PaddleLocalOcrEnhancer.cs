/*
 * Hands a baseline OCR result to an optional plugin assembly, found by reflection in the
 * application base directory. The baseline comes back unchanged when the plugin is absent, when
 * the call returns something other than the expected task, or when the call throws without
 * cancellation. The plugin method is looked up once, on first use of IsInstalled or
 * TryEnhanceAsync. A failed lookup is cached as null and is not retried. During loading, a
 * Resolving handler is attached to the default load context so the plugin's dependencies are found
 * as DLLs beside the application.
 */
using System.Reflection;
using System.Runtime.Loader;
using PribeVo.Core.Intelligence.Documents;

namespace PribeVo.App.Services.Ocr;

/// <summary>
/// Optional, lazily loaded PaddleOCR extension beside the in-process Tesseract baseline.
/// The baseline remains usable even when the extension assembly is absent.
/// </summary>
internal static class PaddleLocalOcrEnhancer
{
    /// <summary>
    /// ExecutionAndPublication runs LoadEntryPoint at most once even under concurrent first calls,
    /// so the Resolving handler is attached only once.
    /// </summary>
    private static readonly Lazy<MethodInfo?> EntryPoint = new(LoadEntryPoint, LazyThreadSafetyMode.ExecutionAndPublication);

    internal static bool IsInstalled => EntryPoint.Value is not null;

    public static async Task<LocalOcrReadResult> TryEnhanceAsync(
        string filePath,
        LocalOcrReadResult baseline,
        DocumentAnalysisResult? preliminaryAnalysis,
        bool force,
        CancellationToken cancellationToken = default)
    {
        MethodInfo? method = EntryPoint.Value;
        if (method is null)
        {
            return baseline;
        }

        try
        {
            // Arguments are passed by position and must match the plugin method's parameters; a
            // non-matching return type makes `as` yield null, which selects the baseline.
            var task = method.Invoke(null, new object?[] { filePath, baseline, preliminaryAnalysis, force, cancellationToken }) as Task<LocalOcrReadResult>;
            return task is null ? baseline : await task.ConfigureAwait(false);
        }
        catch (Exception) when (!cancellationToken.IsCancellationRequested)
        {
            // This covers invocation failures and faults from the awaited task; when cancellation
            // was requested, the filter lets the exception reach the caller instead.
            return baseline;
        }
    }

    private static MethodInfo? LoadEntryPoint()
    {
        try
        {
            var assemblyPath = Path.Combine(AppContext.BaseDirectory, "PribeVo.AdvancedOcr.dll");
            if (!File.Exists(assemblyPath))
            {
                return null;
            }

            // The handler is attached before the load so the plugin's dependencies can be probed,
            // and it stays attached afterward.
            AssemblyLoadContext.Default.Resolving += ResolveOptionalDependency;
            var assembly = AssemblyLoadContext.Default.LoadFromAssemblyPath(assemblyPath);
            var plugin = assembly.GetType("PribeVo.AdvancedOcr.PaddleAdvancedOcrPlugin", throwOnError: false);
            return plugin?.GetMethod("TryEnhanceAsync", BindingFlags.Public | BindingFlags.Static);
        }
        catch
        {
            return null;
        }
    }

    private static Assembly? ResolveOptionalDependency(AssemblyLoadContext context, AssemblyName name)
    {
        var simpleName = name.Name;
        if (string.IsNullOrWhiteSpace(simpleName))
        {
            return null;
        }

        var candidate = Path.Combine(AppContext.BaseDirectory, simpleName + ".dll");
        // For example, a request for "Foo" probes BaseDirectory/Foo.dll; null lets resolution fail
        // normally.
        return File.Exists(candidate) ? context.LoadFromAssemblyPath(candidate) : null;
    }
}
