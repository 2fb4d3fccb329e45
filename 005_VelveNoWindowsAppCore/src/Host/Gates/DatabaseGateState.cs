namespace VelveNo.WindowsApp.Core.Host.Gates;

/// <summary>
/// Whether the local database is usable right now.
/// This is a real state machine, not a default-constructor ACTIVE.
/// </summary>
public enum DatabaseGateState
{
    /// <summary>App is booting; no decision yet.</summary>
    NotReady = 0,

    /// <summary>Startup migration is running — blocks recording/upload.</summary>
    Migrating = 1,

    /// <summary>Healthy. Recording and upload may proceed.</summary>
    Ready = 2,

    /// <summary>Terminal until the next start, and only if that start succeeds.</summary>
    Failed = 3,
}
