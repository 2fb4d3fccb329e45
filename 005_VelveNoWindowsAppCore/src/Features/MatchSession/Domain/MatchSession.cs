/*
 * Gives each session a new random Id and a UTC start time when it is constructed.
 */
namespace VelveNo.WindowsApp.Core.Features.MatchSession.Domain;

public sealed class MatchSession
{
    public Guid Id { get; } = Guid.NewGuid();
    public DateTimeOffset StartedAt { get; } = DateTimeOffset.UtcNow;
}
