// Stand-in for the TesseractOCR package: Engine, Page and Rect as PribeVo.App calls them, each engine one
// tesseract TessBaseAPI handle from Debian's libtesseract.
using System.Globalization;
using System.Runtime.InteropServices;
using TesseractOCR.Enums;
using TesseractOCR.Exceptions;

namespace TesseractOCR;

/// <summary>A tesseract instance loaded with the given language data.</summary>
public sealed class Engine : IDisposable
{
    private IntPtr _handle;

    /// <summary>Loads <paramref name="languages"/> (for example "ara+fra+eng") from the tessdata folder.</summary>
    public Engine(string dataPath, string languages, EngineMode engineMode)
    {
        _handle = Native.TessBaseAPICreate();
        if (Native.TessBaseAPIInit2(_handle, dataPath, languages, (int)engineMode) != 0)
        {
            Dispose();
            throw new TesseractException($"Tesseract could not load '{languages}' from '{dataPath}'.");
        }
    }

    /// <summary>Sets a tesseract variable; false when tesseract does not know it.</summary>
    public bool SetVariable(string name, string value) => Native.TessBaseAPISetVariable(_handle, name, value) != 0;

    /// <inheritdoc cref="SetVariable(string, string)"/>
    public bool SetVariable(string name, int value) => SetVariable(name, value.ToString(CultureInfo.InvariantCulture));

    /// <summary>Recognizes the whole image.</summary>
    public Page Process(Pix.Image image, PageSegMode pageSegMode)
    {
        ObjectDisposedException.ThrowIf(_handle == IntPtr.Zero, this);
        Native.TessBaseAPISetPageSegMode(_handle, (int)pageSegMode);
        Native.TessBaseAPISetImage2(_handle, image.Handle);
        if (Native.TessBaseAPIRecognize(_handle, IntPtr.Zero) != 0)
            throw new TesseractException("Tesseract could not recognize the image.");

        var textPointer = Native.TessBaseAPIGetUTF8Text(_handle);
        var text = Marshal.PtrToStringUTF8(textPointer) ?? string.Empty;
        Native.TessDeleteText(textPointer);
        return new Page(this, text, Native.TessBaseAPIMeanTextConf(_handle) / 100f);
    }

    /// <summary>Recognizes the part of the image inside <paramref name="region"/>.</summary>
    public Page Process(Pix.Image image, Rect region, PageSegMode pageSegMode)
    {
        // The region is cut out rather than passed to TessBaseAPISetRectangle: libtesseract 5.3 then reads the
        // lines of a full-width region from the wrong rows of the uncut image.
        using var clipped = image.Clip(region);
        return Process(clipped, pageSegMode);
    }

    internal void ClearResults()
    {
        if (_handle != IntPtr.Zero)
            Native.TessBaseAPIClear(_handle);
    }

    public void Dispose()
    {
        if (_handle == IntPtr.Zero)
            return;

        Native.TessBaseAPIEnd(_handle);
        Native.TessBaseAPIDelete(_handle);
        _handle = IntPtr.Zero;
    }
}

/// <summary>The result of one recognition: its UTF-8 text and mean word confidence.</summary>
public sealed class Page : IDisposable
{
    private readonly Engine _engine;

    internal Page(Engine engine, string text, float meanConfidence)
    {
        _engine = engine;
        Text = text;
        MeanConfidence = meanConfidence;
    }

    /// <summary>Recognized text, lines separated by '\n'.</summary>
    public string Text { get; }

    /// <summary>Mean word confidence from 0 to 1.</summary>
    public float MeanConfidence { get; }

    /// <summary>Frees the engine's recognition results.</summary>
    public void Dispose() => _engine.ClearResults();
}

/// <summary>A pixel rectangle of an image.</summary>
public readonly record struct Rect(int X, int Y, int Width, int Height);
