/*
 * Pairs a captured Direct3D surface with its capture timestamps, correlation id and game phase,
 * and ties the surface's lifetime to an optional release callback. After Dispose, reading Surface
 * throws ObjectDisposedException. The callback runs at most once, even when Dispose is called
 * repeatedly or from several threads.
 */
using System;
using System.Threading;
using VelveNo.WindowsApp.Core.Host.Ipc.Contracts;

namespace VelveNo.WindowsApp.Core.Host.Ipc;

/// <summary>
/// A captured frame paired with capture metadata.
/// </summary>
public sealed class FramePacket : IDisposable
{
    private readonly Windows.Graphics.DirectX.Direct3D11.IDirect3DSurface _surface;

    private int _released;
    private Action? _releaseFrame;

    public Windows.Graphics.DirectX.Direct3D11.IDirect3DSurface Surface
    {
        get
        {
            if (Volatile.Read(ref _released) != 0)
                throw new ObjectDisposedException(nameof(FramePacket),
                    "The frame was released; its capture-ring slot may already hold another frame.");
            return _surface;
        }
    }
    public long MonotonicTimestamp100ns { get; }
    public DateTimeOffset CapturedAtUtc { get; }
    public Guid CorrelationId { get; }
    public GamePhase PhaseAtCapture { get; }
    public int PhaseVersion { get; }

    public FramePacket(
        Windows.Graphics.DirectX.Direct3D11.IDirect3DSurface surface,
        long monotonicTimestamp100ns,
        DateTimeOffset capturedAtUtc,
        Guid correlationId,
        GamePhase phaseAtCapture,
        int phaseVersion = 0,
        Action? releaseFrame = null)
    {
        _surface = surface ?? throw new ArgumentNullException(nameof(surface));
        MonotonicTimestamp100ns = monotonicTimestamp100ns;
        CapturedAtUtc = capturedAtUtc;
        CorrelationId = correlationId;
        PhaseAtCapture = phaseAtCapture;
        PhaseVersion = phaseVersion;
        _releaseFrame = releaseFrame;
    }

    public void Dispose()
    {
        // The flag is set before the callback runs, so Surface stops handing out the surface
        // before its slot is given back.
        Volatile.Write(ref _released, 1);
        // Exchange hands the callback to exactly one caller. A later Dispose finds null and does
        // nothing.
        System.Threading.Interlocked.Exchange(ref _releaseFrame, null)?.Invoke();
    }
}
