using System.Linq;
using VelveNo.WindowsApp.Core.Features.MatchDetection.Domain.Ports;

namespace VelveNo.WindowsApp.Core.Features.MatchDetection.Infrastructure.Components;

/// <summary>
/// Walks the region plan in lockstep with the capture tick and drops the
/// <see cref="OcrRegion.ReadEvery"/>-slowed regions off the ticks they don't run on — so a heavy,
/// rarely-changing region burns one frame instead of every one. Regions with a read interval
/// of 1 or less are read on every tick.
/// </summary>
public sealed class RegionReadCadence
{
    private long _tick;

    /// <summary>Restart the cadence.</summary>
    public void Reset() => Interlocked.Exchange(ref _tick, 0);

    /// <summary>
    /// Claim the next capture tick and return the plan to read this frame. Returns the plan
    /// unchanged when every region reads each frame; otherwise only the regions whose turn it is.
    /// </summary>
    public OcrRegionPlan Next(OcrRegionPlan plan)
    {
        // Incrementing and then subtracting 1 makes the first call tick 0, so every slowed region
        // reads on the first frame after Reset.
        var tick = Interlocked.Increment(ref _tick) - 1;
        if (plan.Regions.All(r => r.ReadEvery <= 1))
            return plan;
        // With ReadEvery 3, a region reads on ticks 0, 3, 6 and so on. The tick advances even on
        // frames where the plan is returned unchanged.
        return plan with { Regions = plan.Regions.Where(r => r.ReadEvery <= 1 || tick % r.ReadEvery == 0).ToList() };
    }
}
