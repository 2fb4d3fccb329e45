using System;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using VelveNo.WindowsApp.Core.Features.Recording.Infrastructure.Encoding;

namespace VelveNo.WindowsApp.Core.Features.Recording.Infrastructure;

/// <summary>
/// The durable fact "recording Y holds encoder output X plus the game track
/// at this offset" - a JSON sidecar next to the video-only file. Finalization
/// may die between a file write and a directory update - `{video}.muxed.json`
/// is the one location a reconciler can always reach from the video file alone.
/// </summary>
internal static class FinalizationMuxJournal
{
    /// <summary>
    /// The journal name is derived from the video path alone, so it can be found without any other
    /// record.
    /// </summary>
    public static string PathFor(string videoOnlyPath) => videoOnlyPath + ".muxed.json";

    public static void Write(string videoOnlyPath, string finalPath, double gameAudioOffsetSec)
    {
        var payload = JsonSerializer.Serialize(new
        {
            final_path = finalPath,
            game_audio_offset_sec = gameAudioOffsetSec,
            written_at = DateTime.UtcNow
        });
        // Create overwrites any older journal; WriteThrough plus the disk flush aim to have the
        // journal on disk before the caller carries on.
        using var stream = new System.IO.FileStream(
            PathFor(videoOnlyPath), System.IO.FileMode.Create, System.IO.FileAccess.Write,
            System.IO.FileShare.None, bufferSize: 4096, System.IO.FileOptions.WriteThrough);
        stream.Write(System.Text.Encoding.UTF8.GetBytes(payload));
        stream.Flush(flushToDisk: true);
    }

    /// <summary>The journaled offset, provided the journal next to this video
    /// names this exact intended output path - a stale journal from another
    /// attempt is noise, not an instruction.</summary>
    public static bool TryRead(string videoOnlyPath, string finalPath,
        ILogger logger, out double gameAudioOffsetSec)
    {
        gameAudioOffsetSec = 0.0;
        var journal = PathFor(videoOnlyPath);
        if (!System.IO.File.Exists(journal)) return false;
        try
        {
            // Anything that is not a JSON object parses to null and is reported as naming no final
            // file.
            var root = JsonNode.Parse(System.IO.File.ReadAllText(journal)) as JsonObject;
            var named = root?["final_path"]?.GetValue<string>();
            if (named is null)
            {
                logger.LogWarning("The mux journal {Path} names no final file - ignored", journal);
                return false;
            }
            // Full paths are compared case-insensitively, so relative and differently cased
            // spellings of the same file match.
            if (!string.Equals(
                    System.IO.Path.GetFullPath(named),
                    System.IO.Path.GetFullPath(finalPath), StringComparison.OrdinalIgnoreCase))
            {
                logger.LogWarning(
                    "The mux journal {Path} names {Journaled}, not {Final} - ignored", journal, named, finalPath);
                return false;
            }
            // A missing offset reads as 0.0 while the journal still counts as found.
            gameAudioOffsetSec = root?["game_audio_offset_sec"]?.GetValue<double>() ?? 0.0;
            return true;
        }
        catch (Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException
            or JsonException or InvalidOperationException or FormatException)
        {
            logger.LogWarning(ex, "The mux journal {Path} could not be read - ignored", journal);
            return false;
        }
    }

    /// <summary>Removes the journal next to this video, if there is one.</summary>
    public static void Delete(string videoOnlyPath, ILogger logger)
    {
        // Deleting is best effort: IO and access failures are logged and never thrown.
        try
        {
            var path = PathFor(videoOnlyPath);
            if (System.IO.File.Exists(path)) System.IO.File.Delete(path);
        }
        catch (Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException)
        {
            logger.LogWarning(ex, "Could not delete the mux journal of {Path}", videoOnlyPath);
        }
    }

    /// <summary>Whether the video at this path exists and inspects as
    /// playable and not truncated.</summary>
    public static bool IsCompleteVideo(string path)
    {
        try
        {
            // A missing file counts as incomplete without inspecting it.
            return System.IO.File.Exists(path)
                && FragmentedMp4Salvage.Inspect(path) is { Playable: true, Truncated: false };
        }
        catch (Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException)
        {
            // A video that cannot currently be inspected is not treated as complete.
            return false;
        }
    }
}
