/*
 * Runs offline text recognition on one image file with Tesseract, plus barcode decoding with
 * ZXing, after checking the language-data hashes, extension, size, leading bytes and decoded
 * dimensions. ReadAsync does all validation first, then lets one caller at a time through a
 * one-slot semaphore and runs ReadWithEngine on a pool thread. ReadWithEngine loads the image once
 * and runs a general pass, a binarized photographed-paper pass, a bottom machine-readable-zone
 * pass, a visual-zone pass, an Arabic-only pass and a barcode pass. It merges their lines with
 * per-pass repeat counting and averages per-line confidences. That merged text feeds a document
 * analysis whose plan may add two region-focused passes, after which text and confidence are
 * recomputed over everything.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.IO;
using System.Windows.Media.Imaging;
using PribeVo.Core.Intelligence.Documents;
using TesseractOCR;
using TesseractOCR.Enums;
using TesseractOCR.Exceptions;
using TesseractOCR.Pix;
using Pix = TesseractOCR.Pix;
using ZXing;
using ZXing.Common;
using ZXing.Windows.Compatibility;

namespace PribeVo.App.Services.Ocr;

/// <summary>
/// Offline OCR service backed by the local Tesseract runtime.
/// Language data is verified on this device and never downloaded by the desktop app.
/// </summary>
public sealed class TesseractLocalOcrService : ILocalOcrService, IDisposable
{
    /// <summary>
    /// Limit on file length in bytes: 15 × 1024 × 1024 = 15,728,640. A zero-length file is rejected
    /// by the same check.
    /// </summary>
    public const long MaxInputBytes = 15 * 1024 * 1024;
    /// <summary>
    /// Limit on width × height, checked as a long so large dimensions cannot overflow int.
    /// MaxDimension limits each side separately and also caps how far the upscaling helpers may
    /// enlarge an image.
    /// </summary>
    public const long MaxPixelCount = 30_000_000;
    public const int MaxDimension = 12_000;
    /// <summary>
    /// The MRZ pass reads the bottom 42% of the image. For a height of 1000, the region starts at
    /// row 580 and is 420 rows tall.
    /// </summary>
    private const double MrzBottomRegionFraction = 0.42;
    private const string MrzCharacterWhitelist = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789<";
    /// <summary>
    /// When a readable MRZ was found, the visual pass reads only the top 80% of the scaled image.
    /// </summary>
    private const double PassportVisualRegionFraction = 0.80;
    /// <summary>
    /// Scaling targets and pixel budgets for the visual pass and the photographed-paper pass. Both
    /// helpers apply them with the same formula.
    /// </summary>
    private const int VisualPassTargetShortEdge = 1400;
    private const long VisualPassMaxPixelCount = 12_000_000;
    private const int PaperPhotoPassTargetShortEdge = 1600;
    private const long PaperPhotoPassMaxPixelCount = 14_000_000;
    /// <summary>
    /// Parameters for the tiled Sauvola binarization. If that call throws, the Otsu fallback uses
    /// AdaptiveThresholdTileSize for both of its tile sizes.
    /// </summary>
    private const int SauvolaWindowHalfSize = 25;
    private const float SauvolaFactor = 0.35f;
    private const int AdaptiveThresholdTileSize = 320;

    /// <summary>
    /// A decoded barcode payload longer than this many characters is discarded rather than passed
    /// to the analysis.
    /// </summary>
    private const int MaxMachineReadablePayloadCharacters = 8_192;

    /// <summary>
    /// Maps each required file under tessdata to its expected SHA-256 hex digest. A file counts
    /// only when its hash matches, compared case-insensitively, and all three must pass before any
    /// read is attempted.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> RequiredLanguageFiles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["ara.traineddata"] = "E3206D3DC87FD50C24A0FB9F01838615911D25168F4E64415244B67D2BB3E729",
        ["fra.traineddata"] = "CED037562E8C80C13122DECE28DD477D399AF80911A28791A66A63AC1E3445CA",
        ["eng.traineddata"] = "7D4322BD2A7749724879683FC3912CB542F19906C83BCC1A52132556427170B2",
    };

    /// <summary>
    /// Extensions accepted by ReadAsync. Each extension is later matched against its own signature
    /// bytes in HasExpectedSignatureAsync.
    /// </summary>
    private static readonly HashSet<string> SupportedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".png",
        ".jpg",
        ".jpeg",
        ".bmp",
        ".tif",
        ".tiff",
    };

    /// <summary>
    /// Root folder for OCR assets. Every engine is created from its "tessdata" subfolder.
    /// </summary>
    private readonly string _dataRoot;
    /// <summary>
    /// One-slot gate: validation runs concurrently, but engine work for this instance runs one read
    /// at a time.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private bool _disposed;

    /// <summary>
    /// With no argument, the data root is Assets/Ocr under the application's base directory.
    /// </summary>
    public TesseractLocalOcrService(string? dataRoot = null)
    {
        _dataRoot = dataRoot ?? Path.Combine(AppContext.BaseDirectory, "Assets", "Ocr");
    }

    /// <summary>
    /// Rehashes every language file on each call, and ReadAsync calls this on every read. Missing,
    /// truncated or altered files appear by name in the returned list.
    /// </summary>
    public LocalOcrAvailability GetAvailability()
    {
        ThrowIfDisposed();
        var tessdataPath = Path.Combine(_dataRoot, "tessdata");
        var missing = RequiredLanguageFiles
            .Where(item => !HasUsableLanguageFile(Path.Combine(tessdataPath, item.Key), item.Value))
            .Select(static item => item.Key)
            .ToArray();
        if (missing.Length > 0)
            return new LocalOcrAvailability(
                false,
                "language-data-missing",
                "Local OCR is unavailable because the Arabic, French, or English language data is incomplete. PribeVo will not send the document to a cloud fallback.",
                missing);

        return new LocalOcrAvailability(true, "available", "Arabic, French, and English OCR is available locally on this device.", Array.Empty<string>());
    }

    /// <summary>
    /// Checks run in order from cheapest to most expensive: availability, existence, extension,
    /// length, leading bytes, then decoded frame metadata. Each failure returns a status-coded
    /// result instead of throwing. Only null or whitespace paths, disposal and cancellation throw.
    /// </summary>
    public async Task<LocalOcrReadResult> ReadAsync(string filePath, CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);

        // Path.GetExtension returns an empty string for a name without an extension, which is not
        // in the set and yields UnsupportedFormat.
        var availability = GetAvailability();
        if (!availability.IsAvailable)
            return Failure(LocalOcrReadStatus.Unavailable, availability.Message);

        if (!File.Exists(filePath))
            return Failure(LocalOcrReadStatus.FileNotFound, "The selected image no longer exists.");

        var extension = Path.GetExtension(filePath);
        if (!SupportedExtensions.Contains(extension))
            return Failure(LocalOcrReadStatus.UnsupportedFormat, "Choose one PNG, JPEG, BMP, or single-page TIFF image. PDF is not supported in this local OCR step.");

        var info = new FileInfo(filePath);
        if (info.Length <= 0 || info.Length > MaxInputBytes)
            return Failure(LocalOcrReadStatus.FileTooLarge, "The image must be non-empty and no larger than 15 MB.");

        if (!await HasExpectedSignatureAsync(filePath, extension, cancellationToken).ConfigureAwait(false))
            return Failure(LocalOcrReadStatus.InvalidImage, "The file contents do not match the selected image format.");

        // Returns null when the frame count and dimensions are acceptable, otherwise a ready
        // failure result.
        var imageValidation = ValidateImageMetadata(filePath);
        if (imageValidation is not null)
            return imageValidation;

        // Waiting for the gate honours cancellation, so a queued caller can give up before any
        // engine work starts.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Engine work runs with CancellationToken.None and is not interrupted once started. A
            // cancellation that arrives meanwhile is raised afterwards and the finished result is
            // discarded.
            var result = await Task.Run(() => ReadWithEngine(filePath), CancellationToken.None).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            return result;
        }
        finally
        {
            // Released in finally so a throwing or cancelled read never leaves the gate held for
            // later callers.
            _gate.Release();
        }
    }

    /// <summary>
    /// Repeated calls are no-ops. After disposal the public methods throw ObjectDisposedException.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;
        _gate.Dispose();
    }

    /// <summary>
    /// Order matters here. The MRZ pass must run before the visual pass, which needs to know
    /// whether MRZ text was found. The Arabic dedup needs all other pass texts. The focus plan
    /// needs the first merge.
    /// </summary>
    private LocalOcrReadResult ReadWithEngine(string filePath)
    {
        try
        {
            using var image = Pix.Image.LoadFromFile(filePath);

            // Decodes the file a second time through the WPF decoder for barcodes, independently
            // of the Leptonica image.
            var machineReadablePayload = ReadMachineReadableCodePass(filePath);

            // One image handle is shared by all local passes to avoid repeated decoding.
            // Result deduplication protects against the same characters being returned by each pass.
            var primaryPass = ReadPrimaryPass(image);
            var mrzPass = ReadMrzPass(image);
            var paperPhotoPass = ReadPhotographedPaperPass(image);
            var visualPass = ReadVisualZonePass(image, hasReadableMrz: !string.IsNullOrWhiteSpace(mrzPass.Text));
            var arabicPaperPass = ReadArabicPhotographedPaperPass(image);
            // Removes Arabic lines that the other passes already produced, so the merged text does
            // not repeat them.
            var arabicHandwrittenPass = RetainUniqueArabicLines(
                arabicPaperPass,
                primaryPass.Text,
                paperPhotoPass.Text,
                visualPass.Text,
                mrzPass.Text);
            // The barcode payload is not merged here and is not counted in the confidence. It only
            // reaches the analysis and the returned pass list.
            var mergedText = MergeUniqueLines(primaryPass.Text, paperPhotoPass.Text, visualPass.Text, arabicHandwrittenPass.Text, mrzPass.Text);
            var confidence = CombinedConfidence(primaryPass, paperPhotoPass, visualPass, arabicHandwrittenPass, mrzPass);

            // The analysis receives the raw Arabic pass rather than the deduplicated one, so it
            // sees every Arabic line that pass read.
            var analysisTextBlocks = new[]
            {
                primaryPass.Text,
                paperPhotoPass.Text,
                visualPass.Text,
                arabicPaperPass.Text,
                mrzPass.Text,
            };
            var machineReadableBlocks = string.IsNullOrWhiteSpace(machineReadablePayload.Text)
                ? Enumerable.Empty<string>()
                : new[] { machineReadablePayload.Text };

            // The plan decides whether administrative and identity regions get a focused re-read.
            // When it has no regions, both focused passes are empty and add nothing to the merge.
            var focusPlan = CivilDocumentFocusedOcrPolicy.CreatePlan(
                AlgerianDocumentIntelligence.Analyze(mergedText, confidence, analysisTextBlocks, machineReadableBlocks));
            var focusedCivilPasses = ReadFocusedCivilPasses(image, focusPlan);
            // Merging again with mergedText first keeps its lines and their order. Focused-pass
            // lines are appended only when they add new lines or extra repeats.
            var fullMergedText = MergeUniqueLines(
                mergedText,
                focusedCivilPasses.Administrative.Text,
                focusedCivilPasses.Identity.Text);
            var fullConfidence = CombinedConfidence(
                primaryPass,
                paperPhotoPass,
                visualPass,
                arabicHandwrittenPass,
                mrzPass,
                focusedCivilPasses.Administrative,
                focusedCivilPasses.Identity);
            // Always holds eight entries in this fixed order. A pass that produced nothing still
            // appears, with empty text and zero confidence.
            var passes = Array.AsReadOnly(new[]
            {
                ToTextPass(LocalOcrPassKind.Primary, primaryPass),
                ToTextPass(LocalOcrPassKind.PhotographedPaper, paperPhotoPass),
                ToTextPass(LocalOcrPassKind.VisualZone, visualPass),
                ToTextPass(LocalOcrPassKind.ArabicPaper, arabicPaperPass),
                ToTextPass(LocalOcrPassKind.CivilAdministrativeRegion, focusedCivilPasses.Administrative),
                ToTextPass(LocalOcrPassKind.CivilIdentityRegion, focusedCivilPasses.Identity),
                ToTextPass(LocalOcrPassKind.MachineReadableZone, mrzPass),
                ToTextPass(LocalOcrPassKind.MachineReadableCode, machineReadablePayload),
            });
            var message = string.IsNullOrWhiteSpace(fullMergedText)
                ? "No readable text was found. Try a straighter, sharper image and review values manually."
                : "Text was extracted locally. Review every suggested value; this is not an authenticity check.";
            return new LocalOcrReadResult(LocalOcrReadStatus.Success, fullMergedText, fullConfidence, message, passes);
        }
        catch (Exception exception) when (exception is DllNotFoundException or LoadLibraryException)
        {
            return Failure(LocalOcrReadStatus.Unavailable, "The local OCR runtime is unavailable. Install the Microsoft Visual C++ 2022 x64 runtime; no cloud fallback was used.");
        }
        catch (BadImageFormatException)
        {
            return Failure(LocalOcrReadStatus.Unavailable, "The local OCR native runtime does not match this Windows architecture; no cloud fallback was used.");
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException or ArgumentException or TesseractException or LeptonicaException)
        {
            return Failure(LocalOcrReadStatus.Failed, "Local OCR could not read this image. Use a clear PNG or JPEG and try again.");
        }
    }

    /// <summary>
    /// Reads the single frame with OnLoad caching, so pixels are in memory before the stream is
    /// closed. The size limits are re-checked here, and any listed decoding error gives an empty
    /// pass instead of failing the read.
    /// </summary>
    private static OcrPass ReadMachineReadableCodePass(string filePath)
    {
        try
        {
            using var stream = new FileStream(
                filePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                bufferSize: 4096,
                FileOptions.SequentialScan);
            var decoder = BitmapDecoder.Create(
                stream,
                BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile,
                BitmapCacheOption.OnLoad);
            if (decoder.Frames.Count != 1)
                return OcrPass.Empty;

            var frame = decoder.Frames[0];
            var longPixelCount = (long)frame.PixelWidth * frame.PixelHeight;
            if (frame.PixelWidth <= 0 || frame.PixelHeight <= 0 ||
                frame.PixelWidth > MaxDimension || frame.PixelHeight > MaxDimension ||
                longPixelCount <= 0 || longPixelCount > MaxPixelCount)
            {
                return OcrPass.Empty;
            }

            // Only the four two-dimensional symbologies below are tried, with rotation and the
            // slower thorough search enabled.
            var reader = new BarcodeReaderBitmapSource
            {
                AutoRotate = true,
                Options = new DecodingOptions
                {
                    TryHarder = true,
                    PossibleFormats = new List<BarcodeFormat>
                    {
                        BarcodeFormat.QR_CODE,
                        BarcodeFormat.DATA_MATRIX,
                        BarcodeFormat.AZTEC,
                        BarcodeFormat.PDF_417,
                    },
                },
            };

            var payload = reader.Decode(frame)?.Text;
            if (string.IsNullOrWhiteSpace(payload) || payload.Length > MaxMachineReadablePayloadCharacters)
                return OcrPass.Empty;

            // A decoded payload is given confidence 1, since it comes from a symbol decoder rather
            // than from recognized glyphs.
            return new OcrPass(payload, 1d);
        }
        catch (Exception exception) when (exception is IOException or NotSupportedException or InvalidOperationException or ArgumentException or System.FormatException)
        {
            return OcrPass.Empty;
        }
    }

    /// <summary>
    /// Creates a fresh engine for all three languages and reads the whole image with automatic page
    /// segmentation. This pass has no catch of its own, so its errors go straight to
    /// ReadWithEngine's handlers.
    /// </summary>
    private OcrPass ReadPrimaryPass(Pix.Image image)
    {
        using var engine = new Engine(Path.Combine(_dataRoot, "tessdata"), "ara+fra+eng", EngineMode.Default);
        using var page = engine.Process(image, PageSegMode.Auto);
        return new OcrPass(page.Text?.Trim() ?? string.Empty, Math.Clamp(page.MeanConfidence, 0f, 1f));
    }

    private OcrPass ReadPhotographedPaperPass(Pix.Image image)
    {
        return ReadPhotographedPaperPass(image, "ara+fra+eng", retainArabicLinesOnly: false);
    }

    private OcrPass ReadArabicPhotographedPaperPass(Pix.Image image)
    {
        return ReadPhotographedPaperPass(
            image,
            "ara",
            retainArabicLinesOnly: true);
    }

    /// <summary>
    /// Prepares the image like the paper pass, with grayscale, deskew and optional enlargement, but
    /// without binarization. One engine is shared by both region reads.
    /// </summary>
    private FocusedCivilPasses ReadFocusedCivilPasses(Pix.Image image, CivilFocusedOcrPlan plan)
    {
        if (!plan.HasRegions || image.Width <= 0 || image.Height <= 0)
            return FocusedCivilPasses.Empty;

        try
        {
            using var grayscale = CreateGrayscaleImage(image);
            if (grayscale is null)
                return FocusedCivilPasses.Empty;

            using var deskewed = grayscale.Deskew();
            var scale = CalculatePaperPhotoPassScale(deskewed);
            // Enlarges only when the factor exceeds 1.05; otherwise the deskewed image is used as
            // it is.
            using var enlarged = scale > 1.05f ? deskewed.Scale(scale, scale) : null;
            // Not wrapped in using because it aliases the enlarged or deskewed image, which their
            // own usings already dispose. The plan's normalized regions are mapped onto this
            // processed image, not the original.
            var preprocessed = enlarged ?? deskewed;
            using var engine = new Engine(Path.Combine(_dataRoot, "tessdata"), "ara+fra+eng", EngineMode.Default);
            engine.SetVariable("preserve_interword_spaces", 1);

            return new FocusedCivilPasses(
                ReadNormalizedRegion(engine, preprocessed, plan.AdministrativeRegion),
                ReadNormalizedRegion(engine, preprocessed, plan.IdentityRegion));
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException or ArgumentException or TesseractException or LeptonicaException)
        {
            return FocusedCivilPasses.Empty;
        }
    }

    /// <summary>
    /// Converts fractions of width and height into a pixel rectangle clamped inside the image and
    /// at least one pixel wide and tall. For width 2000 with Left 0.1 and Width 0.5: x = 200, right
    /// = 1200, so the rectangle is 1000 pixels wide. With Width 0, right is clamped to x + 1.
    /// </summary>
    private static OcrPass ReadNormalizedRegion(Engine engine, Pix.Image image, NormalizedOcrRegion? normalized)
    {
        if (normalized is null)
            return OcrPass.Empty;

        var x = Math.Clamp((int)Math.Floor(image.Width * normalized.Value.Left), 0, Math.Max(0, image.Width - 1));
        var y = Math.Clamp((int)Math.Floor(image.Height * normalized.Value.Top), 0, Math.Max(0, image.Height - 1));
        var right = Math.Clamp((int)Math.Ceiling(image.Width * (normalized.Value.Left + normalized.Value.Width)), x + 1, image.Width);
        var bottom = Math.Clamp((int)Math.Ceiling(image.Height * (normalized.Value.Top + normalized.Value.Height)), y + 1, image.Height);

        // Sparse text mode picks up short administrative lines scattered across the region,
        // while the returned text remains a suggestion until the caller confirms it.
        using var page = engine.Process(
            image,
            new Rect(x, y, right - x, bottom - y),
            PageSegMode.SparseText);
        return new OcrPass(page.Text?.Trim() ?? string.Empty, Math.Clamp(page.MeanConfidence, 0f, 1f));
    }

    /// <summary>
    /// Pipeline order: grayscale, deskew, optional upscale, tiled binarization, then OCR in
    /// automatic mode. With retainArabicLinesOnly, lines with fewer than two Arabic letters are
    /// dropped afterwards.
    /// </summary>
    private OcrPass ReadPhotographedPaperPass(
        Pix.Image image,
        string languages,
        bool retainArabicLinesOnly)
    {
        if (image.Width <= 0 || image.Height <= 0)
            return OcrPass.Empty;

        // Photographed paper starts from an unthresholded grayscale image so faint ink is not
        // destroyed before the tiled Sauvola binarizer sees the local contrast. Page segmentation
        // stays fully automatic and the final merge deduplicates repeated lines.
        try
        {
            using var grayscale = CreateGrayscaleImage(image);
            // A one-bit image has no grayscale form here, so the pass is skipped instead of
            // thresholding already binary data.
            if (grayscale is null)
                return OcrPass.Empty;

            using var deskewedGrayscale = grayscale.Deskew();
            var scale = CalculatePaperPhotoPassScale(deskewedGrayscale);
            using var enlarged = scale > 1.05f ? deskewedGrayscale.Scale(scale, scale) : null;
            using var preprocessed = BinarizePhotographedPaper(enlarged ?? deskewedGrayscale);
            using var engine = new Engine(Path.Combine(_dataRoot, "tessdata"), languages, EngineMode.Default);
            engine.SetVariable("preserve_interword_spaces", 1);

            using var page = engine.Process(preprocessed, PageSegMode.Auto);
            var text = page.Text?.Trim() ?? string.Empty;
            if (retainArabicLinesOnly)
                text = ExtractArabicLines(text);

            return new OcrPass(text, Math.Clamp(page.MeanConfidence, 0f, 1f));
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException or ArgumentException or TesseractException or LeptonicaException)
        {
            return OcrPass.Empty;
        }
    }

    /// <summary>
    /// Keeps a line only if its comparison key has at least three characters, it contains an Arabic
    /// letter, and no other pass or earlier Arabic line has the same key. Adding keys to seenLines
    /// as lines are kept also removes duplicates within this pass.
    /// </summary>
    private static OcrPass RetainUniqueArabicLines(OcrPass arabicPass, params string[] existingTextBlocks)
    {
        if (string.IsNullOrWhiteSpace(arabicPass.Text))
            return OcrPass.Empty;

        // Keep Arabic lines from the Arabic-only pass; lines already extracted by other passes
        // are not duplicated in the evidence payload.

        var seenLines = existingTextBlocks
            .SelectMany(SplitLines)
            .Select(NormalizeLineForComparison)
            .Where(static key => key.Length > 0)
            .ToHashSet(StringComparer.Ordinal);

        var retainedLines = new List<string>();
        foreach (var rawLine in SplitLines(arabicPass.Text))
        {
            var comparisonKey = NormalizeLineForComparison(rawLine);
            if (comparisonKey.Length >= 3 && ContainsArabicLetter(rawLine) && seenLines.Add(comparisonKey))
                retainedLines.Add(rawLine);
        }

        return retainedLines.Count == 0
            ? OcrPass.Empty
            : new OcrPass(string.Join(Environment.NewLine, retainedLines), arabicPass.Confidence);
    }

    /// <summary>
    /// A line needs at least two Arabic letters to survive. A line with one Arabic letter among
    /// Latin text is dropped.
    /// </summary>
    private static string ExtractArabicLines(string text)
    {
        return string.Join(
            Environment.NewLine,
            SplitLines(text).Where(static line => line.Count(IsArabicLetter) >= 2));
    }

    /// <summary>
    /// Strips whitespace and punctuation so spacing or stray marks do not make a repeated line look
    /// new. The comparison stays ordinal and case-sensitive.
    /// </summary>
    private static string NormalizeLineForComparison(string line)
    {
        return new string(line.Where(static character => !char.IsWhiteSpace(character) && !char.IsPunctuation(character)).ToArray());
    }

    private static bool ContainsArabicLetter(string text)
    {
        return text.Any(IsArabicLetter);
    }

    /// <summary>
    /// Accepts letters from the Unicode Arabic blocks and the Arabic presentation-form ranges.
    /// Digits and marks in those ranges fail the char.IsLetter test.
    /// </summary>
    private static bool IsArabicLetter(char character)
    {
        return char.IsLetter(character)
            && (character is >= '\u0600' and <= '\u06FF'
                or >= '\u0750' and <= '\u077F'
                or >= '\u08A0' and <= '\u08FF'
                or >= '\uFB50' and <= '\uFDFF'
                or >= '\uFE70' and <= '\uFEFF');
    }

    /// <summary>
    /// An 8-bit image without a colormap is cloned, so the caller owns and disposes its own copy.
    /// One-bit images return null, and every other depth goes through the RGB-to-gray conversion.
    /// </summary>
    private static Pix.Image? CreateGrayscaleImage(Pix.Image image)
    {
        return image.Depth == 8 && image.Colormap is null
            ? image.Clone()
            : (image.Depth == 1 ? null : image.ConvertRGBToGray());
    }

    /// <summary>
    /// Tiles scale with image size, so each Sauvola tile stays around 1800 pixels or less, up to
    /// four per axis. If the tiled call throws a Leptonica error, Otsu adaptive thresholding is
    /// used with 320-pixel tiles, smoothing of 1 and a score fraction of 0.1.
    /// </summary>
    private static Pix.Image BinarizePhotographedPaper(Pix.Image image)
    {
        var tilesX = CalculateAdaptiveTileCount(image.Width);
        var tilesY = CalculateAdaptiveTileCount(image.Height);

        try
        {
            return image.BinarizeSauvolaTiled(
                SauvolaWindowHalfSize,
                SauvolaFactor,
                tilesX,
                tilesY);
        }
        catch (LeptonicaException)
        {
            return image.BinarizeOtsuAdaptiveThreshold(
                AdaptiveThresholdTileSize,
                AdaptiveThresholdTileSize,
                1,
                1,
                0.1f);
        }
    }

    /// <summary>
    /// ceil(dimension / 1800) clamped to 1–4: 500 gives 1, 3000 gives 2, and 9000 gives 5, which is
    /// capped to 4.
    /// </summary>
    private static int CalculateAdaptiveTileCount(int dimension)
    {
        return Math.Clamp((int)Math.Ceiling(dimension / 1800d), 1, 4);
    }

    /// <summary>
    /// Reads the bottom band in English only, with characters limited to A–Z, 0–9 and '&lt;' and
    /// the block treated as one text block. ExtractMrzLines then keeps only lines shaped like MRZ
    /// rows.
    /// </summary>
    private OcrPass ReadMrzPass(Pix.Image image)
    {
        var y = Math.Clamp((int)Math.Floor(image.Height * (1 - MrzBottomRegionFraction)), 0, Math.Max(0, image.Height - 1));
        var height = image.Height - y;
        if (image.Width <= 0 || height <= 0)
            return OcrPass.Empty;

        try
        {
            using var engine = new Engine(Path.Combine(_dataRoot, "tessdata"), "eng", EngineMode.Default);
            engine.SetVariable("tessedit_char_whitelist", MrzCharacterWhitelist);
            engine.SetVariable("preserve_interword_spaces", 1);
            var region = new Rect(0, y, image.Width, height);
            using var page = engine.Process(image, region, PageSegMode.SingleBlock);
            return new OcrPass(ExtractMrzLines(page.Text), Math.Clamp(page.MeanConfidence, 0f, 1f));
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException or ArgumentException or TesseractException or LeptonicaException)
        {
            return OcrPass.Empty;
        }
    }

    /// <summary>
    /// Reads on the original image, not a grayscale or binarized copy, in sparse-text mode after
    /// optional upscaling.
    /// </summary>
    private OcrPass ReadVisualZonePass(Pix.Image image, bool hasReadableMrz)
    {
        if (image.Width <= 0 || image.Height <= 0)
            return OcrPass.Empty;

        // When a readable MRZ exists, this pass is restricted to the top 80% of the image so the
        // MRZ is not read again. Images with no readable MRZ keep a full visual pass.
        try
        {
            var scale = CalculateVisualPassScale(image);
            using var enlarged = scale > 1.05f ? image.Scale(scale, scale) : null;
            var source = enlarged ?? image;
            // The 80% cut is taken from the scaled image's height. At a scaled height of 1000 with
            // an MRZ, the region covers rows 0–799.
            var visualBottom = hasReadableMrz
                ? Math.Clamp((int)Math.Floor(source.Height * PassportVisualRegionFraction), 1, source.Height)
                : source.Height;

            using var engine = new Engine(Path.Combine(_dataRoot, "tessdata"), "ara+fra+eng", EngineMode.Default);
            engine.SetVariable("preserve_interword_spaces", 1);
            var region = new Rect(0, 0, source.Width, visualBottom);
            using var page = engine.Process(source, region, PageSegMode.SparseText);
            return new OcrPass(page.Text?.Trim() ?? string.Empty, Math.Clamp(page.MeanConfidence, 0f, 1f));
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException or ArgumentException or TesseractException or LeptonicaException)
        {
            return OcrPass.Empty;
        }
    }

    /// <summary>
    /// Example for 800×1200: the target factor is min(2, 1400/800) = 1.75, the long-edge factor is
    /// 12000/1200 = 10, and the pixel factor is √(12,000,000/960,000) ≈ 3.54. The result is 1.75. A
    /// short edge of 1350 would give 1.037, which is at or below 1.05 and so returns 1.
    /// </summary>
    private static float CalculateVisualPassScale(Pix.Image image)
    {
        // Upscale small images towards a 1400 pixel short edge, capped by the dimension and
        // pixel budgets.
        var shortEdge = Math.Min(image.Width, image.Height);
        var longEdge = Math.Max(image.Width, image.Height);
        var pixels = (long)image.Width * image.Height;
        if (shortEdge <= 0 || longEdge <= 0 || pixels <= 0 || shortEdge >= VisualPassTargetShortEdge)
            return 1f;

        var targetFactor = Math.Min(2d, (double)VisualPassTargetShortEdge / shortEdge);
        var longEdgeFactor = (double)MaxDimension / longEdge;
        var pixelFactor = Math.Sqrt((double)VisualPassMaxPixelCount / pixels);
        var factor = Math.Min(targetFactor, Math.Min(longEdgeFactor, pixelFactor));
        return factor > 1.05 ? (float)factor : 1f;
    }

    /// <summary>
    /// Same formula with a 1600 short-edge target and a 14-megapixel budget. For 1000×1500, the
    /// target factor is 1.6 and the pixel factor is √(14,000,000/1,500,000) ≈ 3.06, so the image is
    /// scaled by 1.6.
    /// </summary>
    private static float CalculatePaperPhotoPassScale(Pix.Image image)
    {
        var shortEdge = Math.Min(image.Width, image.Height);
        var longEdge = Math.Max(image.Width, image.Height);
        var pixels = (long)image.Width * image.Height;
        if (shortEdge <= 0 || longEdge <= 0 || pixels <= 0 || shortEdge >= PaperPhotoPassTargetShortEdge)
            return 1f;

        var targetFactor = Math.Min(2d, (double)PaperPhotoPassTargetShortEdge / shortEdge);
        var longEdgeFactor = (double)MaxDimension / longEdge;
        var pixelFactor = Math.Sqrt((double)PaperPhotoPassMaxPixelCount / pixels);
        var factor = Math.Min(targetFactor, Math.Min(longEdgeFactor, pixelFactor));
        return factor > 1.05 ? (float)factor : 1f;
    }

    private static string ExtractMrzLines(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return string.Empty;

        var candidates = new List<string>();

        foreach (var rawLine in SplitLines(text))
        {
            var candidate = new string(rawLine
                .ToUpperInvariant()
                .Where(static character => character is >= 'A' and <= 'Z' or >= '0' and <= '9' or '<')
                .ToArray());
            if (candidate.Length < 24)
                continue;

            var fillerCount = candidate.Count(static character => character == '<');
            var digitCount = candidate.Count(char.IsDigit);
            var looksLikeFieldLine = (candidate.StartsWith('P') || candidate.StartsWith('I'))
                && candidate.Contains("DZA", StringComparison.Ordinal);
            if (fillerCount < 2 && digitCount < 12 && !looksLikeFieldLine)
                continue;

            candidates.Add(candidate);
        }

        return string.Join(Environment.NewLine, candidates);
    }

    /// <summary>
    /// Matching ignores whitespace and case. A line is added only when this block holds more copies
    /// of it than any earlier block did. If block A has a line twice and block B has it three
    /// times, the output has three copies: two from A and one from B.
    /// </summary>
    private static string MergeUniqueLines(params string[] textBlocks)
    {
        var lines = new List<string>();
        var occurrenceCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var textBlock in textBlocks)
        {
            // A pass may legitimately contain a repeated template row. Cap deduplication by how many
            // times that normalized line appeared in the same pass instead of collapsing all repeats.
            var countsInPass = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var rawLine in SplitLines(textBlock))
            {
                var line = rawLine.Trim();
                if (line.Length == 0)
                    continue;
                var key = new string(line.Where(static character => !char.IsWhiteSpace(character)).ToArray());
                var passCount = countsInPass.GetValueOrDefault(key) + 1;
                countsInPass[key] = passCount;
                if (passCount <= occurrenceCounts.GetValueOrDefault(key))
                    continue;

                lines.Add(line);
                occurrenceCounts[key] = passCount;
            }
        }

        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Treats CRLF, LF and lone CR as line breaks, trims each line and drops empty ones. A null
    /// input yields no lines.
    /// </summary>
    private static IEnumerable<string> SplitLines(string text)
    {
        return (text ?? string.Empty)
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n')
            .Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
    }

    /// <summary>
    /// Groups lines by a key with whitespace removed, matched case-insensitively; unlike the Arabic
    /// comparison, punctuation is kept. The n-th copy of a line takes the confidence of the first
    /// pass that had n copies. For example, "ABC" at 0.9 in the first pass and again at 0.6, plus
    /// "DEF" only in the second at 0.6, averages to 0.75. The result is rounded to three decimals,
    /// or 0 when there are no lines.
    /// </summary>
    private static double CombinedConfidence(params OcrPass[] passes)
    {
        // When the same line appears in multiple passes, only the first pass's confidence counts
        // for it, so repeated copies do not dilute the average.
        var confidenceByLine = new Dictionary<string, List<double>>(StringComparer.OrdinalIgnoreCase);
        foreach (var pass in passes)
        {
            var occurrenceCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var rawLine in SplitLines(pass.Text))
            {
                var key = new string(rawLine.Where(static character => !char.IsWhiteSpace(character)).ToArray());
                if (key.Length == 0)
                    continue;

                var occurrence = occurrenceCounts.GetValueOrDefault(key) + 1;
                occurrenceCounts[key] = occurrence;
                if (!confidenceByLine.TryGetValue(key, out var confidences))
                {
                    confidences = new List<double>();
                    confidenceByLine[key] = confidences;
                }

                // Only the corresponding repeat should contribute that pass's confidence.
                if (occurrence > confidences.Count)
                    confidences.Add(pass.Confidence);
            }
        }

        var values = confidenceByLine.Values.SelectMany(static values => values).ToArray();
        return values.Length == 0 ? 0d : Math.Round(Math.Clamp(values.Average(), 0d, 1d), 3);
    }

    private static LocalOcrTextPass ToTextPass(LocalOcrPassKind kind, OcrPass pass)
    {
        return new LocalOcrTextPass(kind, pass.Text, pass.Confidence);
    }

    /// <summary>
    /// Text and confidence of one pass. Empty, with empty text and zero confidence, marks a skipped
    /// or failed pass and adds no lines to merges.
    /// </summary>
    private readonly record struct OcrPass(string Text, double Confidence)
    {
        public static OcrPass Empty { get; } = new(string.Empty, 0d);
    }

    /// <summary>
    /// Results of the two region-focused reads. Empty is used when the plan has no regions or
    /// preprocessing fails.
    /// </summary>
    private sealed record FocusedCivilPasses(OcrPass Administrative, OcrPass Identity)
    {
        public static FocusedCivilPasses Empty { get; } = new(OcrPass.Empty, OcrPass.Empty);
    }

    /// <summary>
    /// Opens the image with delayed creation and no caching to read only the frame count and
    /// dimensions. A count other than one is reported as unsupported, including zero frames.
    /// Decoder errors of the listed types become InvalidImage.
    /// </summary>
    private static LocalOcrReadResult? ValidateImageMetadata(string filePath)
    {
        try
        {
            using var stream = new FileStream(
                filePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                bufferSize: 4096,
                FileOptions.SequentialScan);
            var decoder = BitmapDecoder.Create(
                stream,
                BitmapCreateOptions.DelayCreation | BitmapCreateOptions.IgnoreColorProfile,
                BitmapCacheOption.None);
            if (decoder.Frames.Count != 1)
                return Failure(LocalOcrReadStatus.UnsupportedFormat, "Multi-page TIFF images are not supported yet. Export one page as PNG or JPEG.");

            var frame = decoder.Frames[0];
            var pixelCount = (long)frame.PixelWidth * frame.PixelHeight;
            if (frame.PixelWidth <= 0 || frame.PixelHeight <= 0 ||
                frame.PixelWidth > MaxDimension || frame.PixelHeight > MaxDimension ||
                pixelCount > MaxPixelCount)
            {
                return Failure(LocalOcrReadStatus.FileTooLarge, "The image dimensions are too large for safe local processing. Use an image under 30 megapixels.");
            }
        }
        catch (Exception exception) when (exception is IOException or NotSupportedException or InvalidOperationException or System.FormatException)
        {
            return Failure(LocalOcrReadStatus.InvalidImage, "The selected file is not a readable image.");
        }

        return null;
    }

    /// <summary>
    /// Reads up to 12 bytes and needs at least 4. PNG needs its full 8-byte signature, JPEG needs
    /// FF D8 FF, BMP needs "BM", and TIFF accepts either the little-endian or the big-endian
    /// header. An extension not listed returns false.
    /// </summary>
    private static async Task<bool> HasExpectedSignatureAsync(string filePath, string extension, CancellationToken cancellationToken)
    {
        byte[] buffer = new byte[12];
        var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.SequentialScan | FileOptions.Asynchronous);
        await using ((stream))
        {
            var read = await stream.ReadAsync(buffer.AsMemory(), cancellationToken).ConfigureAwait(false);
            if (read < 4)
                return false;

            return extension.ToLowerInvariant() switch
            {
                ".png" => read >= 8 && buffer.AsSpan(0, 8).SequenceEqual(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }),
                ".jpg" or ".jpeg" => buffer[0] == 0xFF && buffer[1] == 0xD8 && buffer[2] == 0xFF,
                ".bmp" => buffer[0] == 0x42 && buffer[1] == 0x4D,
                ".tif" or ".tiff" => (buffer[0] == 0x49 && buffer[1] == 0x49 && buffer[2] == 0x2A && buffer[3] == 0x00)
                    || (buffer[0] == 0x4D && buffer[1] == 0x4D && buffer[2] == 0x00 && buffer[3] == 0x2A),
                _ => false,
            };
        }
    }

    /// <summary>
    /// Files under 1024 bytes are rejected before hashing. The digest is hex-encoded and compared
    /// case-insensitively, and I/O or access errors count as unusable.
    /// </summary>
    private static bool HasUsableLanguageFile(string path, string expectedSha256)
    {
        try
        {
            if (!File.Exists(path) || new FileInfo(path).Length < 1024)
                return false;

            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, FileOptions.SequentialScan);
            var hash = System.Security.Cryptography.SHA256.HashData(stream);
            return string.Equals(Convert.ToHexString(hash), expectedSha256, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Failures carry empty text and zero confidence, so callers cannot mistake them for a read
    /// that found nothing.
    /// </summary>
    private static LocalOcrReadResult Failure(LocalOcrReadStatus status, string message)
    {
        return new LocalOcrReadResult(status, string.Empty, 0d, message);
    }

    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
    }
}
