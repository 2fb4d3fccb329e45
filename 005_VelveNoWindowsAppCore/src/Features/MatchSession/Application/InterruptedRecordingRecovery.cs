/*
 * Runs one recovery pass over the finalization journal. Each recording row is parsed and skipped
 * if its owner may still be running. Otherwise its files are checked for ongoing writes, salvaged
 * and handed to the journaled finalization runner, and every handled case is tallied into an
 * Outcome. After the journal pass, the temp folder under the recordings root is scanned, and each
 * partial video whose full path matches no journaled temp path is counted as untracked. The newest
 * write time of a recording's files does two jobs: it guards against touching a live recording,
 * and it marks the end of the match when the duration is computed.
 */
using Microsoft.Extensions.Logging;
using VelveNo.WindowsApp.Core.Features.DetectionPolicies.Domain;
using VelveNo.WindowsApp.Core.Features.MatchSession.Domain;
using VelveNo.WindowsApp.Core.Features.MatchSession.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.Recording.Domain.Events;
using VelveNo.WindowsApp.Core.Features.Recording.Domain.Ports;
using VelveNo.WindowsApp.Core.Shared.Domain.Identity;
using VelveNo.WindowsApp.Core.Shared.Infrastructure;
using VelveNo.WindowsApp.Core.Shared.Application.Time;

namespace VelveNo.WindowsApp.Core.Features.MatchSession.Application
{
    /// <summary>
    /// Completes, at agent start, the post-match finalization of recordings that were interrupted because
    /// the agent stopped while recording.
    /// <para>
    /// Every journaled recording whose owning process is gone is salvaged through
    /// <see cref="IInterruptedRecordingSalvager"/> and then run through the normal finalization. A recording
    /// file that is still open for writing, or was written within <see cref="RecentWriteGuard"/>, is left
    /// for a later start. A salvaged recording with nothing playable is recorded as such.
    /// </para>
    /// <para>
    /// Temp video files that no journal row names cannot be salvaged; they are reported and left on disk.
    /// </para>
    /// </summary>
    public sealed class InterruptedRecordingRecovery
    {
        /// <summary>Recordings written more recently than this are left for a later start.</summary>
        internal static readonly TimeSpan RecentWriteGuard = TimeSpan.FromSeconds(15);

        /// <summary>
        /// Used when the journaled frame rate is zero or negative, so a row saved with Fps 0 or -1
        /// is salvaged at 60.
        /// </summary>
        private const int DefaultFps = 60;

        private readonly IFinalizationJournal _journal;
        private readonly IJournaledFinalizationRunner _runner;
        private readonly IInterruptedRecordingSalvager _salvager;
        private readonly IRecordingsDirectoryScanner _scanner;
        private readonly IClock _clock;
        private readonly ILogger<InterruptedRecordingRecovery> _logger;

