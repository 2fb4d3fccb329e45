namespace VelveNo.Core.Interfaces;

/// <summary>
/// Runs a unit of database work inside one transaction, commits on success, and rolls back
/// when the work or the commit fails. The work receives the token the helper hands it, so a
/// caller can pass it straight to data access.
///
/// <para>This is the single place the rollback rule is encoded. Two transactions that each
/// hand-rolled their own copy had drifted: neither disposed the transaction, and neither
/// rolled it back if the commit itself threw.</para>
/// </summary>
public interface IDatabaseTransactionRunner
{
    /// <summary>
    /// The work must use the token it is handed. Any exception, including one thrown by the commit,
    /// leads to a rollback and is not swallowed.
    /// </summary>
    Task RunAsync(
        Func<CancellationToken, Task> work,
        CancellationToken cancellationToken);
}
