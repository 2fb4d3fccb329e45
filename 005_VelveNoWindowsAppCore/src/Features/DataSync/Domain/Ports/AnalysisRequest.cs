namespace VelveNo.WindowsApp.Core.Features.DataSync.Domain.Ports;

/// <summary>
/// Payload for an analysis request.
/// </summary>
public sealed record AnalysisRequest(
    string MatchId,
    string Game,
    string VideoBlobName,
    string InputBlobName,
    bool AutoAnalyze);
