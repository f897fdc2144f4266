using System.Globalization;
using System.IO.Compression;
using System.Security;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using PribeVo.App.Services;
using PribeVo.App.ViewModels;
using PribeVo.Core.Importing;
using PribeVo.Core.Models;
using PribeVo.Core.Security;
using PribeVo.Data;
using PribeVo.Tests.Data;

namespace PribeVo.Tests.App;

/// <summary>
/// Smart import as the module runs it: a file handed to the view model, its columns mapped, the
/// ready rows committed after a safety backup. The backup tests use that same backup.
/// </summary>
[Collection("Data")]
public sealed class SmartImportTests : IDisposable
{
    /// <summary>
    /// A header row and two candidates, one cell per header. The second row uses an ISO date, a
    /// loose category spelling and an empty balance, so both rows exercise the normalising the
    /// import does.
    /// </summary>
    private static readonly string[][] Candidates =
    [
        ["N° dossier", "Nom", "Prénom", "Date de naissance", "Téléphone", "Catégorie", "Solde"],
        ["R-001", "Benali", "Karim", "12/03/2001", "0555 12 34 56", "B", "5 000"],
        ["R-002", "Saidi", "Amina", "2002-07-01", "0661234567", "Permis b", ""],
    ];

    /// <summary>
    /// Captured at construction so Dispose can put the process-wide defaults back for the next test
    /// in the collection.
    /// </summary>
    private readonly CultureInfo? _defaultCulture = CultureInfo.DefaultThreadCurrentCulture;
    private readonly CultureInfo? _defaultUiCulture = CultureInfo.DefaultThreadCurrentUICulture;
    private readonly TestDatabase _data = new();
    /// <summary>
    /// Every file a test writes goes here, and Dispose removes the folder.
    /// </summary>
    private readonly string _files = Directory.CreateTempSubdirectory("pribevo-import-").FullName;

    /// <summary>
    /// The B base price and the one existing candidate are what the import and backup assertions
    /// count on.
    /// </summary>
    public SmartImportTests()
    {
        using (var db = _data.Factory.CreateDbContext())
        {
            // Single assumes the seeded permit types hold exactly one B. Its price becomes the
            // final price of each imported B candidate.
            db.PermitTypes.Single(permit => permit.Category == "B").BasePrice = 30000;
            db.SaveChanges();
        }
        // This is the only candidate before any import, so a backup taken before the commit holds
        // exactly one student.
        _data.Add(new Student { RegistrationNumber = "R-900", FullName = "Déjà Inscrit", Phone = "0770000000" });
    }

    public void Dispose()
    {
        CultureInfo.DefaultThreadCurrentCulture = _defaultCulture;
        CultureInfo.DefaultThreadCurrentUICulture = _defaultUiCulture;
        _data.Dispose();
        Directory.Delete(_files, recursive: true);
    }

    /// <summary>
    /// CSV and XLSX carry the same rows and must give the same result.
    /// </summary>
    [Theory]
    [InlineData("candidats.csv")]
    [InlineData("candidats.xlsx")]
    public async Task Workbook_rows_become_candidates_after_a_safety_backup(string fileName)
    {
        var refreshed = false;
        var import = CreateViewModel(_data.Admin, () => { refreshed = true; return Task.CompletedTask; });

        await import.HandleDroppedFileAsync(Write(fileName, Candidates));

        // One mapping per column, in column order, each guessed from the header text alone.
        Assert.Equal(
            [SmartImportField.RegistrationNumber, SmartImportField.LastName, SmartImportField.FirstName, SmartImportField.BirthDate,
             SmartImportField.Phone, SmartImportField.LicenseCategory, SmartImportField.OpeningBalance],
            import.Mappings.Select(mapping => mapping.SelectedField));
        // Both data rows are ready. None clashes with the existing candidate.
        Assert.Equal(2, import.ReadyCount);
        await import.ImportCommand.ExecuteAsync(null);

        Assert.Equal(2, import.LastResult!.ImportedCount);
        Assert.True(refreshed);
        await using var db = _data.Factory.CreateDbContext();
        var karim = await db.Students.SingleAsync(student => student.RegistrationNumber == "R-001");
        // The full name is last name then first name. The slashed date is read day first, so 12/03
        // is day 12 of month 3. "5 000" with a space reads as 5000. The final price comes from the
        // B base price set in the constructor.
        Assert.Equal(("Benali Karim", "B", new DateTime(2001, 3, 12), 5000m, 30000m),
            (karim.FullName, karim.LicenseCategory, karim.BirthDate!.Value, karim.PaidAmount, karim.FinalPrice));
        // SingleAsync proves that only the first row made a payment. The second row's empty
        // balance records none.
        Assert.Equal(5000m, (await db.Payments.SingleAsync()).Amount);
        // "Permis b" is normalised to the bare category code.
        Assert.Equal("B", (await db.Students.SingleAsync(student => student.RegistrationNumber == "R-002")).LicenseCategory);
        // The backup is taken before the commit, so it still holds only the candidate added in the
        // constructor.
        Assert.Equal(1, CountStudents(import.LastResult.BackupPath));
        // The same file again is recognised and adds nothing.
        Assert.Equal(0, import.ReadyCount);
        // The rerun does not import again. It reports the file as already imported.
        await import.ImportCommand.ExecuteAsync(null);
        Assert.True(import.LastResult.WasAlreadyImported);
    }