        /// <summary>Temp video files already reported, so each is reported only once.</summary>
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, byte> _reportedUntracked =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Every collaborator is required; a null argument throws here at construction.
        /// </summary>
        public InterruptedRecordingRecovery(
            IFinalizationJournal journal,
            IJournaledFinalizationRunner runner,
            IInterruptedRecordingSalvager salvager,
            IRecordingsDirectoryScanner scanner,
            IClock clock,
            ILogger<InterruptedRecordingRecovery> logger)
        {
            _journal = journal ?? throw new ArgumentNullException(nameof(journal));
            _runner = runner ?? throw new ArgumentNullException(nameof(runner));
            _salvager = salvager ?? throw new ArgumentNullException(nameof(salvager));
            _scanner = scanner ?? throw new ArgumentNullException(nameof(scanner));
            _clock = clock ?? throw new ArgumentNullException(nameof(clock));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Rows whose owner may still be alive are skipped and appear in none of these counts.
        /// Untracked is the number found in this pass, including files already logged by an earlier
        /// pass.
        /// </summary>
        public sealed record Outcome(int Recovered, int Failed, int Deferred, int Untracked);

        private enum SalvageResult { Recovered, Failed, Deferred }

        /// <summary>
        /// Recovers the journaled interrupted recordings and reports the untracked temp videos under
        /// <paramref name="recordingsRoot"/>.
        /// </summary>
        public async Task<Outcome> RecoverAsync(string recordingsRoot, CancellationToken ct)
        {
            var recovered = 0;
            var failed = 0;
            var deferred = 0;

            // Rows are handled one at a time. Cancellation is checked before each row and throws,
            // so a cancelled pass returns no Outcome at all.
            var rows = await _journal.ListRecordingAsync(ct).ConfigureAwait(false);
            foreach (var row in rows)
            {
                ct.ThrowIfCancellationRequested();

                // Without a parsed recording there are no files, start time or game facts. The
                // context then carries only the row's ids, a zero duration and no final path.
                var recording = InProgressRecording.TryParse(row.RecordingJson);
                if (recording is null)
                {
                    // No recording named: nothing to salvage.
                    await _runner.RecordNoPlayableVideoAsync(
                        BuildContext(row, recording: null, finalPath: null, lastWrite: DateTimeOffset.MinValue),
                        "The agent stopped while recording and the journal row does not name the recording's files",
                        ct).ConfigureAwait(false);
                    failed++;
                    continue;
                }

                // Skipped rows are not counted, so a later start sees them again once the owner is
                // gone.
                if (AgentProcessIdentity.OwnerMayBeAlive(recording.OwnerInstanceId, recording.OwnerProcessId, recording.OwnerProcessStartedAtUtc))
                {
                    // Its owning process may still be alive; the recording is left to it.
                    continue;
                }

                switch (await SalvageAsync(row, recording, ct).ConfigureAwait(false))
                {
                    case SalvageResult.Recovered: recovered++; break;
                    case SalvageResult.Failed: failed++; break;
                    case SalvageResult.Deferred: deferred++; break;
                }
            }

            var untracked = await ReportUntrackedAsync(recordingsRoot, ct).ConfigureAwait(false);

            var outcome = new Outcome(recovered, failed, deferred, untracked);
            // The summary is logged only when some journaled row was handled; untracked files
            // alone produce just their own per-file messages.
            if (recovered + failed + deferred > 0)
            {
                _logger.LogInformation(
                    "[Recovery] Interrupted recordings: {Recovered} recovered, {Failed} with nothing playable, {Deferred} deferred (possibly still being written), {Untracked} untracked temp video(s) left as they are",
                    outcome.Recovered, outcome.Failed, outcome.Deferred, outcome.Untracked);
            }
            return outcome;
        }

        private async Task<SalvageResult> SalvageAsync(FinalizationJournalRow row, InProgressRecording recording, CancellationToken ct)
        {
            // FinalPath and VideoMetadataPath go to the salvager but are not part of the write
            // checks, which look only at the paths returned by Paths.
            var files = new InterruptedRecordingFiles(
                TempPath: recording.TempPath,
                FinalPath: recording.FinalPath,
                Fps: recording.Fps > 0 ? recording.Fps : DefaultFps,
                GameWavPath: recording.GameWavPath,
                MicWavPath: recording.MicWavPath,
                VoiceWavPath: recording.VoiceWavPath,
                ControllerPath: recording.ControllerPath,
                VideoMetadataPath: recording.VideoMetadataPath);

            // A recording that is still being written is left alone until a later start.
            if (StillBeingWritten(files, out var why))
            {
                _logger.LogInformation(
                    "[Recovery] Recording of match {MatchGuid} ({Temp}) is not salvaged yet: {Why}",
                    row.MatchGuid, recording.TempPath, why);
                return SalvageResult.Deferred;
            }

            _logger.LogWarning(
                "[Recovery] The agent stopped while recording match {MatchGuid} (owner process {Pid}) - salvaging {Temp}",
                row.MatchGuid, recording.OwnerProcessId, recording.TempPath);

            // Read before salvaging. If none of the tracked files exists or can be read, the
            // current clock time is used instead, which gives a duration up to now.
            var lastWrite = LastWriteUtc(files) ?? _clock.UtcNow.UtcDateTime;

            SalvagedRecording salvaged;
            // Cancellation of this pass's token is rethrown and aborts the whole recovery. Any
            // other exception, including a cancellation not tied to ct, leaves the row for the
            // next start as Deferred rather than Failed.
            try
            {
                salvaged = await _salvager.SalvageAsync(files, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,
                    "[Recovery] Salvaging the recording of match {MatchGuid} failed; it is tried again on the next start", row.MatchGuid);
                return SalvageResult.Deferred;
            }

            // The match duration is taken from the files' last write against the moment recording began.
            var context = BuildContext(row, recording, salvaged.FinalVideoPath, new DateTimeOffset(
                DateTime.SpecifyKind(lastWrite, DateTimeKind.Utc)));

            // A salvage that yields nothing playable is recorded through the runner with the
            // salvager's detail appended, and it counts as Failed.
            if (!salvaged.Playable)
            {
                await _runner.RecordNoPlayableVideoAsync(context,
                    "The agent stopped while recording and nothing in the recording is playable: " + salvaged.Detail,
                    ct).ConfigureAwait(false);
                return SalvageResult.Failed;
            }

            _logger.LogWarning(
                "[Recovery] Salvaged the recording of match {MatchGuid} to {Path}: {Detail}",
                row.MatchGuid, salvaged.FinalVideoPath, salvaged.Detail);

            // A retryable failure is queued for retry and still counted as Recovered. Only
            // TerminalFailure maps to Failed; every other outcome maps to Recovered.
            var outcome = await _runner.RunAsync(context, ct).ConfigureAwait(false);
            if (outcome == FinalizationRunOutcome.RetryableFailure)
            {
                // Park the salvaged recording and let it be retried.
                await _runner.EnqueueRetryIfNotActiveAsync(row.MatchGuid, ct).ConfigureAwait(false);
            }
            return outcome == FinalizationRunOutcome.TerminalFailure ? SalvageResult.Failed : SalvageResult.Recovered;
        }

        private async Task<int> ReportUntrackedAsync(string recordingsRoot, CancellationToken ct)
        {
            // A blank root means there is nothing to scan, so no untracked files are reported.
            if (string.IsNullOrWhiteSpace(recordingsRoot))
            {
                return 0;
            }
            // Only the temp subfolder of the recordings root is scanned.
            var partials = await _scanner.EnumeratePartialRecordingsAsync(
                Path.Combine(recordingsRoot, "temp"), ct).ConfigureAwait(false);
            if (partials.Count == 0)
            {
                return 0;
            }

            // Paths are compared as full paths and case-insensitively, so a relative or
            // differently cased journal entry still matches the scanner's path. JSON that does not
            // parse adds nothing to the set.
            var journaled = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var json in await _journal.ListRecordingJsonAsync(ct).ConfigureAwait(false))
            {
                if (InProgressRecording.TryParse(json) is { } recording)
                {
                    journaled.Add(Path.GetFullPath(recording.TempPath));
                }
            }

            var untracked = 0;
            foreach (var file in partials)
            {
                if (journaled.Contains(Path.GetFullPath(file.Path)))
                {
                    continue;
                }
                // Counted on every pass, but logged only the first time this instance sees the
                // path. The dictionary key is the path as scanned, not its full path.
                untracked++;
                // Left on disk: a recording with no journal row naming it cannot be salvaged.
                if (_reportedUntracked.TryAdd(file.Path, 0))
                {
                    long? length = null;
                    // File size is best effort; an I/O or access error leaves it null in the log
                    // message.
                    try { length = new FileInfo(file.Path).Length; } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
                    _logger.LogInformation(
                        "[Recovery] Untracked temp video left as it is (no journal row names it, so it is not recovered automatically): {Path} ({Bytes} bytes, last written {LastWriteUtc:u})",
                        file.Path, length, file.LastWriteTimeUtc);
                }
            }
            return untracked;
        }

