/*
 * Serves clip requests over gRPC. It cuts a range of a match recording, or re-renders a saved
 * clip, into a local MP4, and it joins 2 to 8 saved clips or highlights into a reel. It also lists
 * and deletes saved clips, switches the watermark on an export, and resolves the file used for
 * sharing. Renders first write a clean copy; FinalizeLocalExportAsync then makes the visible file
 * from it by a plain copy or one watermark encode, and a sidecar beside it records range, game,
 * shots and flags that later calls check. Styled renders share one static semaphore that refuses a
 * second render instead of queueing it, and CreateReel publishes its progress through a static
 * tracker that GetReelRenderProgress reads.
 */
using System.Globalization;
using Grpc.Core;
using VelveNo.WindowsApp.Core.Features.Clips.Application;
using VelveNo.WindowsApp.Core.Features.Recording.Domain.Ports;
using VelveNo.WindowsApp.Core.Host.Gates;
using VelveNo.WindowsApp.Core.Host.Ipc.Contracts;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace VelveNo.WindowsApp.Core.Host.Ipc.Services;

/// <summary>Cuts owned single clips and fixed-order multi-clip reels with FFmpeg.</summary>
public sealed partial class ClipGrpcService : ClipService.ClipServiceBase
{
    /// <summary>
    /// Role of the match file that holds the original recording; both CreateClip and highlight
    /// reels look up their source file by this value.
    /// </summary>
    private const string RawRole = "raw";

    private static readonly TimeSpan PosterTimeout = TimeSpan.FromSeconds(30);

    /// <summary>How long a render waits for the encoder probe before settling for the stream-copy fallback.</summary>
    private static readonly TimeSpan EncoderProbeWait = TimeSpan.FromSeconds(10);

    /// <summary>Serializes renders: a second export is refused, not queued.</summary>
    private static readonly SemaphoreSlim ReelRenderGate = new(1, 1);

    /// <summary>The current reel render's progress; read by GetReelRenderProgress (a separate gRPC call).</summary>
    internal static readonly ReelProgressTracker ReelProgress = new();

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<ClipGrpcService> _logger;

