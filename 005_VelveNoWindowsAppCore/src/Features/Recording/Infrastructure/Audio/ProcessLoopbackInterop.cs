using System.Runtime.InteropServices;

namespace VelveNo.WindowsApp.Core.Features.Recording.Infrastructure.Audio;

/// <summary>
/// Hand-written P/Invoke for the per-process loopback capture API
/// (<c>ActivateAudioInterfaceAsync</c> with process-loopback activation parameters),
/// plus the WASAPI client interfaces used on the activated device.
/// </summary>
internal static class ProcessLoopbackInterop
{
    // ── constants ───────────────────────────────────────────────────────────
    public static readonly Guid IID_IAudioClient = new("1CB9AD4C-DBFA-4c32-B178-C2F568A703B2");
    public static readonly Guid IID_IAudioCaptureClient = new("C8ADBD64-E71E-48a0-A4DE-185C395CD317");

    public const int MinimumOsBuild = 20348; // Windows 11
    public const string VirtualAudioDeviceProcessLoopback = "VAD\\Process_Loopback";

    // AUDCLNT_STREAMFLAGS
    public const int AUDCLNT_STREAMFLAGS_LOOPBACK = 0x00020000;
    public const int AUDCLNT_STREAMFLAGS_EVENTCALLBACK = 0x00040000;
    /// <summary>
    /// Lets the engine convert the stream to the requested PCM format; it is used together with
    /// SRC_DEFAULT_QUALITY.
    /// </summary>
    public const int AUDCLNT_STREAMFLAGS_AUTOCONVERTPCM = unchecked((int)0x80000000);
    public const int AUDCLNT_STREAMFLAGS_SRC_DEFAULT_QUALITY = 0x08000000;

    // AUDCLNT_SHAREMODE
    public const int AUDCLNT_SHAREMODE_SHARED = 0;

    // AUDCLNT_BUFFERFLAGS
    public const int AUDCLNT_BUFFERFLAGS_DATA_DISCONTINUITY = 0x1;
    public const int AUDCLNT_BUFFERFLAGS_SILENT = 0x2;
    public const int AUDCLNT_BUFFERFLAGS_TIMESTAMP_ERROR = 0x4;

    // AUDIOCLIENT_ACTIVATION_TYPE (ActivationParams.h)
    public const int AUDCLNT_ACTIVATION_TYPE_DEFAULT = 0;
    /// <summary>
    /// Must agree with the ActivationType field laid out in AudioClientActivationParams.
    /// </summary>
    public const int AUDCLNT_ACTIVATION_TYPE_PROCESS_LOOPBACK = 1;

    // PROCESS_LOOPBACK_MODE
    public const int PROCESS_LOOPBACK_MODE_INCLUDE_TARGET_PROCESS_TREE = 0;
    public const int PROCESS_LOOPBACK_MODE_EXCLUDE_TARGET_PROCESS_TREE = 1;

    private const ushort VT_BLOB = 65;

    // ── structures ──────────────────────────────────────────────────────────
    /// <summary>PROCESS_LOOPBACK_PARAMS + AUDIOCLIENT_ACTIVATION_PARAMS (ActivationParams.h).</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct AudioClientActivationParams
    {
        /// <summary>
        /// Field order and sizes must match the native layout exactly (3 × 4 = 12 bytes), since the
        /// structure is passed as a raw blob.
        /// </summary>
        public int ActivationType;       // AUDCLNT_ACTIVATION_TYPE
        public uint TargetProcessId;      // PROCESS_LOOPBACK_PARAMS (only valid for process loopback)
        public int ProcessLoopbackMode;   // include/exclude process tree
    }

    /// <summary>x64 PROPVARIANT with vt=VT_BLOB (0x41): 4×USHORT + ULONG + 4B pad + PBYTE = 24B.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct PropVariantBlob
    {
        /// <summary>
        /// The layout relies on 64-bit padding: 8 bytes of USHORTs, 4 bytes of cbSize, then 4 bytes
        /// of padding, so pBlobData sits at offset 16.
        /// </summary>
        public ushort vt;       // 65 = VT_BLOB
        public ushort wReserved1;
        public ushort wReserved2;
        public ushort wReserved3;
        public uint cbSize;
        public nint pBlobData; // pointer to AudioClientActivationParams

        public static PropVariantBlob ForBlob(nint data, int size) => new()
        {
            vt = VT_BLOB,
            cbSize = (uint)size,
            pBlobData = data,
        };
    }

