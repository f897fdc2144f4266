namespace PribeVo.Data;

public interface IAppDbContextFactory
{
    string DatabasePath { get; }
    /// <summary>
    /// Each call yields a new context the caller must dispose.
    /// </summary>
    AppDbContext CreateDbContext();

    /// <summary>
    /// Creates the context used for startup schema initialization.
    /// </summary>
    AppDbContext CreateInitializationDbContext();

    /// <summary>Seals schema initialization.</summary>
    void SealInitialization();
}
