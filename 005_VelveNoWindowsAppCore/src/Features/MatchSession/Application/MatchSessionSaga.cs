/*
 * Turns a stopped recording into a persisted match. FinalizeAsync checks that the final video is
 * on disk, takes the recorder from the journal row or the current profile, and reads the facts
 * from FactsAtStop or a fresh seal. It stops early when a LocalMatch with the same MatchGuid
 * already exists. Otherwise it renames the video and its sidecars, writing journal checkpoints
 * before and after the moves so a rerun resumes under the name on disk, and then patches the
 * manifest and the input sidecar header and gzips that sidecar. It adds the match and file rows in
 * one SaveChangesAsync and only afterwards publishes MatchFinalized and RecordingFinalized;
 * exceptions inside the main body come back as an Unexpected FinalizationResult.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using VelveNo.WindowsApp.Core.Features.Auth.Application;
using VelveNo.WindowsApp.Core.Features.Auth.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.Catalogs.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.DetectionPolicies.Domain;
using VelveNo.WindowsApp.Core.Features.GameSession.Domain.Models;
using VelveNo.WindowsApp.Core.Features.GameSession.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.InputCapture.Domain.Events;
using VelveNo.WindowsApp.Core.Features.InputCapture.Domain.Models;
using VelveNo.WindowsApp.Core.Features.MatchSession.Domain;
using VelveNo.WindowsApp.Core.Features.MatchSession.Domain.Events;
using VelveNo.WindowsApp.Core.Features.MatchSession.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.Recording.Domain.Events;
using VelveNo.WindowsApp.Core.Shared.Application;
using VelveNo.WindowsApp.Core.Shared.Application.Time;
using VelveNo.WindowsApp.Core.Shared.Domain.Telemetry;
using VelveNo.WindowsApp.Data;
using VelveNo.WindowsApp.Data.Models;

namespace VelveNo.WindowsApp.Core.Features.MatchSession.Application;

/// <summary>
/// Post-recording-stop orchestration: TERMINAL phase only.
///
/// Works from the frozen FinalizationContext (including FactsAtStop) and falls
/// back to IMatchStateManager.SealAndGetFacts() when no facts were captured.
/// Unknown facts stay null; they are never replaced by synthetic values.
///
/// Covers renaming, metadata extraction, telemetry embedding, input/controller
/// sidecars, persistence and the finalization events.
/// </summary>
public sealed class MatchSessionSaga
{
    private readonly IDbContextFactory<LocalDbContext> _dbContextFactory;
    private readonly IFileSystemService _fileSystem;
    private readonly ICurrentUserService _currentUser;
    private readonly IEventBus _eventBus;
    private readonly IMatchStateManager _matchStateManager;
    /// <summary>
    /// Holds one checkpoint per match GUID. FinalizeAsync first reads its VideoPath and
    /// OwnerLocalUserId, then writes VideoPath around the rename, so a rerun after a crash picks up
    /// the name the files really carry.
    /// </summary>
    private readonly IFinalizationJournal _journal;
    private readonly ILogger<MatchSessionSaga> _logger;
    private readonly IClock _clock;
    private readonly IGameMetadataNormalizer _metadataNormalizer;

    /// <summary>
    /// Optional: when absent, the manifest is simply not stamped with a game language.
    /// </summary>
    private readonly IGameTextLanguageQuery? _gameLanguage;

    /// <summary>
    /// Optional: passed to the current-user key lookup on the legacy attribution path.
    /// </summary>
    private readonly IIdentityContext? _identity;

    /// <summary>
    /// Hard read ceiling for the input sidecar's FIRST event: the probe never
    /// walks more than this many body lines looking for it.
    /// </summary>
    private const int MaxInputLinesScannedForFirstEvent = 256;

    /// <summary>
    /// A controller sidecar with zero events only becomes a hard error (and a
    /// degraded-capture event) once the recording lasted at least this long.
    /// Below it the empty sidecar is only logged as a warning; keyboard sessions
    /// are logged as informational since no controller data is expected.
    /// </summary>
    internal const int EmptyControllerSidecarErrorAfterMs = 30_000;

    /// <summary>
    /// Suffixes that share the video's base name. RenameMatchFiles moves the video first and then
    /// these in this order, and CompleteInterruptedRename walks the same list, so a sidecar kind
    /// added here is carried along by both. The video is not in the list because it keeps its own
    /// extension; RenameMatchFiles handles it as an extra empty entry ahead of these.
    /// </summary>
    private static readonly string[] SidecarSuffixes =
    {
        "_mic.m4a",
        "_voice.m4a",
        ".controller.json",
        ".controller.json.gz",
        ".manifest.json",
        ".mp4.json",
    };

    /// <summary>
    /// Each required dependency is null-checked and throws ArgumentNullException at construction.
    /// identity and gameLanguage default to null and are stored without a check; the game-language
    /// step further down is skipped when its query is null.
    /// </summary>
    public MatchSessionSaga(
        IDbContextFactory<LocalDbContext> dbContextFactory,
        IFileSystemService fileSystem,
        ICurrentUserService currentUser,
        IEventBus eventBus,
        IMatchStateManager matchStateManager,
        IFinalizationJournal journal,
        ILogger<MatchSessionSaga> logger,
        IClock clock,
        IGameMetadataNormalizer metadataNormalizer,
        IIdentityContext? identity = null,
        IGameTextLanguageQuery? gameLanguage = null)
    {
        _identity = identity;
        _gameLanguage = gameLanguage;
        _dbContextFactory = dbContextFactory ?? throw new ArgumentNullException(nameof(dbContextFactory));
        _fileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
        _currentUser = currentUser ?? throw new ArgumentNullException(nameof(currentUser));
        _eventBus = eventBus ?? throw new ArgumentNullException(nameof(eventBus));
        _matchStateManager = matchStateManager ?? throw new ArgumentNullException(nameof(matchStateManager));
        _journal = journal ?? throw new ArgumentNullException(nameof(journal));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _metadataNormalizer = metadataNormalizer ?? throw new ArgumentNullException(nameof(metadataNormalizer));
    }

    /// <summary>
    /// Execute the TERMINAL phase using FactsAtStop, falling back to IMatchStateManager.SealAndGetFacts().
    /// </summary>
    public async Task<FinalizationResult> FinalizeAsync(FinalizationContext context, CancellationToken ct)
    {
        _logger.LogInformation(
            "[Saga] Finalizing match {MatchId} (RecordingId: {RecordingId})",
            context.MatchId,
            context.RecordingId);

        // The raw Guid behind MatchId keys the journal checkpoint, the idempotency lookup, the
        // LocalMatch row, every LocalMatchFile row and the log lines.
        var matchGuid = context.MatchId.Value;
        // The context is created before the try block, so a failure to create it reaches the
        // caller as an exception instead of a FinalizationResult. await using disposes it on every
        // return path below, including the early ones.
        await using var dbContext = await _dbContextFactory.CreateDbContextAsync(ct);
        FinalizationResult result;

        try
        {
            // A missing FinalPath is the only failure here marked retryable; every later early
            // exit and the catch-all return retryable: false.
            if (string.IsNullOrWhiteSpace(context.FinalPath))
            {
                _logger.LogWarning("[Saga] FinalPath is null for match {MatchId}, cannot finalize", context.MatchId);
                return FinalizationResult.Failed(FinalizationFailureCode.NoFinalPath, retryable: true,
                    detail: "FinalPath was null/empty on RecordingStoppedEvent");
            }

            // Checkpoints are path-blind: resume from whatever the journal says
            // this pass is about to use, which past a completed rename is the
            // renamed file - while context.FinalPath is still the original one.
            var cp = await _journal.GetAsync(matchGuid, ct);
            // Null when no checkpoint exists yet, as on a first pass. Otherwise it may name the
            // renamed file while context.FinalPath still holds the recorder's name.
            var checkpointedVideoPath = cp?.VideoPath;
            // The checkpoint is dropped only when it is non-empty, names a different path
            // (case-insensitively), is missing on disk, and FinalPath still exists. For example, a
            // checkpoint "alpha_map_mode_T1_job.mp4" that is absent beside a present
            // "rec_T1_job.mp4" becomes null, so the rename branch below recomputes the name and
            // moves the files again.
            if (!string.IsNullOrWhiteSpace(checkpointedVideoPath)
                && !string.Equals(checkpointedVideoPath, context.FinalPath, StringComparison.OrdinalIgnoreCase)
                && !_fileSystem.FileExists(checkpointedVideoPath)
                && _fileSystem.FileExists(context.FinalPath))
            {
                // A checkpoint outlived the file it named while the recording is still
                // at its original path: the rename never ran, so redo it instead of
                // finalizing under a name no file carries.
                _logger.LogWarning(
                    "[Saga] Checkpointed path {Checkpointed} is not on disk but the recording is still at {FinalPath} - the rename never ran, redoing it",
                    checkpointedVideoPath, context.FinalPath);
                checkpointedVideoPath = null;
            }

            // With no usable checkpoint the original FinalPath is used. The null-forgiving
            // operators rely on the whitespace checks just above.
            var videoPath = string.IsNullOrWhiteSpace(checkpointedVideoPath)
                ? context.FinalPath!
                : checkpointedVideoPath!;

            // The authoritative path is the checkpoint; the temp is the last resort.
            if (!_fileSystem.FileExists(videoPath))
            {
                // Replace swaps every occurrence of ".mp4"; for "rec_T1.mp4" the probe is
                // "rec_T1.partial.mp4". When only that temp file exists the result is a
                // non-retryable PartialOnly, and no rows or events are produced.
                var partial = videoPath.Replace(".mp4", ".partial.mp4");
                if (_fileSystem.FileExists(partial))
                {
                    _logger.LogWarning(
                        "[Saga] FinalPath not found but temp file exists. Final: {FinalPath}, Temp: {TempPath}",
                        videoPath, partial);
                    return FinalizationResult.Failed(
                        FinalizationFailureCode.PartialOnly, retryable: false,
                        detail: "Only partial file present: " + partial);
                }

                // Neither the final file nor its partial twin exists: FileMissing, also
                // non-retryable.
                _logger.LogError("[Saga] FinalPath does not exist: {Path}", videoPath);
                return FinalizationResult.Failed(
                    FinalizationFailureCode.FileMissing, retryable: false,
                    detail: "Neither final nor partial file found: " + videoPath);
            }

            // Recorder attribution comes from the journal row: the LocalUser that
            // recorded the match. The current profile is only used on the legacy
            // path for a checkpoint that predates OwnerLocalUserId.
            int? recordedBy = cp?.OwnerLocalUserId;
            LocalUser? localUser;
            // When the journal recorded an owner, that exact row must exist. There is no fallback
            // to the current profile, so a deleted user fails the match with NoLocalUser instead
            // of attributing it to whoever is signed in.
            if (recordedBy is { } explicitUserId)
            {
                localUser = await dbContext.Users.FirstOrDefaultAsync(u => u.Id == explicitUserId, ct);
                if (localUser is null)
                {
                    _logger.LogError(
                        "[Saga] The LocalUser {LocalUserId} who recorded match {MatchId} is not in the database",
                        explicitUserId, context.MatchId);
                    return FinalizationResult.Failed(
                        FinalizationFailureCode.NoLocalUser, retryable: false,
                        detail: $"No LocalUser row {explicitUserId} (the user who recorded the match)");
                }
            }
            else
            {
                // Legacy branch: KeyOf builds a lookup key from the current user and the optional
                // identity context. A null key means nobody is signed in and ends finalization
                // with NoAuthUser before any file is moved.
                var userKey = CurrentLocalUser.KeyOf(_currentUser.CurrentUser, _identity);
                if (userKey is null)
                {
                    _logger.LogError("[Saga] No authenticated user, cannot persist match {MatchId}", context.MatchId);
                    return FinalizationResult.Failed(
                        FinalizationFailureCode.NoAuthUser, retryable: false,
                        detail: "No authenticated user at finalize time");
                }

                // Pre-OwnerLocalUserId checkpoint (upgrade path). Current profile only,
                // so a wrong profile here yields "LocalUser not found", never a mis-attribution.
                localUser = await CurrentLocalUser.WhereKey(dbContext.Users, userKey)
                    .FirstOrDefaultAsync(ct);
                if (localUser is null)
                {
                    _logger.LogError("[Saga] LocalUser not found for {Who}", userKey);
                    return FinalizationResult.Failed(
                        FinalizationFailureCode.NoLocalUser, retryable: false,
                        detail: $"No LocalUser row for {userKey}");
                }
            }

            // FACTS: frozen FactsAtStop first, SealAndGetFacts() second, otherwise
            // null per field - never synthetic Unknown/0 values.
            string? game, mapName, gameMode, modeId, modeVariant;
            // Every local below is assigned by whichever branch runs, which is why none has an
            // initializer. A null fact is stored as null in LocalMatch, except durationMs, which
            // falls back to the measured video length.
            string? matchResult, lobbyType, externalMatchId, privateGameCode;
            string? inputType, controllerName;
            int? teamScore, opposingTeamScore, lobbyBots;
            bool? endedByHost;
            int? durationMs, startingSR, endingSR;
            // Per-match score telemetry, captured together with the facts above.
            ScoreTimeline? scoreTimeline;

            // FactsAtStop and the seal expose the same facts, except that the seal names the
            // ratings StartingSkillRating and EndingSkillRating. Both branches must assign every
            // local, so a new fact needs a line in each.
            if (context.FactsAtStop is not null)
            {
                // IMMUTABLE snapshot from RecordingStopped - no re-seal race
                game = context.FactsAtStop.Game;
                mapName = context.FactsAtStop.MapName;
                gameMode = context.FactsAtStop.GameMode;
                modeId = context.FactsAtStop.ModeId;
                modeVariant = context.FactsAtStop.ModeVariant;
                privateGameCode = context.FactsAtStop.PrivateGameCode;
                endedByHost = context.FactsAtStop.EndedByHost;
                lobbyBots = context.FactsAtStop.LobbyBots;
                matchResult = context.FactsAtStop.MatchResult;
                teamScore = context.FactsAtStop.TeamScore;
                opposingTeamScore = context.FactsAtStop.OpposingTeamScore;
                lobbyType = context.FactsAtStop.LobbyType;
                externalMatchId = context.FactsAtStop.ExternalMatchId;
                inputType = context.FactsAtStop.InputType;
                controllerName = context.FactsAtStop.ControllerName;
                durationMs = context.FactsAtStop.DurationMs;
                scoreTimeline = context.FactsAtStop.ScoreTimeline;
                startingSR = context.FactsAtStop.StartingSR;
                endingSR = context.FactsAtStop.EndingSR;

                _logger.LogInformation(
                    "[Saga] Using FactsAtStop (immutable): Game={Game}, Map={Map}, Mode={Mode}, Result={Result}, Score={TeamScore}-{OppScore}, ExternalMatchId={ExternalMatchId}, InputType={InputType}, Controller={ControllerName}, DurationMs={DurationMs}",
                    game ?? "unknown",
                    mapName ?? "unknown",
                    gameMode ?? "unknown",
                    matchResult ?? "unknown",
                    teamScore?.ToString() ?? "?",
                    opposingTeamScore?.ToString() ?? "?",
                    externalMatchId ?? "null",
                    inputType ?? "null",
                    controllerName ?? "null",
                    durationMs?.ToString() ?? "null");

                _logger.LogInformation(
                    "[DEBUG] Extracted from FactsAtStop: InputType={InputType}, ControllerName={ControllerName}, DurationMs={DurationMs}",
                    inputType ?? "NULL", controllerName ?? "NULL", durationMs?.ToString() ?? "NULL");
            }
            else
            {
                // LAST-RESORT fallback: seal the match state now. Anything the seal
                // cannot provide stays null - never synthetic values.
                var seal = _matchStateManager.SealAndGetFacts(
                    context.MatchId,
                    _clock.UtcNow.Ticks,
                    TimeSpan.TicksPerSecond);
                // SealAndGetFacts receives the current clock time in ticks and
                // TimeSpan.TicksPerSecond. A null seal turns every fact below into null through ?.
                // instead of throwing.
                game = seal?.Game;
                mapName = seal?.MapName;
                gameMode = seal?.GameMode;
                modeId = seal?.ModeId;
                modeVariant = seal?.ModeVariant;
                privateGameCode = seal?.PrivateGameCode;
                endedByHost = seal?.EndedByHost;
                lobbyBots = seal?.LobbyBots;
                matchResult = seal?.MatchResult;
                teamScore = seal?.TeamScore;
                opposingTeamScore = seal?.OpposingTeamScore;
                lobbyType = seal?.LobbyType;
                externalMatchId = seal?.ExternalMatchId;
                inputType = seal?.InputType;
                controllerName = seal?.ControllerName;
                durationMs = seal?.DurationMs;
                scoreTimeline = seal?.ScoreTimeline;
                startingSR = seal?.StartingSkillRating;
                endingSR = seal?.EndingSkillRating;

                // Logged as a warning because this path runs only when no snapshot was frozen at
                // stop.
                _logger.LogWarning(
                    "[Saga] FactsAtStop null, using SealAndGetFacts() fallback: Game={Game}, Map={Map}, Mode={Mode}, Result={Result}, Score={TeamScore}-{OppScore}, ExternalMatchId={ExternalMatchId}, InputType={InputType}, Controller={ControllerName}, DurationMs={DurationMs}",
                    game ?? "unknown",
                    mapName ?? "unknown",
                    gameMode ?? "unknown",
                    matchResult ?? "unknown",
                    teamScore?.ToString() ?? "?",
                    opposingTeamScore?.ToString() ?? "?",
                    externalMatchId ?? "null",
                    inputType ?? "null",
                    controllerName ?? "null",
                    durationMs?.ToString() ?? "null");
            }

            // Idempotency check (using MatchId as unique key)
            var matchGuidQuery = matchGuid;
            // The lookup runs before any rename, manifest edit or event. A second pass for an
            // already persisted match therefore changes nothing on disk and publishes nothing, yet
            // still returns Completed so the caller treats the match as done.
            var existingMatch = await dbContext.Matches
                .FirstOrDefaultAsync(m => m.MatchGuid == matchGuidQuery, ct);

            if (existingMatch != null)
            {
                _logger.LogInformation(
                    "[Saga] Match {MatchId} already finalized (ID: {LocalMatchId}), skipping",
                    context.MatchId,
                    existingMatch.Id);

                return FinalizationResult.Completed();
            }

            // ===========================================
            // ENHANCED FILENAME GENERATION
            // Rename files from recorder temp names to app format with game/map/mode
            // ===========================================
            string finalVideoPath;

            {
                // A checkpointed path already names the renamed file; re-running the
                // rename here would target a source that is gone.
                if (!string.IsNullOrWhiteSpace(checkpointedVideoPath))
                {
                    // Resuming: the checkpoint already names the target video, so the name is not
                    // rebuilt from the facts a second time.
                    finalVideoPath = checkpointedVideoPath!;
                    // A rename may have died between its moves: finish moving any
                    // sidecar still carrying the original name.
                    if (!string.Equals(finalVideoPath, context.FinalPath, StringComparison.OrdinalIgnoreCase))
                    {
                        // Sidecars can only still sit under the original base name when the
                        // checkpoint and FinalPath differ. Equal paths mean the checkpoint
                        // recorded the unrenamed name, so there is nothing to finish.
                        CompleteInterruptedRename(context.FinalPath!, finalVideoPath);
                    }
                }
                else
                {
                    // The filename is built from the in-match identity (game, map, mode);
                    // display names come from the normalizer using the canonical game id.
                    var gameIdCanonical = GameIdCanonicalizer.Canonicalize(game ?? string.Empty);
                    // Map and mode display names come from the normalizer, keyed by the canonical
                    // game id. The game part of the file name is taken from the raw game fact and
                    // only passes through SanitizeFilenameComponent.
                    var mapDisplayName = await _metadataNormalizer.GetMapDisplayNameAsync(
                        gameIdCanonical,
                        mapName,
                        ct);
                    var modeDisplayName = await _metadataNormalizer.GetModeDisplayNameAsync(
                        gameIdCanonical,
                        gameMode,
                        modeVariant,
                        ct);

                    // BuildEnhancedFilename returns the original path unchanged when the name
                    // splits into fewer than three underscore parts, which makes renameNeeded
                    // false below.
                    var enhancedPath = BuildEnhancedFilename(
                        videoPath,
                        game,
                        mapDisplayName,
                        modeDisplayName);

                    // A rename is needed only when the target differs and is not already taken.
                    // RenameMatchFiles repeats both checks, so when this is false it returns
                    // videoPath without moving anything.
                    var renameNeeded = !string.Equals(videoPath, enhancedPath, StringComparison.Ordinal)
                        && !_fileSystem.FileExists(enhancedPath);
                    if (renameNeeded)
                    {
                        // Write-ahead checkpoint: it lands BEFORE the rename, so a crash
                        // between the moves is resumed under the target name.
                        await _journal.CheckpointVideoPathAsync(matchGuid, enhancedPath, ct);
                    }

                    // On success this returns enhancedPath. On any failed move it rolls back and
                    // returns videoPath, so finalVideoPath tells which name the files carry.
                    finalVideoPath = RenameMatchFiles(videoPath, enhancedPath);

                    // Checkpoint the name the files actually carry, unless the
                    // write-ahead checkpoint already holds it: after a rollback the
                    // journal must point back at the original file.
                    if (!renameNeeded || !string.Equals(finalVideoPath, enhancedPath, StringComparison.Ordinal))
                    {
                        await _journal.CheckpointVideoPathAsync(matchGuid, finalVideoPath, ct);
                    }
                }
            }

            // ===========================================
            // EXTRACT VIDEO METADATA (file size + duration)
            // ===========================================
            _logger.LogInformation("[Saga] Extracting video metadata from {Path}", finalVideoPath);

            // Size and stream duration are both read from the file under its final name. A null
            // size is fatal below, while a null or non-positive duration only triggers the
            // fallback.
            var fileSize = await _fileSystem.GetFileSizeAsync(finalVideoPath, ct);
            var duration100ns = await _fileSystem.GetVideoDuration100nsAsync(finalVideoPath, ct);

            _logger.LogInformation(
                "[Saga] Metadata extraction - Size: {Size} bytes, Duration: {Duration100ns} ticks",
                fileSize, duration100ns);

            if (fileSize == null)
            {
                _logger.LogError("[Saga] Failed to extract file size from {Path}", finalVideoPath);
                return FinalizationResult.Failed(
                    FinalizationFailureCode.MetadataExtractionFailed, retryable: false,
                    detail: "Failed to extract file size from " + finalVideoPath);
            }

            // Calculate DurationMs from 100ns ticks (authoritative video stream duration)
            // Falls back to recording duration if extraction failed
            int finalDurationMs;
            if (duration100ns.HasValue && duration100ns.Value > 0)
            {
                // Units of 100 ns divided by 10 000 give milliseconds, truncated; for example 1
                // 234 567 890 units become 123 456 ms.
                finalDurationMs = (int)(duration100ns.Value / 10000); // 100ns ticks → milliseconds
                _logger.LogInformation(
                    "[Saga] Calculated DurationMs: {DurationMs}ms from {Ticks} ticks",
                    finalDurationMs, duration100ns.Value);
            }
            else
            {
                // Used only when the probe returned null or a value of zero or less;
                // context.Duration is truncated to whole milliseconds.
                finalDurationMs = (int)context.Duration.TotalMilliseconds;
                _logger.LogWarning(
                    "[Saga] Video duration extraction failed (got {Duration100ns}), using recording duration: {DurationMs}ms",
                    duration100ns, finalDurationMs);
            }

            // ===========================================
            // CREATE LOCAL MATCH ENTITY (with complete metadata)
            // ===========================================
            var now = _clock.UtcNow.UtcDateTime;

            _logger.LogInformation(
                "[DEBUG] Creating LocalMatch with: InputType={InputType}, ControllerName={ControllerName}, DurationMs={DurationMs} (from state: {DurationMsFromState}, from video: {DurationMsFromVideo})",
                inputType ?? "NULL", controllerName ?? "NULL",
                durationMs ?? finalDurationMs, durationMs?.ToString() ?? "NULL", finalDurationMs);

            // Game, map, mode, result and lobby type are stored lower-cased, while ModeId,
            // ModeVariant, ExternalMatchId and PrivateGameCode are kept verbatim. DurationMs
            // prefers the fact and falls back to the measured length, whereas the raw file row
            // always gets the measured value. A missing StartTime becomes the finalize time.
            var localMatch = new LocalMatch
            {
                MatchGuid = matchGuid,
                LocalUserId = localUser.Id,
                StartTime = (context.StartTime ?? new DateTimeOffset(now)).UtcDateTime,
                Game = game?.ToLowerInvariant(),
                MapName = mapName?.ToLowerInvariant(),
                GameMode = gameMode?.ToLowerInvariant(),
                ModeId = modeId,
                ModeVariant = modeVariant,
                PrivateGameCode = privateGameCode,
                EndedByHost = endedByHost,
                LobbyBots = lobbyBots,
                MatchResult = matchResult?.ToLowerInvariant(),
                TeamScore = teamScore,
                OpposingTeamScore = opposingTeamScore,
                LobbyType = lobbyType?.ToLowerInvariant(),
                StartingSR = startingSR,
                EndingSR = endingSR,
                ExternalMatchId = externalMatchId,
                InputType = inputType,
                ControllerName = controllerName,
                DurationMs = durationMs ?? finalDurationMs,
                RecordingSettingsJson = context.RecordingSettingsJson,
                IsDataUploaded = false,
                IsRecordSynced = false,
                UpdatedAtUtc = now
            };

            // Rows are only tracked here. Nothing reaches the database until the single
            // SaveChangesAsync after the sidecars are added, so an exception before then leaves no
            // match rows, though file renames and manifest edits made so far stay on disk.
            dbContext.Matches.Add(localMatch);

            // Register video file
            var videoFile = new LocalMatchFile
            {
                MatchGuid = matchGuid,
                Role = "raw",
                LocalPath = finalVideoPath,
                SizeBytes = fileSize.Value,
                ChecksumSha256 = null,
                DurationMs = finalDurationMs,
                IsUploaded = false,
                CreatedAtUtc = now,
                UpdatedAtUtc = now
            };

            // The video row carries a null checksum, unlike sidecar rows, which get a SHA-256 in
            // AddSidecarFileIfExistsAsync.
            dbContext.MatchFiles.Add(videoFile);

            // ===========================================
            // DISCOVER AND REGISTER SIDECAR FILES
            // ===========================================
            var directory = Path.GetDirectoryName(finalVideoPath)!;
            // Sidecars follow the (possibly renamed) video's base name.
            var baseName = Path.GetFileNameWithoutExtension(finalVideoPath);

            // The expected sidecar names are built from the final directory and base name, so they
            // follow a completed rename. For example, "alpha_old-town_team-play_T1_job.mp4" gives
            // "alpha_old-town_team-play_T1_job_mic.m4a".
            var micFilePath = Path.Combine(directory, baseName + "_mic.m4a");
            var voiceFilePath = Path.Combine(directory, baseName + "_voice.m4a");
            var controllerFilePath = Path.Combine(directory, baseName + ".controller.json");
            var manifestFilePath = Path.Combine(directory, baseName + ".manifest.json");

            // Extract session metadata from video manifest
            long? firstFrameTimestampWgc = null;
            // Both time bases stay null unless the manifest holds a positive integer for them.
            // video_t0 later anchors match_end_offset_sec and the score telemetry; video_qpc
            // anchors the controller offset.
            long? videoT0 = null;
            string? manifestControllerFileName = null;

            if (_fileSystem.FileExists(manifestFilePath))
            {
                try
                {
                    // Read with File directly. A GetInt64 on a value that is not a 64-bit integer
                    // throws into the catch below, which keeps values already read, such as the
                    // controller file name.
                    var manifestJson = await File.ReadAllTextAsync(manifestFilePath, ct);
                    using var manifestDoc = JsonDocument.Parse(manifestJson);
                    var manifestRoot = manifestDoc.RootElement;

                    // The recorder's chosen controller file name, resolved against
                    // the files on disk below.
                    if (manifestRoot.TryGetProperty("controller", out var controller) &&
                        controller.ValueKind == JsonValueKind.Object &&
                        controller.TryGetProperty("path", out var controllerPath) &&
                        controllerPath.ValueKind == JsonValueKind.String)
                    {
                        manifestControllerFileName = controllerPath.GetString();
                    }

                    if (manifestRoot.TryGetProperty("main", out var mainProp))
                    {
                        // The video first-frame timestamp in QPC ticks.
                        if (mainProp.TryGetProperty("video_qpc", out var videoQpc) &&
                            videoQpc.ValueKind == JsonValueKind.Number &&
                            videoQpc.GetInt64() > 0)
                        {
                            firstFrameTimestampWgc = videoQpc.GetInt64();
                            _logger.LogInformation(
                                "[Saga] Video time base from manifest: video_qpc={VideoQpc}",
                                firstFrameTimestampWgc);
                        }

                        if (mainProp.TryGetProperty("video_t0", out var videoT0El) &&
                            videoT0El.ValueKind == JsonValueKind.Number &&
                            videoT0El.GetInt64() > 0)
                        {
                            videoT0 = videoT0El.GetInt64();
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "[Saga] Failed to read manifest {Path} - video time base lost for match {MatchGuid}", manifestFilePath, matchGuid);
                }

                // Logged separately so that a manifest which parsed but lacked video_qpc still
                // shows up as an alignment loss. The match is persisted either way.
                if (firstFrameTimestampWgc == null)
                {
                    _logger.LogError("[Saga] Manifest {Path} carries no main.video_qpc - video<->telemetry alignment impossible for match {MatchGuid}", manifestFilePath, matchGuid);
                }
            }
            else
            {
                // A missing manifest does not stop finalization; it only leaves every time-based
                // field null and skips the manifest edits below.
                _logger.LogError("[Saga] No manifest at {Path} - video time base unrecorded for match {MatchGuid}", manifestFilePath, matchGuid);
            }

            // Set video timing metadata
            localMatch.FirstFrameTimestampWgc = firstFrameTimestampWgc;

            // The manifest's controller file wins when it exists on disk; otherwise
            // the canonical name is used, or its .gz twin if only that exists.
            var inputFilePath = ResolveInputSidecarPath(
                directory,
                controllerFilePath,
                manifestControllerFileName,
                _fileSystem.FileExists);
            // A missing plain file with a present ".gz" twin switches to the compressed name. For
            // example, an absent "x.controller.json" beside a present "x.controller.json.gz" makes
            // inputFilePath the .gz.
            if (!_fileSystem.FileExists(inputFilePath) && _fileSystem.FileExists(inputFilePath + ".gz"))
            {
                inputFilePath += ".gz";
            }

            // Manifest paths follow the files actually on disk (renamed video,
            // resolved controller sidecar).
            if (_fileSystem.FileExists(manifestFilePath))
            {
                // First of up to two path rewrites. This one points main, mic and voice at the
                // final base name and the controller entry at the resolved input file; a second
                // one repeats it if gzip changes the controller name.
                await RewriteManifestPathsAsync(
                    manifestFilePath,
                    finalVideoPath,
                    ct,
                    Path.GetFileName(inputFilePath));
            }

            // match_end_offset_sec -> match end relative to video_t0, in seconds.
            var matchEnded = context.FactsAtStop?.MatchEndedAtUtc;
            // videoT0 is subtracted from DateTimeOffset.UtcTicks and divided by 10 000 000, so it
            // is treated as being on the same 100 ns tick scale. For example, a difference of 123
            // 456 789 gives 12.3456789 s, stored as 12.346. Nothing is written when FactsAtStop is
            // null, so the seal fallback path never records this offset.
            if (matchEnded is not null && videoT0 is { } videoT0Source && videoT0Source > 0)
            {
                var endOffsetSec = (matchEnded.Value.UtcTicks - videoT0Source) / 1e7;
                if (endOffsetSec < 0)
                {
                    // Offsets are signed; a negative value is recorded as-is.
                    _logger.LogWarning(
                        "[Saga] Negative match_end_offset_sec ({OffsetSec:F3}) for match {MatchGuid} - recording as-is",
                        endOffsetSec, matchGuid);
                }

                // videoT0 can only come from a parsed manifest, so the file existed moments ago. A
                // failure inside the append is logged there and not rethrown.
                await AppendManifestMainOffsetAsync(manifestFilePath, "match_end_offset_sec", endOffsetSec, ct);
            }
            else if (_fileSystem.FileExists(manifestFilePath))
            {
                _logger.LogWarning(
                    "[Saga] No match-end boundary for match {MatchGuid} (MatchEndedAtUtc={EndedAt}, video_t0={VideoT0}) - killcam frames not distinguishable",
                    matchGuid, matchEnded?.ToString("O") ?? "null", videoT0?.ToString() ?? "null");
            }

            // Embed the score-read timeline, but only when the manifest's video_t0
            // gives a base to align it to; without it the timeline is dropped.
            if (scoreTimeline is not null && videoT0 is { } t0ForTelemetry && t0ForTelemetry > 0)
            {
                // Compose receives the raw score timeline and the video_t0 base. A null result is
                // logged as too thin, and the match is then stored without TelemetryJson.
                var doc = MatchTelemetryComposer.Compose(scoreTimeline, t0ForTelemetry);
                if (doc is not null)
                {
                    localMatch.TelemetryJson = doc.Serialize();
                    _logger.LogInformation(
                        "[Saga] Score telemetry for match {MatchGuid}: kind={Kind}, points={Points}/side, marks={Marks}, start={StartMs}ms, end={EndMs}, joinedInProgress={Joined}",
                        matchGuid, doc.ScoreKind, doc.Series[0].Points.Count, doc.Marks.Count,
                        doc.MatchStartMs, doc.MatchEndMs?.ToString() ?? "null", doc.JoinedInProgress);

                    // When no terminal score was read, the last live read is used.
                    if (localMatch.TeamScore is null
                        && localMatch.OpposingTeamScore is null
                        && doc.MatchEndMs is not null
                        && scoreTimeline.Samples.Count > 0)
                    {
                        var lastLive = scoreTimeline.Samples[^1];
                        localMatch.TeamScore = lastLive.Team;
                        localMatch.OpposingTeamScore = lastLive.Opp;
                        _logger.LogInformation(
                            "[Saga] Terminal score missing - falling back to last live read {Team}-{Opp} for match {MatchGuid}",
                            lastLive.Team, lastLive.Opp, matchGuid);
                    }
                    // match_start_offset_sec -> match start marker, same manifest family
                    // as match_end_offset_sec.
                    if (_fileSystem.FileExists(manifestFilePath))
                    {
                        // MatchStartMs is converted to seconds, e.g. 45 250 ms becomes 45.25, and
                        // written beside match_end_offset_sec in the manifest's main object.
                        await AppendManifestMainOffsetAsync(
                            manifestFilePath,
                            "match_start_offset_sec",
                            doc.MatchStartMs / 1000.0,
                            ct);
                    }
                }
                else
                {
                    _logger.LogInformation(
                        "[Saga] Score telemetry for match {MatchGuid} too thin to store ({Samples} raw samples)",
                        matchGuid, scoreTimeline.Samples.Count);
                }
            }
            else if (scoreTimeline is not null)
            {
                _logger.LogWarning(
                    "[Saga] Score telemetry for match {MatchGuid} dropped - no video_t0 to align it to",
                    matchGuid);
            }

            // Game text language tag, written straight into the manifest.
            if (_fileSystem.FileExists(manifestFilePath)
                && _gameLanguage is { } gameLanguageSource
                && gameLanguageSource.GetForSession(context.SessionId.Value) is { } gameLanguage)
            {
                await SetManifestGameLanguageAsync(manifestFilePath, gameLanguage, ct);
            }

            // The input sidecar counts as usable and as format version 1 until its header says
            // otherwise. A sidecar whose metadata could not be read at all (a null result) is
            // therefore still registered but never gzipped.
            bool controllerSidecarUsable = true;
            var mf = 1;

            if (_fileSystem.FileExists(inputFilePath))
            {
                try
                {
                    var inputMetadata = await ExtractInputMetadataAsync(inputFilePath, ct);
                    // FormatVersion controls compression further down; a null result from the
                    // extractor keeps version 1.
                    mf = inputMetadata?.FormatVersion ?? 1;

                    // HeaderMissing is true only on the shared NoHeader instance. NoHeader also
                    // has HasControllerEvents false, so testing HeaderMissing first keeps a
                    // headerless file out of the empty-controller report.
                    if (inputMetadata is { HeaderMissing: true })
                    {
                        // No readable session_metadata header = an EMPTY capture.
                        controllerSidecarUsable = false;
                        _logger.LogWarning(
                            "[Saga] Input sidecar for match {MatchGuid} has no session_metadata header (empty or malformed) - not input telemetry, not registered. Path: {Path}",
                            matchGuid, inputFilePath);
                    }
                    else if (inputMetadata is { HasControllerEvents: false })
                    {
                        // Zero events: the sidecar is kept out of the database and out of gzip.
                        // ReportEmptyControllerSidecarAsync picks the severity from the input type
                        // and the measured finalDurationMs.
                        controllerSidecarUsable = false;
                        await ReportEmptyControllerSidecarAsync(
                            context, matchGuid, inputFilePath, inputMetadata,
                            inputType, finalDurationMs, ct);
                    }
                    else if (inputMetadata is not null)
                    {
                        // FirstFrameTimestamp only - InputType/ControllerName come
                        // from the facts, never from the sidecar.
                        localMatch.FirstFrameTimestampController = inputMetadata.FirstFrameTimestamp;

                        _logger.LogInformation(
                            "[Saga] Extracted controller FirstFrameTimestamp: {FirstFrame} (InputType/ControllerName already set from snapshot)",
                            inputMetadata.FirstFrameTimestamp);

                        // Calculate controller offset if all values are available
                        if (firstFrameTimestampWgc is { } videoQpcBaseForOffset
                            && inputMetadata.StartTicks.HasValue)
                        {
                            if (inputMetadata.SessionOriginQpc.HasValue)
                            {
                                // Use the frequency the sidecar was recorded with when present.
                                var frequency = inputMetadata.Frequency ?? Stopwatch.Frequency;

                                var controllerOffsetMs = ComputeControllerOffsetMs(
                                    inputMetadata.SessionOriginQpc.Value,
                                    inputMetadata.StartTicks.Value,
                                    videoQpcBaseForOffset,
                                    frequency);

                                _logger.LogInformation(
                                    "[Saga] Controller offset calculated: {OffsetMs:F2}ms (originQpc={OriginQpc}, startTicks={StartTicks}, video_qpc={VideoQpc}, freq={Freq})",
                                    controllerOffsetMs,
                                    inputMetadata.SessionOriginQpc.Value,
                                    inputMetadata.StartTicks.Value,
                                    videoQpcBaseForOffset,
                                    frequency);

                                // Append controller offset to session_metadata
                                await AppendControllerOffsetToMetadataAsync(inputFilePath, controllerOffsetMs, ct);
                            }
                            else
                            {
                                // Without sessionOriginQpc the session ticks and video_qpc
                                // are on different bases; no offset is computed.
                                _logger.LogWarning(
                                    "[Saga] Input header for match {MatchGuid} carries no sessionOriginQpc - controller offset not written (session ticks and video_qpc are on different bases)",
                                    matchGuid);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // ExtractInputMetadataAsync returns null instead of throwing, so this mostly
                    // catches failures in reporting the empty sidecar. Flags set before the
                    // exception still apply below.
                    _logger.LogWarning(ex, "[Saga] Failed to extract controller metadata from {Path}", inputFilePath);
                    // Continue finalization even if metadata extraction fails
                }
            }

            // Compress the usable sidecar at finalize. The manifest and DB point to
            // the .gz only once the compressed file exists; a gzip failure leaves the
            // plain file untouched. Only format_version >= 2 sidecars are compressed.
            if (controllerSidecarUsable && mf >= 2 && _fileSystem.FileExists(inputFilePath)
                && !inputFilePath.EndsWith(".gz", StringComparison.OrdinalIgnoreCase)
                && await CompressInputSidecarAsync(inputFilePath, ct) is { } inputGzPath)
            {
                // Reached only when the sidecar is usable, at format version 2 or above, present,
                // not yet a .gz, and the gzip succeeded. The gzip runs after the header patch
                // because a .gz sidecar cannot be patched. For example, "x.controller.json"
                // becomes "x.controller.json.gz" and the manifest is rewritten to match; a null
                // return keeps the plain path for both the manifest and the row.
                inputFilePath = inputGzPath;
                if (_fileSystem.FileExists(manifestFilePath))
                {
                    await RewriteManifestPathsAsync(
                        manifestFilePath,
                        finalVideoPath,
                        ct,
                        Path.GetFileName(inputFilePath));
                }
            }

            // Sidecars that don't exist at finalize are not registered.
            await AddSidecarFileIfExistsAsync(
                dbContext, matchGuid, micFilePath, "audio_mic", now, ct);
            // Each sidecar is checked for existence at this point, after renames and gzip, so the
            // stored paths are the ones on disk. Rows are added in the order mic, voice, input,
            // manifest.
            await AddSidecarFileIfExistsAsync(
                dbContext, matchGuid, voiceFilePath, "audio_voice", now, ct);
            // Input only when the sidecar carries usable telemetry.
            if (controllerSidecarUsable)
            {
                // The input row points at the .gz when compression succeeded, and otherwise at the
                // plain or manifest-resolved file.
                await AddSidecarFileIfExistsAsync(
                    dbContext, matchGuid, inputFilePath, "input", now, ct);
            }
            // Added last, after every manifest edit above, so its size and checksum reflect the
            // final contents.
            await AddSidecarFileIfExistsAsync(
                dbContext, matchGuid, manifestFilePath, "manifest", now, ct);

            // One save commits the match row and all file rows together. If it throws, the catch
            // below reports Unexpected, while the renames and file edits done above remain.
            await dbContext.SaveChangesAsync(ct);

            _logger.LogInformation(
                "[Saga] Match {MatchId} persisted to local database (ID: {LocalMatchId})",
                context.MatchId,
                localMatch.Id);

            // ===========================================
            // PARSE RESOLUTION AND FRAMERATE FROM SNAPSHOT
            // ===========================================
            var videoWidth = 1920;
            var videoHeight = 1080;
            var framerate = 60.0;

            if (!string.IsNullOrWhiteSpace(context.RecordingSettingsJson))
            {
                try
                {
                    using var doc = JsonDocument.Parse(context.RecordingSettingsJson);
                    var root = doc.RootElement;

                    // Snapshot stores labels such as "1080p", "1440p" or "4k".
                    var res = root.TryGetProperty("Resolution", out var resolutionProp)
                        && resolutionProp.ValueKind == JsonValueKind.String
                            ? resolutionProp.GetString()
                            : null;
                    // Labels are matched case-insensitively, so "4K" gives 3840×2160. "native" and
                    // unknown labels both keep 1920×1080 and differ only in log level.
                    if (!string.IsNullOrEmpty(res))
                    {
                        (int W, int H)? dims = res.ToLowerInvariant() switch
                        {
                            "720p" => (1280, 720),
                            "1080p" => (1920, 1080),
                            "1440p" => (2560, 1440),
                            "2160p" or "4k" => (3840, 2160),
                            _ => null,
                        };
                        if (dims is { } knownDims)
                        {
                            (videoWidth, videoHeight) = knownDims;
                        }
                        else if (string.Equals(res, "native", StringComparison.OrdinalIgnoreCase))
                        {
                            _logger.LogDebug(
                                "[Saga] Resolution 'native' - event carries nominal 1920x1080; exact dimensions live in the mp4");
                        }
                        else
                        {
                            _logger.LogWarning(
                                "[Saga] Unknown resolution label '{Resolution}' in snapshot - defaulting to 1920x1080",
                                res);
                        }
                    }
                    else
                    {
                        _logger.LogWarning(
                            "[Saga] Snapshot carries no Resolution - defaulting to 1920x1080");
                    }

                    if (root.TryGetProperty("Framerate", out var fpsProp)
                        && fpsProp.ValueKind == JsonValueKind.Number)
                    {
                        // GetDouble accepts any JSON number, so a fractional framerate passes
                        // through unchanged.
                        framerate = fpsProp.GetDouble();
                    }
                    else
                    {
                        _logger.LogWarning("[Saga] Snapshot carries no Framerate - defaulting to 60");
                    }
                }
                catch (Exception ex)
                {
                    // A malformed snapshot keeps whatever defaults were not already overwritten;
                    // nothing here fails finalization.
                    _logger.LogWarning(ex, "[Saga] Failed to parse RecordingSettingsJson, using defaults");
                }
            }

            // ===========================================
            // PUBLISH FINALIZATION EVENT
            // ===========================================
            await _eventBus.PublishAsync(new MatchFinalized(
                context.SessionId,
                context.MatchId,
                context.RecordingId,
                finalVideoPath,
                fileSize.Value,
                duration100ns ?? finalDurationMs * 10000L,
                VideoContainer.Mp4,
                VideoCodec.H264,
                AudioCodec.Aac,
                videoWidth,
                videoHeight,
                framerate,
                _clock.UtcNow,
                Guid.NewGuid(),
                1,
                context.MatchId.Value,
                null,
                null), ct);

            // The event above carries the probed duration in 100 ns units when present, and
            // otherwise the millisecond duration times 10 000. Only null triggers that fallback,
            // so a probed zero is passed as-is. Container and codecs are fixed values, not read
            // from the file.
            _logger.LogInformation("[Saga] MatchFinalized event published for {MatchId}", context.MatchId);

            // Published only AFTER the row save, which is idempotent on MatchGuid.
            await _eventBus.PublishAsync(new RecordingFinalized(
                context.SessionId,
                context.MatchId,
                context.RecordingId,
                finalVideoPath,
                _clock.UtcNow,
                Guid.NewGuid(),
                context.MatchId.Value,
                null), ct);

            // Both events go out only after the save. If publishing throws, the catch reports
            // Unexpected although the rows exist, and a later pass stops at the idempotency check
            // without publishing.
            _logger.LogInformation("[Saga] RecordingFinalized event published for {MatchId}", context.MatchId);

            result = FinalizationResult.Completed();
        }
        catch (Exception ex)
        {
            // Any exception in the body, including OperationCanceledException from ct, becomes a
            // non-retryable Unexpected result that carries only the message.
            _logger.LogError(ex, "[Saga] Failed to finalize match {MatchId}", context.MatchId);
            result = FinalizationResult.Failed(
                FinalizationFailureCode.Unexpected, retryable: false, detail: ex.Message);
        }

        return result;
    }

    /// <summary>Add a sidecar file row only if it exists on disk. Creating a DB row
    /// for a non-existent sidecar is a lie that gets uploaded as an error/placeholder.</summary>
    private async Task AddSidecarFileIfExistsAsync(
        LocalDbContext dbContext,
        Guid matchGuid,
        string sidecarPath,
        string role,
        DateTime now,
        CancellationToken ct)
    {
        // Missing sidecars are skipped silently at debug level; the caller relies on this instead
        // of checking existence itself.
        if (!_fileSystem.FileExists(sidecarPath))
        {
            _logger.LogDebug("[Saga] Sidecar file not found: {Path}", sidecarPath);
            return;
        }

        var fileSize = await _fileSystem.GetFileSizeAsync(sidecarPath, ct);
        // Size and checksum are both read before the null-size check, so when the size read fails
        // the computed checksum is discarded along with the row.
        var checksum = await _fileSystem.GetFileSha256Async(sidecarPath, ct);

        long? durationMs100ns = null;

        // Extract duration for video/audio files, including the .m4a mic/voice sidecars.
        var extension = Path.GetExtension(sidecarPath).ToLowerInvariant();
        // Only the last extension counts, so "x.controller.json.gz" is ".gz" and, like the
        // manifest, gets no duration; the mic and voice .m4a files are probed.
        if (extension == ".mp4" || extension == ".m4a" || extension == ".mkv" || extension == ".avi" || extension == ".mov" || extension == ".webm")
        {
            durationMs100ns = await _fileSystem.GetVideoDuration100nsAsync(sidecarPath, ct);
        }

        if (fileSize == null)
        {
            _logger.LogWarning("[Saga] Failed to get metadata for sidecar: {Path}", sidecarPath);
            return;
        }

        // Same 100 ns to millisecond truncation as the video, e.g. 605 000 000 units become 60 500
        // ms; null stays null.
        var durationMsInt = durationMs100ns.HasValue
            ? (int?)(durationMs100ns.Value / 10000)
            : null;

        var file = new LocalMatchFile
        {
            MatchGuid = matchGuid,
            Role = role,
            LocalPath = sidecarPath,
            SizeBytes = fileSize.Value,
            ChecksumSha256 = checksum,
            DurationMs = durationMsInt,
            IsUploaded = false,
            CreatedAtUtc = now,
            UpdatedAtUtc = now
        };

        dbContext.MatchFiles.Add(file);
        _logger.LogInformation("[Saga] Added sidecar file: {Role} ({Path})", role, sidecarPath);
    }

    /// <summary>
    /// Extract session_metadata.metadata from the input sidecar before finalization,
    /// plus firstFrameTimestamp, startTicks, sessionOriginQpc and frequency for alignment.
    ///
    /// Returns null when the sidecar could not be read or a body line failed to parse.
    /// An empty file, an unparsable first line, or a first line that is not a
    /// session_metadata header returns <see cref="InputMetadata.NoHeader"/>.
    /// </summary>
    private async Task<InputMetadata?> ExtractInputMetadataAsync(string inputPath, CancellationToken ct)
    {
        try
        {
            // OpenInputSidecarAsync handles gzip, so the same parsing reads plain and compressed
            // sidecars.
            await using var stream = await OpenInputSidecarAsync(inputPath, ct);
            using var reader = new StreamReader(stream);

            // StreamReader decodes as UTF-8 by default and strips the line terminator.
            var firstLine = await reader.ReadLineAsync(ct);

            if (string.IsNullOrWhiteSpace(firstLine))
            {
                return InputMetadata.NoHeader;
            }

            JsonDocument headerDoc;
            try
            {
                // A first line that is not valid JSON is an empty/aborted capture.
                headerDoc = JsonDocument.Parse(firstLine);
            }
            catch (JsonException)
            {
                _logger.LogWarning("[Saga] Input sidecar first line is not JSON: {Path}", inputPath);
                return InputMetadata.NoHeader;
            }

            using (headerDoc)
            {
                var headerRoot = headerDoc.RootElement;

                // The header must be an object whose type is exactly the string
                // "session_metadata"; case matters.
                if (headerRoot.ValueKind != JsonValueKind.Object ||
                    !headerRoot.TryGetProperty("type", out var typeProp) ||
                    typeProp.ValueKind != JsonValueKind.String ||
                    typeProp.GetString() != "session_metadata")
                {
                    _logger.LogWarning("[Saga] Input.json first line is not session_metadata");
                    return InputMetadata.NoHeader;
                }

                // A header without metadata is treated the same as no header, so the caller does
                // not register the sidecar.
                if (!headerRoot.TryGetProperty("metadata", out var metadataProp))
                {
                    return InputMetadata.NoHeader;
                }

                // Base metadata extraction
                string? inputType = null;
                string? controllerName = null;
                long? firstFrameTimestamp = null;
                long? startTicks = null;
                long? frequency = null;
                long? sessionOriginQpc = null;

                // GetString throws on a value that is not a string or null; that reaches the outer
                // catch and makes the result null.
                if (metadataProp.TryGetProperty("inputType", out var inputTypeProp))
                {
                    inputType = inputTypeProp.GetString();
                }

                if (metadataProp.TryGetProperty("controllerName", out var controllerNameProp))
                {
                    controllerName = controllerNameProp.GetString();
                }

                // Extract startTicks for controller offset calculation
                if (metadataProp.TryGetProperty("startTicks", out var startTicksProp) &&
                    startTicksProp.TryGetInt64(out var startTicksValue))
                {
                    startTicks = startTicksValue;
                }

                // Extract frequency for offset calculation (positive values only)
                if (metadataProp.TryGetProperty("frequency", out var frequencyProp) &&
                    frequencyProp.TryGetInt64(out var frequencyValue) &&
                    frequencyValue > 0)
                {
                    frequency = frequencyValue;
                }

                // Extract sessionOriginQpc for controller offset calculation
                if (metadataProp.TryGetProperty("sessionOriginQpc", out var originQpcProp) &&
                    originQpcProp.TryGetInt64(out var originQpcValue))
                {
                    sessionOriginQpc = originQpcValue;
                }

                // format_version from the header; sidecars without it count as version 1
                var formatVersion = headerRoot.TryGetProperty("format_version", out var fvProp)
                    && fvProp.TryGetInt32(out var fvValue) ? fvValue : 1;

                // Scan body lines until we reach the session summary or the first
                // event carrying ticks. Bounded to the first lines of the body.
                bool? hasEvents = null;
                long? summaryTotalEvents = null;

                // Every line read counts toward the cap, blank or typed ones included. A body with
                // more than 256 lines of other sections before the first event ends the scan with
                // hasEvents still null.
                for (var scanned = 0; scanned < MaxInputLinesScannedForFirstEvent; scanned++)
                {
                    var line = await reader.ReadLineAsync(ct);

                    if (line == null)
                    {
                        // End of file before any event or summary. For example, a header followed
                        // by nothing gives false, which the caller treats as an empty controller
                        // capture.
                        hasEvents ??= false;
                        break;
                    }

                    if (string.IsNullOrWhiteSpace(line))
                    {
                        continue;
                    }

                    // A malformed body line throws here; the outer catch then returns null, and
                    // the caller still registers the sidecar as usable.
                    using var eventDoc = JsonDocument.Parse(line);
                    var eventRoot = eventDoc.RootElement;

                    if (eventRoot.TryGetProperty("type", out var evType) &&
                        evType.ValueKind == JsonValueKind.String)
                    {
                        if (evType.GetString() == "session_summary")
                        {
                            if (eventRoot.TryGetProperty("totalEvents", out var te) &&
                                te.TryGetInt64(out var teVal))
                            {
                                summaryTotalEvents = teVal;
                            }
                            // A summary decides on its own: totalEvents 0, a negative value or a
                            // missing count gives false, while 12 gives true. No first-event ticks
                            // are read after it.
                            hasEvents = summaryTotalEvents is > 0;
                            break;
                        }
                        // Typed lines other than the summary are skipped; only untyped lines can
                        // be events.
                        continue; // other section - keep scanning
                    }

                    // The first untyped line with integer ticks is the first event. For example,
                    // {"ticks":5000} gives FirstFrameTimestamp 5000 and hasEvents true.
                    if (eventRoot.TryGetProperty("ticks", out var ticksElement) &&
                        ticksElement.TryGetInt64(out var ticksValue))
                    {
                        firstFrameTimestamp = ticksValue;
                        hasEvents = true;
                        break;
                    }
                }

                // hasEvents is null only when the cap was hit with no event or summary; that case
                // is treated as having events.
                return new InputMetadata(
                    inputType, controllerName, firstFrameTimestamp,
                    startTicks, frequency, sessionOriginQpc,
                    HasControllerEvents: hasEvents ?? true,
                    SummaryTotalEvents: summaryTotalEvents,
                    FormatVersion: formatVersion);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[Saga] Failed to parse input.json: {Path}", inputPath);
            return null;
        }
    }

    /// <summary>
    /// Writes <paramref name="key"/> (rounded to milliseconds) into the manifest's
    /// <c>main</c> object through a temp file. Failures are logged and swallowed.
    /// </summary>
    private async Task AppendManifestMainOffsetAsync(
        string manifestPath,
        string key,
        double offsetSec,
        CancellationToken ct)
    {
        try
        {
            // Parsed as a mutable node tree so the other manifest keys survive the rewrite
            // untouched.
            var root = System.Text.Json.Nodes.JsonNode.Parse(await File.ReadAllTextAsync(manifestPath, ct));
            if (root?["main"] is not System.Text.Json.Nodes.JsonObject main)
            {
                _logger.LogWarning("[Saga] Manifest {Path} has no 'main' object - cannot record {Key}", manifestPath, key);
                return;
            }

            // Rounded to three decimals, i.e. milliseconds; 12.3456789 is stored as 12.346. An
            // existing key of the same name is overwritten.
            main[key] = Math.Round(offsetSec, 3);

            // Written to a temp file first and then moved over the manifest, so readers see either
            // the old or the new file and never a half-written one.
            var tempPath = manifestPath + ".tmp";
            try
            {
                await File.WriteAllTextAsync(tempPath, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }), ct);
                File.Move(tempPath, manifestPath, overwrite: true);
            }
            finally
            {
                // After a successful move the temp file is gone. This only removes a temp file
                // left behind by a failed write or move.
                if (File.Exists(tempPath))
                {
                    try { File.Delete(tempPath); } catch { }
                }
            }
            _logger.LogInformation(
                "[Saga] Recorded {Key}={OffsetSec:F3} in manifest {Path}",
                key, offsetSec, manifestPath);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[Saga] Failed to record {Key} in manifest {Path}", key, manifestPath);
        }
    }

    /// <summary>
    /// Reads the first line of <paramref name="stream"/> as raw UTF-8 bytes (a trailing
    /// carriage return stripped) plus how many bytes the stream consumed to produce it,
    /// including the newline. Keeping raw bytes avoids decoding a multi-byte character
    /// split across read chunks.
    /// </summary>
    internal static async Task<(byte[] Line, long Consumed)> ReadFirstLineBytesAsync(
        Stream stream, CancellationToken ct)
    {
        // Collects the line across chunks. consumed counts only full chunks that held no newline;
        // the final chunk adds the newline index plus one.
        using var buffer = new MemoryStream();
        var chunk = new byte[4096];
        long consumed = 0;
        while (true)
        {
            var read = await stream.ReadAsync(chunk, 0, chunk.Length, ct);
            if (read <= 0)
            {
                // At end of stream with no newline, the whole content is the line and Consumed
                // equals the total bytes read.
                return (StripCarriageReturn(buffer.ToArray()), consumed);
            }

            // For example, a first chunk of 4096 bytes without a newline and a second with '\n' at
            // index 3 give Consumed 4096 + 4 = 4100, and Line holds 4099 bytes.
            var newline = Array.IndexOf(chunk, (byte)'\n', 0, read);
            if (newline >= 0)
            {
                buffer.Write(chunk, 0, newline);
                return (StripCarriageReturn(buffer.ToArray()), consumed + newline + 1);
            }

            buffer.Write(chunk, 0, read);
            consumed += read;
        }
    }

    /// <summary>
    /// Removes at most one trailing '\r'; an empty array is returned as-is, and the range operator
    /// returns a copy.
    /// </summary>
    internal static byte[] StripCarriageReturn(byte[] line)
    {
        if (line.Length == 0 || line[^1] != (byte)'\r')
        {
            return line;
        }

        return line[..^1];
    }

    /// <summary>
    /// Opens the input sidecar for sequential reading, transparently decompressing
    /// it when its first bytes are a gzip header.
    /// </summary>
    internal static async Task<Stream> OpenInputSidecarAsync(string path, CancellationToken ct)
    {
        // A ".gz" name is not a format guarantee: the first bytes decide.
        var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, useAsync: true);
        try
        {
            // Reads until two bytes arrive or the file ends, because a single ReadAsync may return
            // fewer bytes than asked. An empty or one-byte file yields a shorter span for the gzip
            // check.
            var head = new byte[2];
            var read = 0;
            while (read < head.Length)
            {
                var n = await file.ReadAsync(head.AsMemory(read), ct);
                if (n == 0) break;
                read += n;
            }

            // Rewinds so that either returned stream starts at byte 0. The caller owns the result;
            // disposing the GZipStream also disposes the FileStream beneath it.
            file.Position = 0;
            return InputSidecarFormat.IsGzip(head.AsSpan(0, read))
                ? new GZipStream(file, CompressionMode.Decompress)
                : file;
        }
        catch
        {
            // If the probe fails, the file handle is released before rethrowing, since no caller
            // will receive it.
            await file.DisposeAsync();
            throw;
        }
    }

    /// <summary>
    /// Gzip the plain sidecar next to itself and delete the original.
    /// Returns the .gz path, or null on any failure (partial .gz removed,
    /// plain file untouched, log-and-continue).
    /// </summary>
    private async Task<string?> CompressInputSidecarAsync(string plainPath, CancellationToken ct)
    {
        var gzipPath = plainPath + ".gz";
        var tempPath = gzipPath + ".tmp";
        try
        {
            // Captured before compression because the plain file is deleted on success.
            var plainBytes = new FileInfo(plainPath).Length;
            // The nested using blocks close the gzip stream, writing its trailer, before the temp
            // file is moved.
            await using (var source = new FileStream(plainPath, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true))
            await using (var target = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true))
            await using (var gzip = new GZipStream(target, CompressionLevel.Optimal))
            {
                await source.CopyToAsync(gzip, ct);
            }

            // Overwrites any .gz left from an earlier pass, then removes the plain file so that
            // only one copy remains.
            File.Move(tempPath, gzipPath, overwrite: true);
            File.Delete(plainPath);
            _logger.LogInformation(
                "[Saga] Input sidecar gzipped: {Path} ({Plain} -> {Gzip} bytes)",
                gzipPath, plainBytes, new FileInfo(gzipPath).Length);
            return gzipPath;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "[Saga] Failed to gzip the input sidecar {Path} - uploading it uncompressed",
                plainPath);
            try
            {
                // Only the temp file is removed; the plain sidecar is left for upload.
                if (File.Exists(tempPath)) File.Delete(tempPath);
            }
            catch
            {
                // best-effort temp cleanup
            }

            return null;
        }
    }

    /// <summary>
    /// Append controller offset to input.json session_metadata.
    /// </summary>
    private async Task AppendControllerOffsetToMetadataAsync(string inputPath, double offsetMs, CancellationToken ct)
    {
        // A gzipped sidecar cannot be patched in place.
        if (inputPath.EndsWith(".gz", StringComparison.OrdinalIgnoreCase))
        {
            // Patching requires rewriting the first line in place, which a compressed stream does
            // not allow.
            _logger.LogDebug("[Saga] Input sidecar {Path} is already finalized (gzip) - offset not re-applied", inputPath);
            return;
        }
        try
        {
            // 1. Get the original first line bytes and the total byte length of that line
            string? firstLine = null;
            long originalFirstLineBytesLength = 0;
            await using (var readStream = new FileStream(inputPath, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, useAsync: true))
            {
                // Consumed includes the newline and any carriage return, which is what the padding
                // below must fill exactly.
                var rawLine = await ReadFirstLineBytesAsync(readStream, ct);
                var lineBytes = rawLine.Line;
                originalFirstLineBytesLength = rawLine.Consumed;
                firstLine = lineBytes.Length == 0 ? null : Encoding.UTF8.GetString(lineBytes);
            }

            if (string.IsNullOrWhiteSpace(firstLine))
            {
                _logger.LogWarning("[Saga] Input file is empty or first line is blank: {Path}", inputPath);
                return;
            }

            // 2. Parse and rebuild JSON document with controllerOffsetMs appended
            using var doc = JsonDocument.Parse(firstLine);
            var root = doc.RootElement;

            // A header without type, or with a different type, is left unpatched; GetString throws
            // if type is not a string, and the catch logs it.
            if (!root.TryGetProperty("type", out var typeProp) || typeProp.GetString() != "session_metadata")
            {
                _logger.LogWarning("[Saga] First line is not session_metadata, cannot append offset");
                return;
            }

            // 3. Serialize JSON to memory stream
            using var stream = new MemoryStream();
            using (var writer = new Utf8JsonWriter(stream))
            {
                // Rebuilt so that type comes first, the other root properties follow verbatim, and
                // metadata is rewritten last with controllerOffsetMs as its final field.
                writer.WriteStartObject(); // Root
                writer.WriteString("type", "session_metadata");

                // Copy root properties (except type and metadata)
                foreach (var prop in root.EnumerateObject())
                {
                    if (prop.Name == "type" || prop.Name == "metadata") continue;
                    prop.WriteTo(writer);
                }

                // Write metadata section
                writer.WritePropertyName("metadata");
                writer.WriteStartObject();
                if (root.TryGetProperty("metadata", out var meta))
                {
                    foreach (var metaProp in meta.EnumerateObject())
                    {
                        // Skipping an existing value makes a rerun replace the offset instead of
                        // duplicating the key.
                        if (metaProp.Name == "controllerOffsetMs") continue; // overwrite if exists
                        metaProp.WriteTo(writer);
                    }
                }

                // Append our computed controller offset
                writer.WriteNumber("controllerOffsetMs", Math.Round(offsetMs, 2));
                writer.WriteEndObject();

                writer.WriteEndObject(); // Close Root
            }

            // 4. Pad and format with newline
            var newFirstLineBytes = stream.ToArray();
            // For example, an original line of 199 bytes plus '\n' (200 consumed) and new JSON of
            // 180 bytes: 181 ≤ 200, so 180 JSON bytes, 19 spaces and '\n' fill exactly 200 and no
            // later byte moves.
            if (newFirstLineBytes.Length + 1 <= originalFirstLineBytesLength)
            {
                var padded = new byte[originalFirstLineBytesLength];
                newFirstLineBytes.CopyTo(padded, 0);
                // Pad with spaces before the newline to maintain exact offsets
                padded.AsSpan(newFirstLineBytes.Length, (int)originalFirstLineBytesLength - 1 - newFirstLineBytes.Length).Fill((byte)' ');
                padded[^1] = (byte)'\n';
                newFirstLineBytes = padded;
            }
            else
            {
                // File will grow slightly; re-write entire contents below
                var grown = new byte[newFirstLineBytes.Length + 1];
                newFirstLineBytes.CopyTo(grown, 0);
                grown[^1] = (byte)'\n';
                newFirstLineBytes = grown;
            }

            // 5. Write back to file
            await using (var writeStream = new FileStream(inputPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None, 4096, useAsync: true))
            {
                // Equal length is the padded case and needs only an overwrite from offset 0.
                if (newFirstLineBytes.Length != originalFirstLineBytesLength)
                {
                    // Size changed - rewrite entire file with new first line
                    var restLength = writeStream.Length - originalFirstLineBytesLength;
                    if (restLength > 0)
                    {
                        var restOfFile = new byte[restLength];
                        writeStream.Position = originalFirstLineBytesLength;
                        int totalRead = 0;
                        while (totalRead < restLength)
                        {
                            int read = await writeStream.ReadAsync(restOfFile, totalRead, (int)(restLength - totalRead), ct);
                            if (read <= 0) break;
                            totalRead += read;
                        }

                        writeStream.Position = 0;
                        await writeStream.WriteAsync(newFirstLineBytes, 0, newFirstLineBytes.Length, ct);
                        await writeStream.WriteAsync(restOfFile, 0, restOfFile.Length, ct);
                        // Truncates to the new length so that no stale tail remains.
                        writeStream.SetLength(newFirstLineBytes.Length + restOfFile.Length);
                    }
                    else
                    {
                        writeStream.Position = 0;
                        await writeStream.WriteAsync(newFirstLineBytes, 0, newFirstLineBytes.Length, ct);
                        // With no body at all, the file becomes just the new header line.
                        writeStream.SetLength(newFirstLineBytes.Length);
                    }
                }
                else
                {
                    // Same size - perfect in-place overwrite
                    writeStream.Position = 0;
                    await writeStream.WriteAsync(newFirstLineBytes, 0, newFirstLineBytes.Length, ct);
                }

                await writeStream.FlushAsync(ct);
                _logger.LogInformation("[Saga] Successfully appended controller offset to {Path}", inputPath);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[Saga] Failed to append controller offset to {Path}", inputPath);
        }
    }

    private string RenameMatchFiles(string originalPath, string enhancedPath)
    {
        // An ordinal comparison; paths differing only in case still go through the moves.
        if (originalPath == enhancedPath)
        {
            _logger.LogDebug("[Saga] Original and enhanced paths are identical, skipping rename");
            return originalPath;
        }

        // An existing target is never replaced; the files keep their original names.
        if (_fileSystem.FileExists(enhancedPath))
        {
            _logger.LogWarning("[Saga] Enhanced path already exists, skipping rename: {EnhancedPath}",
                enhancedPath);
            return originalPath;
        }

        // Track successful renames for rollback (oldPath, newPath)
        var successfulRenames = new List<(string OldPath, string NewPath)>();

        try
        {
            var originalDirectory = Path.GetDirectoryName(originalPath)!;
            var originalBaseName = Path.GetFileNameWithoutExtension(originalPath);
            var enhancedBaseName = Path.GetFileNameWithoutExtension(enhancedPath);

            // Rename main video + every known sidecar.
            foreach (var (oldFileName, newFileName) in new[] { ("", "") }.Concat(
                SidecarSuffixes.Select(suffix => (suffix, suffix))))
            {
                // The empty entry stands for the video itself, moved to enhancedPath; each suffix
                // maps the original base name to the enhanced one in the same directory.
                var oldFile = oldFileName == "" ? originalPath : Path.Combine(originalDirectory, originalBaseName + oldFileName);
                var newFile = newFileName == "" ? enhancedPath : Path.Combine(originalDirectory, enhancedBaseName + newFileName);

                if (_fileSystem.FileExists(oldFile))
                {
                    // overwrite: false makes a taken target throw, which triggers the rollback
                    // below.
                    File.Move(oldFile, newFile, overwrite: false); // Don't overwrite existing files
                    successfulRenames.Add((oldFile, newFile));
                    _logger.LogInformation("[Saga] Renamed: {Old} -> {New}",
                        Path.GetFileName(oldFile), Path.GetFileName(newFile));
                }
            }

            _logger.LogInformation("[Saga] Successfully renamed {Count} files to enhanced format",
                successfulRenames.Count);
            return enhancedPath;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[Saga] Failed to rename files, rolling back {Count} successful renames",
                successfulRenames.Count);

            // Rollback successful renames
            foreach (var (oldPath, newPath) in successfulRenames)
            {
                try
                {
                    if (_fileSystem.FileExists(newPath))
                    {
                        File.Move(newPath, oldPath, overwrite: false);
                        _logger.LogDebug("[Saga] Rolled back: {New} -> {Old}",
                            Path.GetFileName(newPath), Path.GetFileName(oldPath));
                    }
                }
                catch (Exception rollbackEx)
                {
                    _logger.LogError(rollbackEx,
                        "[Saga] CRITICAL: Rollback failed for {NewPath}", newPath);
                }
            }

            // Return original path
            return originalPath;
        }
    }

    /// <summary>
    /// Finishes a rename that died between its moves. <c>RenameMatchFiles</c>
    /// moves the video first and then each sidecar; a crash in the gap leaves one
    /// partition under two names. Any <c>{originalBase}{suffix}</c> still on disk moves
    /// to its target name. Existing targets are never overwritten.
    /// </summary>
    private void CompleteInterruptedRename(string originalPath, string renamedPath)
    {
        // Only same-directory renames are completed, matching how RenameMatchFiles builds its
        // targets.
        var directory = Path.GetDirectoryName(originalPath);
        if (directory is null
            || !string.Equals(directory, Path.GetDirectoryName(renamedPath), StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        var originalBaseName = Path.GetFileNameWithoutExtension(originalPath);
        var renamedBaseName = Path.GetFileNameWithoutExtension(renamedPath);
        foreach (var suffix in SidecarSuffixes)
        {
            var stale = Path.Combine(directory, originalBaseName + suffix);
            var target = Path.Combine(directory, renamedBaseName + suffix);
            // A sidecar is moved only when the stale name exists and its target does not, so
            // reruns and fully finished renames do nothing.
            if (!_fileSystem.FileExists(stale) || _fileSystem.FileExists(target))
            {
                continue;
            }

            try
            {
                // Each failure is logged and skipped, so one stuck sidecar does not block the
                // others or finalization.
                File.Move(stale, target, overwrite: false);
                _logger.LogWarning(
                    "[Saga] Finished an interrupted rename: {Old} -> {New}",
                    Path.GetFileName(stale), Path.GetFileName(target));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[Saga] Could not finish the interrupted rename of {Path}", stale);
            }
        }
    }

    /// <summary>
    /// Build enhanced filename with game_map_gamemode prefix.
    /// Original format: {prefix}_{timestamp}_{rest}
    /// Enhanced format: {game}_{mapName}_{gameMode}_{timestamp}_{rest}
    /// </summary>
    private string BuildEnhancedFilename(string originalPath, string? game, string? mapName, string? gameMode)
    {
        var directory = Path.GetDirectoryName(originalPath)!;
        var extension = Path.GetExtension(originalPath);
        var originalFilename = Path.GetFileNameWithoutExtension(originalPath);

        // Parse original format: {prefix}_{timestamp}_{rest}
        var parts = originalFilename.Split('_');
        // For example, "rec.mp4" or "rec_T1.mp4" has fewer than three parts and keeps its name.
        if (parts.Length < 3)
        {
            _logger.LogWarning("[Saga] Cannot parse original filename format: {Filename}, keeping original",
                originalFilename);
            return originalPath;
        }

        // The second part is kept as the timestamp and everything after it is rejoined.
        // "rec_T1_job_7.mp4" gives timestamp "T1" and "job_7", and with game "Alpha", map "Old
        // Town" and mode "Team Play" the result is "alpha_old-town_team-play_T1_job_7.mp4".
        var timestamp = parts[1];
        var jobId = string.Join("_", parts.Skip(2));

        // Build enhanced filename with game_map_gamemode prefix
        var gameLower = SanitizeFilenameComponent(game ?? "unknown");
        var mapNameLower = SanitizeFilenameComponent(mapName ?? "unknown");
        var gameModeLower = SanitizeFilenameComponent(gameMode ?? "unknown");

        var enhancedFilename = $"{gameLower}_{mapNameLower}_{gameModeLower}_{timestamp}_{jobId}{extension}";
        var enhancedPath = Path.Combine(directory, enhancedFilename);

        _logger.LogInformation("[Saga] Enhanced filename: {Original} -> {Enhanced}",
            Path.GetFileName(originalPath), Path.GetFileName(enhancedPath));

        return enhancedPath;
    }

    /// <summary>
    /// Lower-cases a filename component, replacing invalid characters and spaces
    /// with dashes and collapsing repeated dashes.
    /// </summary>
    private string SanitizeFilenameComponent(string component)
    {
        if (string.IsNullOrWhiteSpace(component))
        {
            return "unknown";
        }

        var sanitized = component;
        // Each invalid file-name character becomes a dash before spaces are handled, so "A / B"
        // becomes "A - B".
        foreach (var invalid in Path.GetInvalidFileNameChars())
        {
            sanitized = sanitized.Replace(invalid, '-');
        }

        sanitized = sanitized.Replace(' ', '-').ToLowerInvariant();
        // Then spaces become dashes and runs collapse: "a---b" ends as "a-b".
        while (sanitized.Contains("--"))
        {
            sanitized = sanitized.Replace("--", "-");
        }

        // Leading and trailing dashes are trimmed; a component made only of invalid characters
        // trims to an empty string.
        return sanitized.Trim('-');
    }

    /// <summary>
    /// The manifest's controller file name (file name only, inside
    /// <paramref name="directory"/>) when that file exists; otherwise the canonical path.
    /// </summary>
    internal static string ResolveInputSidecarPath(
        string directory,
        string canonicalPath,
        string? manifestControllerFile,
        Func<string, bool> fileExists)
    {
        if (string.IsNullOrWhiteSpace(manifestControllerFile))
        {
            return canonicalPath;
        }

        // Only the file-name part of the manifest entry is used, joined to the video directory.
        // For example, "sub/x.controller.json" is looked up as "x.controller.json" there.
        var fileName = Path.GetFileName(manifestControllerFile);
        if (string.IsNullOrWhiteSpace(fileName))
        {
            return canonicalPath;
        }

        var candidate = Path.Combine(directory, fileName);
        if (!fileExists(candidate))
        {
            return canonicalPath;
        }

        // The candidate is returned only when it exists; otherwise the canonical path is returned,
        // and the caller probes for its .gz twin.
        return candidate;
    }

    /// <summary>
    /// Reports a controller sidecar without events: informational for keyboard
    /// sessions, a warning for short recordings, and an error plus a
    /// <see cref="ControllerCaptureDegradedEvent"/> otherwise.
    /// </summary>
    private async Task ReportEmptyControllerSidecarAsync(
        FinalizationContext context,
        Guid matchGuid,
        string inputPath,
        InputMetadata metadata,
        string? inputType,
        int recordingDurationMs,
        CancellationToken ct)
    {
        // Compared case-insensitively; a null input type is not treated as keyboard.
        var isKeyboard = string.Equals(inputType, "keyboard", StringComparison.OrdinalIgnoreCase);
        // Seconds are shown with no decimals, e.g. 45 000 ms becomes "45s"; a missing summary
        // count reads "absent".
        var reason =
            $"controller sidecar has 0 events (summary totalEvents={metadata.SummaryTotalEvents?.ToString() ?? "absent"}) over a {recordingDurationMs / 1000d:F0}s recording - controller data treated as absent, sidecar not registered";

        if (isKeyboard)
        {
            _logger.LogInformation(
                "[Saga] Match {MatchGuid}: {Reason} (input type keyboard: no controller expected). Path: {Path}",
                matchGuid, reason, inputPath);
            return;
        }

        // For example, 29 999 ms is only a warning, while 30 000 ms or more is an error and raises
        // the event.
        if (recordingDurationMs < EmptyControllerSidecarErrorAfterMs)
        {
            _logger.LogWarning(
                "[Saga] Match {MatchGuid}: {Reason}. Path: {Path}",
                matchGuid, reason, inputPath);
            return;
        }

        _logger.LogError(
            "[Saga] Match {MatchGuid}: {Reason} (input type {InputType}). Controller capture failed for this recording. Path: {Path}",
            matchGuid, reason, inputType ?? "unknown", inputPath);
        // The event is published only in this last case; the keyboard and short-recording cases
        // return before it.
        await _eventBus.PublishAsync(
            new ControllerCaptureDegradedEvent(null, context.RecordingId, reason, _clock.UtcNow),
            ct);
    }

    /// <summary>
    /// Controller offset in milliseconds: (sessionOriginQpc + startTicks - videoQpc) / frequency.
    /// </summary>
    internal static double ComputeControllerOffsetMs(long sessionOriginQpc, long startTicks, long videoQpc, long frequency)
    {
        // A zero or negative frequency would make the division meaningless, so it throws instead.
        if (frequency <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(frequency));
        }

        // For example, origin 1 000 000, startTicks 500 000, video_qpc 1 200 000 and frequency 10
        // 000 000 give 300 000 × 1000 / 10 000 000 = 30 ms. The result is positive when origin
        // plus startTicks lies after video_qpc.
        return (sessionOriginQpc + startTicks - videoQpc) * 1000d / frequency;
    }

    /// <summary>
    /// Sets <c>game_language</c> on the recorder manifest. Readers looking
    /// for an absent key treat it as "unlabeled", so the addition stays additive.
    /// </summary>
    private async Task SetManifestGameLanguageAsync(
        string manifestPath,
        GameTextLanguage language,
        CancellationToken ct)
    {
        try
        {
            var root = System.Text.Json.Nodes.JsonNode.Parse(await File.ReadAllTextAsync(manifestPath, ct));
            if (root is not System.Text.Json.Nodes.JsonObject obj)
            {
                _logger.LogWarning("[Saga] Manifest {Path} is not a JSON object - cannot record the game language", manifestPath);
                return;
            }

            // Any existing game_language object is replaced as a whole; code and raw are left out
            // when null, while source is always written.
            var tag = new System.Text.Json.Nodes.JsonObject();
            if (language.Code is not null)
            {
                tag["code"] = language.Code;
            }
            tag["source"] = language.SourceName;
            if (language.Raw is not null)
            {
                tag["raw"] = language.Raw;
            }
            obj["game_language"] = tag;

            var tempPath = manifestPath + ".tmp";
            try
            {
                await File.WriteAllTextAsync(tempPath, obj.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true }), ct);
                File.Move(tempPath, manifestPath, overwrite: true);
            }
            finally
            {
                if (File.Exists(tempPath))
                {
                    try { File.Delete(tempPath); } catch { }
                }
            }
            _logger.LogInformation(
                "[Saga] Recorded game_language={Code} ({Source}) in manifest {Path}",
                language.TagValue, language.SourceName, manifestPath);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[Saga] Failed to record the game language in manifest {Path}", manifestPath);
        }
    }

    /// <summary>
    /// Rewrites manifest <c>main/mic/voice/controller.path</c> entries to the
    /// current basenames of the partition (after a rename or a controller gz
    /// switch). Only entries that already carry a string path are rewritten.
    /// </summary>
    private async Task RewriteManifestPathsAsync(
        string manifestPath,
        string videoPath,
        CancellationToken ct,
        string? controllerFileName = null)
    {
        try
        {
            var baseName = Path.GetFileNameWithoutExtension(videoPath);
            // For example, video "alpha_T1.mp4" expects main "alpha_T1.mp4", mic
            // "alpha_T1_mic.m4a", voice "alpha_T1_voice.m4a", and the given controller name or
            // "alpha_T1.controller.json".
            var expected = new Dictionary<string, string>
            {
                ["main"] = Path.GetFileName(videoPath),
                ["mic"] = baseName + "_mic.m4a",
                ["voice"] = baseName + "_voice.m4a",
                ["controller"] = controllerFileName ?? (baseName + ".controller.json"),
            };

            var json = await File.ReadAllTextAsync(manifestPath, ct);
            var root = System.Text.Json.Nodes.JsonNode.Parse(json);
            if (root is not System.Text.Json.Nodes.JsonObject obj)
            {
                return;
            }

            var changed = 0;
            foreach (var (key, fileName) in expected)
            {
                // Entries that are missing or not objects are skipped and never created.
                if (obj[key] is not System.Text.Json.Nodes.JsonObject entry)
                {
                    continue;
                }
                // Only an existing string path that differs is replaced, so entries that hold no
                // path stay as they are.
                if (entry["path"] is System.Text.Json.Nodes.JsonValue value
                    && value.TryGetValue<string>(out var current)
                    && !string.Equals(current, fileName, StringComparison.Ordinal))
                {
                    entry["path"] = fileName;
                    changed++;
                }
            }

            // Nothing differed, so the file is not rewritten.
            if (changed == 0)
            {
                return;
            }

            var tempPath = manifestPath + ".tmp";
            try
            {
                await File.WriteAllTextAsync(
                    tempPath,
                    root.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true }),
                    ct);
                File.Move(tempPath, manifestPath, overwrite: true);
            }
            finally
            {
                if (File.Exists(tempPath))
                {
                    try { File.Delete(tempPath); } catch { }
                }
            }
            _logger.LogInformation(
                "[Saga] Rewrote {Count} manifest path(s) to the renamed files in {Path}",
                changed,
                manifestPath);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[Saga] Failed to rewrite manifest paths in {Path}", manifestPath);
        }
    }

    /// <summary>
    /// Header values of the input sidecar plus the result of the body scan. Only
    /// FirstFrameTimestamp, StartTicks, Frequency, SessionOriginQpc, HasControllerEvents,
    /// HeaderMissing and FormatVersion drive FinalizeAsync; SummaryTotalEvents feeds the
    /// empty-sidecar message.
    /// </summary>
    private sealed record InputMetadata(
        string? InputType,
        string? ControllerName,
        long? FirstFrameTimestamp,
        long? StartTicks,
        long? Frequency,
        long? SessionOriginQpc,
        bool HasControllerEvents = true,
        long? SummaryTotalEvents = null,
        bool HeaderMissing = false,
        int FormatVersion = 1)
    {
        /// <summary>
        /// The single instance returned for every unusable header. HasControllerEvents false
        /// together with HeaderMissing true lets the caller tell it apart from a valid header with
        /// no events.
        /// </summary>
        public static readonly InputMetadata NoHeader = new(
            null, null, null, null, null, null,
            HasControllerEvents: false,
            SummaryTotalEvents: null,
            HeaderMissing: true,
            FormatVersion: 1);
    }
}