    // ── COM interfaces ──────────────────────────────────────────────────────
    [ComImport, Guid("72A22D78-CDE4-431D-B8CC-843A71199B6D"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IActivateAudioInterfaceAsyncOperation
    {
        // HRESULT via retval; activatedInterface is out IUnknown (nullable on failure).
        // PreserveSig=false would throw on the COM HRESULT — return it explicitly so the
        // caller can check both the retval and activateResult.
        [PreserveSig] int GetActivateResult(out int activateResult,
            [MarshalAs(UnmanagedType.IUnknown)] out object activatedInterface);
    }

    [ComImport, Guid("41D949AB-9862-444A-80F6-C261334DA5EB"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IActivateAudioInterfaceCompletionHandler
    {
        [PreserveSig] int ActivateCompleted(IActivateAudioInterfaceAsyncOperation activateOperation);
    }

    // ActivateAudioInterfaceAsync (mmdevapi.dll) — native STDMETHODCALLTYPE.
    [DllImport("mmdevapi.dll", CharSet = CharSet.Unicode, PreserveSig = true, ExactSpelling = true)]
    public static extern int ActivateAudioInterfaceAsync(
        [MarshalAs(UnmanagedType.LPWStr)] string deviceInterfacePath,
        ref Guid riid,
        nint activationParams,
        IActivateAudioInterfaceCompletionHandler completionHandler,
        out IActivateAudioInterfaceAsyncOperation activationOperation);

    /// <summary>
    /// COM callback that records the activation result and signals completion.
    /// ActivateCompleted may be invoked on any COM thread; the caller waits via
    /// ManualResetEventSlim with a hard timeout. Both the retval and the activation
    /// result are folded into ActivateHr, and exceptions are recorded as an HRESULT
    /// (E_FAIL if none) so they never escape to the native caller.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class ActivationCompletionHandler : IActivateAudioInterfaceCompletionHandler
    {
        private readonly ManualResetEventSlim _done = new(false);

        /// <summary>
        /// Starts as E_FAIL, so a handler that never reached the result still reads as failure.
        /// </summary>
        public int ActivateHr { get; private set; } = unchecked((int)0x80004005); // E_FAIL
        public object? ActivatedInterface { get; private set; }

        public int ActivateCompleted(IActivateAudioInterfaceAsyncOperation activateOperation)
        {
            try
            {
                int hr = activateOperation.GetActivateResult(out int activateHr, out object interfaceObj);
                // A failing call HRESULT takes precedence; otherwise the activation's own result
                // is used.
                ActivateHr = hr < 0 ? hr : activateHr;
                ActivatedInterface = interfaceObj;
            }
            catch (Exception ex)
            {
                ActivateHr = ex.HResult != 0 ? ex.HResult : unchecked((int)0x80004005);
            }
            finally
            {
                // Signals in finally, so the waiting thread is released on every path, including
                // exceptions.
                _done.Set();
            }

            return 0; // always S_OK
        }

        public bool Wait(TimeSpan timeout) => _done.Wait(timeout);
    }

    // IAudioClient (Audioclient.h) — also used on the activated interface.
    [ComImport, Guid("1CB9AD4C-DBFA-4c32-B178-C2F568A703B2"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IAudioClient
    {
        /// <summary>
        /// Vtable order must match Audioclient.h exactly; members are called by slot position, not
        /// by name.
        /// </summary>
        [PreserveSig] int Initialize(int shareMode, int streamFlags, long bufferDuration, long periodicity,
            nint format, nint audioSessionGuid);
        [PreserveSig] int GetBufferSize(out uint bufferFrameCount);
        [PreserveSig] int GetStreamLatency(out long latency);
        [PreserveSig] int GetCurrentPadding(out uint padding);
        [PreserveSig] int IsFormatSupported(int shareMode, nint format, out nint closestMatch);
        [PreserveSig] int GetMixFormat(out nint format);
        [PreserveSig] int GetDevicePeriod(out long defaultPeriod, out long minimumPeriod);
        [PreserveSig] int Start();
        [PreserveSig] int Stop();
        [PreserveSig] int Reset();
        [PreserveSig] int SetEventHandle(nint eventHandle);
        [PreserveSig] int GetService(ref Guid riid,
            [MarshalAs(UnmanagedType.IUnknown)] out object service);
    }

    [ComImport, Guid("C8ADBD64-E71E-48a0-A4DE-185C395CD317"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IAudioCaptureClient
    {
        [PreserveSig] int GetBuffer(out nint data, out int numFramesToRead, out int flags,
            out long devicePosition, out long qpcPosition);
        [PreserveSig] int ReleaseBuffer(int numFramesRead);
        [PreserveSig] int GetNextPacketSize(out int numFramesInNextPacket);
    }

    /// <summary>Allocate a 18-byte WAVEFORMATEX PCM PWAVEFORMATEX (caller frees via Marshal.FreeHGlobal).</summary>
    public static nint AllocPcmWaveFormat(int sampleRate, int channels, int bitsPerSample)
    {
        // For 2 channels at 16 bits: blockAlign = 4 and avgBps = 48000 × 4 = 192000.
        short blockAlign = (short)(channels * bitsPerSample / 8);
        int avgBps = sampleRate * blockAlign;
        // 18 bytes is the WAVEFORMATEX size with cbSize = 0, meaning no extension follows.
        nint ptr = Marshal.AllocHGlobal(18); // sizeof(WAVEFORMATEX)
        Marshal.WriteInt16(ptr, 0, (short)1);    // wFormatTag = WAVE_FORMAT_PCM
        Marshal.WriteInt16(ptr, 2, (short)channels);
        Marshal.WriteInt32(ptr, 4, sampleRate);
        Marshal.WriteInt32(ptr, 8, avgBps);
        Marshal.WriteInt16(ptr, 12, blockAlign);
        Marshal.WriteInt16(ptr, 14, (short)bitsPerSample);
        Marshal.WriteInt16(ptr, 16, (short)0);   // cbSize = 0
        return ptr;
    }
}
