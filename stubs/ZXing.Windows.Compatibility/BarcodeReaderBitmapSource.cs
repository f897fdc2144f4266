// Stand-in for the ZXing.Windows.Compatibility package: a ZXing.Net barcode reader that decodes a WPF
// BitmapSource by handing its BGRA pixels to ZXing.Net as a luminance source.
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ZXing.Windows.Compatibility;

/// <summary>Reads QR, Data Matrix, Aztec, PDF417 and other barcodes from a WPF bitmap.</summary>
public class BarcodeReaderBitmapSource : BarcodeReader<BitmapSource>
{
    public BarcodeReaderBitmapSource()
        : base(null, ToLuminanceSource, null)
    {
    }

    private static LuminanceSource ToLuminanceSource(BitmapSource bitmap)
    {
        var bgra = bitmap.Format == PixelFormats.Bgra32 ? bitmap : new FormatConvertedBitmap(bitmap, PixelFormats.Bgra32, null, 0);
        var stride = bgra.PixelWidth * 4;
        var pixels = new byte[stride * bgra.PixelHeight];
        bgra.CopyPixels(pixels, stride, 0);
        return new RGBLuminanceSource(pixels, bgra.PixelWidth, bgra.PixelHeight, RGBLuminanceSource.BitmapFormat.BGRA32);
    }
}
