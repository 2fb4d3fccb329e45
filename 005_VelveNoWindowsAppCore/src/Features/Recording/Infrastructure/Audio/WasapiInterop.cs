using System.Diagnostics;
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;

namespace VelveNo.WindowsApp.Core.Features.Recording.Infrastructure.Audio;

/// <summary>
/// The performance counter audio and capture timestamps share, and the WASAPI capture-client
/// interface NAudio keeps private (its GetBuffer also returns the packet's QPC position).
/// </summary>
internal static class WasapiInterop
{
    /// <summary>
    /// The high-resolution performance counter. <see cref="Stopwatch.GetTimestamp"/> reads
    /// QueryPerformanceCounter on Windows, so values line up with WASAPI's QPC positions.
    /// </summary>
    public static bool QueryPerformanceCounter(out long count)
    {
        count = Stopwatch.GetTimestamp();
        return true;
    }

    /// <summary>Ticks per second of <see cref="QueryPerformanceCounter"/>.</summary>
    public static bool QueryPerformanceFrequency(out long frequency)
    {
        frequency = Stopwatch.Frequency;
        return true;
    }

    /// <summary>IAudioCaptureClient (Audioclient.h).</summary>
    [ComImport, Guid("C8ADBD64-E71E-48a0-A4DE-185C395CD317"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IAudioCaptureClient
    {
        /// <param name="qpcPosition">Capture instant of the first frame, in 100 ns units.</param>
        [PreserveSig]
        int GetBuffer(out nint data, out int numFramesToRead, out AudioClientBufferFlags flags,
            out long devicePosition, out long qpcPosition);

        [PreserveSig]
        int ReleaseBuffer(int numFramesRead);

        [PreserveSig]
        int GetNextPacketSize(out int numFramesInNextPacket);
    }
}

/// <summary>Multimedia Class Scheduler Service: real-time scheduling for audio threads (avrt.dll).</summary>
internal static class MMCSS
{
    [DllImport("avrt.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern nint AvSetMmThreadCharacteristics(string taskName, out int taskIndex);

    [DllImport("avrt.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool AvRevertMmThreadCharacteristics(nint avrtHandle);
}
