using System.Diagnostics;

namespace VelveNo.WindowsApp.Core.Shared.Infrastructure;

/// <summary>
/// Identifies this agent process instance.
/// </summary>
/// <remarks>
/// <para>
/// The timestamp matters as much as the id. Windows reuses pids, so a pid alone cannot tell this
/// process from its predecessor.
/// </para>
/// <para>
/// <c>Process.StartTime</c> for the current process is fetched once: the value cannot change while
/// we are running.
/// </para>
/// </remarks>
public static class AgentProcessIdentity
{
    /// <summary>Generated once per process; valid only while this process lives.</summary>
    public static Guid InstanceId { get; } = Guid.NewGuid();

    /// <summary>The current OS process id.</summary>
    public static int ProcessId { get; } = Environment.ProcessId;

    /// <summary>
    /// Process start time in UTC, or <c>null</c> when it is unavailable (permissions, race with
    /// exit).
    /// </summary>
    public static DateTime? ProcessStartedAtUtc { get; } = TryGetStartTimeUtc(Environment.ProcessId);

    /// <summary>
    /// Returns true when stored owner identity <i>may</i> still name a live process.
    /// </summary>
    public static bool OwnerMayBeAlive(Guid ownerInstanceId, int ownerProcessId, DateTime? ownerStartedAtUtc)
    {
        // Matching instance id means the owner is this very process, so no process lookup is
        // needed.
        if (ownerInstanceId == InstanceId)
        {
            return true;
        }

        if (ownerProcessId <= 0)
        {
            return false;
        }

        try
        {
            using var proc = Process.GetProcessById(ownerProcessId);
            if (proc.HasExited)
            {
                return false;
            }
            // Windows reuses pids; a different start time means the recorded owner is gone and
            // this is a new process.
            if (ownerStartedAtUtc is not { } ownerStart)
            {
                // With no stored start time, a live process at that pid is taken as the owner,
                // even though it might be a pid reuse.
                return true;
            }

            var actual = proc.StartTime.ToUniversalTime();
            var delta = (actual - ownerStart).Duration();
            // Two seconds absorbs rounding between how the time was stored and how it is read
            // back; a larger gap means a different process.
            return delta < TimeSpan.FromSeconds(2);
        }
        catch (ArgumentException)
        {
            // GetProcessById throws ArgumentException when no process has that id, which proves
            // the owner is gone.
            return false;
        }
        catch (Exception)
        {
            // Access denied or transient failure: assume alive so recovery is conservative.
            return true;
        }
    }

    private static DateTime? TryGetStartTimeUtc(int processId)
    {
        try
        {
            using var proc = Process.GetProcessById(processId);
            var local = proc.StartTime;
            return local.ToUniversalTime();
        }
        catch (Exception)
        {
            // Missing permissions or a race with process exit.
            return null;
        }
    }
}
