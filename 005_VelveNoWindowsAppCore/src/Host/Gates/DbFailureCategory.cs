namespace VelveNo.WindowsApp.Core.Host.Gates;

/// <summary>
/// What the startup DbHealthCheck found. Each category implies a different recovery path.
/// </summary>
public enum DbFailureCategory
{
    /// <summary>
    /// Open failed but the file is not obviously broken (locked, busy, I/O). Safe to retry.
    /// </summary>
    Transient = 0,

    /// <summary>
    /// SQLITE_CORRUPT / NOTADB. Recovery is creating a new empty store and letting
    /// sync repopulate it — NEVER moving the bad file and continuing as if nothing happened.
    /// </summary>
    Corrupt = 1,

    /// <summary>
    /// The file declares schema versions this build doesn't know. Blocks messing with it;
    /// the upgrade path replaces it with a stamp-copy of the shared DB.
    /// </summary>
    SchemaFromFuture = 2,

    /// <summary>An incremental migration threw or its SQL failed. Safe to retry.</summary>
    MigrationFailed = 3,
}
