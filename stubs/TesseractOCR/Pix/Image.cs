// Stand-in for the TesseractOCR package: the leptonica image (Pix*) and the operations PribeVo.App runs on
// it, through Debian's liblept5.
using TesseractOCR.Exceptions;

namespace TesseractOCR.Pix;

/// <summary>A leptonica image; each operation returns a new image that the caller disposes.</summary>
public sealed class Image : IDisposable
{
    private IntPtr _handle;

    private Image(IntPtr handle, string operation)
    {
        if (handle == IntPtr.Zero)
            throw new LeptonicaException($"Leptonica {operation} returned no image.");
        _handle = handle;
    }

    internal IntPtr Handle
    {
        get
        {
            ObjectDisposedException.ThrowIf(_handle == IntPtr.Zero, this);
            return _handle;
        }
    }

    /// <summary>Reads a PNG, JPEG, BMP or TIFF file.</summary>
    public static Image LoadFromFile(string fileName)
    {
        var handle = Native.pixRead(fileName);
        return handle == IntPtr.Zero
            ? throw new IOException($"The image '{fileName}' could not be read.")
            : new Image(handle, "pixRead");
    }

    public int Width => Native.pixGetWidth(Handle);

    public int Height => Native.pixGetHeight(Handle);

    /// <summary>Bits per pixel (1, 2, 4, 8, 16 or 32).</summary>
    public int Depth => Native.pixGetDepth(Handle);

    /// <summary>The palette, or null when the pixels hold the values themselves.</summary>
    public Colormap? Colormap => Native.pixGetColormap(Handle) is var map && map != IntPtr.Zero ? new Colormap() : null;

    /// <summary>Another handle on the same pixels, disposed on its own.</summary>
    public Image Clone() => new(Native.pixClone(Handle), "pixClone");

    /// <summary>An 8-bit gray copy; 32-bit RGB pixels become their luminance, palettes their gray value.</summary>
    public Image ConvertRGBToGray() => new(Native.pixConvertTo8(Handle, 0), "pixConvertTo8");

    /// <summary>A copy turned so its text lines are level.</summary>
    public Image Deskew() => new(Native.pixDeskew(Handle, 0), "pixDeskew");

    public Image Scale(float scaleX, float scaleY) => new(Native.pixScale(Handle, scaleX, scaleY), "pixScale");

    internal Image Clip(Rect region)
    {
        var box = Native.boxCreate(region.X, region.Y, region.Width, region.Height);
        if (box == IntPtr.Zero)
            throw new LeptonicaException("Leptonica boxCreate returned no box.");
        try
        {
            return new Image(Native.pixClipRectangle(Handle, box, IntPtr.Zero), "pixClipRectangle");
        }
        finally
        {
            Native.boxDestroy(ref box);
        }
    }

    /// <summary>A 1-bit copy thresholded by Sauvola's local mean and deviation, over tilesX by tilesY tiles.</summary>
    public Image BinarizeSauvolaTiled(int windowHalfSize, float factor, int tilesX, int tilesY)
    {
        Native.pixSauvolaBinarizeTiled(Handle, windowHalfSize, factor, tilesX, tilesY, IntPtr.Zero, out var binarized);
        return new Image(binarized, "pixSauvolaBinarizeTiled");
    }

    /// <summary>A 1-bit copy thresholded by Otsu's method per tile.</summary>
    public Image BinarizeOtsuAdaptiveThreshold(int tileWidth, int tileHeight, int smoothX, int smoothY, float scoreFraction)
    {
        Native.pixOtsuAdaptiveThreshold(Handle, tileWidth, tileHeight, smoothX, smoothY, scoreFraction, IntPtr.Zero, out var binarized);
        return new Image(binarized, "pixOtsuAdaptiveThreshold");
    }

    public void Dispose()
    {
        if (_handle != IntPtr.Zero)
            Native.pixDestroy(ref _handle);
    }
}

/// <summary>The palette of a colormapped image.</summary>
public sealed class Colormap
{
    internal Colormap()
    {
    }
}
