using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using ExcelDataReader;

namespace PribeVo.App.Services.Importing;

/// <summary>
/// The three file families the reader accepts, chosen by extension and checked against the file's
/// signature.
/// </summary>
public enum SmartImportFileKind
{
    DelimitedText,
    ExcelBinary,
    ExcelOpenXml
}

/// <summary>
/// Why a file could not be read; each value carries its own message in SmartImportReadException.
/// </summary>
public enum SmartImportReadError
{
    FileNotFound,
    EmptyFile,
    FileTooLarge,
    UnsupportedExtension,
    ExtensionSignatureMismatch,
    InvalidWorkbook,
    InvalidDelimitedText,
    InvalidTextEncoding,
    TooManyRows,
    TooManyColumns
}

/// <summary>
/// Derives from IOException so plain IOException handlers still catch read failures; Error carries
/// the typed cause.
/// </summary>
public sealed class SmartImportReadException : IOException
{
    public SmartImportReadException(SmartImportReadError error, string message, Exception innerException = null)
        : base(message, innerException)
        => Error = error;

    public SmartImportReadError Error { get; }
}

public sealed record SmartImportRawRow(
    int SourceRowNumber,
    IReadOnlyList<string> Cells);

public sealed record SmartImportRawSheet(
    string Name,
    int SourceIndex,
    IReadOnlyList<SmartImportRawRow> Rows);

public sealed record SmartImportRawWorkbook(
    string FileName,
    SmartImportFileKind Kind,
    IReadOnlyList<SmartImportRawSheet> Sheets,
    string TextEncodingName = null,
    char? Delimiter = null,
    string SourceSha256 = "")
{
    /// <summary>
    /// Totals rows over all sheets; no sheets gives 0.
    /// </summary>
    public int RowCount => Sheets.Sum(static sheet => sheet.Rows.Count);
}
