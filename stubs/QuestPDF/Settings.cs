// Stand-in replacing QuestPDF (not served here): the library-wide settings the PDF renderers set.
using QuestPDF.Infrastructure;

namespace QuestPDF;

/// <summary>
/// Settings read when a document is generated.
/// </summary>
public static class Settings
{
    /// <summary>
    /// The licence the caller declares. Generating refuses to run while it is unset.
    /// </summary>
    public static LicenseType? License { get; set; }
}
