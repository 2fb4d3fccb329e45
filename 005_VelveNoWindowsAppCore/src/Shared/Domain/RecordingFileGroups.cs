using System.Globalization;

namespace VelveNo.WindowsApp.Core.Shared.Domain;

/// <summary>
/// How the agent names its recordings: the storage setting's file-naming pattern joins its parts
/// with underscores and always holds the start date and time, as <c>{date}_…_{time}</c>
/// (<c>yyyy-MM-dd</c>, <c>HH-mm-ss</c>) or <c>{timestamp}</c> (<c>yyyyMMdd_HHmmss</c>)
/// (RecordingFileNames); finalization only puts more parts in front (MatchSessionSaga) and a clash
/// or a salvage appends one. A video without such a date part and time part was not recorded by
/// the agent.
/// </summary>
public static class RecordingFileGroups
{
    private static readonly string[] VideoExtensions = [".mp4", ".mkv", ".ts"];

    public static bool IsRecordingName(string? fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName)) return false;
        if (!VideoExtensions.Contains(Path.GetExtension(fileName), StringComparer.OrdinalIgnoreCase)) return false;

        var parts = Path.GetFileNameWithoutExtension(fileName).Split('_');
        var date = Array.FindIndex(parts, p => Is(p, "yyyy-MM-dd") || Is(p, "yyyyMMdd"));
        return date >= 0 && parts.Skip(date + 1).Any(p => Is(p, "HH-mm-ss") || Is(p, "HHmmss"));
    }

    private static bool Is(string part, string format) =>
        DateTime.TryParseExact(part, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out _);
}
