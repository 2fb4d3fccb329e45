using Google.Protobuf.Reflection;

namespace VelveNo.WindowsApp.Core.Host.Ipc.Contracts;

/// <summary>
/// Local-database health, mirroring <c>settings.proto::DbState</c>.
/// The one piece of state the UI must never have to guess.
/// </summary>
public enum DbState
{
    /// <summary>
    /// Zero is the proto default, so an unset field reads as Unspecified and never as Ready.
    /// </summary>
    [OriginalName("DB_STATE_UNSPECIFIED")]
    Unspecified = 0,
    [OriginalName("DB_STATE_READY")]
    Ready = 1,
    [OriginalName("DB_STATE_MIGRATING")]
    Migrating = 2,
    /// <summary>
    /// Each failure value corresponds to one DbFailureCategory, which lets the UI show the recovery
    /// path that applies.
    /// </summary>
    [OriginalName("DB_STATE_FAILED_TRANSIENT")]
    FailedTransient = 3,
    [OriginalName("DB_STATE_FAILED_CORRUPT")]
    FailedCorrupt = 4,
    [OriginalName("DB_STATE_FAILED_SCHEMA_FROM_FUTURE")]
    FailedSchemaFromFuture = 5,
    [OriginalName("DB_STATE_FAILED_MIGRATION")]
    FailedMigration = 6,
}