        /// <summary>
        /// Open-for-writing is checked first, file by file, and the first busy file sets the
        /// reason. Only if no file is busy is the recent-write guard applied.
        /// </summary>
        private bool StillBeingWritten(InterruptedRecordingFiles files, out string why)
        {
            foreach (var path in Paths(files))
            {
                if (_salvager.IsBeingWritten(path))
                {
                    why = Path.GetFileName(path) + " is open for writing by another process";
                    return true;
                }
            }
            var lastWrite = LastWriteUtc(files);
            // Example: with the clock at 12:00:10 and the newest write at 12:00:00, the gap is 10
            // s, which is under 15 s, so the recording is deferred as "written 10 s ago". A write
            // time later than the clock gives a negative gap and is deferred as well. With no
            // readable file, the guard does not apply.
            if (lastWrite is { } t && _clock.UtcNow.UtcDateTime - t < RecentWriteGuard)
            {
                why = $"it was written {(_clock.UtcNow.UtcDateTime - t).TotalSeconds:F0} s ago";
                return true;
            }
            why = string.Empty;
            return false;
        }

        /// <summary>
        /// Blank or null paths are dropped, so a recording without, for example, a mic track is
        /// checked only on the files it has.
        /// </summary>
        private static IEnumerable<string> Paths(InterruptedRecordingFiles files) =>
            new[] { files.TempPath, files.GameWavPath, files.MicWavPath, files.VoiceWavPath, files.ControllerPath }
                .Where(static p => !string.IsNullOrWhiteSpace(p))
                .Select(static p => p!);

