namespace VelveNo.WindowsApp.Core.Shared.Gpu;

/// <summary>
/// Read-only source of per-process GPU memory samples. Exists so the
/// monitor's policy — sustained-breach detection, ceiling-hit counting — is
/// deterministically testable against synthetic samples, and so a failing probe
/// can be simulated without creating devices.
/// </summary>
public interface IGpuMemoryProbe
{
    /// <summary>Attempts one sample. Returns false if the probe could not run.</summary>
    bool TryRead(out GpuMemorySample sample);
}
