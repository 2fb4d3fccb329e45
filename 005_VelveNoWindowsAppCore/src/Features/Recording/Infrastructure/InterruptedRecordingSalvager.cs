using System.IO;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using VelveNo.WindowsApp.Core.Features.InputCapture.Infrastructure;
using VelveNo.WindowsApp.Core.Features.Recording.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.Recording.Infrastructure.Audio;
using VelveNo.WindowsApp.Core.Features.Recording.Infrastructure.Encoding;

namespace VelveNo.WindowsApp.Core.Features.Recording.Infrastructure;

/// <summary>
/// Salvages the recordings an agent process left behind when it was stopped while a
/// session was open.
/// </summary>
/// <remarks>
/// For an interrupted recording it checks whether the temp file is still there or the
/// agent already wrote the final file, keeps the playable prefix of the video, repairs
/// the per-track WAVs and the controller sidecar, and then finalizes the recording.
/// When finalization fails, the video is kept without its game audio.
/// </remarks>
public sealed class InterruptedRecordingSalvager : IInterruptedRecordingSalvager
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<InterruptedRecordingSalvager> _logger;

    public InterruptedRecordingSalvager(
        IServiceScopeFactory scopeFactory,
        ILogger<InterruptedRecordingSalvager> logger)
    {
        _scopeFactory = scopeFactory ?? throw new ArgumentNullException(nameof(scopeFactory));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <inheritdoc />
    public bool IsBeingWritten(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return false;
        }

        try
        {
            // A read open that allows only other readers succeeds exactly when nothing
            // is writing the file.
            using var probe = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            return false;
        }
        catch (FileNotFoundException)
        {
            // The file vanished between the Exists check and the open, so nothing is writing it.
            return false; // finalized away while we were looking
        }
        catch (DirectoryNotFoundException)
        {
            return false;
        }
        catch (IOException)
        {
            // A sharing violation comes up as IOException. It is taken to mean that another
            // process still holds the file for writing.
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            // An access refusal is treated the same way as a lock, so a file that cannot be probed
            // counts as in use.
            return true;
        }
    }

    /// <inheritdoc />
    public async Task<SalvagedRecording> SalvageAsync(InterruptedRecordingFiles files, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(files);

        if (!File.Exists(files.TempPath))
        {
            // Not crash damage: the agent finished the recording and only failed to
            // delete its scratch copy. Making an MP4 of a finished MP4 would destroy a
            // good file, so the finalized one is what there is to keep.
            if (File.Exists(files.FinalPath))
            {
                _logger.LogWarning(
                    "[salvage] {Temp} is gone and {Final} exists - the recording was finalized before its agent stopped",
                    files.TempPath, files.FinalPath);
                // The journal belongs to the temp path. Once the final file has been kept, the
                // journal no longer has a recording to describe.
                FinalizationMuxJournal.Delete(files.TempPath, _logger);
                return SalvagedRecording.Kept(files.FinalPath,
                    "the recording had already been finalized before its agent stopped");
            }

            return SalvagedRecording.NothingPlayable($"the recording's video is gone: neither {files.TempPath} nor {files.FinalPath} exists");
        }

        // Inspect runs first so that a file with nothing playable is reported as lost, not as a
        // failure of TrySalvage.
        var report = FragmentedMp4Salvage.Inspect(files.TempPath);
        if (!report.Playable)
        {
            _logger.LogWarning(
                "[salvage] Nothing playable in {Path} ({Bytes} bytes): {Problem}",
                files.TempPath, report.FileLength, report.Problem);
            return SalvagedRecording.NothingPlayable(report.Problem ?? "nothing playable");
        }

        if (!FragmentedMp4Salvage.TrySalvage(files.TempPath, _logger, out var structuralNote))
        {
            // Throwing, rather than returning NothingPlayable, marks this as a failure to keep a
            // video that was playable. The temp file is left in place.
            throw new IOException($"The playable prefix of {files.TempPath} could not be kept: {structuralNote}");
        }

        // TrySalvage returned true, so the note is set. It opens the list of details that is
        // joined with "; " into the result's description.
        var details = new List<string> { structuralNote! };

        // The video start time is read before the WAVs are repaired so each track's metadata can
        // be tied to it. When no metadata path is given, "<temp>.json" is used.
        var videoT0Ticks = Features.Recording.Infrastructure.Audio.WavSidecarRepair.ReadVideoT0Ticks(
            files.VideoMetadataPath ?? files.TempPath + ".json");

        RepairWav(files.GameWavPath, "game", videoT0Ticks, details);
        RepairWav(files.MicWavPath, "microphone", videoT0Ticks, details);
        RepairWav(files.VoiceWavPath, "voicechat", videoT0Ticks, details);

        var controllerSidecar = PrepareControllerSidecar(files, details);
        // This must run after the WAV repair and before finalization. Finalization can then see a
        // journal that says the game audio is already in the final file, and will not mux a second
        // time.
        JournalAnEarlierMux(files, details);

        var finalDirectory = Path.GetDirectoryName(files.FinalPath);
        if (!string.IsNullOrEmpty(finalDirectory))
        {
            // The directory is created before finalization so that writing the final file does not
            // fail on a missing folder.
            Directory.CreateDirectory(finalDirectory);
        }

        try
        {
            // The finalization service is scoped, so it is resolved inside a scope.
            await using var scope = _scopeFactory.CreateAsyncScope();
            var finalization = scope.ServiceProvider.GetRequiredService<RecordingFinalizationService>();
            var result = await finalization.FinalizeRecordingAsync(
                files.TempPath,
                files.FinalPath,
                files.Fps,
                controllerSidecar,
                ct);
            details.Add("finalized");
            return SalvagedRecording.Kept(result.FinalVideoPath, string.Join("; ", details));
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure, including one in resolving the service, still keeps the video.
            _logger.LogError(ex,
                               "[salvage] Finalizing {Temp} failed - keeping the video-only file",
                               files.TempPath);
                return KeepVideoOnly(files, details, ex.Message);
        }
    }

    /// <summary>
    /// Records in <paramref name="details"/>, and journals, a game-audio mux the stopped
    /// agent had already completed into the final file.
    /// </summary>
    /// <remarks>
    /// An existing journal is only noted. Otherwise a journal is written when no game WAV
    /// is left on disk and the final file is a complete video.
    /// </remarks>
    private void JournalAnEarlierMux(InterruptedRecordingFiles files, List<string> details)
    {
        if (File.Exists(FinalizationMuxJournal.PathFor(files.TempPath)))
        {
            details.Add("game audio already muxed (journaled)");
            return;
        }

        // A game WAV still on disk means its audio has not been muxed yet.
        foreach (var sibling in new[] { files.GameWavPath, Path.ChangeExtension(files.TempPath, null) + "_game.wav" })
        {
            if (!string.IsNullOrWhiteSpace(sibling) && File.Exists(sibling))
            {
                return;
            }
        }

        // A final file that is only partly written is not proof of a finished mux, so no journal
        // is written for it.
        if (!FinalizationMuxJournal.IsCompleteVideo(files.FinalPath))
        {
            return;
        }

        var offset = ManifestGameAudioOffset(files.FinalPath);

        // When the manifest gives no offset, 0 is journaled. The log then shows "unknown" instead
        // of a number.
        FinalizationMuxJournal.Write(files.TempPath, files.FinalPath, offset ?? 0);
        details.Add("game audio already muxed into the final file - kept it");
        _logger.LogWarning(
            "[salvage] {Final} is a complete video and the game WAV of {Temp} is gone: the stopped agent had muxed it already - keeping the muxed file (game audio offset {Offset})",
            files.FinalPath, files.TempPath, offset?.ToString("F3") ?? "unknown");
    }

    /// <summary>
    /// The game-audio offset the agent wrote into the final file's manifest next to it, or
    /// <see langword="null"/> when there is none.
    /// </summary>
    /// <remarks>
    /// Reads <c>game.offset_sec</c> of the <c>&lt;final&gt;.manifest.json</c>. A missing
    /// manifest, section or number, or a manifest that cannot be read or parsed, yields
    /// <see langword="null"/> rather than failing the salvage.
    /// </remarks>
    private static double? ManifestGameAudioOffset(string finalPath)
    {
        try
        {
            // For "clip.mp4" this gives "clip.manifest.json", because ChangeExtension replaces
            // only the last extension.
            var manifestPath = Path.ChangeExtension(finalPath, ".manifest.json");
            if (!File.Exists(manifestPath))
            {
                return null;
            }

            using var document = System.Text.Json.JsonDocument.Parse(File.ReadAllText(manifestPath));
            if (!document.RootElement.TryGetProperty("game", out var game)
                || game.ValueKind != System.Text.Json.JsonValueKind.Object
                || !game.TryGetProperty("offset_sec", out var offset)
                || offset.ValueKind != System.Text.Json.JsonValueKind.Number)
            {
                return null;
            }

            return offset.GetDouble();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Make a per-track WAV readable: patch the sizes its dead writer never rewrote, and
    /// make sure its metadata is there.
    /// </summary>
    private void RepairWav(string? path, string track, long? videoT0, List<string> details)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return;
        }

        try
        {
            var result = WavSidecarRepair.RepairHeader(path);
            if (result is null)
            {
                // A null result means the header did not match the expected layout. The file is
                // left untouched rather than guessed at.
                details.Add($"{track} audio: not a WAV this pipeline writes, left as it is");
                return;
            }

            WavSidecarRepair.EnsureMetadata(path, track, result, videoT0);

            // The length is derived from the repaired sample count. For example, 4,800,000 samples
            // at 48,000 Hz reads "100.0 s". A zero sample rate would give infinity or NaN here.
            var seconds = (double)result.TotalSamples / result.SampleRate;
            details.Add($"{track} audio: {seconds:F1} s" + (result.HeaderPatched ? ", header patched" : ""));
            _logger.LogWarning(
                "[salvage] {Track} WAV {Path}: {Samples} samples, header {Patched}, cut {Cut} bytes",
                track, path, result.TotalSamples, result.HeaderPatched ? "patched" : "already right", result.CutBytes);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The video is the item; one unreadable WAV must not take it down with it.
            details.Add($"{track} audio: could not be repaired ({ex.Message})");
            _logger.LogWarning(ex, "[salvage] Could not repair the {Track} WAV {Path}", track, path);
        }
    }

    /// <summary>
    /// Trims the controller's input capture to its last complete line, moves it next to
    /// the final file and returns that path, or <see langword="null"/> when it is
    /// unusable. When no temp sidecar exists, an existing one at the final location is
    /// returned.
    /// </summary>
    private string? PrepareControllerSidecar(InterruptedRecordingFiles files, List<string> details)
    {
        var final = Path.ChangeExtension(files.FinalPath, ".controller.json");
        var temp = files.ControllerPath ?? Path.ChangeExtension(files.TempPath, ".controller.json");

        // No temp sidecar means the agent may already have moved it. A sidecar found at the final
        // location is used as it is, without trimming.
        if (!File.Exists(temp))
        {
            return File.Exists(final) ? final : null;
        }

        try
        {
            var result = InputSidecarRepair.TrimTornTail(temp);
            // A sidecar with no complete line is left at its temp path and is not passed to
            // finalization.
            if (!result.HasCompleteLines)
            {
                details.Add("input: no complete line, not kept");
                _logger.LogWarning("[salvage] Input sidecar {Path} has no complete line - not kept with the recording", temp);
                return null;
            }

            if (result.CutBytes > 0)
            {
                details.Add($"input: torn last line dropped ({result.CutBytes} bytes)");
            }

            if (File.Exists(final))
            {
                // Never overwrite the file already at the final path.
                var directory = Path.GetDirectoryName(final)!;
                var stem = Path.GetFileNameWithoutExtension(final);
                // A file already at the final path gets a suffix of eight hex characters from a
                // new GUID, e.g. "clip_3f9a1c2b.controller.json". The returned path then points to
                // the moved copy.
                final = Path.Combine(directory, stem + "_" + Guid.NewGuid().ToString("N")[..8] + Path.GetExtension(final));
            }

            Directory.CreateDirectory(Path.GetDirectoryName(final)!);
            // overwrite: false keeps the rule that nothing at the target is replaced, even if a
            // file appeared after the check above.
            File.Move(temp, final, overwrite: false);
            return final;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            details.Add($"input: could not be kept ({ex.Message})");
            _logger.LogWarning(ex, "[salvage] Could not prepare the input sidecar {Path}", temp);
            return null;
        }
    }

    /// <summary>
    /// Keep the video without its game audio - the fallback when the audio half of the
    /// finalization could not finish.
    /// </summary>
    /// <remarks>
    /// A complete, playable file already at the final path is kept as it is. Otherwise
    /// the temp file is moved to the final path; if that fails, the video is kept at its
    /// temp path.
    /// </remarks>
    private SalvagedRecording KeepVideoOnly(InterruptedRecordingFiles files, List<string> details, string reason)
    {
        details.Add($"finalization failed ({reason})");

        if (File.Exists(files.FinalPath))
        {
            var report = FragmentedMp4Salvage.Inspect(files.FinalPath);
            // Only a complete, untruncated final file is kept. A partial one is replaced by the
            // temp video below.
            if (report is not null && report.Playable && !report.Truncated)
            {
                details.Add("kept the muxed file");
                return SalvagedRecording.Kept(files.FinalPath, string.Join("; ", details));
            }
        }

        if (!File.Exists(files.TempPath))
        {
            return SalvagedRecording.NothingPlayable(string.Join("; ", details));
        }

        try
        {
            // overwrite: true replaces a final file that failed the check above.
            File.Move(files.TempPath, files.FinalPath, overwrite: true);
            // The journal is deleted only after the move succeeds, because the final file no
            // longer holds muxed game audio.
            FinalizationMuxJournal.Delete(files.TempPath, _logger);
            details.Add("kept the video without its game audio");
            return SalvagedRecording.Kept(files.FinalPath, string.Join("; ", details));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The temp file stays where it is and is reported as kept, so the video is not lost
            // when the move fails.
            details.Add($"kept the video at its temp path ({ex.Message})");
            return SalvagedRecording.Kept(files.TempPath, string.Join("; ", details));
        }
    }
}
