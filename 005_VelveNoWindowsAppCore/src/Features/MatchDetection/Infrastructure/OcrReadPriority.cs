using VelveNo.WindowsApp.Core.Features.MatchDetection.Domain.Ports;

namespace VelveNo.WindowsApp.Core.Features.MatchDetection.Infrastructure;

/// <summary>
/// The settings that define priority reads, in one place so
/// <see cref="OcrRoiReaderService"/>'s dispatch, its drop accounting and the
/// performance summary cannot disagree about which reads are which.
/// </summary>
public static class OcrReadPriority
{
    /// <summary>
    /// The highest policy priority. Regions at or above it (numerically at or
    /// below), and regions that drive a phase change, are priority reads.
    /// </summary>
    public const int HighestPolicyPriority = 1;

    /// <summary>
    /// Written as "not greater than" so 0 and negative priorities also count; a region with
    /// priority 1 qualifies, one with 2 does not unless it drives a phase change.
    /// </summary>
    public static bool IsPriority(OcrRegion region) =>
        region.DrivesPhaseChange || !(region.Priority > HighestPolicyPriority);

    /// <summary>
    /// An empty list counts as priority, so a read with no regions is never treated as droppable
    /// low-priority work.
    /// </summary>
    public static bool IsPriority(IReadOnlyList<OcrRegion> regions) =>
        regions.Count == 0 || regions.Any(IsPriority);
}