        /// <summary>
        /// Returns the newest UTC write time among the existing files, or null when none exists or
        /// none can be read. Files that throw on access are passed over.
        /// </summary>
        private static DateTime? LastWriteUtc(InterruptedRecordingFiles files)
        {
            DateTime? newest = null;
            foreach (var path in Paths(files))
            {
                try
                {
                    if (!File.Exists(path)) continue;
                    var write = File.GetLastWriteTimeUtc(path);
                    if (newest is null || write > newest.Value) newest = write;
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    // best effort — the guard sees whatever is readable
                }
            }
            return newest;
        }

        private static FinalizationContext BuildContext(
            FinalizationJournalRow row, InProgressRecording? recording, string? finalPath, DateTimeOffset lastWrite)
        {
            var start = recording?.StartedAt;
            // The comparison with a null start is false, so a missing start time gives a zero
            // duration. Example: started at 10:00 and last written at 10:25 gives 25 minutes; a
            // last write before the start also gives zero.
            var matchDuration = lastWrite > start ? lastWrite - start!.Value : TimeSpan.Zero;
            // Only game, map and mode come from the journaled recording, and the game id is
            // canonicalized when it is not blank. All result, score and input facts stay null.
            var facts = new MatchFacts(
                Game: string.IsNullOrWhiteSpace(recording?.Game)
                    ? null
                    : GameIdCanonicalizer.Canonicalize(recording!.Game),
                MapName: recording?.MapName,
                GameMode: recording?.GameMode,
                MatchResult: null,
                TeamScore: null,
                OpposingTeamScore: null,
                LobbyType: null,
                ExternalMatchId: null,
                InputType: null,
                ControllerName: null,
                DurationMs: null);
            // FinalPath and RecordingSettingsJson can be null here, for example for a row that did
            // not parse. InputDataPath is always null.
            return new FinalizationContext(
                SessionId: new GameSessionId(row.SessionGuid),
                MatchId: new MatchId(row.MatchGuid),
                RecordingId: new RecordingId(row.RecordingGuid),
                Duration: matchDuration,
                FinalPath: finalPath!,
                InputDataPath: null!,
                RecordingSettingsJson: recording?.RecordingSettingsJson!,
                StartTime: start,
                null,
                FactsAtStop: facts);
        }
    }
}
