/*
 * Snapshot of one content key's load state: version, source, load time, last error and failure
 * count.
 */
using VelveNo.Models.Content;

namespace VelveNo.WindowsApp.Core.Features.Content.Domain.Ports;

public sealed record ContentStatus(
    ContentKey Key,
    bool IsLoaded,
    string? Version,
    ContentSource? Source,
    DateTimeOffset? LoadedAtUtc,
    string? LastError,
    DateTimeOffset? LastErrorAtUtc,
    int FailureCount);
