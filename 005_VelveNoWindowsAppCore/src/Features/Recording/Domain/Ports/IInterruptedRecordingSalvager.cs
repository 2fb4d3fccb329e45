using VelveNo.WindowsApp.Core.Features.Recording.Application;

namespace VelveNo.WindowsApp.Core.Features.Recording.Domain.Ports;

/// <summary>
/// Inspection port for a persisted recording's files + where its live device records would surface, so
/// the orphan pass can be tested without the real filesystem.
/// </summary>
public interface IInterruptedRecordingSalvager
{
    /// <summary>
    /// Salvages the named recording's interrupted files (<c>.final.mp4.partial</c>,
    /// <c>.mp4.partial</c>, optional <c>.final.mp4</c> cache, optional <c>.ts</c> device spool).
    /// Returns <see cref="SalvagedRecording"/> when the archive or the later of the two recovered files
    /// is present (the only outcomes under which the salvage owns and cleans any leftover spool);
    /// <c>null</c> only when ALL of archive, final, and partial are absent (no substantive file to hand
    /// over), which also leaves the spool untouched.
    /// </summary>
    Task<SalvagedRecording?> SalvageAsync(InterruptedRecordingFiles files, CancellationToken ct = default);

    /// <summary>
    /// Whether a native recorder is still actively writing <paramref name="path"/> (uncommitted
    /// <c>.final.mp4.partial</c>/<c>.mp4.partial</c> or wall-time <c>.ts</c> spool), so the startup
    /// orphan pass can skip a still-being-written file.
    /// </summary>
    bool IsBeingWritten(string path);
}