    public ClipGrpcService(IServiceScopeFactory scopeFactory, ILogger<ClipGrpcService> logger)
    {
        _scopeFactory = scopeFactory ?? throw new ArgumentNullException(nameof(scopeFactory));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>Cuts [start, end] ms of one match's recording to a local file.</summary>
    public override async Task<CreateClipResponse> CreateClip(CreateClipRequest request, ServerCallContext ctx)
    {
        // Gate, repository, ffmpeg runner and options are resolved from a scope owned by this
        // call, which stays open across the awaited render.
        using var scope = _scopeFactory.CreateScope();
        var gate = scope.ServiceProvider.GetRequiredService<IAgentGate>();
        var repo = scope.ServiceProvider.GetRequiredService<Features.DataSync.Domain.Ports.IMatchRepository>();
        var ffmpeg = scope.ServiceProvider.GetRequiredService<IFfmpegRunner>();
        var options = scope.ServiceProvider.GetRequiredService<IOptions<ClipsOptions>>().Value;
        // output stays null until a file name is chosen, so a failure during validation makes
        // DeleteCutOutput do nothing; captionPath and tempFiles are removed in the outer finally
        // whatever happens.
        string? output = null;
        string? captionPath = null;
        var tempFiles = new List<string>();
        try
        {
            if (!gate.IsAuthenticated || string.IsNullOrEmpty(gate.UserId))
            {
                throw new RpcException(new Status(StatusCode.Unauthenticated, "Not authenticated"));
            }
            // The reader's UserGuid is what IsReadersMatch compares match ownership against for
            // the rest of the call.
            var reader = await LocalReadAccess.RequireAsync(scope.ServiceProvider, gate, ctx.CancellationToken);
            // Captured before rendering so the check after the render can detect a sign-out or an
            // account switch that happened while ffmpeg ran.
            var account = gate.UserId;
            // The watermark is on by default; only an explicit false turns it off.
            var showWatermark = !request.HasShowWatermark || request.ShowWatermark;

            if (!Guid.TryParse(request.MatchGuid, out var matchGuid))
            {
                throw new RpcException(new Status(StatusCode.InvalidArgument, $"match_guid '{request.MatchGuid}' is not a GUID"));
            }
            // The range must be non-empty and start at zero or later; for example start 5000 with
            // end 5000 is rejected, while 0 to 1 is accepted.
            if (request.StartMs < 0 || request.EndMs <= request.StartMs)
            {
                throw new RpcException(new Status(StatusCode.InvalidArgument, $"Invalid range: start_ms ({request.StartMs}) must be >= 0 and < end_ms ({request.EndMs})"));
            }
            // An empty aspect is accepted and is stored as 16x9 in the sidecar.
            switch (request.Aspect)
            {
                case "":
                case "16x9":
                case "9x16":
                    break;
                default:
                    throw new RpcException(new Status(StatusCode.InvalidArgument, "Choose 16:9 or 9:16."));
            }
            // Only plain clips are made here; reels are built by CreateReel.
            switch (request.Kind)
            {
                case "":
                case "clip":
                    break;
                default:
                    throw new RpcException(new Status(StatusCode.InvalidArgument, "Use the reel builder to create a reel."));
            }

            // Without explicit values the framing is a letterbox centered at 0.5.
            var cropMode = request.HasCropMode ? request.CropMode : "letterbox";
            var cropCenter = request.HasCropCenterX ? request.CropCenterX : 0.5;
            try
            {
                // A validation message from ClipFraming is passed back to the caller as
                // InvalidArgument text.
                ClipFraming.Validate(request.Aspect, cropMode, cropCenter, request.PreserveHud);
            }
            catch (ArgumentException error)
            {
                throw new RpcException(new Status(StatusCode.InvalidArgument, error.Message));
            }
            InputOverlay? overlay = null;
            if (request.HasInputOverlayDir)
            {
                // The overlay frame rate defaults to 30 and its kind to "pad"; a null result means
                // the frames could not be opened.
                var opened = InputOverlay.Open(request.InputOverlayDir, request.HasInputOverlayFps ? request.InputOverlayFps : 30, request.HasInputOverlayKind ? request.InputOverlayKind : "pad");
                if (opened is null)
                {
                    throw new RpcException(new Status(StatusCode.InvalidArgument, "The input overlay frames are missing."));
                }
                overlay = opened;
            }
            // The CutBefore flag is kept only from the second shot on; the first shot's flag is
            // always dropped.
            var shots = request.Shots.Select((x, n) => new ReelCommands.Shot(x.StartMs, x.EndMs, x.Rate, n > 0 && x.CutBefore)).ToList();
            // Each shot must lie inside [StartMs, EndMs], be non-empty and have a rate from 1 to
            // 32, and the shots must be in order without overlap. Shots 1000–3000 and 2500–4000
            // are rejected, while 1000–3000 and 3000–4000 pass. A NaN rate fails too, because the
            // rate test is written as a negated range.
            if (shots.Any(x => x.StartMs < request.StartMs || x.EndMs > request.EndMs || x.EndMs <= x.StartMs || !(x.Rate >= 1 && x.Rate <= 32))
                || shots.Zip(shots.Skip(1)).Any(x => x.Second.StartMs < x.First.EndMs))
            {
                throw new RpcException(new Status(StatusCode.InvalidArgument, "A sped-up part is outside the clip."));
            }
            // Kill times outside the clip are dropped and the rest sorted ascending, so counter
            // numbering follows time order.
            var kills = request.KillMs.Where(k => k >= request.StartMs && k <= request.EndMs).Order().ToList();
            // A counter is drawn only for two or more kills; a single kill never gets one.
            var countKills = request.ShowKillCount && kills.Count >= 2;
            // Speed-ups and kill counters need the full reel filter graph rather than the simpler
            // styled render.
            var needsReelGraph = shots.Count > 0 || countKills;
            // Any styling forces an encode. When none applies, the plain branch below tries an
            // encode and falls back to a stream copy, and that branch does not take the render
            // gate.
            var needsRender = showWatermark || request.HasSourceClipPath || request.Aspect == "9x16" || request.HasCaptions || request.HasCropMode || overlay is not null || needsReelGraph;

            // The match may be null or belong to someone else; IsReadersMatch covers both, so the
            // null-forgiving uses below only run once ownership has been checked.
            var match = await repo.GetByGuidAsync(matchGuid, ctx.CancellationToken);
            // The game is compared only for an owned match; a match that is not owned yields no
            // raw file, and the request then fails with NotFound further down.
            if (IsReadersMatch(match, reader) && request.Game != match!.Game)
            {
                throw new RpcException(new Status(StatusCode.InvalidArgument, "The selected game does not match the recording."));
            }
            // The raw recording is looked up only for a match the reader owns.
            var rawFile = IsReadersMatch(match, reader)
                ? match!.Files.FirstOrDefault(f => f.Role == RawRole)
                : null;
            var sourcePath = rawFile?.LocalPath;
            // By default the source timeline is the recording itself, so the source range equals
            // the requested range.
            var sourceStartMs = request.StartMs;
            var sourceEndMs = request.EndMs;
            ClipSidecar? sourceRecord = null;
            if (request.HasSourceClipPath)
            {
                // A null from OwnedClipPath, or a sidecar that cannot be read, falls into the
                // NotFound check below.
                var cleanSource = ClipFiles.OwnedClipPath(options.RootDirectory, request.SourceClipPath);
                sourceRecord = cleanSource is null ? null : ClipFiles.TryReadSidecar(cleanSource);
                // The saved clip must exist in a folder named by this match's GUID, and its
                // sidecar must be a plain clip of the same game and match; every one of these
                // failures gives the same NotFound message.
                if (!IsReadersMatch(match, reader)
                    || cleanSource is null
                    || !File.Exists(cleanSource)
                    || !Guid.TryParse(Path.GetFileName(Path.GetDirectoryName(cleanSource)), out var ownedMatch)
                    || ownedMatch != matchGuid
                    || sourceRecord is null
                    || sourceRecord.Kind != "clip"
                    || sourceRecord.Game != match!.Game
                    || !Guid.TryParse(sourceRecord.MatchGuid, out var sourceMatch)
                    || sourceMatch != matchGuid)
                {
                    throw new RpcException(new Status(StatusCode.NotFound, "The saved source clip is not available for this account and match."));
                }
                // A re-render must state exactly the range and game that the sidecar recorded for
                // the saved clip.
                if (sourceRecord.StartMs != request.StartMs || sourceRecord.EndMs != request.EndMs || request.Game != sourceRecord.Game)
                {
                    throw new RpcException(new Status(StatusCode.InvalidArgument, "The saved clip's range and game must match its source information."));
                }

                // Re-renders start from the saved clip's clean source, not the match recording.
                sourcePath = ClipFiles.ShareSourcePath(cleanSource);
                // The clean source begins at the clip's start, so source offsets start at 0; the
                // end is set after probing the clean file.
                sourceStartMs = 0;
                // Speed-ups are not stacked: a saved clip that already has shots cannot get new
                // ones.
                if (shots.Count > 0 && sourceRecord.Shots is { Count: > 0 })
                {
                    throw new RpcException(new Status(StatusCode.InvalidArgument, "This clip is already sped up."));
                }
                // A clip that already has a burned-in counter cannot get a second one.
                if (countKills && sourceRecord.KillCounter == true)
                {
                    throw new RpcException(new Status(StatusCode.InvalidArgument, "This clip already has a kill counter."));
                }
            }
            // This covers both sources; a null from ShareSourcePath or a missing raw file ends
            // here as NotFound.
            if (string.IsNullOrEmpty(sourcePath) || !File.Exists(sourcePath))
            {
                throw new RpcException(new Status(StatusCode.NotFound, "The local source video is missing. Restore or recreate the source clip."));
            }
            // The recording's duration bounds only cuts taken from the recording; a saved clip's
            // end comes from probing its clean file instead.
            if (!request.HasSourceClipPath && rawFile?.DurationMs is { } duration && request.EndMs > duration)
            {
                throw new RpcException(new Status(StatusCode.InvalidArgument, $"end_ms ({request.EndMs}) exceeds the recording duration ({duration} ms)"));
            }

            // Clips are stored in a folder named by the match GUID; ListLocalClips,
            // DeleteLocalClip and the ownership checks read that folder name back.
            var outputDir = Path.Combine(options.RootDirectory, matchGuid.ToString());
            Directory.CreateDirectory(outputDir);
            var label = request.HasLabel && !string.IsNullOrWhiteSpace(request.Label) ? request.Label.Trim() : null;
            // The visible file name is chosen here; the clean copy's path is derived from it, and
            // DeleteCutOutput later derives the same sibling paths to clean up.
            output = ClipFiles.UniqueClipPath(outputDir, label, request.StartMs, request.EndMs);
            var cleanPath = ClipFiles.CleanSourcePath(output);
            Directory.CreateDirectory(Path.GetDirectoryName(cleanPath)!);

            // One probe report is used for the saved clip's duration, the video format, encoder
            // choice and audio detection.
            var sourceReport = await ffmpeg.ProbeAsync(sourcePath, ctx.CancellationToken);
            if (request.HasSourceClipPath)
            {
                if (ClipFiles.ParseDurationMs(sourceReport) is not { } browsedDuration)
                {
                    throw new RpcException(new Status(StatusCode.FailedPrecondition, "The saved clip's duration could not be read."));
                }
                // The end becomes the clean file's full length, so a re-render always covers the
                // whole saved clip.
                sourceEndMs = browsedDuration;
            }
            var source = ClipCommands.ParseSource(sourceReport);
            // A null encoder means no usable hardware H.264 encoder or no decoder for the source
            // codec, so only a stream copy is possible.
            var encoder = await PickH264EncoderAsync(scope.ServiceProvider, ffmpeg, source, ctx.CancellationToken);
            // The codec defaults to the source's codec, or "copy" when the probe names none, and
            // is set to h264 after any encode.
            var videoCodec = source.VideoCodec ?? "copy";
            // Styled output cannot be stream-copied, so without an encoder the request is refused
            // before anything is written.
            if (needsRender && encoder is null)
            {
                throw new RpcException(new Status(StatusCode.FailedPrecondition, "This PC cannot render this format with the available video encoder. The source clip is unchanged."));
            }

            // A caption image is drawn only when captions are requested and the clip has a
            // non-blank label.
            if (request.Captions && label is not null)
            {
                // A dot-prefixed temporary PNG in the match folder; the outer finally deletes it.
                captionPath = Path.Combine(outputDir, $".clip-caption-{Guid.NewGuid():N}.png");
                int captionWidth, captionHeight;
                if (request.Aspect != "9x16")
                {
                    if (!request.HasSourceClipPath && !request.HasCropMode)
                    {
                        // A cut from the recording scales the caption frame to at most 1080 high.
                        // For example, a 2560x1440 source gives a factor of min(1, 1080/1440) =
                        // 0.75, so 1920x1080, while a 1280x720 source stays 1280x720. A missing
                        // width counts as 640 and a missing height as 1080.
                        captionWidth = (int)((source.Width ?? 640) * Math.Min(1.0, 1080.0 / (source.Height ?? 1080)));
                        captionHeight = Math.Min(source.Height ?? 1080, 1080);
                    }
                    else
                    {
                        // Re-renders of saved clips and cropped output use a fixed 1280x720
                        // caption frame.
                        captionWidth = 1280;
                        captionHeight = 720;
                    }
                }
                else
                {
                    // Vertical output uses a fixed 576x1024 caption frame.
                    captionWidth = 576;
                    captionHeight = 1024;
                }
                ClipTextImages.Caption(ReelCommands.FormatCaption(label, captionWidth), captionWidth, captionHeight, captionPath);
            }

            // The linked token fires on caller hang-up or after CutTimeout; the catch below
            // separates the two by checking the caller's own token.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ctx.CancellationToken);
            timeoutCts.CancelAfter(options.CutTimeout);
            // Only styled renders take the gate, and with a zero wait a busy gate gives
            // ResourceExhausted instead of a queued render.
            if (needsRender && await ReelRenderGate.WaitAsync(0, ctx.CancellationToken) is false)
            {
                throw new RpcException(new Status(StatusCode.ResourceExhausted, "Another export is rendering. Wait for it to finish."));
            }
            // This inner try exists so the gate is released exactly when it was taken, since
            // needsRender does not change in between.
            try
            {
                if (needsReelGraph)
                {
                    // shift moves shots from recording time into the source file's time. A
                    // recording source gives shift 0; a saved clip with StartMs 60000 has
                    // sourceStartMs 0, so shift is 60000 and a shot at 62000–64000 becomes
                    // 2000–4000.
                    var shift = request.StartMs - sourceStartMs;
                    var format = request.Aspect == "9x16" ? "9x16" : "16x9";
                    // Re-renders and cropped output are sized by a different rule than plain cuts;
                    // a source without probed dimensions counts as 1920x1080.
                    var (width, height) = ClipCommands.OutputSize(format, request.HasSourceClipPath || request.HasCropMode, source.Width ?? 1920, source.Height ?? 1080);
                    // With shots the piece length is their combined sped duration; without shots
                    // it is the whole source span.
                    var pieceMs = shots.Count > 0 ? ReelCommands.ShotsDurationMs(shots) : sourceEndMs - sourceStartMs;
                    // Kill times are mapped through the new shots, or else through the saved
                    // clip's earlier shots, which are already part of its clean file.
                    IReadOnlyList<ReelCommands.Shot>? clockShots = shots.Count > 0 ? shots : sourceRecord?.Shots;
                    List<ReelCommands.CounterMark>? counters = null;
                    if (countKills)
                    {
                        // Kill times are in recording time, so they are mapped with
                        // request.StartMs as the piece start rather than the source offset.
                        var times = kills.Select(k => PieceTimeMs(k, request.StartMs, clockShots)).ToList();
                        // Each counter mark pairs a kill's mapped time with the next kill's mapped
                        // time that is not null, or with pieceMs after the last one. Kills that
                        // map to null get no mark but still count in the "n / total" text. For
                        // example, kills at 1000, 4000 and 9000 in a 12000 ms piece give
                        // 1000→4000, 4000→9000 and 9000→12000. The tag images are drawn when
                        // ToList runs.
                        counters = times
                            .Select((t, n) => t is not { } at ? null : new ReelCommands.CounterMark(at, times.Skip(n + 1).FirstOrDefault(x => x is not null) ?? pieceMs, DrawTag(outputDir, $"KILL {n + 1} / {kills.Count}", width, height, tempFiles)))
                            .OfType<ReelCommands.CounterMark>()
                            .ToList();
                    }
                    // Audio is kept only if the match's recording settings allow it and the probe
                    // report lists an audio stream. match is non-null here because without an
                    // owned match no source path gets past the earlier checks.
                    var includeAudio = VelveNo.Core.Features.Shares.ShareRenderAudioPolicy.IncludeAudio(match!.RecordingSettingsJson)
                        && sourceReport.Contains("Audio:", StringComparison.Ordinal);
                    // Shots are shifted into source time, and caption, overlay and counters are
                    // all burned into the clean file. Only 9x16 uses the requested crop mode; 16x9
                    // output always letterboxes.
                    var cut = ReelCommands.Clip(new ReelCommands.Source(sourcePath, pieceMs, includeAudio, captionPath, overlay, sourceStartMs, shots.Count > 0 ? shots.Select(x => x with { StartMs = x.StartMs - shift, EndMs = x.EndMs - shift }).ToList() : null, counters), encoder!, format, width, height, cleanPath, format == "9x16" ? cropMode : "letterbox", cropCenter, request.PreserveHud);
                    // The filter graph is written to a temporary script file for ffmpeg to read;
                    // it is registered in tempFiles so the outer finally deletes it.
                    var cutScript = Path.Combine(outputDir, $".clip-{Guid.NewGuid():N}.filters");
                    tempFiles.Add(cutScript);
                    ClipFiles.WriteFilterScript(cutScript, cut.FilterGraph);
                    await ffmpeg.RunAsync(cut.Arguments(cutScript), timeoutCts.Token);
                    videoCodec = "h264";
                }
                else if (needsRender)
                {
                    // A styled render without speed-ups or counters passes the source range,
                    // framing, caption, overlay and audio policy directly as ffmpeg arguments.
                    await ffmpeg.RunAsync(ClipCommands.StyledRenderArgs(encoder!, sourcePath, sourceStartMs, sourceEndMs, source.Fps, cleanPath, request.Aspect, captionPath,
                        VelveNo.Core.Features.Shares.ShareRenderAudioPolicy.IncludeAudio(match!.RecordingSettingsJson), cropMode, cropCenter, request.PreserveHud,
                        request.HasSourceClipPath || request.HasCropMode, overlay, source.Width ?? 1920, source.Height ?? 1080), timeoutCts.Token);
                    videoCodec = "h264";
                }
                else
                {
                    // The plain branch only runs without a saved source clip, so the request range
                    // equals the source range. A failed encode is turned into false by
                    // TryRenderAsync, which deletes its partial file first, and a stream copy of
                    // the same range then writes the clean file.
                    var rendered = encoder is not null && await TryRenderAsync(ffmpeg, encoder, sourcePath, request, source, cleanPath, timeoutCts.Token);
                    if (rendered)
                    {
                        videoCodec = "h264";
                    }
                    else
                    {
                        await ffmpeg.RunAsync(ClipCommands.CopyArgs(sourcePath, sourceStartMs, sourceEndMs, cleanPath), timeoutCts.Token);
                    }
                }
                // The clean file's probed duration drives the watermark pass; if it cannot be
                // read, the requested span is used.
                var cleanReport = await ffmpeg.ProbeAsync(cleanPath, timeoutCts.Token);
                var pieceActualMs = ClipFiles.ParseDurationMs(cleanReport) ?? request.EndMs - request.StartMs;
                // This writes the visible file from the clean copy, by plain copy or watermark
                // encode; the false argument marks it as a clip rather than a reel.
                await FinalizeLocalExportAsync(ffmpeg, cleanPath, output, showWatermark, request.HasPlayerHandle ? request.PlayerHandle : null, encoder, pieceActualMs, false, timeoutCts.Token);
            }
            catch (OperationCanceledException) when (!ctx.CancellationToken.IsCancellationRequested)
            {
                // Only the CutTimeout can have fired here, because the filter excludes caller
                // cancellation; the new RpcException reaches the outer catch, which removes the
                // outputs.
                throw new RpcException(new Status(StatusCode.DeadlineExceeded, $"Clip cut did not finish within {options.CutTimeout.TotalSeconds:0} s"));
            }
            finally
            {
                if (needsRender)
                {
                    ReelRenderGate.Release();
                }
            }

            // A sign-out or account switch during the render throws, and the outer RpcException
            // handler deletes the files that were just written.
            if (!gate.IsAuthenticated || gate.UserId != account)
            {
                // Signed out or switched accounts mid-render: nothing was published.
                throw new RpcException(new Status(StatusCode.Unauthenticated, "Account changed during render. Nothing was published."));
            }

            var fileInfo = new FileInfo(output);
            if (!fileInfo.Exists)
            {
                throw new RpcException(new Status(StatusCode.Internal, $"ffmpeg produced no output at {output}"));
            }

            // The recorded duration comes from the visible file, falling back to the requested
            // span when the probe cannot be read.
            var outputReport = await ffmpeg.ProbeAsync(output, ctx.CancellationToken);
            var durationMs = ClipFiles.ParseDurationMs(outputReport) ?? (request.EndMs - request.StartMs);
            // The poster may be null; the response sets PosterPath only when one was made.
            var poster = await TryMakePosterAsync(ffmpeg, output, videoCodec, durationMs, ctx.CancellationToken);
            // The sidecar keeps the requested recording range even for a re-render. Shots and the
            // kill counter carry over from a saved source clip, so later requests refuse to stack
            // new ones on top, and KillCounter is null instead of false when no counter exists.
            var sidecar = new ClipSidecar(
                matchGuid.ToString(),
                request.Game,
                request.StartMs,
                request.EndMs,
                durationMs,
                label,
                request.HasMomentId ? request.MomentId : null,
                string.IsNullOrEmpty(request.Kind) ? "clip" : request.Kind,
                string.IsNullOrEmpty(request.Aspect) ? "16x9" : request.Aspect,
                DateTime.UtcNow,
                videoCodec,
                poster,
                1,
                showWatermark,
                shots.Count > 0 ? shots : sourceRecord?.Shots,
                countKills || sourceRecord?.KillCounter == true ? true : null);

            // The sidecar is written last, after all checks; reels, re-renders, watermark changes
            // and sharing require it, so a clip without one is only listed.
            ClipFiles.WriteSidecar(output, sidecar);
            _logger.LogInformation("Cut clip {ClipPath} ({VideoCodec}, {DurationMs} ms, {SizeBytes} bytes, poster {HasPoster}) from match {MatchGuid}",
                output, videoCodec, durationMs, fileInfo.Length, poster is not null, matchGuid);
            var response = new CreateClipResponse { ClipPath = output, DurationMs = durationMs, SizeBytes = fileInfo.Length, VideoCodec = videoCodec, ShowWatermark = showWatermark };
            if (poster is not null)
            {
                response.PosterPath = poster;
            }
            return response;
        }
        catch (RpcException)
        {
            // Our own messages already name what happened; don't relabel them.
            DeleteCutOutput(output);
            throw;
        }
        catch (OperationCanceledException) when (ctx.CancellationToken.IsCancellationRequested)
        {
            // The caller hung up; nobody is listening for a clip now.
            DeleteCutOutput(output);
            throw new RpcException(new Status(StatusCode.Cancelled, "Clip cut cancelled"));
        }
        catch (Exception ex)
        {
            // Unexpected failures are logged with the match GUID and surfaced as Internal,
            // including the exception message.
            _logger.LogError(ex, "Failed to cut clip for match {MatchGuid}", request.MatchGuid);
            DeleteCutOutput(output);
            throw new RpcException(new Status(StatusCode.Internal, $"Failed to cut clip: {ex.Message}"));
        }
        finally
        {
            // captionPath may be null, which DeletePartial skips; the collection expression puts
            // it in the same array as the other temporary files.
            DeletePartial([captionPath!, .. tempFiles]);
        }
    }

    /// <summary>
    /// Removes the visible file, its poster, its sidecar and its clean copy, all derived from the
    /// visible path; it does nothing when no output name was chosen yet.
    /// </summary>
    private void DeleteCutOutput(string? outputPath)
    {
        if (outputPath is not null)
        {
            DeletePartial(outputPath, ClipFiles.PosterPath(outputPath), ClipFiles.SidecarPath(outputPath), ClipFiles.CleanSourcePath(outputPath));
        }
    }

    /// <summary>
    /// Lists every MP4 in match folders the reader owns. Sidecar data fills in the details where it
    /// exists; otherwise only path, size, creation time and match are set.
    /// </summary>
    public override async Task<ListLocalClipsResponse> ListLocalClips(ListLocalClipsRequest request, ServerCallContext ctx)
    {
        using var scope = _scopeFactory.CreateScope();
        var gate = scope.ServiceProvider.GetRequiredService<IAgentGate>();
        var options = scope.ServiceProvider.GetRequiredService<IOptions<ClipsOptions>>().Value;
        var reader = await LocalReadAccess.RequireAsync(scope.ServiceProvider, gate, ctx.CancellationToken);
        var response = new ListLocalClipsResponse();
        // A missing clips root means no clips and is not an error.
        if (!Directory.Exists(options.RootDirectory))
        {
            return response;
        }

        var repo = scope.ServiceProvider.GetRequiredService<Features.DataSync.Domain.Ports.IMatchRepository>();
        // Ownership is decided once per call from the reader's matches, so each folder check is a
        // set lookup.
        var ownedMatches = (await repo.GetByUserAsync(reader.UserGuid, ctx.CancellationToken))
            .Select(m => m.MatchGuid)
            .ToHashSet();
        foreach (var folder in Directory.EnumerateDirectories(options.RootDirectory))
        {
            // Folders whose name is not a GUID, or whose match belongs to someone else, are
            // skipped without any error.
            if (!Guid.TryParse(Path.GetFileName(folder), out var matchGuid) || !ownedMatches.Contains(matchGuid))
            {
                continue;
            }
            foreach (var file in Directory.EnumerateFiles(folder, "*.mp4"))
            {
                // The extension is checked again, ignoring case, so only files whose extension is
                // exactly .mp4 are listed.
                if (!string.Equals(Path.GetExtension(file), ".mp4", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                var fileInfo = new FileInfo(file);
                // The file's creation time is used only until a sidecar provides its own.
                var info = new LocalClipInfo
                {
                    ClipPath = fileInfo.FullName,
                    SizeBytes = fileInfo.Length,
                    CreatedAt = fileInfo.CreationTimeUtc.ToString("o", CultureInfo.InvariantCulture),
                    MatchGuid = matchGuid.ToString(),
                };
                var sidecar = ClipFiles.TryReadSidecar(fileInfo.FullName);
                if (sidecar is not null)
                {
                    if (!string.IsNullOrEmpty(sidecar.Label))
                    {
                        info.Label = sidecar.Label;
                    }
                    info.StartMs = sidecar.StartMs;
                    info.EndMs = sidecar.EndMs;
                    info.DurationMs = sidecar.DurationMs;
                    if (!string.IsNullOrEmpty(sidecar.Game))
                    {
                        info.Game = sidecar.Game;
                    }
                    if (!string.IsNullOrEmpty(sidecar.MomentId))
                    {
                        info.MomentId = sidecar.MomentId;
                    }
                    if (!string.IsNullOrEmpty(sidecar.VideoCodec))
                    {
                        info.VideoCodec = sidecar.VideoCodec;
                    }
                    info.Kind = sidecar.Kind;
                    info.Aspect = sidecar.Aspect;
                    if (sidecar.ShowWatermark is { } watermark)
                    {
                        info.ShowWatermark = watermark;
                    }
                    // A poster is reported only if its file still exists.
                    if (!string.IsNullOrEmpty(sidecar.PosterPath) && File.Exists(sidecar.PosterPath))
                    {
                        info.PosterPath = sidecar.PosterPath;
                    }
                    foreach (var shot in sidecar.Shots ?? Array.Empty<ReelCommands.Shot>())
                    {
                        info.Shots.Add(new ReelShot { StartMs = shot.StartMs, EndMs = shot.EndMs, Rate = shot.Rate, CutBefore = shot.CutBefore });
                    }
                    if (sidecar.KillCounter == true)
                    {
                        info.KillCounter = true;
                    }
                    // The stored time is marked as UTC before "o" formatting, so the string
                    // carries a Z offset no matter how the sidecar was read.
                    info.CreatedAt = DateTime.SpecifyKind(sidecar.CreatedAtUtc, DateTimeKind.Utc).ToString("o", CultureInfo.InvariantCulture);
                }
                response.Clips.Add(info);
            }
        }
        return response;
    }

    public override async Task<DeleteLocalClipResponse> DeleteLocalClip(DeleteLocalClipRequest request, ServerCallContext ctx)
    {
        using var scope = _scopeFactory.CreateScope();
        var gate = scope.ServiceProvider.GetRequiredService<IAgentGate>();
        var options = scope.ServiceProvider.GetRequiredService<IOptions<ClipsOptions>>().Value;
        if (!gate.IsAuthenticated || string.IsNullOrEmpty(gate.UserId))
        {
            throw new RpcException(new Status(StatusCode.Unauthenticated, "Not authenticated"));
        }
        // Paths that OwnedClipPath does not accept are rejected before any lookup.
        var clipPath = ClipFiles.OwnedClipPath(options.RootDirectory, request.ClipPath)
            ?? throw new RpcException(new Status(StatusCode.InvalidArgument, "Not a clip in the clips folder"));
        var reader = await LocalReadAccess.RequireAsync(scope.ServiceProvider, gate, ctx.CancellationToken);
        var folder = Path.GetDirectoryName(clipPath);
        var repo = scope.ServiceProvider.GetRequiredService<Features.DataSync.Domain.Ports.IMatchRepository>();
        // The match comes from the folder name; a folder that is not a GUID or not owned by the
        // reader gives NotFound, with no hint of which.
        var match = Guid.TryParse(Path.GetFileName(folder), out var matchGuid)
            ? await repo.GetByGuidAsync(matchGuid, ctx.CancellationToken)
            : null;
        if (!IsReadersMatch(match, reader))
        {
            throw new RpcException(new Status(StatusCode.NotFound, "No such clip"));
        }

        // The standard poster path is always removed. The sidecar's poster is added only if it
        // sits in the same folder, compared ignoring case; a poster path elsewhere is left alone.
        var posters = new List<string> { ClipFiles.PosterPath(clipPath) };
        var sidecarPoster = ClipFiles.TryReadSidecar(clipPath)?.PosterPath;
        if (sidecarPoster is { Length: > 0 } && string.Equals(Path.GetDirectoryName(Path.GetFullPath(sidecarPoster)), folder, StringComparison.OrdinalIgnoreCase))
        {
            posters.Add(Path.GetFullPath(sidecarPoster));
        }
        // Existence is recorded before deleting; the deletes still run when the clip is gone, so a
        // leftover clean copy, sidecar or poster is cleared and Deleted reports false.
        var existed = File.Exists(clipPath);
        try
        {
            File.Delete(clipPath);
            var cleanPath = ClipFiles.CleanSourcePath(clipPath);
            if (File.Exists(cleanPath))
            {
                File.Delete(cleanPath);
            }
            File.Delete(ClipFiles.SidecarPath(clipPath));
            foreach (var poster in posters.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                File.Delete(poster);
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(error, "Could not delete clip {ClipPath}", clipPath);
            throw new RpcException(new Status(StatusCode.FailedPrecondition, "The clip file is in use or read-only"));
        }

        // Removing now-empty folders is best effort. The clean folder is tried first; a match
        // folder still holding anything, including a clean folder, is left.
        try
        {
            var cleanFolder = Path.GetDirectoryName(ClipFiles.CleanSourcePath(clipPath));
            if (Directory.Exists(cleanFolder) && !Directory.EnumerateFileSystemEntries(cleanFolder).Any())
            {
                Directory.Delete(cleanFolder);
            }
            if (Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any())
            {
                Directory.Delete(folder);
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // A folder that cannot be removed is only logged at debug level; the clip still counts
            // as deleted.
            _logger.LogDebug(error, "Clip folder {Folder} left in place", folder);
        }
        _logger.LogInformation("Deleted clip {ClipPath} (existed: {Existed})", clipPath, existed);
        return new DeleteLocalClipResponse { Deleted = existed };
    }

    private static bool IsReadersMatch(Features.DataSync.Domain.Models.MatchRecord? match, LocalReader reader)
    {
        // A match counts as the reader's only if it exists, has a non-empty owner GUID and that
        // GUID equals the reader's; an unowned match never matches, even a reader with an empty
        // GUID.
        return match is not null && match.UserGuid != Guid.Empty && match.UserGuid == reader.UserGuid;
    }

    /// <summary>
    /// Returns an encoder name only when a hardware encoder gate is registered, reports an
    /// available encoder that ClipCommands maps to H.264, and ffmpeg has a decoder for the source
    /// codec; any other case returns null, and callers then stream-copy or refuse.
    /// </summary>
    private async Task<string?> PickH264EncoderAsync(IServiceProvider services, IFfmpegRunner ffmpeg, ClipSource source, CancellationToken ct)
    {
        var gate = services.GetService<IHardwareEncoderGate>();
        if (gate is null)
        {
            return null;
        }
        // Waits up to EncoderProbeWait for the first hardware probe and then reads whatever the
        // gate reports.
        await gate.WaitForInitialProbeAsync(EncoderProbeWait, ct);
        var encoder = gate.IsHardwareEncoderAvailable ? ClipCommands.H264EncoderFor(gate.BestEncoderName) : null;
        if (encoder is null)
        {
            _logger.LogInformation("No hardware H.264 encoder; clip is a stream copy");
            return null;
        }
        // One available decoder is enough; if DecodersFor yields none, the result is null.
        foreach (var decoder in ClipCommands.DecodersFor(source.VideoCodec))
        {
            if (await ffmpeg.HasDecoderAsync(decoder, ct))
            {
                return encoder;
            }
        }
        _logger.LogInformation("The bundled ffmpeg cannot decode {VideoCodec}; clip is a stream copy", source.VideoCodec ?? "the recording");
        return null;
    }

    /// <summary>
    /// Used only for unstyled clips. Only InvalidOperationException from the runner counts as an
    /// encoder failure that allows the fallback; any other exception propagates to CreateClip's
    /// handlers.
    /// </summary>
    private async Task<bool> TryRenderAsync(IFfmpegRunner ffmpeg, string encoder, string rawPath, CreateClipRequest request, ClipSource source, string outputPath, CancellationToken ct)
    {
        try
        {
            await ffmpeg.RunAsync(ClipCommands.RenderArgs(encoder, rawPath, request.StartMs, request.EndMs, source.Fps, outputPath), ct);
            return true;
        }
        catch (InvalidOperationException error)
        {
            _logger.LogWarning(error, "{Encoder} render failed; falling back to a stream-copy clip", encoder);
            // The partial file is removed so the stream copy writes the same output path from
            // scratch.
            DeletePartial(outputPath);
            return false;
        }
    }

    /// <summary>
    /// Best-effort cleanup: null entries are skipped, missing files are ignored, and IO or access
    /// errors are logged per file so the remaining paths are still tried; any other exception
    /// propagates.
    /// </summary>
    private void DeletePartial(params string[] paths)
    {
        foreach (var path in paths)
        {
            if (path is null)
            {
                continue;
            }
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                _logger.LogWarning(error, "Could not delete partial clip file {ClipPath}", path);
            }
        }
    }

    /// <summary>Writes a burn-in tag image into dir and registers it for cleanup.</summary>
    private static string DrawTag(string dir, string text, int frameWidth, int frameHeight, List<string> tempFiles)
    {
        Directory.CreateDirectory(dir);
        // The path is added to tempFiles before the image is drawn, so a failure while drawing
        // still leaves the file on the cleanup list.
        var path = Path.Combine(dir, $".reel-{Guid.NewGuid():N}.png");
        tempFiles.Add(path);
        ClipTextImages.Caption(ReelCommands.FormatCaption(text, frameWidth), frameWidth, frameHeight, path);
        return path;
    }

    /// <summary>Where, in the sped output, a moment at source time t lands (null: inside a speed-up's dropped frames).</summary>
    internal static int? PieceTimeMs(int recordingMs, int pieceStartMs, IReadOnlyList<ReelCommands.Shot>? shots)
    {
        // Without shots the time is an offset from the piece start, clamped at 0; for example
        // 65000 with a start of 60000 gives 5000.
        if (shots is not { Count: > 0 })
        {
            return Math.Max(0, recordingMs - pieceStartMs);
        }
        // at accumulates the output length of the shots already passed; gaps between shots add
        // nothing, because only shot spans reach the output.
        double at = 0;
        foreach (var shot in shots)
        {
            // Both ends are inclusive. With shots 1000–3000 at rate 2 and 5000–6000 at rate 1, a
            // time of 5500 gives 2000/2 + 500/1 = 1500, while 4000 lies between the shots and
            // gives null.
            if (recordingMs >= shot.StartMs && recordingMs <= shot.EndMs)
            {
                return (int)Math.Round(at + (recordingMs - shot.StartMs) / shot.Rate);
            }
            at += (shot.EndMs - shot.StartMs) / shot.Rate;
        }
        return null;
    }

    /// <summary>
    /// Reports the running reel render only to the account that started it; every other caller sees
    /// Active false, so it cannot see another account's render.
    /// </summary>
    public override Task<ReelRenderProgress> GetReelRenderProgress(
        GetReelRenderProgressRequest request, ServerCallContext ctx)
    {
        using var scope = _scopeFactory.CreateScope();
        var gate = scope.ServiceProvider.GetRequiredService<IAgentGate>();
        if (!gate.IsAuthenticated || string.IsNullOrEmpty(gate.UserId))
        {
            throw new RpcException(new Status(StatusCode.Unauthenticated, "Not authenticated"));
        }

        // The snapshot is read once, so the account check and the reported fields come from the
        // same render.
        var current = ReelProgress.Current;
        return Task.FromResult(current is null || current.AccountId != gate.UserId
            ? new ReelRenderProgress { Active = false }
            : new ReelRenderProgress
            {
                Active = true,
                Stage = current.Stage,
                Fraction = current.Fraction,
                ElapsedMs = (long)Math.Max(0, (DateTime.UtcNow - current.StartedUtc).TotalMilliseconds),
            });
    }

    public override async Task<CreateClipResponse> CreateReel(CreateReelRequest request, ServerCallContext ctx)
    {
        using var scope = _scopeFactory.CreateScope();
        var gate = scope.ServiceProvider.GetRequiredService<IAgentGate>();
        if (!gate.IsAuthenticated || string.IsNullOrEmpty(gate.UserId))
        {
            throw new RpcException(new Status(StatusCode.Unauthenticated, "Not authenticated"));
        }
        var account = gate.UserId;
        var reader = await LocalReadAccess.RequireAsync(scope.ServiceProvider, gate, ctx.CancellationToken);

        // Highlights from recordings (segments) and saved clips are two separate modes; a request
        // naming both is rejected.
        var segmentMode = request.Segments.Count > 0;
        if (segmentMode && request.ClipPaths.Count > 0)
        {
            throw new RpcException(new Status(StatusCode.InvalidArgument, "Choose saved clips or highlights, not both."));
        }
        var pieceCount = segmentMode ? request.Segments.Count : request.ClipPaths.Count;
        // A reel needs 2 to 8 distinct pieces. Segments count as equal when match GUID (ignoring
        // case), start and end all match; clip paths are compared ignoring case.
        if (pieceCount < 2 || pieceCount > 8 || (segmentMode
            ? request.Segments.Select(s => (s.MatchGuid.ToLowerInvariant(), s.StartMs, s.EndMs)).Distinct().Count() != request.Segments.Count
            : request.ClipPaths.Distinct(StringComparer.OrdinalIgnoreCase).Count() != request.ClipPaths.Count))
        {
            throw new RpcException(new Status(StatusCode.InvalidArgument, segmentMode ? "Choose 2–8 different highlights." : "Choose 2–8 different local clips."));
        }
        // Unlike CreateClip, a reel needs an explicit aspect and a non-blank game.
        if (request.Aspect is not ("16x9" or "9x16") || string.IsNullOrWhiteSpace(request.Game))
        {
            throw new RpcException(new Status(StatusCode.InvalidArgument, "Choose a game and 16:9 or 9:16 format."));
        }
        var cropMode = request.HasCropMode ? request.CropMode : "letterbox";
        var cropCenter = request.HasCropCenterX ? request.CropCenterX : 0.5;
        var showWatermark = !request.HasShowWatermark || request.ShowWatermark;
        try
        {
            ClipFraming.Validate(request.Aspect, cropMode, cropCenter, request.PreserveHud);
        }
        catch (ArgumentException error)
        {
            throw new RpcException(new Status(StatusCode.InvalidArgument, error.Message));
        }

        // The gate is taken before the try whose finally releases it, so a refusal here never
        // releases a gate it did not take. Progress is then marked as started for this account.
        if (await ReelRenderGate.WaitAsync(0, ctx.CancellationToken) is false)
        {
            throw new RpcException(new Status(StatusCode.ResourceExhausted, "Another reel is rendering. Wait for it to finish."));
        }
        ReelProgress.Start(account);

        string? output = null;
        var tempFiles = new List<string>();
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ctx.CancellationToken);
        // The whole reel, including probing and the watermark pass, must finish within ten minutes
        // or the caller's cancellation ends it.
        timeout.CancelAfter(TimeSpan.FromMinutes(10));
        try
        {
            var options = scope.ServiceProvider.GetRequiredService<IOptions<ClipsOptions>>().Value;
            var repo = scope.ServiceProvider.GetRequiredService<Features.DataSync.Domain.Ports.IMatchRepository>();
            var ffmpeg = scope.ServiceProvider.GetRequiredService<IFfmpegRunner>();
            var sources = new List<ReelCommands.Source>();
            string? encoder = null;
            Guid anchor = default;          // the first piece's match owns the reel folder
            // Whether the first piece's match allows audio; if it does not, audio is later removed
            // from every piece.
            var anchorAudioAttested = false;
            // If several overlays name the same clip index, the first one wins; the same rule
            // applies to piece captions and clip plans below.
            var overlays = request.InputOverlays
                .GroupBy(o => o.ClipIndex)
                .ToDictionary(g => g.Key, g => g.First());
            // Probe reports are cached per path, ignoring case, so several highlights from one
            // recording are probed once.
            var probes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            var captionMode = request.HasCaptionMode ? request.CaptionMode : "each";
            switch (captionMode)
            {
                case "each":
                case "reel":
                    break;
                default:
                    throw new RpcException(new Status(StatusCode.InvalidArgument, "Choose captions on each clip or on the whole reel."));
            }
            var pieceCaptions = request.PieceCaptions.GroupBy(c => c.Index)
                .ToDictionary(g => g.Key, g => g.First());
            var clipPlans = request.ClipPlans.GroupBy(c => c.Index)
                .ToDictionary(g => g.Key, g => g.First());
            // Caption and tag images use a fixed frame of 1280x720, or 576x1024 for vertical
            // reels, whatever the sources' sizes.
            int frameWidth, frameHeight;
            if (request.Aspect != "9x16")
            {
                frameWidth = 1280;
                frameHeight = 720;
            }
            else
            {
                frameWidth = 576;
                frameHeight = 1024;
            }
            // Pieces are resolved in request order, and that order is the order of the reel.
            for (var i = 0; i < pieceCount; i++)
            {
                // startMs stays 0 for saved clips because their clean source begins at the clip's
                // start.
                var startMs = 0;
                List<ReelCommands.Shot>? shots = null;
                var kills = new List<int>();
                IReadOnlyList<ReelCommands.Shot>? clockShots = null;
                var clockStartMs = 0;
                var counted = false;
                int pieceMs;
                string captionDir;
                string sourceReport;
                Guid matchGuid;
                Features.DataSync.Domain.Models.MatchRecord? match;
                string sourcePath;
                string? pieceLabel;
                if (segmentMode)
                {
                    var segment = request.Segments[i];
                    match = Guid.TryParse(segment.MatchGuid, out matchGuid)
                        ? await repo.GetByGuidAsync(matchGuid, timeout.Token) : null;
                    // A highlight must come from an owned match of the requested game.
                    if (!IsReadersMatch(match, reader) || match!.Game != request.Game)
                    {
                        throw new RpcException(new Status(StatusCode.NotFound, "A selected highlight is not available for this account and game."));
                    }
                    var raw = match.Files.FirstOrDefault(f => f.Role == RawRole);
                    if (string.IsNullOrEmpty(raw?.LocalPath) || !File.Exists(raw.LocalPath))
                    {
                        throw new RpcException(new Status(StatusCode.NotFound, "A selected highlight's recording is not on this PC."));
                    }
                    // The segment must be non-empty and start at 0 or later. Its end is checked
                    // against the recording only when a positive duration is known: with 30000 ms
                    // recorded, 25000–31000 is rejected.
                    if (!(segment.StartMs >= 0 && segment.EndMs > segment.StartMs
                        && (raw.DurationMs is not { } rawDurationMs || rawDurationMs <= 0 || segment.EndMs <= rawDurationMs)))
                    {
                        throw new RpcException(new Status(StatusCode.InvalidArgument, "A selected highlight is outside its recording."));
                    }
                    sourcePath = raw.LocalPath;
                    if (!probes.TryGetValue(sourcePath, out var probed))
                    {
                        probed = await ffmpeg.ProbeAsync(sourcePath, timeout.Token);
                        probes[sourcePath] = probed;
                    }
                    sourceReport = probed;
                    // A highlight's length is its span unless shots replace it with their combined
                    // sped duration.
                    pieceMs = segment.EndMs - segment.StartMs;
                    startMs = segment.StartMs;
                    if (segment.Shots.Count > 0)
                    {
                        // Highlight shots follow the same rules as in CreateClip and stay in
                        // recording time, passed alongside startMs set to the segment start.
                        shots = segment.Shots.Select((x, n) => new ReelCommands.Shot(x.StartMs, x.EndMs, x.Rate, n > 0 && x.CutBefore)).ToList();
                        if (shots.Any(x => x.StartMs < segment.StartMs || x.EndMs > segment.EndMs || x.EndMs <= x.StartMs || !(x.Rate >= 1 && x.Rate <= 32))
                            || shots.Zip(shots.Skip(1)).Any(x => x.Second.StartMs < x.First.EndMs))
                        {
                            throw new RpcException(new Status(StatusCode.InvalidArgument, "A condensed highlight has a part outside its range."));
                        }
                        pieceMs = ReelCommands.ShotsDurationMs(shots);
                    }
                    // Kill times are kept only inside the segment and sorted so the counter
                    // numbers follow time order.
                    kills = segment.KillMs.Where(k => k >= segment.StartMs && k <= segment.EndMs).Order().ToList();
                    clockShots = shots;
                    clockStartMs = segment.StartMs;
                    pieceLabel = segment.HasLabel ? segment.Label : null;
                    // Highlights have no clip folder yet, so their tag images are written to the
                    // clips root.
                    captionDir = options.RootDirectory;
                }
                else
                {
                    var cleanSource = request.ClipPaths[i];
                    var visible = ClipFiles.OwnedClipPath(options.RootDirectory, cleanSource);
                    // The match comes from the folder of the accepted path; a rejected path gives
                    // a null name, which fails to parse.
                    match = Guid.TryParse(visible is null ? null : Path.GetFileName(Path.GetDirectoryName(visible)), out matchGuid)
                        ? await repo.GetByGuidAsync(matchGuid, timeout.Token) : null;
                    if (!IsReadersMatch(match, reader) || match!.Game != request.Game || visible is null || !File.Exists(visible))
                    {
                        throw new RpcException(new Status(StatusCode.NotFound, "A selected clip is not available for this account and game."));
                    }
                    // The sidecar's game and match bind the clean source to this exact clip.
                    var sidecar = ClipFiles.TryReadSidecar(visible);
                    if (sidecar is null || sidecar.Kind != "clip" || sidecar.Game != request.Game || !Guid.TryParse(sidecar.MatchGuid, out var sidecarMatch) || sidecarMatch != matchGuid)
                    {
                        throw new RpcException(new Status(StatusCode.FailedPrecondition, "A clip has missing source information. Create that clip again before making a reel."));
                    }
                    // The clip's clean source is the render input, so saved watermarks are not
                    // rendered a second time.
                    sourcePath = ClipFiles.ShareSourcePath(visible) ?? throw new RpcException(new Status(StatusCode.FailedPrecondition, "A clip's clean source is missing. Create that clip again before making a reel."));
                    sourceReport = await ffmpeg.ProbeAsync(sourcePath, timeout.Token);
                    // The piece length is the clean file's probed duration and must be positive.
                    if (ClipFiles.ParseDurationMs(sourceReport) is not { } sourceDurationMs || sourceDurationMs <= 0)
                    {
                        throw new RpcException(new Status(StatusCode.FailedPrecondition, "A selected clip's length could not be read."));
                    }
                    pieceMs = sourceDurationMs;
                    // The saved clip's own shots and start are used to map kill times, because its
                    // clean file already contains those speed-ups.
                    clockShots = sidecar.Shots;
                    clockStartMs = sidecar.StartMs;
                    // A clip that already shows a kill counter never gets another.
                    counted = sidecar.KillCounter == true;
                    // Without a plan for this index, a saved clip is used as it is, with no new
                    // shots and no counter.
                    if (clipPlans.TryGetValue(i, out var plan))
                    {
                        if (plan.Shots.Count > 0)
                        {
                            if (sidecar.Shots is { Count: > 0 })
                            {
                                throw new RpcException(new Status(StatusCode.InvalidArgument, "A selected clip is already sped up."));
                            }
                            // Planned shots are in recording time and must lie inside the clip's
                            // recorded range. They are shifted into clean-file time for rendering,
                            // while clockShots keeps them in recording time for kills. Example:
                            // StartMs 40000 with a planned 42000–45000 at rate 3 renders
                            // 2000–5000, and pieceMs becomes the sped length.
                            var planned = plan.Shots.Select((x, n) => new ReelCommands.Shot(x.StartMs, x.EndMs, x.Rate, n > 0 && x.CutBefore)).ToList();
                            if (planned.Any(x => x.StartMs < sidecar.StartMs || x.EndMs > sidecar.EndMs || x.EndMs <= x.StartMs || !(x.Rate >= 1 && x.Rate <= 32))
                                || planned.Zip(planned.Skip(1)).Any(x => x.Second.StartMs < x.First.EndMs))
                            {
                                throw new RpcException(new Status(StatusCode.InvalidArgument, "A sped-up clip has a part outside its range."));
                            }
                            clockShots = planned;
                            shots = planned.Select(x => x with { StartMs = x.StartMs - sidecar.StartMs, EndMs = x.EndMs - sidecar.StartMs }).ToList();
                            pieceMs = ReelCommands.ShotsDurationMs(shots);
                        }
                        // Planned kills are in recording time and are kept only within the clip's
                        // recorded range.
                        kills = plan.KillMs.Where(k => k >= sidecar.StartMs && k <= sidecar.EndMs).Order().ToList();
                    }
                    pieceLabel = sidecar.Label;
                    // Tag images for a saved clip go into that clip's folder.
                    captionDir = Path.GetDirectoryName(visible)!;
                }

                var format = ClipCommands.ParseSource(sourceReport);
                // The encoder is chosen once from the first piece's format; every piece must still
                // have at least one available decoder for its own codec, checked concurrently, and
                // a codec with no known decoders is rejected too.
                encoder ??= await PickH264EncoderAsync(scope.ServiceProvider, ffmpeg, format, timeout.Token);
                if (encoder is null || !(await Task.WhenAll(ClipCommands.DecodersFor(format.VideoCodec).Select(d => ffmpeg.HasDecoderAsync(d, timeout.Token)))).Any(v => v))
                {
                    throw new RpcException(new Status(StatusCode.FailedPrecondition, "This PC cannot render one of these clips with the available video encoder. The source clips are unchanged."));
                }

                string? caption = null;
                var piece = pieceCaptions.GetValueOrDefault(i);
                // A non-blank custom caption is trimmed to 80 printable characters and replaces
                // the clip's or highlight's label.
                var text = piece is { HasText: true } && !string.IsNullOrWhiteSpace(piece.Text) ? CaptionText(piece.Text) : pieceLabel;
                // Per-piece captions are drawn only in "each" mode, and a piece without its own
                // entry shows its caption by default.
                if (request.Captions && captionMode == "each" && (piece?.Show ?? true) && !string.IsNullOrWhiteSpace(text))
                {
                    caption = DrawTag(captionDir, text, frameWidth, frameHeight, tempFiles);
                }

                List<ReelCommands.CounterMark>? counters = null;
                // The same counter rules as in CreateClip apply, with clockStartMs as the piece
                // start for mapping.
                if (request.ShowKillCount && kills.Count >= 2 && !counted)
                {
                    var times = kills.Select(k => PieceTimeMs(k, clockStartMs, clockShots)).ToList();
                    counters = times
                        .Select((t, n) => t is not { } at ? null : new ReelCommands.CounterMark(at, times.Skip(n + 1).FirstOrDefault(x => x is not null) ?? pieceMs, DrawTag(captionDir, $"KILL {n + 1} / {kills.Count}", frameWidth, frameHeight, tempFiles)))
                        .OfType<ReelCommands.CounterMark>()
                        .ToList();
                }

                InputOverlay? overlay = null;
                if (overlays.TryGetValue(i, out var overlayMessage))
                {
                    // A requested overlay whose frames cannot be opened fails the reel instead of
                    // being skipped.
                    overlay = InputOverlay.Open(overlayMessage.FramesDir, overlayMessage.Fps, overlayMessage.Kind)
                        ?? throw new RpcException(new Status(StatusCode.InvalidArgument, "A clip's input overlay frames are missing."));
                }
                // match is non-null here because both branches throw unless IsReadersMatch
                // succeeded.
                var includeAudio = VelveNo.Core.Features.Shares.ShareRenderAudioPolicy.IncludeAudio(match.RecordingSettingsJson)
                    && sourceReport.Contains("Audio:", StringComparison.Ordinal);
                sources.Add(new ReelCommands.Source(sourcePath, pieceMs, includeAudio, caption, overlay, startMs, shots, counters));
                // The first piece's match becomes the reel's folder and sets the audio rule for
                // the whole reel.
                if (anchor == default)
                {
                    anchor = matchGuid;
                    anchorAudioAttested = VelveNo.Core.Features.Shares.ShareRenderAudioPolicy.IncludeAudio(match.RecordingSettingsJson);
                }
            }
            if (!anchorAudioAttested)
            {
                sources = sources.Select(source => source with { IncludeAudio = false }).ToList();
            }
            // The total is summed as long and includes a 1000 ms end card. Eight pieces of 14500
            // ms give 117000 and pass; eight of 15000 ms give 121000 and are rejected.
            var durationMs = sources.Sum(source => (long)source.DurationMs) + 1000;
            if (durationMs > 120000)
            {
                throw new RpcException(new Status(StatusCode.InvalidArgument, "The reel must be at most 120 seconds including its one-second end card."));
            }

            // The reel is stored under the anchor match's folder, so listing, deleting and
            // ownership checks treat it as part of that match.
            var outputDir = Path.Combine(options.RootDirectory, anchor.ToString());
            var label = string.IsNullOrWhiteSpace(request.Label) ? "My reel" : CaptionText(request.Label);
            // The reel's file name uses the range 0 to the planned total duration.
            output = ClipFiles.UniqueClipPath(outputDir, label, 0, (int)durationMs);
            var cleanPath = ClipFiles.CleanSourcePath(output);
            Directory.CreateDirectory(Path.GetDirectoryName(cleanPath)!);
            var endCard = Path.Combine(outputDir, $".reel-{Guid.NewGuid():N}.png");
            tempFiles.Add(endCard);
            // The end card is written as a temporary PNG and removed with the other temporary
            // files.
            await VelveNo.WindowsApp.Core.Features.Clips.Application.ReelBrandAssets.WriteLogoAsync(endCard, timeout.Token);
            // The whole-reel caption is used only in "reel" mode; it defaults to the reel label,
            // which itself defaults to "My reel".
            var reelCaption = request.HasReelCaption && !string.IsNullOrWhiteSpace(request.ReelCaption)
                ? CaptionText(request.ReelCaption) : label;
            var reelCaptionImage = request.Captions && captionMode == "reel"
                ? DrawTag(outputDir, reelCaption, frameWidth, frameHeight, tempFiles) : null;

            // One filter graph covers all pieces, the end card and the optional whole-reel
            // caption, written to the clean path.
            var encodePlan = ReelCommands.Render(sources, encoder!, request.Aspect, endCard, cleanPath, cropMode, cropCenter, request.PreserveHud, reelCaptionImage);
            var script = Path.Combine(outputDir, $".reel-{Guid.NewGuid():N}.filters");
            tempFiles.Add(script);
            ClipFiles.WriteFilterScript(script, encodePlan.FilterGraph);
            // Progress for the render pass is given the bounds 0.03 and 0.8 when a watermark pass
            // follows, else 0.96; the watermark pass gets 0.8 to 0.96 as "branding", and
            // "finishing" reports 0.96.
            await ffmpeg.RunAsync(encodePlan.Arguments(script), timeout.Token, ReelProgress.Pass("rendering", 0.03, showWatermark ? 0.8 : 0.96, (int)durationMs));
            await FinalizeLocalExportAsync(ffmpeg, cleanPath, output, showWatermark, request.HasPlayerHandle ? request.PlayerHandle : null, encoder,
                (int)durationMs, true, timeout.Token,
                showWatermark ? ReelProgress.Pass("branding", 0.8, 0.96, (int)durationMs) : null);
            ReelProgress.Report("finishing", 0.96);
            // As in CreateClip, an account change during the render throws, and the catch deletes
            // the output.
            if (!gate.IsAuthenticated || gate.UserId != account)
            {
                throw new RpcException(new Status(StatusCode.Unauthenticated, "Account changed during render. Nothing was published."));
            }
            var fileInfo = new FileInfo(output);
            // The visible file must be non-empty and at most 300 MiB (314,572,800 bytes).
            if (!fileInfo.Exists || fileInfo.Length <= 0 || fileInfo.Length > 300 * 1024 * 1024)
            {
                throw new RpcException(new Status(StatusCode.FailedPrecondition, "The reel did not produce a valid share-sized file."));
            }
            var reelReport = await ffmpeg.ProbeAsync(output, timeout.Token);
            // The probed duration must be positive and at most 120000 ms; the planned duration is
            // not reused here.
            if (ClipFiles.ParseDurationMs(reelReport) is not { } reelMs || reelMs <= 0 || reelMs > 120000)
            {
                throw new RpcException(new Status(StatusCode.FailedPrecondition, "The rendered reel has an unsupported duration."));
            }
            var poster = await TryMakePosterAsync(ffmpeg, output, "h264", reelMs, timeout.Token);
            // The reel's sidecar names the anchor match, covers 0 to the probed length, has kind
            // "reel" and records no moment, shots or kill counter.
            ClipFiles.WriteSidecar(output, new ClipSidecar(
                anchor.ToString(),
                request.Game,
                0,
                reelMs,
                reelMs,
                label,
                null,
                "reel",
                request.Aspect,
                DateTime.UtcNow,
                "h264",
                poster,
                1,
                showWatermark,
                null,
                null));
            var response = new CreateClipResponse { ClipPath = output, DurationMs = reelMs, SizeBytes = fileInfo.Length, VideoCodec = "h264", ShowWatermark = showWatermark };
            if (poster is not null)
            {
                response.PosterPath = poster;
            }
            return response;
        }
        catch (RpcException error)
        {
            // Known failures remove the outputs and keep their own status and message.
            DeleteCutOutput(output);
            _logger.LogWarning("Reel not rendered ({StatusCode}): {Detail}", error.StatusCode, error.Status.Detail);
            throw;
        }
        catch (OperationCanceledException)
        {
            // Caller cancellation and the ten-minute timeout both end as Cancelled.
            DeleteCutOutput(output);
            _logger.LogWarning("Reel rendering stopped before it finished (cancelled or timed out)");
            throw new RpcException(new Status(StatusCode.Cancelled, "Reel rendering stopped before it finished; nothing was published."));
        }
        catch (Exception error)
        {
            DeleteCutOutput(output);
            // The log records piece counts and options, while the caller gets a generic Internal
            // message.
            _logger.LogError(error, "Reel rendering failed ({Pieces} {Kind}, {Aspect}, captions {CaptionMode}, {Overlays} input overlays)",
                segmentMode ? request.Segments.Count : request.ClipPaths.Count, segmentMode ? "highlights" : "saved clips", request.Aspect,
                request.Captions ? (request.HasCaptionMode ? request.CaptionMode : "each") : "off", request.InputOverlays.Count);
            throw new RpcException(new Status(StatusCode.Internal, "Reel rendering failed. Your source clips are unchanged; nothing was published."));
        }
        finally
        {
            // Temporary images and scripts are removed, progress is cleared, and the gate taken
            // before the try is released on every path.
            DeletePartial(tempFiles.ToArray());
            ReelProgress.Finish();
            ReelRenderGate.Release();
        }
    }

    /// <summary>Trims a caption to its first 80 printable characters.</summary>
    private static string CaptionText(string text)
    {
        // Trims first, then drops control characters, then keeps at most 80 characters; "  GG\n wp
        // " becomes "GG wp".
        return new string(text.Trim().Where(c => !char.IsControl(c)).Take(80).ToArray());
    }

    /// <summary>Re-renders an owned clip or reel with or without the watermark, replacing the visible file in place.</summary>
    public override async Task<CreateClipResponse> SetClipWatermark(SetClipWatermarkRequest request, ServerCallContext ctx)
    {
        using var scope = _scopeFactory.CreateScope();
        var gate = scope.ServiceProvider.GetRequiredService<IAgentGate>();
        if (!gate.IsAuthenticated || string.IsNullOrEmpty(gate.UserId))
        {
            throw new RpcException(new Status(StatusCode.Unauthenticated, "Not authenticated"));
        }
        var account = gate.UserId;
        var reader = await LocalReadAccess.RequireAsync(scope.ServiceProvider, gate, ctx.CancellationToken);
        var options = scope.ServiceProvider.GetRequiredService<IOptions<ClipsOptions>>().Value;
        // The path must be accepted by OwnedClipPath, and its folder must name a match the reader
        // owns.
        var clipPath = ClipFiles.OwnedClipPath(options.RootDirectory, request.ClipPath)
            ?? throw new RpcException(new Status(StatusCode.InvalidArgument, "Not an owned clip path."));
        var repo = scope.ServiceProvider.GetRequiredService<Features.DataSync.Domain.Ports.IMatchRepository>();
        var match = Guid.TryParse(Path.GetFileName(Path.GetDirectoryName(clipPath)), out var matchGuid)
            ? await repo.GetByGuidAsync(matchGuid, ctx.CancellationToken)
            : null;
        if (!IsReadersMatch(match, reader))
        {
            throw new RpcException(new Status(StatusCode.NotFound, "No such clip."));
        }
        var sidecar = ClipFiles.TryReadSidecar(clipPath);
        // Only existing clips or reels whose sidecar names the same match can be re-rendered.
        if (!File.Exists(clipPath) || sidecar is null || sidecar.Kind is not ("clip" or "reel")
            || !Guid.TryParse(sidecar.MatchGuid, out var sidecarMatch) || sidecarMatch != matchGuid)
        {
            throw new RpcException(new Status(StatusCode.FailedPrecondition, "The clip's source information is missing. Recreate the clip before changing its watermark."));
        }
        // The gate is taken before the try whose finally releases it.
        if (await ReelRenderGate.WaitAsync(0, ctx.CancellationToken) is false)
        {
            throw new RpcException(new Status(StatusCode.ResourceExhausted, "Another export is rendering. Wait for it to finish."));
        }

        var cleanPath = ClipFiles.CleanSourcePath(clipPath);
        // The new file is staged next to the clean copy; its backup name is derived from it so
        // rollback and cleanup know where to look.
        var stagedPath = Path.Combine(Path.GetDirectoryName(cleanPath)!, $".watermark-{Guid.NewGuid():N}.mp4");
        var backupPath = stagedPath + ".backup";
        // These flags drive rollback: a clean copy made by this call, a visible file already
        // swapped, and the whole swap done.
        var copiedClean = false;
        var replaced = false;
        var committed = false;
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ctx.CancellationToken);
        timeout.CancelAfter(TimeSpan.FromMinutes(10));
        try
        {
            var shareSource = ClipFiles.ShareSourcePath(clipPath)
                ?? throw new RpcException(new Status(StatusCode.FailedPrecondition, "The clean source is missing. Restore or recreate the clip before changing its watermark."));
            // Sidecars with version 0 have no separate clean copy, so one is made now from the
            // share source. File.Copy with overwrite false throws if that path already exists,
            // which ends as the generic FailedPrecondition below.
            if (sidecar.CleanSourceVersion == 0)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(cleanPath)!);
                File.Copy(shareSource, cleanPath, false);
                copiedClean = true;
            }
            var ffmpeg = scope.ServiceProvider.GetRequiredService<IFfmpegRunner>();
            // The clean copy is probed for its format; the sidecar's duration is used if the probe
            // gives none.
            var report = await ffmpeg.ProbeAsync(cleanPath, timeout.Token);
            var source = ClipCommands.ParseSource(report);
            var durationMs = ClipFiles.ParseDurationMs(report) ?? sidecar.DurationMs;
            // Turning the watermark off is a plain copy, so an encoder is only looked for when
            // turning it on.
            var encoder = request.ShowWatermark
                ? await PickH264EncoderAsync(scope.ServiceProvider, ffmpeg, source, timeout.Token)
                : null;
            if (request.ShowWatermark && encoder is null)
            {
                throw new RpcException(new Status(StatusCode.FailedPrecondition, "This PC cannot render the watermark with its available video encoder."));
            }
            // The new export is written to the staged path, so the visible file stays untouched
            // until the swap.
            await FinalizeLocalExportAsync(ffmpeg, cleanPath, stagedPath, request.ShowWatermark, request.HasPlayerHandle ? request.PlayerHandle : null, encoder, durationMs, sidecar.Kind == "reel", timeout.Token);
            // An account change or a timeout before the swap stops the update with the original
            // still in place.
            if (!gate.IsAuthenticated || gate.UserId != account || timeout.IsCancellationRequested)
            {
                throw new RpcException(new Status(StatusCode.Cancelled, "The account changed. The original export is unchanged."));
            }
            var staged = new FileInfo(stagedPath);
            if (!staged.Exists || staged.Length == 0)
            {
                throw new IOException("No output was produced.");
            }
            // The updated sidecar marks the clean copy as present, clears the poster and records
            // h264 when watermarked, otherwise the clean file's codec or the previous one.
            var updated = sidecar with
            {
                CleanSourceVersion = 1,
                ShowWatermark = request.ShowWatermark,
                PosterPath = null,
                VideoCodec = request.ShowWatermark ? "h264" : source.VideoCodec ?? sidecar.VideoCodec,
            };
            // The new sidecar is written beside the staged file first, so it can be swapped in
            // right after the video.
            ClipFiles.WriteSidecar(stagedPath, updated);
            // File.Replace keeps the previous visible file at backupPath. replaced is true only
            // between the two swaps, which is the window where the catch restores the backup.
            File.Replace(stagedPath, clipPath, backupPath);
            replaced = true;
            File.Replace(ClipFiles.SidecarPath(stagedPath), ClipFiles.SidecarPath(clipPath), null);
            replaced = false;
            committed = true;
            // The old poster is deleted and the sidecar no longer names one.
            DeletePartial(ClipFiles.PosterPath(clipPath));
            // The size was read from staged before the swap, while the file still sat at
            // stagedPath.
            return new CreateClipResponse { ClipPath = clipPath, DurationMs = durationMs, SizeBytes = staged.Length, VideoCodec = updated.VideoCodec ?? "", ShowWatermark = request.ShowWatermark };
        }
        catch (Exception error)
        {
            // If the video was swapped but the sidecar was not, the backup is put back so video
            // and sidecar still match.
            if (replaced && File.Exists(backupPath))
            {
                File.Replace(backupPath, clipPath, null);
            }
            // A clean copy made by this call is removed unless the update completed.
            if (copiedClean && !committed)
            {
                DeletePartial(cleanPath);
            }
            if (error is RpcException)
            {
                throw;
            }
            if (error is OperationCanceledException)
            {
                throw new RpcException(new Status(StatusCode.Cancelled, "Watermark update stopped. The original export is unchanged."));
            }
            // Any other failure, for example a file held open by a player, is reported as
            // FailedPrecondition with the original unchanged.
            throw new RpcException(new Status(StatusCode.FailedPrecondition, "Could not update this export. Close any player using the file and try again; the original is unchanged."));
        }
        finally
        {
            // Staged file, staged sidecar and backup are always removed, and the gate is released.
            DeletePartial(stagedPath, ClipFiles.SidecarPath(stagedPath), backupPath);
            ReelRenderGate.Release();
        }
    }