    [Fact]
    public async Task Sheet_without_recognisable_columns_offers_nothing_to_import()
    {
        var import = CreateViewModel(_data.Admin, () => Task.CompletedTask);

        // Neither header names a known field, so every column stays on Ignore.
        await import.HandleDroppedFileAsync(Write("notes.csv", [["Colonne 1", "Colonne 2"], ["abc", "12"], ["def", "34"]]));

        Assert.All(import.Mappings, mapping => Assert.Equal(SmartImportField.Ignore, mapping.SelectedField));
        Assert.False(import.ImportCommand.CanExecute(null));
        Assert.Equal(import.Language["SmartImportNoRecognisedColumns"], import.StatusMessage);
    }

    [Fact]
    public async Task Backup_taken_before_an_import_passes_its_check_and_restores_the_earlier_data()
    {
        var backup = await ImportAndGetBackupAsync();

        // A backup that checks out passes without throwing.
        LocalBackupIntegrity.VerifyIfPresent(backup);
        using var restored = RestoredDatabase(backup);
        await using var db = restored.Factory.CreateDbContext();
        // Only the candidate from before the import is back, along with the tariff set in the
        // constructor.
        Assert.Equal(["Déjà Inscrit"], await db.Students.Select(student => student.FullName).ToListAsync());
        Assert.Equal(30000m, (await db.PermitTypes.SingleAsync(permit => permit.Category == "B")).BasePrice);
    }

    /// <summary>
    /// Damage is tried both ways: the last 100 bytes cut off, or one byte altered mid-file.
    /// </summary>
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Damaged_backup_is_refused(bool truncate)
    {
        var backup = await ImportAndGetBackupAsync();
        var bytes = File.ReadAllBytes(backup);
        if (truncate)
        {
            File.WriteAllBytes(backup, bytes[..^100]);
        }
        else
        {
            // XOR with 0xFF flips all eight bits, so the byte always differs from the original.
            bytes[bytes.Length / 2] ^= 0xFF;
            File.WriteAllBytes(backup, bytes);
        }

        Assert.Throws<InvalidOperationException>(() => LocalBackupIntegrity.VerifyIfPresent(backup));
    }

    /// <summary>
    /// Shared with other test classes. The view model's administration check goes through the same
    /// gate the program uses.
    /// </summary>
    internal static SmartImportViewModel CreateViewModel(TestDatabase data, User user, Func<Task> refresh)
    {
        var gate = new OperationAuthorizationGate(data.License, data.Session);
        return new SmartImportViewModel(data.Factory, new AppLanguageService(), gate, user,
            () => gate.Demand(AppOperation.ManageAdministration), refresh, () => { });
    }

    /// <summary>
    /// The file is always named candidats.csv, so a second write in the same folder replaces the
    /// first.
    /// </summary>
    internal static string WriteCsv(string folder, string[][] rows)
    {
        var path = Path.Combine(folder, "candidats.csv");
        // Cells are joined with ';' and never quoted, so no value here may contain a semicolon.
        File.WriteAllLines(path, rows.Select(row => string.Join(';', row)));
        return path;
    }

    private SmartImportViewModel CreateViewModel(User user, Func<Task> refresh) => CreateViewModel(_data, user, refresh);

    private async Task<string> ImportAndGetBackupAsync()
    {
        var import = CreateViewModel(_data.Admin, () => Task.CompletedTask);
        await import.HandleDroppedFileAsync(Write("candidats.csv", Candidates));
        await import.ImportCommand.ExecuteAsync(null);
        return import.LastResult!.BackupPath;
    }

