/*
 * Pairs a recording file's path with the UTC time it was last written.
 */
namespace VelveNo.WindowsApp.Core.Features.MatchSession.Domain.Ports;

public sealed record RecordingFileInfo(
    string Path,
    DateTime LastWriteTimeUtc);