    /// <summary>
    /// Returns the clean-copy path for an owned export whose sidecar names the same match and
    /// records h264; anything else is reported as not found or missing its clean source.
    /// </summary>
    public override async Task<ResolveShareSourceResponse> ResolveShareSource(ResolveShareSourceRequest request, ServerCallContext ctx)
    {
        using var scope = _scopeFactory.CreateScope();
        var gate = scope.ServiceProvider.GetRequiredService<IAgentGate>();
        if (!gate.IsAuthenticated || string.IsNullOrEmpty(gate.UserId))
        {
            throw new RpcException(new Status(StatusCode.Unauthenticated, "Not authenticated"));
        }
        var reader = await LocalReadAccess.RequireAsync(scope.ServiceProvider, gate, ctx.CancellationToken);
        var root = scope.ServiceProvider.GetRequiredService<IOptions<ClipsOptions>>().Value.RootDirectory;
        var visible = ClipFiles.OwnedClipPath(root, request.ClipPath);
        if (visible is null || !File.Exists(visible))
        {
            throw new RpcException(new Status(StatusCode.NotFound, "No such clip"));
        }
        var repo = scope.ServiceProvider.GetRequiredService<Features.DataSync.Domain.Ports.IMatchRepository>();
        var match = Guid.TryParse(Path.GetFileName(Path.GetDirectoryName(visible)), out var matchGuid)
            ? await repo.GetByGuidAsync(matchGuid, ctx.CancellationToken)
            : null;
        var sidecar = ClipFiles.TryReadSidecar(visible);
        // Exports without a sidecar, with a different match, or not recorded as h264 are not
        // offered for sharing.
        if (!IsReadersMatch(match, reader) || sidecar is null || !Guid.TryParse(sidecar.MatchGuid, out var sidecarMatch) || sidecarMatch != matchGuid || sidecar.VideoCodec != "h264")
        {
            throw new RpcException(new Status(StatusCode.NotFound, "No shareable clip"));
        }
        var shareSource = ClipFiles.ShareSourcePath(visible);
        if (shareSource is null || !File.Exists(shareSource))
        {
            throw new RpcException(new Status(StatusCode.FailedPrecondition, "The clean source for this export is missing. Render the clip again before sharing."));
        }
        return new ResolveShareSourceResponse { ClipPath = shareSource, SizeBytes = new FileInfo(shareSource).Length };
    }

