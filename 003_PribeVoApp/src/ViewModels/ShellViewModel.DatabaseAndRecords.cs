/*
 * Handles database maintenance for the shell and the quick-create and dashboard jump commands. A
 * backup copies the live SQLite file with the SQLite online backup API, then writes an integrity
 * manifest and a zip of portable settings beside the copy. A restore validates the chosen file,
 * stages a copy beside the live database, takes a safety backup, swaps the staged file in,
 * restores settings and reloads every module. The health check runs SQLite checks, counts core
 * rows and validates the newest backup. Automatic backups run at startup (at most once per
 * calendar day) and on clean exit, and each is followed by pruning to a retention count.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Data.Sqlite;
using PribeVo.App.Services;
using PribeVo.Core.Models;
using PribeVo.Core.Security;
using PribeVo.Core.Services;
using PribeVo.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using System.Net.Http.Headers;

#nullable enable
namespace PribeVo.App.ViewModels;

public sealed partial class ShellViewModel : ObservableObject, INavigationService, IDisposable
{
    /// <summary>
    /// The generated property also raises a change notification for HasVerifiedEmptyPhoneSelection,
    /// so that property is re-read whenever this flag changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasVerifiedEmptyPhoneSelection))]
    private bool hasSuccessfulPhoneManagementSnapshot;

    [RelayCommand(CanExecute = nameof(CanCheckDatabaseHealth))]
    private async Task CheckDatabaseHealthAsync()
    {
        // A failed read check sets both title and detail to the same text and returns before the
        // busy flag is set.
        if (!TryDemandAdministratorReadAccess())
        {
            DatabaseHealthTitle = Language["PermissionDenied"];
            DatabaseHealthDetail = Language["PermissionDenied"];
            return;
        }

        IsDatabaseMaintenanceBusy = true;
        DatabaseHealthTitle = Language["DatabaseHealthChecking"];
        DatabaseHealthDetail = Language["DatabaseHealthCheckingDetail"];
        DatabaseHealthAccent = "#1D4ED8";
        try
        {
            // The checks run on the thread pool. Any exception from them lands in the catch below,
            // including a failed check of the newest backup, so a healthy live database with a bad
            // latest backup still shows the problem state.
            var result = await Task.Run(CheckDatabaseHealthCore);
            DatabaseHealthTitle = Language["DatabaseHealthHealthy"];
            // The format arguments are the size string, the summed row count and the backup file
            // name, which becomes an empty string when no backup was found.
            DatabaseHealthDetail = string.Format(
                Language[result.LatestBackupVerified ? "DatabaseHealthHealthyWithBackup" : "DatabaseHealthHealthyNoBackup"],
                result.DatabaseSizeMb,
                result.CoreRecordCount,
                result.LatestBackupName ?? string.Empty);
            // Green when the newest backup passed validation, amber when there is no backup to
            // verify.
            DatabaseHealthAccent = result.LatestBackupVerified ? "#157347" : "#9A6700";
        }
        catch
        {
            DatabaseHealthTitle = Language["DatabaseHealthProblem"];
            DatabaseHealthDetail = Language["DatabaseHealthProblemDetail"];
            DatabaseHealthAccent = "#B42318";
        }
        finally
        {
            IsDatabaseMaintenanceBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanRunDatabaseMaintenance))]
    private async Task RestoreDatabaseAsync()
    {
        // Permission is checked before any dialog opens, and checked again in
        // RestoreDatabaseFromFileAsync after they close.
        DemandOperation(AppOperation.Restore);
        var dialog = new OpenFileDialog
        {
            Title = Language["RestoreDatabase"],
            Filter = "SQLite database (*.db)|*.db|All files (*.*)|*.*",
            CheckFileExists = true
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // Only an explicit OK continues; closing or cancelling the warning leaves the database
        // untouched.
        if (PribeVoMessageBox.Show(Language["RestoreConfirm"], Language["RestoreDatabase"], MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
        {
            return;
        }

        await RestoreDatabaseFromFileAsync(dialog.FileName);
    }

    private async Task RestoreDatabaseFromFileAsync(string path)
    {
        // Permission is checked again after the dialogs close, so the restore only runs if it
        // still holds at that point.
        if (!TryDemandOperation(AppOperation.Restore))
        {
            DatabaseMaintenanceStatus = Language["PermissionDenied"];
            return;
        }

        try
        {
            IsDatabaseMaintenanceBusy = true;
            DatabaseMaintenanceStatus = Language["RestoreRunning"];
            // The file swap runs off the UI thread. The modules are reloaded only after it, so
            // they read the restored data.
            await Task.Run(() => RestoreDatabaseFrom(path));
            await ReloadAllAsync();
            DatabaseMaintenanceStatus = Language["RestoreDone"];
            // The audit entry is written after the swap and reload. If anything in the try throws,
            // including this write, the user sees the failure message.
            await AuditLogService.RecordAsync(
                _dbContextFactory,
                "database_restored",
                "backup",
                Path.GetFileName(path),
                null,
                Language["RestoreDone"]);
        }
        catch (Exception)
        {
            DatabaseMaintenanceStatus = Language["RestoreFailedFriendly"];
            PribeVoMessageBox.Show(DatabaseMaintenanceStatus, Language["RestoreDatabase"], MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            IsDatabaseMaintenanceBusy = false;
        }
    }

    [RelayCommand]
    private void ChooseAutoBackupFolder()
    {
        DemandOperation(AppOperation.Backup);
        // If the configured folder no longer exists, the picker starts in the settings directory.
        var dialog = new OpenFolderDialog
        {
            Title = Language["ChooseBackupFolder"],
            InitialDirectory = Directory.Exists(AutoBackupFolder) ? AutoBackupFolder : SettingsDirectory
        };
        if (dialog.ShowDialog() == true)
        {
            // The selected folder is only saved if backup permission still holds after the dialog
            // closes.
            if (!TryDemandOperation(AppOperation.Backup))
            {
                return;
            }

            AutoBackupFolder = dialog.FolderName;
        }
    }

    [RelayCommand]
    private void OpenAutoBackupFolder()
    {
        DemandOperation(AppOperation.Backup);
        try
        {
            // The folder is created first so the shell open does not fail when it is missing. Any
            // error is shown to the user as the raw exception message.
            Directory.CreateDirectory(AutoBackupFolder);
            Process.Start(new ProcessStartInfo { FileName = AutoBackupFolder, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            PribeVoMessageBox.Show(ex.Message, Language["OpenBackupFolder"], MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    [RelayCommand]
    private async Task NewStudentAsync()
    {
        // The module is shown even if creation is not allowed. The dashboard is refreshed only
        // when the New command actually ran.
        NavigateTo("students");
        if (Students.NewCommand.CanExecute(null))
        {
            await Students.NewCommand.ExecuteAsync(null);
            await Dashboard.LoadAsync();
        }
    }

    private void BackupDatabaseTo(string destinationPath)
    {
        // Paths are compared in full form and case-insensitively. Backing up onto the live file
        // would otherwise delete it at the step below.
        if (Path.GetFullPath(destinationPath).Equals(Path.GetFullPath(DatabasePath), StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(Language["BackupSameFile"]);
        }

        // Any existing file at the destination is removed so the backup starts from a new empty
        // file.
        Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);
        if (File.Exists(destinationPath))
        {
            File.Delete(destinationPath);
        }

        // Pooling is off so that disposing the connections releases the file handles before the
        // manifest and settings zip are written.
        using (var source = new SqliteConnection("Data Source=" + DatabasePath + ";Mode=ReadOnly;Pooling=False"))
        using (var destination = new SqliteConnection("Data Source=" + destinationPath + ";Pooling=False"))
        {
            source.Open();
            destination.Open();
            // The online backup API copies a consistent snapshot page by page, even while other
            // connections use the live database.
            source.BackupDatabase(destination);
        }

        // The manifest and settings zip are written only after both connections are closed, so the
        // manifest describes the finished file.
        LocalBackupIntegrity.WriteManifest(destinationPath);
        BackupPortableSettings(destinationPath);
    }

    private DatabaseHealthResult CheckDatabaseHealthCore()
    {
        using var connection = new SqliteConnection("Data Source=" + DatabasePath + ";Mode=ReadOnly;Pooling=False");
        connection.Open();

        using (var quickCheck = connection.CreateCommand())
        {
            quickCheck.CommandText = "PRAGMA quick_check";
            // quick_check returns a single row "ok" when no problems are found. Otherwise its
            // first row describes a problem, and anything other than "ok" fails the check.
            if (!string.Equals(quickCheck.ExecuteScalar()?.ToString(), "ok", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("SQLite quick_check failed.");
            }
        }

        using (var foreignKeyCheck = connection.CreateCommand())
        {
            foreignKeyCheck.CommandText = "PRAGMA foreign_key_check";
            using var reader = foreignKeyCheck.ExecuteReader();
            // foreign_key_check returns one row per violation, so reading even one row means the
            // check failed.
            if (reader.Read())
            {
                throw new InvalidDataException("SQLite foreign_key_check failed.");
            }
        }

        long coreRecordCount;
        using (var countCommand = connection.CreateCommand())
        {
            // The row counts of five tables are summed into one number, e.g. 120 students + 800
            // lessons + 300 payments + 90 exams + 4 vehicles = 1314. A missing table makes the
            // query throw.
            countCommand.CommandText = "SELECT\n    (SELECT COUNT(*) FROM Students) +\n    (SELECT COUNT(*) FROM Lessons) +\n    (SELECT COUNT(*) FROM Payments) +\n    (SELECT COUNT(*) FROM Exams) +\n    (SELECT COUNT(*) FROM Vehicles)";
            coreRecordCount = Convert.ToInt64(countCommand.ExecuteScalar());
        }

        // The newest backup is chosen by last write time across every pribevo-*.db file, not
        // just automatic ones.
        var latestBackup = Directory.Exists(AutoBackupFolder)
            ? Directory.GetFiles(AutoBackupFolder, "pribevo-*.db")
                .Select(path => new FileInfo(path))
                .OrderByDescending(file => file.LastWriteTimeUtc)
                .FirstOrDefault()
            : null;

        // ValidateBackupFile throws rather than returning false. The flag therefore becomes true
        // only after validation succeeds, and a failure aborts the whole health check.
        var latestBackupVerified = false;
        if (latestBackup != null)
        {
            ValidateBackupFile(latestBackup.FullName);
            latestBackupVerified = true;
        }

        // Bytes are converted to megabytes with a floor of 0.01: 5,242,880 bytes gives 5.00, while
        // 2,000 bytes gives 0.0019, which is raised to 0.01. A missing file gives 0.
        var databaseSizeMb = File.Exists(DatabasePath)
            ? Math.Max(0.01, new FileInfo(DatabasePath).Length / 1024d / 1024d)
            : 0d;

        // The size is formatted with two decimals using the current culture's decimal separator.
        return new DatabaseHealthResult(databaseSizeMb.ToString("0.00"), coreRecordCount, latestBackupVerified, latestBackup?.Name);
    }

    /// <summary>
    /// Creates a zip named after the backup plus ".settings.zip" and replaces any older one. Only
    /// listed setting files that exist are added, each stored under its bare file name.
    /// </summary>
    private static void BackupPortableSettings(string databaseBackupPath)
    {
        var archivePath = databaseBackupPath + ".settings.zip";
        if (File.Exists(archivePath))
        {
            File.Delete(archivePath);
        }

        using var archive = ZipFile.Open(archivePath, ZipArchiveMode.Create);
        foreach (var fileName in PortableBackupSettingFiles)
        {
            var settingsPath = Path.Combine(SettingsDirectory, fileName);
            if (File.Exists(settingsPath))
            {
                archive.CreateEntryFromFile(settingsPath, fileName, CompressionLevel.Optimal);
            }
        }
    }

    /// <summary>
    /// If the backup has no settings zip, the current settings files are left as they are.
    /// </summary>
    private static void RestorePortableSettings(string databaseBackupPath)
    {
        var archivePath = databaseBackupPath + ".settings.zip";
        if (!File.Exists(archivePath))
        {
            return;
        }

        using var archive = ZipFile.OpenRead(archivePath);
        var allowedFiles = PortableBackupSettingFiles.ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in archive.Entries)
        {
            // entry.Name is the file-name part only, so any folder path inside the archive is
            // dropped. Only allowlisted names are extracted, overwriting the current files, and
            // directory entries with empty names are skipped.
            if (allowedFiles.Contains(entry.Name) && !string.IsNullOrEmpty(entry.Name))
            {
                entry.ExtractToFile(Path.Combine(SettingsDirectory, entry.Name), true);
            }
        }
    }

    private async Task RunStartupAutoBackupAsync()
    {
        // The gate is queried directly, so a disabled feature or missing permission skips the
        // backup silently.
        if (!AutoBackupEnabled || !_authorizationGate.Can(AppOperation.Backup))
        {
            return;
        }

        // At most one startup backup per calendar day. LastAutoBackupAt is also set by the exit
        // backup, so an exit backup earlier today suppresses the next startup backup.
        if (LastAutoBackupAt?.Date == DateTime.Today)
        {
            return;
        }

        try
        {
            IsDatabaseMaintenanceBusy = true;
            DatabaseMaintenanceStatus = Language["AutoBackupRunning"];
            Directory.CreateDirectory(AutoBackupFolder);
            // The timestamp goes down to the second, so two runs in the same second would target
            // the same name, and BackupDatabaseTo would replace the earlier file.
            var backupPath = Path.Combine(AutoBackupFolder, $"pribevo-startup-{DateTime.Now:yyyyMMdd-HHmmss}.db");
            // The backup and the pruning both run off the UI thread. Pruning runs only if the
            // backup succeeded.
            await Task.Run(() =>
            {
                BackupDatabaseTo(backupPath);
                PruneAutoBackups();
            });
            // Updated only on success. After a failure the date stays old, so the next startup
            // tries again.
            LastAutoBackupAt = DateTime.Now;
            DatabaseMaintenanceStatus = Language["AutoBackupDone"];
        }
        catch (Exception)
        {
            DatabaseMaintenanceStatus = Language["AutoBackupFailedFriendly"];
        }
        finally
        {
            IsDatabaseMaintenanceBusy = false;
        }
    }

    public void RunCleanExitAutoBackup()
    {
        // Unlike the startup backup, this one runs whenever it is enabled and allowed, regardless
        // of the date. It is synchronous and has no catch, so errors reach the caller.
        if (!AutoBackupEnabled || !TryDemandOperation(AppOperation.Backup))
        {
            return;
        }

        Directory.CreateDirectory(AutoBackupFolder);
        var backupPath = Path.Combine(AutoBackupFolder, $"pribevo-exit-{DateTime.Now:yyyyMMdd-HHmmss}.db");
        BackupDatabaseTo(backupPath);
        PruneAutoBackups();
        LastAutoBackupAt = DateTime.Now;
    }

    private void PruneAutoBackups()
    {
        if (!Directory.Exists(AutoBackupFolder))
        {
            return;
        }

        // The retention count is clamped to 1..99, so a setting of 0 keeps 1 and a setting of 150
        // keeps 99.
        var retentionCount = Math.Clamp(AutoBackupRetentionCount, 1, 99);
        // Only files with the startup, exit or auto prefix are candidates. Other pribevo-*.db
        // files in the folder are never pruned. Duplicate paths are merged, the newest by creation
        // time are kept, and the rest are deleted; with retention 7 and 10 files, the 3 oldest go.
        var expiredBackups = Directory.GetFiles(AutoBackupFolder, "pribevo-startup-*.db")
            .Concat(Directory.GetFiles(AutoBackupFolder, "pribevo-exit-*.db"))
            .Concat(Directory.GetFiles(AutoBackupFolder, "pribevo-auto-*.db"))
            .Select(path => new FileInfo(path))
            .GroupBy(file => file.FullName, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .OrderByDescending(file => file.CreationTimeUtc)
            .Skip(retentionCount)
            .ToList();

        foreach (var backup in expiredBackups)
        {
            // Each file is deleted on its own attempt with failures ignored, so one locked backup
            // does not stop the others from being removed.
            try
            {
                // The companion paths are computed before the backup itself is deleted.
                var settingsArchive = backup.FullName + ".settings.zip";
                var manifestPath = LocalBackupIntegrity.ManifestPath(backup.FullName);
                backup.Delete();
                if (File.Exists(settingsArchive))
                {
                    File.Delete(settingsArchive);
                }

                if (File.Exists(manifestPath))
                {
                    File.Delete(manifestPath);
                }
            }
            catch
            {
            }
        }
    }

    private void RestoreDatabaseFrom(string sourcePath)
    {
        // Restoring from the live file itself is refused, since it would be copied onto itself.
        if (Path.GetFullPath(sourcePath).Equals(Path.GetFullPath(DatabasePath), StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(Language["RestoreSameFile"]);
        }

        // The source is validated before anything on disk changes, so a bad file leaves the live
        // database intact.
        ValidateBackupFile(sourcePath);
        var databaseDirectory = Path.GetDirectoryName(DatabasePath)!;
        // The staging copy goes into the database's own directory so the later replace or move
        // stays on one volume. The GUID keeps concurrent or leftover staging names from colliding,
        // and overwrite is false.
        var stagingPath = Path.Combine(databaseDirectory, $"pribevo-restore-stage-{Guid.NewGuid():N}.db");
        File.Copy(sourcePath, stagingPath, false);
        // The staged copy is validated again, because the replace below uses this copy and not the
        // source.
        ValidateBackupFile(stagingPath);
        var safetyBackupPath = Path.Combine(databaseDirectory, $"pribevo-restore-safety-before-replace-{DateTime.Now:yyyyMMdd-HHmmss}.db");
        try
        {
            // The safety copy goes through BackupDatabaseTo, so it also gets a manifest and a
            // settings zip. It is skipped when there is no live file.
            if (File.Exists(DatabasePath))
            {
                BackupDatabaseTo(safetyBackupPath);
            }

            // Pooled connections keep the database file open. Clearing the pools releases them so
            // the file can be replaced.
            SqliteConnection.ClearAllPools();
            // The old -wal and -shm files are removed so SQLite will not apply the previous
            // database's journal to the restored file.
            TryDeleteSqliteSidecarFiles(DatabasePath);
            if (File.Exists(DatabasePath))
            {
                File.Replace(stagingPath, DatabasePath, null, true);
            }
            else
            {
                File.Move(stagingPath, DatabasePath);
            }

            // Settings come from the zip beside the chosen source file, not the staging copy,
            // which never had one.
            RestorePortableSettings(sourcePath);
            // The sidecar files are cleared again in case a connection recreated them during the
            // swap.
            TryDeleteSqliteSidecarFiles(DatabasePath);
        }
        finally
        {
            // After a successful replace or move the staging file is gone. This cleanup only
            // removes it when a step failed.
            if (File.Exists(stagingPath))
            {
                File.Delete(stagingPath);
            }
        }
    }

    private static void ValidateBackupFile(string sourcePath)
    {
        // Verification against the integrity manifest happens before SQLite opens the file.
        LocalBackupIntegrity.VerifyIfPresent(sourcePath);
        using var connection = new SqliteConnection("Data Source=" + sourcePath + ";Mode=ReadOnly");
        connection.Open();

        using (var integrityCheck = connection.CreateCommand())
        {
            // integrity_check is the full check, slower than the quick_check used for the live
            // database.
            integrityCheck.CommandText = "PRAGMA integrity_check";
            var result = integrityCheck.ExecuteScalar()?.ToString();
            if (!string.Equals(result, "ok", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Invalid SQLite backup: integrity_check returned '" + result + "'.");
            }
        }

        // Every one of these tables must exist, compared case-insensitively. All missing names are
        // listed together in one error.
        var requiredTables = new[]
        {
            "Users", "Students", "Instructors", "Vehicles", "Lessons", "Payments", "Expenses", "Exams",
            "PermitTypes", "DrivingQuestions", "CandidateCallLogs", "AuditLogs"
        };

        using var tableCommand = connection.CreateCommand();
        tableCommand.CommandText = "SELECT name\nFROM sqlite_master\nWHERE type = 'table'";
        var existingTables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using var reader = tableCommand.ExecuteReader();
        while (reader.Read())
        {
            existingTables.Add(reader.GetString(0));
        }

        var missingTables = requiredTables.Where(table => !existingTables.Contains(table)).ToArray();
        if (missingTables.Length != 0)
        {
            throw new InvalidOperationException("Invalid backup: missing table(s) " + string.Join(", ", missingTables) + ".");
        }
    }

    private static void TryDeleteSqliteSidecarFiles(string databasePath)
    {
        // Deletion is best-effort. A sidecar still held open is left in place without failing the
        // caller.
        foreach (var sidecarPath in new[] { databasePath + "-wal", databasePath + "-shm" })
        {
            try
            {
                if (File.Exists(sidecarPath))
                {
                    File.Delete(sidecarPath);
                }
            }
            catch
            {
            }
        }
    }

    private async Task ReloadAllAsync()
    {
        // The first six modules always reload, one after another. The last four reload only if the
        // current user may view them.
        await Dashboard.LoadAsync();
        await Students.LoadAsync();
        await Lessons.LoadAsync();
        await Exams.LoadAsync();
        await PermitTypes.LoadAsync();
        await Dossiers.LoadAsync();
        if (CanViewModule("instructors"))
        {
            await Instructors.LoadAsync();
        }

        if (CanViewModule("vehicles"))
        {
            await Vehicles.LoadAsync();
        }

        if (CanViewModule("payments"))
        {
            await Payments.LoadAsync();
        }

        if (CanViewModule("expenses"))
        {
            await Expenses.LoadAsync();
        }
    }

    [RelayCommand]
    private async Task NewLessonAsync()
    {
        NavigateTo("lessons");
        if (Lessons.NewCommand.CanExecute(null))
        {
            await Lessons.NewCommand.ExecuteAsync(null);
            await Dashboard.LoadAsync();
        }
    }

    [RelayCommand]
    private Task NewPaymentAsync()
    {
        // Unlike the other quick-create commands, this one only navigates and does not run a New
        // command.
        if (!CanManagePayments)
        {
            return Task.CompletedTask;
        }

        NavigateTo("payments");
        return Task.CompletedTask;
    }

    [RelayCommand]
    private async Task NewExpenseAsync()
    {
        if (!CanManageExpenses)
        {
            return;
        }

        NavigateTo("expenses");
        if (Expenses.NewCommand.CanExecute(null))
        {
            await Expenses.NewCommand.ExecuteAsync(null);
            await Dashboard.LoadAsync();
        }
    }

    [RelayCommand]
    private async Task NewExamAsync()
    {
        NavigateTo("exams");
        if (Exams.NewCommand.CanExecute(null))
        {
            await Exams.NewCommand.ExecuteAsync(null);
            await Dashboard.LoadAsync();
        }
    }

    [RelayCommand]
    private async Task OpenDashboardItemAsync(DashboardActivityItem item)
    {
        // Navigation happens before the view check, and nothing is opened when the module is not
        // viewable. Keys without a case below only navigate.
        NavigateTo(item.ModuleKey);
        if (!CanViewModule(item.ModuleKey))
        {
            return;
        }

        switch (item.ModuleKey)
        {
            case "students":
                await Students.LoadAsync();
                // The list is reloaded first so the target row is present. If no row has the id,
                // the selection becomes null, and the edit then depends on the command's
                // CanExecute.
                Students.SelectedStudent = Students.Students.FirstOrDefault(student => student.Id == item.EntityId);
                if (Students.EditCommand.CanExecute(null))
                {
                    await Students.EditCommand.ExecuteAsync(null);
                    await Dashboard.LoadAsync();
                }
                break;

            case "lessons":
                await Lessons.LoadAsync();
                Lessons.SelectedLesson = Lessons.Lessons.FirstOrDefault(lesson => lesson.Id == item.EntityId);
                if (Lessons.EditCommand.CanExecute(null))
                {
                    await Lessons.EditCommand.ExecuteAsync(null);
                    await Dashboard.LoadAsync();
                }
                break;

            case "payments":
            {
                if (!CanManagePayments)
                {
                    return;
                }

                await Payments.LoadAsync();
                int? targetStudentId = null;
                // The dashboard item carries a payment id, but the payments module opens by
                // student. A short-lived no-tracking context looks up the payment's student, and
                // nothing opens if the payment no longer exists.
                await using (var db = _dbContextFactory.CreateDbContext())
                {
                    var payment = await db.Payments.AsNoTracking().FirstOrDefaultAsync(p => p.Id == item.EntityId);
                    if (payment != null)
                    {
                        targetStudentId = payment.StudentId;
                    }
                }

                if (targetStudentId is int studentId)
                {
                    await Payments.OpenProfileAsync(studentId);
                    await Dashboard.LoadAsync();
                }
                break;
            }

            case "exams":
                await Exams.LoadAsync();
                Exams.SelectedExam = Exams.Exams.FirstOrDefault(exam => exam.Id == item.EntityId);
                if (Exams.EditCommand.CanExecute(null))
                {
                    await Exams.EditCommand.ExecuteAsync(null);
                    await Dashboard.LoadAsync();
                }
                break;
        }
    }

    private void ApplySelectedModuleState()
    {
        // Each flag is true only for its own key. The administration child flag is set for four
        // sub-pages, so "permits" sets both IsPermitsSelected and IsAdministrationChildSelected.
        var key = SelectedModule.Key;
        IsStudentsSelected = key == "students";
        IsArchivesSelected = key == "archives";
        IsInstructorsSelected = key == "instructors";
        IsVehiclesSelected = key == "vehicles";
        IsLessonsSelected = key == "lessons";
        IsPaymentsSelected = key == "payments";
        IsExpensesSelected = key == "expenses";
        IsReportsSelected = key == "reports";
        IsAdministrationSelected = key == "administration";
        IsAdministrationChildSelected = key is "schoolinfo" or "permits" or "permissions" or "phones";
        IsExamsSelected = key == "exams";
        IsPracticeSelected = key == "practice";
        IsPermitsSelected = key == "permits";
        IsDossiersSelected = key == "dossiers";
        IsSmartImportSelected = key == "smartimport";
        IsSettingsSelected = key == "settings";
        IsLicenseSelected = key == "license";
        IsPaidExtensionsSelected = key == "paidextensions";
        IsBackupsSelected = key == "backups";
        IsTemplateSuggestionsSelected = key == "templatesuggestions";
        IsPermissionsSelected = key == "permissions";
        IsPhoneManagementSelected = key == "phones";
        IsContactRecordsSelected = key == "contactrecords";
        IsAuditLogsSelected = key == "auditlogs";
        IsSchoolInfoSelected = key == "schoolinfo";
        IsAboutSelected = key == "about";
        IsActionCenterSelected = key == "actioncenter";
        // The dashboard flag is the fallback. It is true for any key outside this list, such as an
        // unknown key. Every key that has its own flag above appears in the list.
        IsDashboardSelected = key is not ("actioncenter" or "students" or "archives" or "vehicles" or "payments"
            or "expenses" or "practice" or "dossiers" or "settings" or "instructors" or "smartimport"
            or "permissions" or "lessons" or "reports" or "permits" or "license" or "backups"
            or "administration" or "contactrecords" or "paidextensions" or "exams" or "about"
            or "schoolinfo" or "auditlogs" or "phones" or "templatesuggestions");
    }
}
