using VelveNo.WindowsApp.Core.Features.MatchDetection.Domain.Models;

namespace VelveNo.WindowsApp.Core.Features.MatchDetection.Domain.Ports;

/// <summary>
/// Decides whether a dependent OCR region may be read, observing the text of the extraction gate
/// region that was recognized in the same extraction (including a just-written cache hit).
/// </summary>
public interface IRegionReadGate
{
    /// <summary>
    /// Receives the gate region's recognized text; returning false skips the dependent region's
    /// read for this extraction.
    /// </summary>
    bool ShouldRead(OcrRegion region, string gateRegionText);
}