    /// <summary>Writes the visible file from the clean copy: a plain copy without the watermark, one encode with it.</summary>
    private static async Task FinalizeLocalExportAsync(IFfmpegRunner ffmpeg, string clean, string visible, bool showWatermark, string? playerHandle, string? encoder, int durationMs, bool reel, CancellationToken ct, Action<TimeSpan>? progress = null)
    {
        // Without a watermark the visible file is a plain copy of the clean file; with overwrite
        // false, an existing file at that path makes it throw.
        if (!showWatermark)
        {
            File.Copy(clean, visible, false);
            return;
        }
        if (encoder is null)
        {
            // Callers check for an encoder first; this guard stops a watermark render from running
            // without one.
            throw new InvalidOperationException("A video encoder is required for the watermark.");
        }
        // The watermark plate is a temporary PNG beside the clean file and is deleted in the
        // finally.
        var platePath = Path.Combine(Path.GetDirectoryName(clean)!, $".watermark-{Guid.NewGuid():N}.png");
        try
        {
            var source = ClipCommands.ParseSource(await ffmpeg.ProbeAsync(clean, ct));
            // Missing probed dimensions count as 1280x720 for the plate and the render.
            var width = source.Width ?? 1280;
            var height = source.Height ?? 720;
            var plate = ClipWatermarkCommands.WritePlate(ClipWatermarkCommands.HandleText(playerHandle), width, height, platePath);
            // The optional progress callback is passed to the runner, which lets CreateReel report
            // the "branding" pass.
            await ffmpeg.RunAsync(ClipWatermarkCommands.RenderArgs(clean, platePath, plate, encoder, visible, width, height, durationMs, reel), ct, progress);
        }
        finally
        {
            // Deleting the plate is best effort; IO and access errors are ignored so they cannot
            // hide the render's own result.
            try
            {
                File.Delete(platePath);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }
}
