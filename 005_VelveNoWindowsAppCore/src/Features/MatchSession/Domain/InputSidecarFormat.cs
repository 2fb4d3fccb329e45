namespace VelveNo.WindowsApp.Core.Features.MatchSession.Domain;

/// <summary>
/// Format sniffing for the controller-input sidecar, which is stored plain or gzip-compressed.
/// </summary>
public static class InputSidecarFormat
{
    /// <summary>True when the bytes start with the gzip magic number (1F 8B).</summary>
    public static bool IsGzip(ReadOnlySpan<byte> head) => head.Length >= 2 && head[0] == 0x1F && head[1] == 0x8B;
}
