// Stand-in for the TesseractOCR package: the engine and page segmentation modes PribeVo.App passes,
// with the values of tesseract's C API (TessOcrEngineMode, TessPageSegMode).
namespace TesseractOCR.Enums;

/// <summary>OCR engine mode handed to tesseract when an engine is created.</summary>
public enum EngineMode
{
    /// <summary>Whatever the language data supports (OEM_DEFAULT).</summary>
    Default = 3,
}

/// <summary>How tesseract splits a page into blocks and lines.</summary>
public enum PageSegMode
{
    /// <summary>Fully automatic page segmentation, without orientation detection.</summary>
    Auto = 3,

    /// <summary>The image is one uniform block of text.</summary>
    SingleBlock = 6,

    /// <summary>As much text as possible, in no particular order.</summary>
    SparseText = 11,
}
