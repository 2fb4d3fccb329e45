// Stands in for the window capture device (Windows.Graphics.Capture with its D3D11 frame ring, WgcFrameSourceFactory):
// a capture source that publishes the images of StandIns:Frames (ImageFolderFrames) as CapturedFrames on the project's
// own FrameBus, at the rate the bus's subscribers require (at least 10 frames/s, WGC's idle rate), each image held for
// StandIns:SecondsPerImage. It implements IHasFrameBus, so the session publishes its runtime (frame bus and clock).
using System.Diagnostics;
using VelveNo.WindowsApp.Core.Features.Capture.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.Capture.Domain.Shared;
using VelveNo.WindowsApp.Core.Features.Capture.Infrastructure;
using VelveNo.WindowsApp.Core.Shared.Application.Time;

namespace VelveNo.Agent.Linux;

public sealed class ImageFolderCaptureFactory(ImageFolderFrames frames, ILoggerFactory loggerFactory) : ICaptureFrameSourceFactory
{
    public ICaptureFrameSource Create(nint hwnd, int processId, string gameName, ISessionClock sessionClock)
        => new ImageFolderCaptureSource(frames, sessionClock, new FrameBus(loggerFactory.CreateLogger<FrameBus>()),
            loggerFactory.CreateLogger<ImageFolderCaptureSource>(), gameName, processId);
}

public sealed class ImageFolderCaptureSource(
    ImageFolderFrames frames,
    ISessionClock sessionClock,
    FrameBus bus,
    ILogger<ImageFolderCaptureSource> logger,
    string gameName,
    int processId) : ICaptureFrameSource, IHasFrameBus
{
    private const int IdleFramesPerSecond = 10;

    private CancellationTokenSource? _stop;
    private Task? _loop;
    private long _published;

    public IFrameBus FrameBus => bus;

    public Task StartAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (_loop is not null) return Task.CompletedTask;
        var images = frames.Load();
        _stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _loop = Task.Run(() => PublishAsync(images, _stop.Token), CancellationToken.None);
        logger.LogInformation("Capturing {Count} image(s) of {Width}x{Height} for {GameName} (PID {ProcessId})",
            images.Count, images[0].Width, images[0].Height, gameName, processId);
        return Task.CompletedTask;
    }

    private async Task PublishAsync(IReadOnlyList<CpuSurface> images, CancellationToken ct)
    {
        var started = Stopwatch.GetTimestamp();
        var due = started;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var now = Stopwatch.GetTimestamp();
                var image = images[(int)(Stopwatch.GetElapsedTime(started, now) / frames.PerImage % images.Count)];
                bus.TryPublish(new CapturedFrame
                {
                    Surface = image,
                    Width = image.Width,
                    Height = image.Height,
                    Timestamp100ns = TimeUnits.QpcToHns(sessionClock.Ticks, sessionClock.Frequency),
                    CaptureQpc = now,
                    FrameId = (ulong)Interlocked.Increment(ref _published),
                });

                due += Stopwatch.Frequency / Math.Max(bus.RequiredFramesPerSecond, IdleFramesPerSecond);
                var wait = Stopwatch.GetElapsedTime(Stopwatch.GetTimestamp(), due);
                if (wait > TimeSpan.Zero) await Task.Delay(wait, ct).ConfigureAwait(false);
                else if (wait < TimeSpan.FromSeconds(-1)) due = Stopwatch.GetTimestamp(); // fell behind: no burst
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    public async Task StopAsync()
    {
        var stop = Interlocked.Exchange(ref _stop, null);
        if (stop is null) return;
        stop.Cancel();
        if (_loop is { } loop) await loop.ConfigureAwait(false);
        await bus.CompleteAsync(waitForDrain: true, timeout: TimeSpan.FromSeconds(1)).ConfigureAwait(false);
        stop.Dispose();
        logger.LogInformation("Capture of {GameName} (PID {ProcessId}) stopped after {Frames} frames", gameName, processId,
            Interlocked.Read(ref _published));
    }

    public async ValueTask DisposeAsync() => await StopAsync().ConfigureAwait(false);
}