    private static int CountStudents(string databasePath)
    {
        // The connection is read-only and unpooled, so no connection stays open on the backup once
        // this returns.
        using var connection = new SqliteConnection($"Data Source={databasePath};Mode=ReadOnly;Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM Students";
        return Convert.ToInt32(command.ExecuteScalar());
    }

    /// <summary>
    /// The backup file put in place of pribevo.db in a new data folder, opened by the program's own
    /// factory.
    /// </summary>
    private static TestFolder RestoredDatabase(string backup)
    {
        var folder = new TestFolder();
        // The factory looks for PribeVo/pribevo.db under the data folder that TestFolder points
        // to.
        File.Copy(backup, Path.Combine(folder.Path, "PribeVo", "pribevo.db"));
        return folder;
    }

    private string Write(string fileName, string[][] rows)
    {
        // For CSV the given name is not used, only the extension decides. The comparison is
        // case-sensitive.
        if (fileName.EndsWith(".csv", StringComparison.Ordinal))
        {
            return WriteCsv(_files, rows);
        }

        // The smallest workbook Excel writes: one sheet of inline strings.
        var path = Path.Combine(_files, fileName);
        // The archive is closed when this method returns, so the file is complete before the
        // caller opens it.
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        void Entry(string name, string xml)
        {
            // In Create mode only one entry may be open at a time. Disposing the writer closes
            // this entry before the next one is created.
            using var writer = new StreamWriter(zip.CreateEntry(name).Open());
            writer.Write("<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + xml);
        }

        const string package = "http://schemas.openxmlformats.org/package/2006";
        const string office = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        const string sheet = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        Entry("[Content_Types].xml", $"""<Types xmlns="{package}/content-types"><Default Extension="rels" ContentType="application/vnd.openxmlformats-package.relationships+xml"/><Default Extension="xml" ContentType="application/xml"/><Override PartName="/xl/workbook.xml" ContentType="application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml"/><Override PartName="/xl/worksheets/sheet1.xml" ContentType="application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml"/></Types>""");
        Entry("_rels/.rels", $"""<Relationships xmlns="{package}/relationships"><Relationship Id="rId1" Type="{office}/officeDocument" Target="xl/workbook.xml"/></Relationships>""");
        // rId1 here resolves through xl/_rels/workbook.xml.rels, not the package-level
        // _rels/.rels, so the repeated Id does not clash.
        Entry("xl/workbook.xml", $"""<workbook xmlns="{sheet}" xmlns:r="{office}"><sheets><sheet name="Candidats" sheetId="1" r:id="rId1"/></sheets></workbook>""");
        Entry("xl/_rels/workbook.xml.rels", $"""<Relationships xmlns="{package}/relationships"><Relationship Id="rId1" Type="{office}/worksheet" Target="worksheets/sheet1.xml"/></Relationships>""");
        // Inline strings need no shared-strings part. Cells carry no references, so position alone
        // gives the column. An empty value still yields a cell, which keeps later columns in
        // place. Escape covers &, <, >, quotes and apostrophes.
        var sheetRows = rows.Select(row => "<row>" + string.Concat(row.Select(value =>
            $"<c t=\"inlineStr\"><is><t>{SecurityElement.Escape(value)}</t></is></c>")) + "</row>");
        Entry("xl/worksheets/sheet1.xml", $"""<worksheet xmlns="{sheet}"><sheetData>{string.Concat(sheetRows)}</sheetData></worksheet>""");
        return path;
    }

    /// <summary>
    /// Another data folder for the restored file; the previous folder is set back on disposal.
    /// </summary>
    private sealed class TestFolder : IDisposable
    {
        /// <summary>
        /// Read before the constructor body replaces it.
        /// </summary>
        private readonly string? _previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

        public TestFolder()
        {
            // Path is set by its initializer before this body runs. The variable is set before the
            // factory is built.
            Directory.CreateDirectory(System.IO.Path.Combine(Path, "PribeVo"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path);
            Factory = new AppDbContextFactory(new TestLicense(), new UserAccessState());
        }

        public string Path { get; } = Directory.CreateTempSubdirectory("pribevo-restore-").FullName;

        public AppDbContextFactory Factory { get; }

        public void Dispose()
        {
            // Put back before the folder goes, so no later test resolves the data folder to a
            // deleted path.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previous);
            // Pooled connections keep the database file open, and Directory.Delete would fail on
            // it.
            SqliteConnection.ClearAllPools();
            Directory.Delete(Path, recursive: true);
        }
    }
}
