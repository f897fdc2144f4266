using Microsoft.EntityFrameworkCore;
using PribeVo.Core.Models;

namespace PribeVo.Data;

/// <summary>
/// Start-up creation of the database, run before sign-in. The schema comes from AppDbContext's
/// model through the factory's initialization context, with one permit type per official category.
/// </summary>
public static class AppDatabaseInitializer
{
    /// <summary>
    /// Creates every table and index when the file is new or empty; an existing schema is left as
    /// it is. An empty permit type table gets one active row per official category, whose price and
    /// hours the school sets on the Permit types page. Initialization stays open, so first-launch
    /// setup can still write its first account.
    /// </summary>
    public static async Task CreateSchemaAsync(
        IAppDbContextFactory dbContextFactory,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(dbContextFactory);
        await using var db = dbContextFactory.CreateInitializationDbContext();
        await db.Database.EnsureCreatedAsync(cancellationToken).ConfigureAwait(false);
        if (await db.PermitTypes.AnyAsync(cancellationToken).ConfigureAwait(false))
        {
            return;
        }

        db.PermitTypes.AddRange(PermitType.OfficialCategories.Select(category => new PermitType
        {
            Category = category,
            DisplayName = "Permis " + category,
            DisplayNameAr = "رخصة " + category,
        }));
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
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
