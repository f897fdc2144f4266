/*
 * Reads a CSV, TSV, XLS or XLSX file into a raw workbook: named sheets holding the non-blank rows
 * as text cells, with size, row and column limits enforced along the way. Read chooses the file
 * kind from the extension, checks the size, takes a SHA-256 of the whole file and checks the
 * leading bytes against that kind. For XLSX it also inspects the ZIP directory, then rewinds the
 * same stream for one of two readers. Delimited text is buffered, decoded, screened for binary
 * content, scanned to pick a delimiter and parsed with CsvHelper. Excel files are read with
 * ExcelDataReader sheet by sheet, each cell turned into culture-invariant text. Checks and readers
 * report problems as SmartImportReadException with an error code and a user-facing message, and
 * let cancellation through unwrapped.
 */
using ExcelDataReader;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace PribeVo.App.Services.Importing;

/// <summary>
/// Holds no instance state: every helper is static and works only on its arguments and static
/// readonly values, so calls share nothing that changes.
/// </summary>
public sealed class SmartImportWorkbookReader
{
    /// <summary>
    /// 25 MiB, that is 26,214,400 bytes, checked against both the file metadata and the opened
    /// stream.
    /// </summary>
    public const long MaximumFileBytes = 25 * 1024 * 1024;
    /// <summary>
    /// Caps the rows read from one file, counted across all sheets of a workbook.
    /// </summary>
    public const int MaximumRows = 50_000;
    public const int MaximumColumns = 250;

