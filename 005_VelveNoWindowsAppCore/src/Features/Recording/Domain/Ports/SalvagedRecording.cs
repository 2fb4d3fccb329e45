/*
 * Holds the outcome of a salvage attempt; the two factory methods pair Playable with whether a
 * video path is present.
 */
namespace VelveNo.WindowsApp.Core.Features.Recording.Domain.Ports;

/// <summary>Outcome of a remux / fragment-fallback move.</summary>
public sealed record SalvagedRecording(bool Playable, string? FinalVideoPath, string Detail)
{
    /// <summary>
    /// Sets Playable to true together with the given path.
    /// </summary>
    public static SalvagedRecording Kept(string finalVideoPath, string detail)
        => new(true, finalVideoPath, detail);

    /// <summary>
    /// Sets Playable to false and leaves the path null.
    /// </summary>
    public static SalvagedRecording NothingPlayable(string detail)
        => new(false, null, detail);
}
