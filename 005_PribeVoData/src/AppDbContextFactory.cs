/*
 * Builds SQLite-backed AppDbContext instances for one database file under the local application
 * data folder, handing each context the shared licence and user access state. Ordinary contexts
 * always get the initialization flag off. Initialization contexts get it on, but only until
 * SealInitialization is called; after that, requesting one throws. Startup code therefore has to
 * finish any initialization work before sealing.
 */
using Microsoft.EntityFrameworkCore;
using PribeVo.Core.Licensing;
using PribeVo.Core.Security;
using System.IO;

namespace PribeVo.Data;

public sealed class AppDbContextFactory : IAppDbContextFactory
{
    private readonly string _databasePath;
    private readonly ILicenseAccessState _licenseAccessState;
    private readonly IUserAccessState _userAccessState;
    /// <summary>
    /// Once set, this flag stays true for the life of the instance, since nothing clears it.
    /// </summary>
    private bool _initializationSealed;

    public string DatabasePath => _databasePath;

    public AppDbContextFactory(ILicenseAccessState licenseAccessState, IUserAccessState userAccessState)
    {
        _licenseAccessState = licenseAccessState;
        _userAccessState = userAccessState;
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var dir = Path.Combine(appData, "PribeVo");
        // CreateDirectory does nothing if the folder already exists, and it ensures SQLite has a
        // folder in which to create the database file.
        Directory.CreateDirectory(dir);
        _databasePath = Path.Combine(dir, "pribevo.db");
    }

    /// <summary>
    /// Repeats the constructor's path logic so callers can get the path without building a factory,
    /// including creating the folder.
    /// </summary>
    public static string GetDefaultDatabasePath()
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var dir = Path.Combine(appData, "PribeVo");
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, "pribevo.db");
    }

    public AppDbContext CreateDbContext() => CreateDbContext(false);

    public AppDbContext CreateInitializationDbContext()
    {
        if (_initializationSealed)
        {
            throw new InvalidOperationException(
                "Database initialization has already been sealed for this process.");
        }

        return CreateDbContext(true);
    }

    public void SealInitialization()
    {
        _initializationSealed = true;
    }

    private AppDbContext CreateDbContext(bool allowUnauthenticatedInitialization)
    {
        var options = new DbContextOptionsBuilder<AppDbContext>()
            .UseSqlite($"Data Source={_databasePath};Foreign Keys=True")
            .Options;
        return new AppDbContext(
            options,
            _licenseAccessState,
            _userAccessState,
            allowUnauthenticatedInitialization);
    }
}
