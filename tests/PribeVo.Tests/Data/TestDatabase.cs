using Microsoft.Data.Sqlite;
using PribeVo.Core.Licensing;
using PribeVo.Core.Models;
using PribeVo.Data;

namespace PribeVo.Tests.Data;

/// <summary>
/// Data tests change LocalApplicationData, so they run alone, one after another.
/// </summary>
[CollectionDefinition("Data", DisableParallelization = true)]
public sealed class DataCollection;

/// <summary>
/// Test-only licence state; the App supplies the real one.
/// </summary>
public sealed class TestLicense : ILicenseAccessState
{
    public event EventHandler? Changed { add { } remove { } }
    public bool IsReadOnly { get; set; }
    public string Reason => "read-only";
    public DateTime? ExpiresOnUtc => null;
    public string Edition => string.Empty;
}

/// <summary>
/// A new temporary folder as LocalApplicationData (XDG_DATA_HOME here), so the program's own
/// factory puts pribevo.db in it. The database is created as at start-up: schema, first
/// administrator through the initialization context, then the seal; the administrator is signed in.
/// The login throttle keeps its file in the first folder for the whole run, so the common root is
/// removed only when the run ends.
/// </summary>
public sealed class TestDatabase : IDisposable
{
    public const string AdminPassword = "admin-pass";
    private static readonly string Root = CreateRoot();
    private readonly string _folder = Directory.CreateDirectory(Path.Combine(Root, Guid.NewGuid().ToString("N"))).FullName;

    public TestLicense License { get; } = new();
    public UserAccessState Session { get; } = new();
    public AppDbContextFactory Factory { get; }
    public User Admin { get; }

    public TestDatabase()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _folder);
        Factory = new AppDbContextFactory(License, Session);
        AppDatabaseInitializer.CreateSchemaAsync(Factory).GetAwaiter().GetResult();
        Admin = new User { UserName = "admin", FullName = "Admin", Role = Role.Admin, PasswordHash = BCrypt.Net.BCrypt.HashPassword(AdminPassword) };
        using (var db = Factory.CreateInitializationDbContext())
        {
            db.Users.Add(Admin);
            db.SaveChanges();
        }
        AppDatabaseInitializer.InitializeAsync(Factory).GetAwaiter().GetResult();
        Session.Apply(Admin);
    }

    /// <summary>Saves the rows as the signed-in administrator.</summary>
    public T[] Add<T>(params T[] rows) where T : class
    {
        using var db = Factory.CreateDbContext();
        db.AddRange(rows);
        db.SaveChanges();
        return rows;
    }

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(_folder, recursive: true);
    }

    private static string CreateRoot()
    {
        var root = Directory.CreateTempSubdirectory("pribevo-data-").FullName;
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(root, recursive: true);
        return root;
    }
}