    /// <summary>
    /// AnalyzeDelimiter stops counting columns after this many line breaks, so delimiter detection
    /// looks only at the start of the text.
    /// </summary>
    private const int DelimiterSampleRows = 60;
    private const int MaximumOpenXmlEntries = 4_096;
    /// <summary>
    /// Limits on the declared uncompressed sizes in the XLSX ZIP directory, checked before any part
    /// is decompressed.
    /// </summary>
    private const long MaximumOpenXmlExpandedBytes = 250L * 1024 * 1024;
    private const long MaximumOpenXmlEntryBytes = 128L * 1024 * 1024;
    private static readonly char[] DelimiterCandidates = [',', ';', '\t', '|'];
    private static readonly byte[] OleCompoundSignature =
        [0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1];
    /// <summary>
    /// Emits no BOM and throws DecoderFallbackException on invalid bytes, which is what lets
    /// DecodeText fall back to a code page.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    static SmartImportWorkbookReader()
    {
        // Legacy XLS workbooks may use CP-1252, Windows-1256 or other OEM pages.
        System.Text.Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    /// <summary>
    /// Runs the synchronous Read on the thread pool; a token that is already cancelled gives a
    /// cancelled task without starting the work, and Read checks the same token while it runs.
    /// </summary>
    public Task<SmartImportRawWorkbook> ReadAsync(string filePath, CancellationToken cancellationToken = default) =>
        Task.Run(() => Read(filePath, cancellationToken), cancellationToken);

    public SmartImportRawWorkbook Read(string filePath, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // A blank path is reported the same way as a missing file.
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            throw new SmartImportReadException(SmartImportReadError.FileNotFound, "The selected import file no longer exists.");

        var info = new FileInfo(filePath);
        // These checks use the metadata before the file is opened, so oversized or empty files are
        // rejected without any read.
        if (info.Length == 0)
            throw new SmartImportReadException(SmartImportReadError.EmptyFile, "The selected import file is empty.");
        if (info.Length > MaximumFileBytes)
            throw new SmartImportReadException(SmartImportReadError.FileTooLarge, "The selected file exceeds the 25 MB import limit.");

        var extension = info.Extension.ToLowerInvariant();
        var kind = extension switch
        {
            ".csv" or ".tsv" => SmartImportFileKind.DelimitedText,
            ".xls" => SmartImportFileKind.ExcelBinary,
            ".xlsx" => SmartImportFileKind.ExcelOpenXml,
            _ => throw new SmartImportReadException(SmartImportReadError.UnsupportedExtension, "Only CSV, TSV, XLS and XLSX files can be imported.")
        };

        // FileShare.Read lets other readers open the file while blocking writers for as long as
        // this stream is open.
        using var stream = new FileStream(info.FullName, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.SequentialScan);
        // The length is checked again on the opened stream because the file may have changed after
        // FileInfo read its size.
        if (stream.Length == 0)
            throw new SmartImportReadException(SmartImportReadError.EmptyFile, "The selected import file is empty.");
        if (stream.Length > MaximumFileBytes)
            throw new SmartImportReadException(SmartImportReadError.FileTooLarge, "The selected file exceeds the 25 MB import limit.");

        // Hashing reads to the end of the stream, so the position must be reset before the
        // signature read.
        var sourceSha256 = Convert.ToHexString(SHA256.HashData(stream));
        stream.Position = 0;
        var signature = ReadSignature(stream);
        ValidateSignature(kind, signature);
        stream.Position = 0;
        // ZipArchive seeks around the stream, so the stream is rewound again before the workbook
        // reader starts.
        if (kind == SmartImportFileKind.ExcelOpenXml)
        {
            ValidateOpenXmlPackage(stream);
            stream.Position = 0;
        }

        return kind == SmartImportFileKind.DelimitedText
            ? ReadDelimitedWorkbook(stream, info.Name, extension, sourceSha256, cancellationToken)
            : ReadExcelWorkbook(stream, info.Name, kind, sourceSha256, cancellationToken);
    }

    private static SmartImportRawWorkbook ReadDelimitedWorkbook(
        Stream stream,
        string fileName,
        string extension,
        string sourceSha256,
        CancellationToken cancellationToken)
    {
        // The whole file is held in memory; the 25 MB check in Read bounds this buffer.
        using var buffered = new MemoryStream();
        stream.CopyTo(buffered);
        var bytes = buffered.ToArray();
        var (text, encoding) = DecodeText(bytes);
        EnsurePlausibleText(text);

        // For .tsv a tab is only preferred: it gets a one-point bonus and wins ties, but a
        // delimiter with a clearly higher score is still chosen.
        var forcedDelimiter = extension == ".tsv" ? '\t' : (char?)null;
        var delimiter = DetectDelimiter(text, forcedDelimiter);
        var rows = ParseDelimitedRows(text, delimiter, cancellationToken);
        // A name such as ".csv" has an empty base name, so the sheet falls back to "Data".
        var sheetName = Path.GetFileNameWithoutExtension(fileName);
        if (string.IsNullOrWhiteSpace(sheetName))
            sheetName = "Data";

        return new SmartImportRawWorkbook(
            fileName,
            SmartImportFileKind.DelimitedText,
            [new SmartImportRawSheet(sheetName, 0, rows)],
            encoding.WebName,
            delimiter,
            sourceSha256);
    }

    private static SmartImportRawWorkbook ReadExcelWorkbook(
        Stream stream,
        string fileName,
        SmartImportFileKind kind,
        string sourceSha256,
        CancellationToken cancellationToken)
    {
        try
        {
            // ExcelDataReader works out XLS or XLSX from the stream itself; code page 1252 applies
            // when a legacy workbook does not name one, and LeaveOpen false lets the reader
            // dispose the stream.
            using var reader = ExcelReaderFactory.CreateReader(stream, new ExcelReaderConfiguration
            {
                FallbackEncoding = System.Text.Encoding.GetEncoding(1252),
                LeaveOpen = false
            });

            var sheets = new List<SmartImportRawSheet>();
            var totalRows = 0;
            var totalCellReads = 0;
            var sheetIndex = 0;
            // One pass per worksheet; NextResult moves to the next sheet and returns false after
            // the last one.
            do
            {
                cancellationToken.ThrowIfCancellationRequested();
                var rows = new List<SmartImportRawRow>();

                while (reader.Read())
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Counts every row read, blank ones included, across all sheets, so the
                    // combined total of rows read is capped at MaximumRows.
                    totalCellReads++;
                    if (totalCellReads > MaximumRows)
                        throw TooManyRows();

                    // Depth is the zero-based row position within the current sheet, so row
                    // numbers are 1-based and keep the gaps left by skipped blank rows.
                    var rowNumber = reader.Depth + 1;
                    var fieldCount = reader.FieldCount;
                    if (fieldCount > MaximumColumns)
                        throw TooManyColumns(rowNumber, fieldCount);

                    var cells = new string[fieldCount];
                    var hasVisibleData = false;
                    for (var column = 0; column < fieldCount; column++)
                    {
                        var value = FormatExcelValue(reader.GetValue(column));
                        cells[column] = value;
                        hasVisibleData |= !string.IsNullOrWhiteSpace(value);
                    }

                    // A row counts as blank when every formatted cell is null, empty or
                    // whitespace.
                    if (!hasVisibleData)
                        continue;
                    totalRows++;
                    if (totalRows > MaximumRows)
                        throw TooManyRows();
                    rows.Add(new SmartImportRawRow(rowNumber, TrimTrailingEmptyCells(cells)));
                }

                // Unnamed sheets get a 1-based fallback, so the third sheet becomes "Sheet 3";
                // sheets with no visible rows are still added with an empty row list.
                var sheetName = string.IsNullOrWhiteSpace(reader.Name)
                    ? $"Sheet {sheetIndex + 1}"
                    : reader.Name.Trim();
                sheets.Add(new SmartImportRawSheet(sheetName, sheetIndex, rows));
                sheetIndex++;
            }
            while (reader.NextResult());

            // Encoding and delimiter apply only to delimited text and are left at their default
            // values here.
            return new SmartImportRawWorkbook(fileName, kind, sheets, SourceSha256: sourceSha256);
        }
        catch (SmartImportReadException)
        {
            throw;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any other failure from the Excel library, such as a corrupt or encrypted file,
            // becomes InvalidWorkbook with the original exception kept as the inner exception.
            throw new SmartImportReadException(SmartImportReadError.InvalidWorkbook, "The spreadsheet is damaged, encrypted, or is not a supported Excel workbook.", ex);
        }
    }

