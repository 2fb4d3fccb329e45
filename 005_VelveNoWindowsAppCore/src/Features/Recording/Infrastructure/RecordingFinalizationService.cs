using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using VelveNo.WindowsApp.Core.Features.Recording.Domain.Models;
using VelveNo.WindowsApp.Core.Shared.Infrastructure;

namespace VelveNo.WindowsApp.Core.Features.Recording.Infrastructure;

/// <summary>The outcome of a finalization: where the playable video is.</summary>
public sealed record RecordingFinalizationResult(string FinalVideoPath);

/// <summary>
/// Turns a stopped recording's temp files into the final clip: muxes the game-audio WAV into the
/// video (stream copy for the video, AAC for the audio, placed at its offset from the video's t=0),
/// journals the mux so a crash between the write and the cleanup can be reconciled, moves the
/// private sidecars and the controller file beside the final video, writes the manifest and removes
/// the temp files.
/// </summary>
public class RecordingFinalizationService
{
    private readonly ILogger<RecordingFinalizationService> _logger;
    private readonly MediaToolsOptions _mediaTools;

    public RecordingFinalizationService(ILogger<RecordingFinalizationService> logger, IOptions<MediaToolsOptions> mediaTools)
    {
        _logger = logger;
        _mediaTools = mediaTools.Value;
    }

