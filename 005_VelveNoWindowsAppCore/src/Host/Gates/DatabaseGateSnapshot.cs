namespace VelveNo.WindowsApp.Core.Host.Gates;

/// <summary>
/// Immutable view of the local database gate: its state and, when failed, the reason.
/// </summary>
public readonly record struct DatabaseGateSnapshot(
    DatabaseGateState State,
    DbFailureCategory? FailureCategory = null,
    string? Detail = null);
