// Stand-in replacing QuestPDF (not served here): the Companion namespace, which the App imports but never calls.
namespace QuestPDF.Companion;

/// <summary>
/// Holds nothing; it lets <c>using QuestPDF.Companion;</c> resolve.
/// </summary>
internal static class CompanionNamespace;
