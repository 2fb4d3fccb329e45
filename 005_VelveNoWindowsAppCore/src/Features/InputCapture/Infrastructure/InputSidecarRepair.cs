namespace VelveNo.WindowsApp.Core.Features.InputCapture.Infrastructure;

/// <summary>
/// Repairs a controller sidecar (JSON Lines) whose writer died mid-line: everything after the last
/// complete line is cut off.
/// </summary>
public static class InputSidecarRepair
{
    public sealed record Result(bool HasCompleteLines, long CutBytes);

    public static Result TrimTornTail(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
        var length = stream.Length;
        // Scan back from the end for the last newline; the bytes after it are a torn line.
        var buffer = new byte[64 * 1024];
        var end = length;
        long lastNewline = -1;
        while (end > 0 && lastNewline < 0)
        {
            var start = Math.Max(0, end - buffer.Length);
            var count = (int)(end - start);
            stream.Seek(start, SeekOrigin.Begin);
            stream.ReadExactly(buffer, 0, count);
            var index = Array.LastIndexOf(buffer, (byte)'\n', count - 1, count);
            if (index >= 0) lastNewline = start + index;
            end = start;
        }

        var keep = lastNewline + 1;
        var cut = length - keep;
        if (cut > 0) stream.SetLength(keep);
        return new Result(keep > 0, cut);
    }
}
