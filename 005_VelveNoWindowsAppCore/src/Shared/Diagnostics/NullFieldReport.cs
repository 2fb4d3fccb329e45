namespace VelveNo.WindowsApp.Core.Shared.Diagnostics;

/// <summary>
/// A field report that discards everything; for tests and contexts without a sink.
/// </summary>
public sealed class NullFieldReport : IFieldReport
{
    /// <summary>
    /// Everything is ignored, so callers need no null check on the report.
    /// </summary>
    public void Warn(string kind, string message, IReadOnlyDictionary<string, object?> context)
    {
    }

    public void SetMachineIdentity(MachineIdentity identity)
    {
    }

    public void SetTag(string key, string value)
    {
    }
}
