using System.Globalization;

namespace VelveNo.WindowsApp.Core.Shared.Domain;

/// <summary>
/// How the agent names its recordings: <c>{prefix}_{timestamp}_{rest}</c>, which finalization
/// renames to <c>{game}_{map}_{mode}_{timestamp}_{rest}</c> (MatchSessionSaga.BuildEnhancedFilename);
/// the timestamp part starts with the date as <c>yyyyMMdd</c>. A video named otherwise was not
/// recorded by the agent.
/// </summary>
public static class RecordingFileGroups
{
    private static readonly string[] VideoExtensions = [".mp4", ".mkv", ".ts"];

    public static bool IsRecordingName(string? fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName)) return false;
        var extension = Path.GetExtension(fileName);
        if (!VideoExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase)) return false;

        var parts = Path.GetFileNameWithoutExtension(fileName).Split('_');
        // A timestamp part with a part before it and a part after it.
        for (var i = 1; i < parts.Length - 1; i++)
        {
            if (StartsWithDate(parts[i]) && parts[0].Length > 0 && parts[^1].Length > 0) return true;
        }
        return false;
    }

    private static bool StartsWithDate(string part) =>
        part.Length >= 8 &&
        DateTime.TryParseExact(part[..8], "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _);
}
