using PdfSharp.Fonts;

namespace PribeVo.App.Services.Pdf;

/// <summary>
/// Resolves fonts directly from the machine its running on, avoiding the need
/// to ship fonts with the executable.
/// </summary>
public sealed class SystemFontResolver : IFontResolver
{
    /// <summary>
    /// Looked up once per process and shared by both methods.
    /// </summary>
    private static readonly string FontsFolder = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);

    /// <summary>
    /// Returns null when the file is absent, so PDFsharp gets no bytes for that face.
    /// </summary>
    public byte[]? GetFont(string faceName)
    {
        // faceName will be something like "segoeui.ttf"
        var fontPath = Path.Combine(FontsFolder, faceName);
        if (!File.Exists(fontPath)) return null;
        
        return File.ReadAllBytes(fontPath);
    }

    /// <summary>
    /// "Segoe UI", including a blank family name, tries the styled Segoe file and then plain
    /// arial.ttf; every other family maps straight to the styled Arial file.
    /// </summary>
    public FontResolverInfo? ResolveTypeface(string familyName, bool isBold, bool isItalic)
    {
        // PDFSharp calls this with familyName and styling.
        // We map to Windows system fonts.
        var family = string.IsNullOrWhiteSpace(familyName) ? "Segoe UI" : familyName;
        
        // Help it resolve the variants. PDFSharp actually asks for "segoeui.ttf" directly in GetFont,
        // but it first calls ResolveTypeface to decide WHICH file to ask for.
        // E.g., ResolveTypeface("Segoe UI", true, false) -> return FontResolverInfo("segoeuib.ttf")
        
        string suffix = (isBold, isItalic) switch
        {
            (true, true) => "bi",
            (true, false) => "b",
            (false, true) => "i",
            _ => ""
        };

        // Example: ("Segoe UI", true, true) tries segoeuiz.ttf, then arial.ttf.
        string[] possibleFaceNames = family == "Segoe UI" 
            ? [
                suffix switch { "b" => "segoeuib.ttf", "i" => "segoeuii.ttf", "bi" => "segoeuiz.ttf", _ => "segoeui.ttf" },
                "arial.ttf"
              ]
            : [
                suffix switch { "b" => "arialbd.ttf", "i" => "ariali.ttf", "bi" => "arialbi.ttf", _ => "arial.ttf" }
              ];

        // The first file that exists wins; if none does, arial.ttf is returned unchecked.
        foreach (var faceName in possibleFaceNames)
        {
            var fontPath = Path.Combine(FontsFolder, faceName);
            if (File.Exists(fontPath))
            {
                return new FontResolverInfo(faceName);
            }
        }

        // Absolute fallback
        return new FontResolverInfo("arial.ttf");
    }
}
