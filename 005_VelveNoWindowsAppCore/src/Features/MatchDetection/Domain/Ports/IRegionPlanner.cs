using VelveNo.WindowsApp.Core.Features.DetectionPolicies.Domain.Models;
using VelveNo.WindowsApp.Core.Host.Ipc.Contracts;

namespace VelveNo.WindowsApp.Core.Features.MatchDetection.Domain.Ports;

/// <summary>
/// Resolves OCR regions for a phase from the single initially resolved native-document strategy.
/// Absent regions and absent non-required interpretations publish nothing.
/// </summary>
public interface IRegionPlanner : IDisposable
{
    /// <summary>
    /// Updates the strategy used for region planning. The seam accepts late strategy updates;
    /// OcrEventConsumer constructs it with the frozen strategy already resolved by the host.
    /// </summary>
    void UpdateStrategy(IPolicyDetectionStrategy strategy);

    /// <summary>
    /// Gets OCR regions for the current phase from the resolved active strategy.
    /// </summary>
    OcrRegionPlan GetRegionsForPhase(GamePhase phase, DetectionContext context);
}
