namespace PribeVo.Data;

/// <summary>
/// Start-up creation of the database, run before sign-in. The schema comes from AppDbContext's
/// model through the factory's initialization context; no rows are seeded.
/// </summary>
public static class AppDatabaseInitializer
{
    /// <summary>
    /// Creates every table and index when the file is new or empty; an existing schema is left as
    /// it is. Initialization stays open, so first-launch setup can still write its first account.
    /// </summary>
    public static async Task CreateSchemaAsync(
        IAppDbContextFactory dbContextFactory,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(dbContextFactory);
        await using var db = dbContextFactory.CreateInitializationDbContext();
        await db.Database.EnsureCreatedAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Creates the schema, then seals initialization, so every later context of this factory
    /// needs a signed-in account to write.
    /// </summary>
    public static async Task InitializeAsync(
        IAppDbContextFactory dbContextFactory,
        CancellationToken cancellationToken = default)
    {
        await CreateSchemaAsync(dbContextFactory, cancellationToken).ConfigureAwait(false);
        dbContextFactory.SealInitialization();
    }
}
