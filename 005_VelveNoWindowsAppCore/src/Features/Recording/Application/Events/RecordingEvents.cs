using VelveNo.WindowsApp.Core.Shared.Domain;
using VelveNo.WindowsApp.Core.Shared.Domain.Identity;

namespace VelveNo.WindowsApp.Core.Features.Recording.Application.Events
{
    /// <summary>Raised when the runtime encoder fails.</summary>
    public sealed record RuntimeEncoderFailedEvent(string Error, DateTimeOffset At)
        : DomainEvent
    {
        /// <summary>
        /// Correlation identifiers are optional init properties, so the event can be raised before
        /// any of them are known.
        /// </summary>
        public RecordingId? RecordingId { get; init; }

        public GameSessionId? SessionId { get; init; }

        public MatchId? MatchId { get; init; }
    }

    /// <summary>Raised when a configured output folder was not reachable and a recording went to a fallback folder.</summary>
    public sealed record RecordingToFallbackFolderEvent(string ConfiguredPath, string FallbackPath, DateTimeOffset At)
        : DomainEvent;

    /// <summary>Raised when the encoder degrades mid-run.</summary>
    public sealed record RuntimeEncoderDegradedEvent(string Reason, DateTimeOffset At)
        : DomainEvent;
}
