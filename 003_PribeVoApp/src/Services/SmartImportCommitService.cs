/*
 * Imports approved candidate rows as students, with optional opening payments, and can first
 * report which rows clash with existing students or with each other. FindDuplicatesAsync gives a
 * read-only per-row preview. CommitAsync checks the caller's authority and confirms the file still
 * has the hash recorded at analysis. It skips files already logged in the audit trail and takes a
 * database backup. Then, in one transaction, it re-detects duplicates, prices and inserts the
 * students, adds their payments and writes an audit entry. The audit entry carries a hash prefix,
 * and a later commit looks for that prefix to recognise a file that was already imported.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using PribeVo.Core.Importing;
using PribeVo.Core.Models;
using PribeVo.Core.Security;
using PribeVo.Core.Services;
using PribeVo.Data;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace PribeVo.App.Services;

public sealed class SmartImportCommitService
{
    /// <summary>
    /// The same key both writes the completion entry and finds earlier imports of a file, so
    /// changing it makes past imports undetectable.
    /// </summary>
    private const string AuditAction = "smart_import_completed";

    private readonly IAppDbContextFactory _dbContextFactory;
    private readonly IOperationAuthorizationGate _authorizationGate;
    private readonly User _currentUser;
    /// <summary>
    /// This callback returns nothing, so it can only stop a commit by throwing; it runs first in
    /// every authority check.
    /// </summary>
    private readonly Action _demandFreshAdministratorAccess;
    /// <summary>
    /// Returns the path of the backup file, which is reported back in the commit result.
    /// </summary>
    private readonly Func<string> _createSafetyBackup;

    public SmartImportCommitService(
        IAppDbContextFactory dbContextFactory,
        IOperationAuthorizationGate authorizationGate,
        User currentUser,
        Action demandFreshAdministratorAccess,
        Func<string>? createSafetyBackup = null)
    {
        _dbContextFactory = dbContextFactory ?? throw new ArgumentNullException(nameof(dbContextFactory));
        _authorizationGate = authorizationGate ?? throw new ArgumentNullException(nameof(authorizationGate));
        _currentUser = currentUser ?? throw new ArgumentNullException(nameof(currentUser));
        _demandFreshAdministratorAccess = demandFreshAdministratorAccess ?? throw new ArgumentNullException(nameof(demandFreshAdministratorAccess));
        // With no factory supplied, the SQLite copy in CreateSafetyBackup is used.
        _createSafetyBackup = createSafetyBackup ?? CreateSafetyBackup;
    }

    /// <summary>
    /// Keys the result by source row number and considers valid drafts only. Each row gets at most
    /// one reason, tested in the order dossier, national ID, phone. Plain reasons mean a clash with
    /// a stored student and carry that student's name. The "-file" reasons mean an earlier row in
    /// the same input and carry the current row's name.
    /// </summary>
    public async Task<IReadOnlyDictionary<int, SmartImportDuplicate>> FindDuplicatesAsync(
        IReadOnlyCollection<CandidateImportDraft> drafts,
        CancellationToken cancellationToken = default)
    {
        await using var db = _dbContextFactory.CreateDbContext();
        // Every student's four fields are loaded into memory, so the cost grows with the table
        // size.
        var existing = await db.Students
            .AsNoTracking()
            .Select(student => new
            {
                student.RegistrationNumber,
                student.NationalIdNumber,
                student.Phone,
                student.FullName
            })
            .ToListAsync(cancellationToken);

        // When several stored students share a normalised key, the first one's name is reported.
        var existingByDossier = existing
            .Where(item => !string.IsNullOrWhiteSpace(item.RegistrationNumber))
            .GroupBy(item => NormalizeKey(item.RegistrationNumber), StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First().FullName, StringComparer.Ordinal);
        var existingByNationalId = existing
            .Where(item => !string.IsNullOrWhiteSpace(item.NationalIdNumber))
            .GroupBy(item => NormalizeKey(item.NationalIdNumber), StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First().FullName, StringComparer.Ordinal);
        var existingByPhone = existing
            .Where(item => !string.IsNullOrWhiteSpace(item.Phone))
            .GroupBy(item => CandidateImportIntelligence.NormalizePhone(item.Phone), StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First().FullName, StringComparer.Ordinal);

        var result = new Dictionary<int, SmartImportDuplicate>();
        var seenDossiers = new HashSet<string>(StringComparer.Ordinal);
        var seenNationalIds = new HashSet<string>(StringComparer.Ordinal);
        var seenPhones = new HashSet<string>(StringComparer.Ordinal);

        // Sorting by row number makes the earliest row the one kept. For example, if rows 5 and 9
        // both have dossier "a12", row 5 is recorded and row 9 gets "dossier-file".
        foreach (var draft in drafts.Where(item => item.IsValid).OrderBy(item => item.SourceRowNumber))
        {
            if (!string.IsNullOrWhiteSpace(draft.RegistrationNumber))
            {
                var dossier = NormalizeKey(draft.RegistrationNumber);
                if (existingByDossier.TryGetValue(dossier, out var existingName))
                {
                    result[draft.SourceRowNumber] = new SmartImportDuplicate(draft.SourceRowNumber, "dossier", existingName);
                    // Continuing skips the later checks, so a row flagged on dossier never records
                    // its national ID or phone.
                    continue;
                }

                // A dossier that passes is recorded before the national ID and phone checks. It
                // stays recorded even if the same row is then flagged on one of those.
                if (!seenDossiers.Add(dossier))
                {
                    result[draft.SourceRowNumber] = new SmartImportDuplicate(draft.SourceRowNumber, "dossier-file", draft.FullName);
                    continue;
                }
            }

            if (!string.IsNullOrWhiteSpace(draft.NationalIdNumber))
            {
                var nationalId = NormalizeKey(draft.NationalIdNumber);
                if (existingByNationalId.TryGetValue(nationalId, out var existingName))
                {
                    result[draft.SourceRowNumber] = new SmartImportDuplicate(draft.SourceRowNumber, "national-id", existingName);
                    continue;
                }

                if (!seenNationalIds.Add(nationalId))
                {
                    result[draft.SourceRowNumber] = new SmartImportDuplicate(draft.SourceRowNumber, "national-id-file", draft.FullName);
                    continue;
                }
            }

            // Phone is the last check, so an if/else replaces the continue used above.
            if (!string.IsNullOrWhiteSpace(draft.Phone))
            {
                var phone = CandidateImportIntelligence.NormalizePhone(draft.Phone);
                if (existingByPhone.TryGetValue(phone, out var existingName))
                {
                    result[draft.SourceRowNumber] = new SmartImportDuplicate(draft.SourceRowNumber, "phone", existingName);
                }
                else if (!seenPhones.Add(phone))
                {
                    result[draft.SourceRowNumber] = new SmartImportDuplicate(draft.SourceRowNumber, "phone-file", draft.FullName);
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Returns imported and skipped counts, the backup path, and whether the file had already been
    /// imported. Any failure after the transaction opens undoes every insert from this call.
    /// </summary>
    public async Task<SmartImportCommitResult> CommitAsync(
        string sourcePath,
        string expectedSha256,
        IReadOnlyCollection<CandidateImportDraft> approvedDrafts,
        CancellationToken cancellationToken = default)
    {
        // Only valid drafts with a positive opening balance require the extra payments permission.
        var importsOpeningBalances = approvedDrafts.Any(item => item.IsValid
            && item.OpeningBalance is > 0m);
        // Authority is checked before anything else, even for an empty list.
        DemandCommitAuthority(importsOpeningBalances);
        // An empty list returns before hashing, so no backup and no audit entry are made.
        if (approvedDrafts.Count == 0)
        {
            return new SmartImportCommitResult(
                0,
                0,
                string.Empty,
                false);
        }

        // The file is hashed again from disk. The comparison ignores case, so a lowercase expected
        // hash still matches the uppercase hex from ComputeSha256Async.
        var computedHash = await ComputeSha256Async(sourcePath, cancellationToken);
        if (!computedHash.Equals(expectedSha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                "The source file changed after analysis. Analyze it again before importing.");
        }

        await using (var db = _dbContextFactory.CreateDbContext())
        {
            // The marker is the first 24 of the 64 hex characters. It is matched as a substring of
            // earlier audit details. On a match nothing is written, and every approved row is
            // reported as skipped with the already-imported flag set.
            var hashMarker = computedHash[..Math.Min(24, computedHash.Length)];
            if (await db.AuditLogs.AsNoTracking().AnyAsync(
                entry => entry.ActionKey == AuditAction && entry.Details.Contains(hashMarker),
                cancellationToken))
            {
                return new SmartImportCommitResult(
                    0,
                    approvedDrafts.Count,
                    string.Empty,
                    true);
            }
        }

        // Authority is checked again after hashing and the earlier-import lookup, so the last
        // check comes immediately before the backup and the writes.
        DemandCommitAuthority(importsOpeningBalances);
        // The backup runs on the thread pool before the transaction opens. Its file stays in place
        // even if the import later rolls back.
        var backupPath = await Task.Run(_createSafetyBackup, cancellationToken);
        await using var transactionDb = _dbContextFactory.CreateDbContext();
        await using var transaction = await transactionDb.Database.BeginTransactionAsync(cancellationToken);

        try
        {
            // Duplicates are found again against the current table inside the transaction; the
            // preview's result is not reused. Matching rows are skipped and counted, not treated
            // as errors.
            var duplicateRows = await FindDuplicateRowsInsideTransactionAsync(
                transactionDb,
                approvedDrafts,
                cancellationToken);
            var categories = await transactionDb.PermitTypes
                .AsNoTracking()
                .Select(item => new
                {
                    item.Category,
                    item.BasePrice
                })
                .ToListAsync(cancellationToken);
            // Category names are trimmed and compared ignoring case. If two permit types share a
            // category, the first price wins.
            var pricing = categories
                .Where(item => !string.IsNullOrWhiteSpace(item.Category))
                .GroupBy(item => item.Category.Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First().BasePrice, StringComparer.OrdinalIgnoreCase);

            // The set holds every stored dossier compared ignoring case. Numbers generated and
            // imported below are added to it as rows are processed.
            var usedDossiers = (await transactionDb.Students
                .AsNoTracking()
                .Select(item => item.RegistrationNumber)
                .ToListAsync(cancellationToken))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            var imported = new List<(Student Student, CandidateImportDraft Draft)>();

            foreach (var draft in approvedDrafts
                .Where(item => item.IsValid && !duplicateRows.Contains(item.SourceRowNumber))
                .OrderBy(draft => draft.SourceRowNumber)
                .ToList())
            {
                cancellationToken.ThrowIfCancellationRequested();
                // An unknown or blank category throws, which rolls back the whole import rather
                // than skipping the row.
                if (string.IsNullOrWhiteSpace(draft.LicenseCategory)
                    || !pricing.TryGetValue(draft.LicenseCategory, out var configuredBasePrice))
                {
                    throw new InvalidOperationException(
                        $"Unsupported permit category on source row {draft.SourceRowNumber}.");
                }

                var dossier = string.IsNullOrWhiteSpace(draft.RegistrationNumber)
                    ? GenerateUniqueDossier(draft, usedDossiers)
                    : draft.RegistrationNumber.Trim();
                // Adding to the set both catches a clash, ignoring case, and reserves the number
                // against later rows and generated numbers.
                if (!usedDossiers.Add(dossier))
                {
                    throw new InvalidOperationException(
                        $"Duplicate dossier number on source row {draft.SourceRowNumber}.");
                }

                var (basePrice, reduction, finalPrice) = ResolvePricing(draft, configuredBasePrice);
                var openingBalance = draft.OpeningBalance ?? 0m;
                // An opening balance larger than the resolved final price aborts the entire
                // import. For example, 30000 paid against a final price of 25000 aborts it.
                if (openingBalance > finalPrice)
                {
                    throw new InvalidOperationException(
                        $"Opening payment exceeds the final price on source row {draft.SourceRowNumber}.");
                }

                // Text fields are trimmed and the wilaya is canonicalised. A missing registration
                // date becomes today in business time, and only the date part of a supplied date
                // is kept.
                var student = new Student
                {
                    RegistrationNumber = dossier,
                    FullName = draft.FullName.Trim(),
                    BirthDate = draft.BirthDate,
                    BirthPlace = draft.BirthPlace.Trim(),
                    NationalIdNumber = draft.NationalIdNumber.Trim(),
                    Phone = draft.Phone.Trim(),
                    Address = draft.Address.Trim(),
                    Wilaya = AlgeriaGeoData.CanonicalWilaya(draft.Wilaya),
                    Commune = draft.Commune.Trim(),
                    LicenseCategory = draft.LicenseCategory!,
                    BasePrice = basePrice,
                    ReductionAmount = reduction,
                    FinalPrice = finalPrice,
                    PaidAmount = openingBalance,
                    RegistrationDate = draft.RegistrationDate?.Date ?? AlgeriaBusinessTime.Today,
                    Status = NormalizeStudentStatus(draft.Status),
                    Notes = draft.Notes.Trim()
                };

                transactionDb.Students.Add(student);
                imported.Add((student, draft));
            }

            // This first save assigns the student Ids that the payments below reference.
            await transactionDb.SaveChangesAsync(cancellationToken);

            // References combine this UTC timestamp, precise to the second, with the row, for
            // example "IMP-<timestamp>-R14" for row 14.
            var importId = DateTime.UtcNow.ToString("yyyyMMddHHmmss");
            // Only imported students with a positive opening balance get a payment. For example,
            // 10000 against a final price of 30000 is "Partiel", while 30000 against 30000 is
            // "Paye".
            foreach (var (student, draft) in imported.Where(item => item.Draft.OpeningBalance is > 0m))
            {
                var amount = draft.OpeningBalance!.Value;
                transactionDb.Payments.Add(new Payment
                {
                    StudentId = student.Id,
                    Amount = amount,
                    PaidAt = draft.RegistrationDate ?? AlgeriaBusinessTime.LocalNow,
                    Method = "Autre",
                    Purpose = "Inscription",
                    Status = student.FinalPrice > 0 && amount < student.FinalPrice ? "Partiel" : "Paye",
                    Reference = $"IMP-{importId}-R{draft.SourceRowNumber}",
                    Notes = "Solde initial repris lors de la migration des données."
                });
            }

            // Skipped covers every approved draft not inserted, meaning both invalid drafts and
            // duplicate rows.
            var skippedRows = approvedDrafts.Count - imported.Count;
            var hashMarker = computedHash[..Math.Min(24, computedHash.Length)];
            // The audit entry is saved in the same transaction as the students. Its hash marker
            // therefore exists only if the import commits, which is what the earlier-import check
            // relies on.
            transactionDb.AuditLogs.Add(new AuditLog
            {
                CreatedAt = AlgeriaBusinessTime.LocalNow,
                UserId = _currentUser.Id,
                UserName = _currentUser.UserName,
                UserDisplayName = string.IsNullOrWhiteSpace(_currentUser.FullName) ? _currentUser.UserName : _currentUser.FullName,
                ActionKey = AuditAction,
                ModuleKey = "smartimport",
                Subject = "Migration: " + Path.GetFileName(sourcePath),
                Details = JsonSerializer.Serialize(new
                {
                    file = Path.GetFileName(sourcePath),
                    hashMarker,
                    imported = imported.Count,
                    skipped = skippedRows,
                    openingSoldes = imported.Count(item => item.Draft.OpeningBalance is > 0m)
                })
            });

            await transactionDb.SaveChangesAsync(cancellationToken);
            await transaction.CommitAsync(cancellationToken);

            return new SmartImportCommitResult(
                imported.Count,
                skippedRows,
                backupPath,
                false);
        }
        catch
        {
            // CancellationToken.None keeps a cancelled caller from also blocking the rollback. The
            // bare throw then preserves the original exception.
            await transaction.RollbackAsync(CancellationToken.None);
            throw;
        }
    }

    /// <summary>
    /// Reads asynchronously with an 81920-byte buffer. FileShare.Read lets other readers open the
    /// file but not writers while hashing. Returns 64 uppercase hex characters.
    /// </summary>
    public static async Task<string> ComputeSha256Async(
        string path,
        CancellationToken cancellationToken = default)
    {
        await using var stream = new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            81920,
            true);
        var hash = await SHA256.HashDataAsync(stream, cancellationToken);
        return Convert.ToHexString(hash);
    }

    /// <summary>
    /// None of these calls returns a value, so the commit goes on only if none of them throws. The
    /// payments permission is demanded only when opening balances are imported.
    /// </summary>
    private void DemandCommitAuthority(bool importsOpeningBalances)
    {
        _demandFreshAdministratorAccess();
        _authorizationGate.Demand(AppOperation.ManageAdministration);
        _authorizationGate.Demand(AppOperation.Export);
        if (importsOpeningBalances)
            _authorizationGate.Demand(AppOperation.ManagePayments);
    }

    /// <summary>
    /// Writes to LocalApplicationData/PribeVo/MigrationBackups, with a file name from local time to
    /// the second. The source is opened read-only without pooling, the SQLite online backup copies
    /// the whole database, and an integrity manifest is then written beside the copy.
    /// </summary>
    private string CreateSafetyBackup()
    {
        var directory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PribeVo",
            "MigrationBackups");
        Directory.CreateDirectory(directory);
        var backupPath = Path.Combine(
            directory,
            $"pribevo-before-import-{DateTime.Now:yyyyMMdd-HHmmss}.db");

        using var source = new SqliteConnection("Data Source=" + _dbContextFactory.DatabasePath + ";Mode=ReadOnly;Pooling=False");
        using var destination = new SqliteConnection("Data Source=" + backupPath + ";Mode=ReadWriteCreate;Pooling=False");
        source.Open();
        destination.Open();
        source.BackupDatabase(destination);
        LocalBackupIntegrity.WriteManifest(backupPath);
        return backupPath;
    }

    /// <summary>
    /// Uses the same normalised keys as FindDuplicatesAsync, but a match on any one key flags the
    /// row, with no reason recorded. A kept row adds its non-empty keys so that later rows
    /// repeating them are flagged. For example, rows 3 and 7 sharing a new phone keep row 3 and
    /// skip row 7.
    /// </summary>
    private static async Task<HashSet<int>> FindDuplicateRowsInsideTransactionAsync(
        AppDbContext db,
        IReadOnlyCollection<CandidateImportDraft> drafts,
        CancellationToken cancellationToken)
    {
        var existing = await db.Students
            .AsNoTracking()
            .Select(item => new
            {
                item.RegistrationNumber,
                item.NationalIdNumber,
                item.Phone
            })
            .ToListAsync(cancellationToken);
        var existingDossiers = existing
            .Select(item => NormalizeKey(item.RegistrationNumber))
            .Where(item => item.Length > 0)
            .ToHashSet(StringComparer.Ordinal);
        var existingNationalIds = existing
            .Select(item => NormalizeKey(item.NationalIdNumber))
            .Where(item => item.Length > 0)
            .ToHashSet(StringComparer.Ordinal);
        var existingPhones = existing
            .Select(item => CandidateImportIntelligence.NormalizePhone(item.Phone))
            .Where(item => item.Length > 0)
            .ToHashSet(StringComparer.Ordinal);
        var duplicateRows = new HashSet<int>();

        foreach (var draft in drafts.Where(item => item.IsValid)
            .OrderBy(item => item.SourceRowNumber))
        {
            var dossier = NormalizeKey(draft.RegistrationNumber);
            var nationalId = NormalizeKey(draft.NationalIdNumber);
            var phone = CandidateImportIntelligence.NormalizePhone(draft.Phone);
            // Empty normalised keys never match, so a row with no dossier, national ID or phone is
            // never a duplicate.
            var isDuplicate = (dossier.Length > 0 && existingDossiers.Contains(dossier))
                || (nationalId.Length > 0 && existingNationalIds.Contains(nationalId))
                || (phone.Length > 0 && existingPhones.Contains(phone));

            if (isDuplicate)
            {
                duplicateRows.Add(draft.SourceRowNumber);
                continue;
            }

            if (dossier.Length > 0)
                existingDossiers.Add(dossier);
            if (nationalId.Length > 0)
                existingNationalIds.Add(nationalId);
            if (phone.Length > 0)
                existingPhones.Add(phone);
        }

        return duplicateRows;
    }

    /// <summary>
    /// Builds candidates from the name, the registration year (or the current year) and a
    /// 4-character suffix. It gives up after 25 clashes. It only reads the set; the caller reserves
    /// the chosen number.
    /// </summary>
    private static string GenerateUniqueDossier(CandidateImportDraft draft, ISet<string> usedDossiers)
    {
        var year = (draft.RegistrationDate ?? AlgeriaBusinessTime.Today).Year;
        for (var attempts = 0; attempts < 25; attempts++)
        {
            var candidate = DossierNumberGenerator.Build(
                draft.FullName,
                year,
                DossierNumberGenerator.GenerateSuffix(4));
            if (!usedDossiers.Contains(candidate))
                return candidate;
        }

        throw new InvalidOperationException(
            $"Could not generate a unique dossier number for source row {draft.SourceRowNumber}.");
    }

    /// <summary>
    /// Null becomes empty. For example, " ab12 " becomes "AB12".
    /// </summary>
    private static string NormalizeKey(string? value)
        => (value ?? string.Empty).Trim().ToUpperInvariant();

    /// <summary>
    /// Matching is exact after trimming. Null, unknown values and different casing such as
    /// "suspendu" all become "Actif".
    /// </summary>
    private static string NormalizeStudentStatus(string? value)
        => value?.Trim() switch
        {
            "En attente" => "En attente",
            "Suspendu" => "Suspendu",
            "Archive" => "Archive",
            _ => "Actif"
        };

    /// <summary>
    /// Values in the draft take precedence, and the configured price is used only when the draft
    /// has neither a base nor a final price. For example, configured 30000 with reduction 5000
    /// gives base 30000 and final 25000. A draft final price of 20000 alone gives reduction 0, base
    /// 20000 and final 20000. A negative configured price throws even when the draft supplies its
    /// own prices.
    /// </summary>
    private static (decimal BasePrice, decimal Reduction, decimal FinalPrice) ResolvePricing(
        CandidateImportDraft draft,
        decimal configuredBasePrice)
    {
        if (configuredBasePrice < 0)
        {
            throw new InvalidOperationException(
                $"The configured permit price is invalid for source row {draft.SourceRowNumber}.");
        }

        // When both base and final prices are given, the derived reduction is floored at zero. A
        // base of 30000 with a final of 35000 therefore yields reduction 0.
        var reduction = draft.ReductionAmount
            ?? (draft.BasePrice is { } basePrice && draft.FinalPrice is { } listedFinalPrice
                ? Math.Max(0m, basePrice - listedFinalPrice)
                : 0m);
        var resolvedBasePrice = draft.BasePrice
            ?? (draft.FinalPrice is { } targetPrice ? targetPrice + reduction : configuredBasePrice);
        var finalPrice = draft.FinalPrice
            ?? Math.Max(0m, resolvedBasePrice - reduction);
        return (resolvedBasePrice, reduction, finalPrice);
    }
}
