using VelveNo.WindowsApp.Core.Shared.Domain.Identity;
using VelveNo.WindowsApp.Core.Features.Recording.Domain.Events;
using System;

namespace VelveNo.WindowsApp.Core.Features.MatchSession.Application
{
    /// <summary>
    /// Immutable snapshot of the recording per-match state for core-owned upload finalization.
    /// </summary>
    public sealed record FinalizationContext(
        GameSessionId SessionId,
        MatchId MatchId,
        RecordingId RecordingId,
        TimeSpan Duration,
        string FinalPath,
        string InputDataPath,
        string RecordingSettingsJson,
        DateTimeOffset? StartTime,
        long? VideoQpc,
        MatchFacts FactsAtStop);
}
