// Stand-in for the TesseractOCR package: P/Invoke declarations for Debian's libtesseract5 (tesseract C API)
// and liblept5 (leptonica), the native libraries the stand-in hands the real work to.
using System.Runtime.InteropServices;

namespace TesseractOCR;

internal static class Native
{
    private const string Tesseract = "libtesseract.so.5";
    private const string Leptonica = "liblept.so.5";

    [DllImport(Tesseract)] internal static extern IntPtr TessBaseAPICreate();
    [DllImport(Tesseract)] internal static extern void TessBaseAPIDelete(IntPtr handle);
    [DllImport(Tesseract)] internal static extern void TessBaseAPIEnd(IntPtr handle);
    [DllImport(Tesseract)] internal static extern void TessBaseAPIClear(IntPtr handle);

    [DllImport(Tesseract)]
    internal static extern int TessBaseAPIInit2(IntPtr handle, [MarshalAs(UnmanagedType.LPUTF8Str)] string dataPath,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string language, int engineMode);

    [DllImport(Tesseract)]
    internal static extern int TessBaseAPISetVariable(IntPtr handle, [MarshalAs(UnmanagedType.LPUTF8Str)] string name,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string value);

    [DllImport(Tesseract)] internal static extern void TessBaseAPISetPageSegMode(IntPtr handle, int mode);
    [DllImport(Tesseract)] internal static extern void TessBaseAPISetImage2(IntPtr handle, IntPtr pix);
    [DllImport(Tesseract)] internal static extern void TessBaseAPISetRectangle(IntPtr handle, int left, int top, int width, int height);
    [DllImport(Tesseract)] internal static extern int TessBaseAPIRecognize(IntPtr handle, IntPtr monitor);
    [DllImport(Tesseract)] internal static extern IntPtr TessBaseAPIGetUTF8Text(IntPtr handle);
    [DllImport(Tesseract)] internal static extern int TessBaseAPIMeanTextConf(IntPtr handle);
    [DllImport(Tesseract)] internal static extern void TessDeleteText(IntPtr text);

    [DllImport(Leptonica)] internal static extern IntPtr pixRead([MarshalAs(UnmanagedType.LPUTF8Str)] string fileName);
    [DllImport(Leptonica)] internal static extern void pixDestroy(ref IntPtr pix);
    [DllImport(Leptonica)] internal static extern IntPtr pixClone(IntPtr pix);
    [DllImport(Leptonica)] internal static extern int pixGetWidth(IntPtr pix);
    [DllImport(Leptonica)] internal static extern int pixGetHeight(IntPtr pix);
    [DllImport(Leptonica)] internal static extern int pixGetDepth(IntPtr pix);
    [DllImport(Leptonica)] internal static extern IntPtr pixGetColormap(IntPtr pix);
    [DllImport(Leptonica)] internal static extern IntPtr pixConvertTo8(IntPtr pix, int keepColormap);
    [DllImport(Leptonica)] internal static extern IntPtr pixDeskew(IntPtr pix, int reductionSearch);
    [DllImport(Leptonica)] internal static extern IntPtr boxCreate(int x, int y, int width, int height);
    [DllImport(Leptonica)] internal static extern void boxDestroy(ref IntPtr box);
    [DllImport(Leptonica)] internal static extern IntPtr pixClipRectangle(IntPtr pix, IntPtr box, IntPtr clippedBoxOut);
    [DllImport(Leptonica)] internal static extern IntPtr pixScale(IntPtr pix, float scaleX, float scaleY);

    [DllImport(Leptonica)]
    internal static extern int pixSauvolaBinarizeTiled(IntPtr pix, int windowHalfSize, float factor, int tilesX, int tilesY,
        IntPtr thresholdOut, out IntPtr binarized);

    [DllImport(Leptonica)]
    internal static extern int pixOtsuAdaptiveThreshold(IntPtr pix, int tileWidth, int tileHeight, int smoothX, int smoothY,
        float scoreFraction, IntPtr thresholdOut, out IntPtr binarized);
}
