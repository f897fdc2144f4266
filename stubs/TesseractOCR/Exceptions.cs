// Stand-in for the TesseractOCR package: the exceptions PribeVo.App catches.
namespace TesseractOCR.Exceptions;

/// <summary>Tesseract failed to start or to recognize.</summary>
public sealed class TesseractException(string message) : Exception(message);

/// <summary>A leptonica image operation returned no result.</summary>
public sealed class LeptonicaException(string message) : Exception(message);

/// <summary>A native OCR library could not be loaded.</summary>
public sealed class LoadLibraryException(string message) : Exception(message);