    private static IReadOnlyList<SmartImportRawRow> ParseDelimitedRows(
        string text,
        char delimiter,
        CancellationToken cancellationToken)
    {
        try
        {
            // Delimiter detection has already run, so CsvHelper is given a fixed delimiter. Blank
            // lines are kept so row numbers stay in step with the records, and
            // ExceptionMessagesContainRawData false keeps cell contents out of error messages.
            var configuration = new CsvHelper.Configuration.CsvConfiguration(System.Globalization.CultureInfo.InvariantCulture)
            {
                HasHeaderRecord = false,
                Delimiter = delimiter.ToString(),
                IgnoreBlankLines = false,
                TrimOptions = CsvHelper.Configuration.TrimOptions.None,
                BadDataFound = _ => throw new FormatException("Malformed quoted field."),
                MissingFieldFound = null,
                DetectDelimiter = false,
                ExceptionMessagesContainRawData = false
            };

            using var textReader = new StringReader(text);
            using var parser = new CsvHelper.CsvParser(textReader, configuration);
            var rows = new List<SmartImportRawRow>();
            var rowNumber = 0;
            while (parser.Read())
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Counts parsed records, not physical lines, so a quoted field spanning several
                // lines adds only one row; blank records still count toward the number and the
                // cap.
                rowNumber++;
                if (rowNumber > MaximumRows)
                    throw TooManyRows();

                // A null record becomes an empty array, which the blank test below skips because
                // All is true on an empty sequence.
                var cells = parser.Record ?? [];
                if (cells.Length > MaximumColumns)
                    throw TooManyColumns(rowNumber, cells.Length);
                if (!cells.All(string.IsNullOrWhiteSpace))
                    rows.Add(new SmartImportRawRow(rowNumber, TrimTrailingEmptyCells(cells)));
            }

            return rows;
        }
        catch (SmartImportReadException)
        {
            throw;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            throw new SmartImportReadException(SmartImportReadError.InvalidDelimitedText, "The delimited file contains malformed quoted fields or cannot be read.", ex);
        }
    }

    private static (string Text, System.Text.Encoding Encoding) DecodeText(byte[] bytes)
    {
        try
        {
            // The UTF-8 BOM is skipped and the rest is decoded strictly, while the plain UTF-8
            // encoding is returned so WebName reports "utf-8".
            if (bytes.AsSpan().StartsWith(System.Text.Encoding.UTF8.GetPreamble()))
            {
                return (StrictUtf8.GetString(bytes, System.Text.Encoding.UTF8.GetPreamble().Length, bytes.Length - System.Text.Encoding.UTF8.GetPreamble().Length), System.Text.Encoding.UTF8);
            }
            // The UTF-32 little-endian BOM begins with the same two bytes as the UTF-16
            // little-endian BOM, so it has to be tested first or UTF-32 files would be read as
            // UTF-16.
            if (bytes.AsSpan().StartsWith(System.Text.Encoding.UTF32.GetPreamble()))
            {
                return DecodeWithBom(bytes, System.Text.Encoding.UTF32);
            }

            var utf32BigEndian = new System.Text.UTF32Encoding(bigEndian: true, byteOrderMark: true, throwOnInvalidCharacters: true);
            if (bytes.AsSpan().StartsWith(utf32BigEndian.GetPreamble()))
            {
                return DecodeWithBom(bytes, utf32BigEndian);
            }

            if (bytes.AsSpan().StartsWith(System.Text.Encoding.Unicode.GetPreamble()))
            {
                return DecodeWithBom(bytes, new System.Text.UnicodeEncoding(bigEndian: false, byteOrderMark: true, throwOnInvalidBytes: true));
            }

            if (bytes.AsSpan().StartsWith(System.Text.Encoding.BigEndianUnicode.GetPreamble()))
            {
                return DecodeWithBom(bytes, new System.Text.UnicodeEncoding(bigEndian: true, byteOrderMark: true, throwOnInvalidBytes: true));
            }

            try
            {
                // Without a BOM, strict UTF-8 is tried first; any invalid byte sequence throws and
                // moves to the code-page fallback.
                return (StrictUtf8.GetString(bytes), StrictUtf8);
            }
            catch (DecoderFallbackException)
            {
                // Both single-byte code pages decode any byte sequence, so both texts are built
                // and ShouldPreferArabicEncoding chooses between them.
                var latin = System.Text.Encoding.GetEncoding(1252);
                var arabic = System.Text.Encoding.GetEncoding(1256);
                var latinText = latin.GetString(bytes);
                var arabicText = arabic.GetString(bytes);
                return ShouldPreferArabicEncoding(arabicText, latinText)
                    ? (arabicText, arabic)
                    : (latinText, latin);
            }
        }
        catch (Exception ex) when (ex is DecoderFallbackException or ArgumentException)
        {
            throw new SmartImportReadException(SmartImportReadError.InvalidTextEncoding, "The text encoding is not supported. Save the file as UTF-8 and try again.", ex);
        }
    }

    private static (string Text, System.Text.Encoding Encoding) DecodeWithBom(byte[] bytes, System.Text.Encoding encoding)
    {
        // The preamble is the BOM already matched by the caller, so its length is exactly the
        // number of bytes to skip.
        var preambleLength = encoding.GetPreamble().Length;
        return (encoding.GetString(bytes, preambleLength, bytes.Length - preambleLength), encoding);
    }

    private static bool ShouldPreferArabicEncoding(string arabic, string latin)
    {
        // Fixed Arabic and French column-heading words; each hint found in the matching decoding
        // adds one point to that side.
        string[] arabicHints = ["الاسم", "اللقب", "الهاتف", "العنوان", "الملف", "المبلغ"];
        string[] latinHints =
        [
            "nom", "prenom", "téléphone", "telephone", "adresse", "dossier", "montant"
        ];

        var arabicScore = arabicHints.Count(hint =>
            arabic.Contains(hint, StringComparison.OrdinalIgnoreCase));
        var latinScore = latinHints.Count(hint =>
            latin.Contains(hint, StringComparison.OrdinalIgnoreCase));
        // Example: two Arabic hints found against one Latin hint gives 2 > 1, so the Arabic
        // decoding wins; only a tie moves on to the letter ratio.
        if (arabicScore != latinScore)
            return arabicScore > latinScore;

        // Only the first 16,384 characters of the Arabic decoding are sampled, counting letters in
        // the Unicode Arabic block U+0600 to U+06FF.
        var sample = arabic.Take(16 * 1024).ToArray();
        var arabicLetters = sample.Count(character => character is >= '\u0600' and <= '\u06FF');
        var letters = sample.Count(char.IsLetter);
        // Example: 15 Arabic-block letters among 100 letters gives 0.15, so Arabic is chosen; 10
        // among 100 gives 0.10, so code page 1252 is chosen.
        return arabicLetters >= 3 && letters > 0 && arabicLetters / (double)letters >= 0.12;
    }

    private static void EnsurePlausibleText(string text)
    {
        // Any NUL anywhere rejects the text outright, whatever the rest of the content.
        if (text.IndexOf('\0') >= 0)
            throw new SmartImportReadException(SmartImportReadError.InvalidTextEncoding, "The selected CSV or TSV file contains binary data.");

        // Only the first 32,768 characters are sampled, counting replacement characters and
        // control characters other than CR, LF and tab.
        var sampleLength = Math.Min(text.Length, 32 * 1024);
        var controlCount = 0;
        for (var index = 0; index < sampleLength; index++)
        {
            var character = text[index];
            if (character == '\uFFFD' || char.IsControl(character) && character != '\r' && character != '\n' && character != '\t')
                controlCount++;
        }

        // The allowance is one percent of the sample, but at least 4: a 1,000-character sample
        // tolerates 10 such characters and fails at 11, while a 200-character sample fails at 5.
        if (sampleLength > 0 && controlCount > Math.Max(4, sampleLength / 100))
            throw new SmartImportReadException(SmartImportReadError.InvalidTextEncoding, "The selected CSV or TSV file does not contain valid text data.");
    }

    private static char DetectDelimiter(string text, char? preferredDelimiter)
    {
        // OrderByDescending is stable, so when score and preference are both equal the earlier
        // candidate in the list wins, with comma first.
        var best = DelimiterCandidates
            .Select(delimiter => AnalyzeDelimiter(text, delimiter, preferredDelimiter == delimiter))
            .OrderByDescending(result => result.Score)
            .ThenByDescending(result => result.Preferred)
            .First();

        // If even the best candidate has a modal count of one column, the text reads as
        // single-column and falls back to the preferred delimiter, or to a comma.
        return best.ModalColumnCount > 1
            ? best.Delimiter
            : preferredDelimiter ?? ',';
    }

    /// <summary>
    /// Counts columns per line with a light quote-aware scan, then scores the delimiter by how many
    /// sampled lines share the most common column count.
    /// </summary>
    private static DelimiterScore AnalyzeDelimiter(string text, char delimiter, bool preferred)
    {
        var columnsPerSampledRow = new List<int>();
        var currentColumnCount = 1;
        var inQuotedField = false;
        var fieldStart = true;

        // The scan stops after DelimiterSampleRows line breaks, so at most 60 counts come from the
        // loop.
        for (var index = 0; index < text.Length && columnsPerSampledRow.Count < DelimiterSampleRows; index++)
        {
            var character = text[index];
            if (character == '"')
            {
                // Inside a quoted field, a doubled quote is an escaped quote and is skipped as a
                // pair.
                if (inQuotedField && index + 1 < text.Length && text[index + 1] == '"')
                {
                    index++;
                }
                else if (inQuotedField || fieldStart)
                {
                    inQuotedField = !inQuotedField;
                }
                continue;
            }

            if (inQuotedField)
                continue;

            if (character == delimiter)
            {
                currentColumnCount++;
                fieldStart = true;
                continue;
            }

            if (character == '\n' || character == '\r')
            {
                // CRLF is folded into one line break so Windows line endings do not yield empty
                // rows.
                if (character == '\r' && index + 1 < text.Length && text[index + 1] == '\n')
                    index++;
                columnsPerSampledRow.Add(currentColumnCount);
                currentColumnCount = 1;
                fieldStart = true;
                continue;
            }

            fieldStart = false;
        }

        // Adds the last line when it has no line break; text ending in a line break also adds a
        // final count of 1.
        if (columnsPerSampledRow.Count < DelimiterSampleRows && (currentColumnCount > 1 || text.Length > 0))
            columnsPerSampledRow.Add(currentColumnCount);

        // Reached only for empty text, where double.MinValue ranks this candidate last.
        if (columnsPerSampledRow.Count == 0)
            return new DelimiterScore(delimiter, 0, double.MinValue, preferred);

        // The modal count is the most frequent column count; on a tie in frequency the larger
        // column count wins.
        var modal = columnsPerSampledRow
            .GroupBy(count => count)
            .OrderByDescending(group => group.Count())
            .ThenByDescending(group => group.Key)
            .First();
        var modalColumnCount = modal.Key;
        var modalRowCount = modal.Count();
        var deviationRows = columnsPerSampledRow.Count - modalRowCount;
        // Example: "a,b\nc,d\n" gives counts [2, 2, 1] for a comma, so the mode is 2 seen twice
        // with one deviation: 200 + 10 - 30 = 180. The same text gives a mode of 1 for a
        // semicolon, so that candidate scores 0.
        var score = modalColumnCount <= 1
            ? 0
            : modalRowCount * 100 + modalColumnCount * 5 - deviationRows * 30 + (preferred ? 1 : 0);
        return new DelimiterScore(delimiter, modalColumnCount, score, preferred);
    }

    /// <summary>
    /// Uses invariant culture throughout so the text does not depend on the machine's locale. Dates
    /// at exactly midnight drop the time part. Doubles use the shortest text that round-trips, so
    /// 0.1 becomes "0.1".
    /// </summary>
    private static string FormatExcelValue(object? value) => value switch
    {
        null => string.Empty,
        DateTime date => date.TimeOfDay == TimeSpan.Zero
            ? date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)
            : date.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture),
        DateTimeOffset dateTimeOffset => dateTimeOffset.ToString("yyyy-MM-dd HH:mm:ss zzz", System.Globalization.CultureInfo.InvariantCulture),
        double number => number.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
        float number => number.ToString("G9", System.Globalization.CultureInfo.InvariantCulture),
        decimal number => number.ToString(System.Globalization.CultureInfo.InvariantCulture),
        bool boolean => boolean ? "true" : "false",
        IFormattable formattable => formattable.ToString(null, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty,
        _ => value.ToString() ?? string.Empty
    };

    private static IReadOnlyList<string> TrimTrailingEmptyCells(IReadOnlyList<string> cells)
    {
        // Scans backwards past null or whitespace cells; blank cells between visible ones are
        // kept, so ["a", "", "b", " "] becomes ["a", "", "b"].
        var lastVisible = cells.Count - 1;
        while (lastVisible >= 0 && string.IsNullOrWhiteSpace(cells[lastVisible]))
            lastVisible--;
        // A row of nothing but blank cells becomes an empty list.
        if (lastVisible < 0)
            return [];

        var result = new string[lastVisible + 1];
        for (var index = 0; index <= lastVisible; index++)
            result[index] = cells[index];
        return result;
    }

    /// <summary>
    /// Loops because Stream.Read may return fewer bytes than asked for before the end of the
    /// stream.
    /// </summary>
    private static byte[] ReadSignature(Stream stream)
    {
        var buffer = new byte[OleCompoundSignature.Length];
        var total = 0;
        while (total < buffer.Length)
        {
            var read = stream.Read(buffer, total, buffer.Length - total);
            if (read == 0)
                break;
            total += read;
        }
        // Files shorter than the signature return just the bytes present, which can then never
        // match the full signature.
        return total == buffer.Length ? buffer : buffer[..total];
    }

    private static void ValidateSignature(SmartImportFileKind kind, ReadOnlySpan<byte> signature)
    {
        var isOleCompound = signature.StartsWith(OleCompoundSignature);
        // Both this test and the one above look only at the bytes passed in; the ZIP test accepts
        // the two fixed leading bytes followed by any of three byte pairs.
        var isZip = signature.Length >= 4 &&
                    signature[0] == 0x50 && signature[1] == 0x4B &&
                    (signature[2] == 0x03 && signature[3] == 0x04 ||
                     signature[2] == 0x05 && signature[3] == 0x06 ||
                     signature[2] == 0x07 && signature[3] == 0x08);
        // Text files are accepted only when they match neither binary signature, so a renamed
        // workbook with a .csv extension is rejected.
        var valid = kind switch
        {
            SmartImportFileKind.ExcelBinary => isOleCompound,
            SmartImportFileKind.ExcelOpenXml => isZip,
            SmartImportFileKind.DelimitedText => !isOleCompound && !isZip,
            _ => false
        };

        if (!valid)
            throw new SmartImportReadException(SmartImportReadError.ExtensionSignatureMismatch, "The file content does not match its extension. Export the original file again and retry.");
    }

    private static void ValidateOpenXmlPackage(Stream stream)
    {
        try
        {
            // leaveOpen keeps the file stream usable after the archive is disposed, so Read can
            // rewind it for the Excel reader.
            using var archive = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: true);
            // An archive with no entries, or with more than 4,096, is rejected before any entry
            // sizes are read.
            if (archive.Entries.Count == 0 || archive.Entries.Count > MaximumOpenXmlEntries)
                throw new SmartImportReadException(SmartImportReadError.InvalidWorkbook, "The XLSX package contains an unsafe number of internal files.");

            var hasContentTypes = false;
            var hasWorkbookPart = false;
            long expandedBytes = 0;
            foreach (var entry in archive.Entries)
            {
                // The subtraction keeps the running total from overflowing: the entry is rejected
                // if it alone exceeds 128 MiB or would push the total past 250 MiB. These are the
                // sizes declared in the ZIP directory, so nothing is decompressed.
                if (entry.Length > MaximumOpenXmlEntryBytes || expandedBytes > MaximumOpenXmlExpandedBytes - entry.Length)
                    throw new SmartImportReadException(SmartImportReadError.InvalidWorkbook, "The XLSX package expands beyond the safe import limit.");
                expandedBytes += entry.Length;
                hasContentTypes |= entry.FullName.Equals("[Content_Types].xml", StringComparison.OrdinalIgnoreCase);
                hasWorkbookPart |= entry.FullName.Equals("xl/workbook.xml", StringComparison.OrdinalIgnoreCase);
            }

            // Both the content-types part and the workbook part must appear, compared
            // case-insensitively; otherwise the ZIP is reported as the wrong kind of file, not as
            // a damaged one.
            if (!hasContentTypes || !hasWorkbookPart)
                throw new SmartImportReadException(SmartImportReadError.ExtensionSignatureMismatch, "The selected ZIP file is not an Excel workbook.");
        }
        catch (SmartImportReadException)
        {
            throw;
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException)
        {
            throw new SmartImportReadException(SmartImportReadError.InvalidWorkbook, "The XLSX package is damaged or cannot be inspected safely.", ex);
        }
    }

    private static SmartImportReadException TooManyRows() =>
        new(SmartImportReadError.TooManyRows, "The workbook exceeds the 50,000-row import limit.");

    /// <summary>
    /// The row number is 1-based, a sheet row for Excel or a parsed record for delimited text, and
    /// it is placed in the user-facing message.
    /// </summary>
    private static SmartImportReadException TooManyColumns(int rowNumber, int columnCount) =>
        new(SmartImportReadError.TooManyColumns, $"Row {rowNumber} contains {columnCount} columns; the import limit is {MaximumColumns}.");

    /// <summary>
    /// The result of AnalyzeDelimiter for one candidate; Preferred breaks ties in Score within
    /// DetectDelimiter.
    /// </summary>
    private sealed record DelimiterScore(
        char Delimiter,
        int ModalColumnCount,
        double Score,
        bool Preferred);
}