    public virtual async Task<RecordingFinalizationResult> FinalizeRecordingAsync(
        string tempPath, string finalPath, int fps, string? controllerSidecarPath, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrEmpty(tempPath);
        ArgumentException.ThrowIfNullOrEmpty(finalPath);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(finalPath))!);

        var sidecars = RecordingSidecarPaths.For(tempPath);
        var video = ReadObject(sidecars.VideoMetadataPath);
        var gateTicks = video?["gate_opened_utc_ticks"]?.GetValue<long?>();
        var videoQpc = video?["video_qpc"]?.GetValue<long?>();

        double offset = 0;
        var muxed = false;
        if (FinalizationMuxJournal.TryRead(tempPath, finalPath, _logger, out var journaled)
            && FinalizationMuxJournal.IsCompleteVideo(finalPath))
        {
            // An earlier attempt finished the mux; only the cleanup is left.
            offset = journaled;
            muxed = true;
            _logger.LogInformation("[finalize] {Final} was already muxed (journaled) - finishing the cleanup", finalPath);
        }
        else if (!File.Exists(tempPath))
        {
            throw new FileNotFoundException("The recording's video is missing", tempPath);
        }
        else if (HasAudio(sidecars.GameWavPath))
        {
            offset = GameAudioOffset(sidecars.GameWavPath, gateTicks);
            FinalizationMuxJournal.Write(tempPath, finalPath, offset);
            var partial = finalPath + ".mux.partial.mp4";
            await MuxAsync(tempPath, sidecars.GameWavPath, offset, partial, ct).ConfigureAwait(false);
            File.Move(partial, finalPath, overwrite: true);
            muxed = true;
            _logger.LogInformation("[finalize] Muxed the game audio (offset {Offset:F3} s) into {Final}", offset, finalPath);
        }
        else
        {
            File.Move(tempPath, finalPath, overwrite: true);
            _logger.LogInformation("[finalize] No game audio; moved {Temp} to {Final}", tempPath, finalPath);
        }

        var finalBase = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(finalPath))!, Path.GetFileNameWithoutExtension(finalPath));
        var tempBase = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(tempPath))!, Path.GetFileNameWithoutExtension(tempPath));
        var mic = MoveBeside(tempBase + "_mic.m4a", finalBase + "_mic.m4a");
        var voice = MoveBeside(tempBase + "_voice.m4a", finalBase + "_voice.m4a");
        var controller = controllerSidecarPath is not null && File.Exists(controllerSidecarPath)
            ? MoveBeside(controllerSidecarPath, finalBase + ".controller.json")
            : null;

        WriteManifest(finalBase + ".manifest.json", finalPath, fps, videoQpc, gateTicks, muxed ? offset : null, mic, voice, controller);

        foreach (var leftover in new[] { tempPath, sidecars.GameWavPath, sidecars.GameWavPath + ".json", sidecars.VideoMetadataPath })
        {
            TryDelete(leftover);
        }
        FinalizationMuxJournal.Delete(tempPath, _logger);
        return new RecordingFinalizationResult(finalPath);
    }

    /// <summary>
    /// Seconds from the video's t=0 (the gate) to the WAV's first frame: positive when the audio
    /// starts later than the video.
    /// </summary>
    internal static double GameAudioOffset(string gameWavPath, long? gateOpenedUtcTicks)
    {
        var meta = ReadObject(gameWavPath + ".json");
        var first = meta?["first_frame_utc_ticks"]?.GetValue<long?>();
        var gate = gateOpenedUtcTicks ?? meta?["gate_opened_utc_ticks"]?.GetValue<long?>();
        return first is { } f && gate is { } g ? (f - g) / (double)TimeSpan.TicksPerSecond : 0;
    }

    private static bool HasAudio(string wavPath)
        => File.Exists(wavPath) && new FileInfo(wavPath).Length > 44;

    private async Task MuxAsync(string videoPath, string wavPath, double offset, string outputPath, CancellationToken ct)
    {
        var inv = CultureInfo.InvariantCulture;
        // A late start delays the audio input; an early one skips the audio ahead of the video.
        var audioTiming = offset >= 0
            ? string.Create(inv, $"-itsoffset {offset:F6} ")
            : string.Create(inv, $"-ss {-offset:F6} ");
        var arguments = $"-hide_banner -loglevel error -y -i \"{videoPath}\" {audioTiming}-i \"{wavPath}\" "
                        + "-map 0:v:0 -map 1:a:0 -c:v copy -c:a aac -b:a 192k -movflags +faststart "
                        + $"\"{outputPath}\"";
        using var process = Process.Start(new ProcessStartInfo
        {
            FileName = _mediaTools.FfmpegPath,
            Arguments = arguments,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardError = true,
        }) ?? throw new InvalidOperationException($"Could not start {_mediaTools.FfmpegPath}");
        var stderr = process.StandardError.ReadToEndAsync(CancellationToken.None);
        try
        {
            await process.WaitForExitAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            TryDelete(outputPath);
            throw;
        }
        var error = await stderr.ConfigureAwait(false);
        if (process.ExitCode != 0)
        {
            TryDelete(outputPath);
            throw new IOException($"ffmpeg could not mux the game audio (exit {process.ExitCode}): {error.Trim()}");
        }
    }

    private string? MoveBeside(string from, string to)
    {
        if (string.Equals(Path.GetFullPath(from), Path.GetFullPath(to), StringComparison.OrdinalIgnoreCase))
            return File.Exists(to) ? to : null;
        if (!File.Exists(from)) return File.Exists(to) ? to : null;
        File.Move(from, to, overwrite: true);
        return to;
    }

    private void WriteManifest(string manifestPath, string finalPath, int fps, long? videoQpc, long? videoT0,
        double? gameOffset, string? mic, string? voice, string? controller)
    {
        var root = new JsonObject
        {
            ["main"] = new JsonObject
            {
                ["path"] = Path.GetFileName(finalPath),
                ["fps"] = fps,
                ["video_qpc"] = videoQpc,
                ["video_t0"] = videoT0,
            },
        };
        if (gameOffset is { } offset) root["game"] = new JsonObject { ["offset_sec"] = offset };
        if (mic is not null) root["mic"] = new JsonObject { ["path"] = Path.GetFileName(mic) };
        if (voice is not null) root["voice"] = new JsonObject { ["path"] = Path.GetFileName(voice) };
        if (controller is not null) root["controller"] = new JsonObject { ["path"] = Path.GetFileName(controller) };
        var temp = manifestPath + ".tmp";
        File.WriteAllText(temp, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        File.Move(temp, manifestPath, overwrite: true);
    }

    private static JsonObject? ReadObject(string path)
    {
        try
        {
            return File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)) as JsonObject : null;
        }
        catch (Exception ex) when (ex is JsonException or IOException or InvalidOperationException)
        {
            return null;
        }
    }

    private void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "[finalize] Could not delete {Path}", path);
        }
    }
}
