using Microsoft.Data.Sqlite;

namespace VelveNo.WindowsApp.Core.Host.Gates;

/// <summary>
/// Buckets a migration failure into a <see cref="DbFailureCategory"/> without parsing message text. Message wording changes between
/// provider and framework versions; the provider's own error code classification is the contract. Anything the mapping does not recognise
/// lands in <see cref="DbFailureCategory.MigrationFailed"/> rather than defaulting to <see cref="DbFailureCategory.Corrupt"/>, because
/// mislabelling an intact database as corrupt would send the operator down the restore path the moment any DDL error proved ambiguous.
/// </summary>
public static class MigrationFailureClassifier
{
    public static DbFailureCategory Classify(Exception exception)
    {
        // Only the outer exception is inspected, so a SqliteException wrapped inside another
        // exception is classed as MigrationFailed.
        if (exception is SqliteException { SqliteErrorCode: var code })
        {
            return code switch
            {
                // SQLITE_BUSY, SQLITE_LOCKED, SQLITE_IOERR, SQLITE_FULL, SQLITE_CANTOPEN.
                5 or 6 or 10 or 13 or 14 => DbFailureCategory.Transient,
                // SQLITE_CORRUPT, SQLITE_NOTADB.
                11 or 26 => DbFailureCategory.Corrupt,
                _ => DbFailureCategory.MigrationFailed,
            };
        }

        // Filesystem faults that never reached the provider come out as IO-shaped exceptions.
        if (exception is IOException or UnauthorizedAccessException)
        {
            return DbFailureCategory.Transient;
        }

        return DbFailureCategory.MigrationFailed;
    }
}
