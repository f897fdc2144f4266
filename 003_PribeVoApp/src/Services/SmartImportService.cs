/*
 * Declares the smart import result records: a duplicate found at a source row, and the counts from
 * a commit.
 */
using System.Security.Cryptography;
using ExcelDataReader;
using CsvHelper;

namespace PribeVo.App.Services;

public sealed record SmartImportDuplicate(int SourceRowNumber, string MatchKind, string ExistingCandidate);
public sealed record SmartImportCommitResult(int ImportedCount, int SkippedCount, string BackupPath, bool WasAlreadyImported = false);
