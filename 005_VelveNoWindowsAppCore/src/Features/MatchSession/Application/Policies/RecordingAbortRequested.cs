using VelveNo.WindowsApp.Core.Shared.Domain;
using VelveNo.WindowsApp.Core.Shared.Domain.Identity;

namespace VelveNo.WindowsApp.Core.Features.MatchSession.Application.Policies;

/// <summary>
/// Requests that an active recording be dismantled without finalising it, carrying a code and a
/// human-readable reason.
/// </summary>
/// <remarks>
/// The abort optionally names the <see cref="RecordingId"/> it targets. A null
/// <see cref="RecordingId"/> applies to whatever is recording; a non-null one is meant only for
/// the recording it names.
/// </remarks>
public sealed record RecordingAbortRequested(string Code, string Reason) : DomainEvent
{
    /// <summary>The recording to abort, or null for any recording.</summary>
    public RecordingId? RecordingId { get; init; }
}
