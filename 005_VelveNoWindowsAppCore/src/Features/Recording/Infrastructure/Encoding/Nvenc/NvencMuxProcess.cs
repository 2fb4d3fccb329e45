using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace VelveNo.WindowsApp.Core.Features.Recording.Infrastructure.Encoding.Nvenc;

/// <summary>
/// The mux stage: a child <c>ffmpeg</c> process that turns the NVENC bitstream into a
/// finished MP4 with no second transcode pass.
///
/// The pipe carries a 32 byte IVF sequence header followed by a 12 byte header of
/// little-endian length and little-endian pts per picture. AV1 sessions go over a raw OBU
/// stream instead: no container framing, no headers, and ffmpeg is told the frame rate on
/// its command line.
///
/// - Stdin is written only by a dedicated writer thread draining a bounded queue, so a slow
///   ffmpeg backs up the queue rather than the caller.
/// - stderr is drained asynchronously as lines arrive, so a full stderr pipe cannot block
///   the child.
/// - <see cref="FinishAsync"/> closes stdin and waits for the exit, which is what finalises
///   the container.
/// </summary>
internal sealed class NvencMuxProcess : IDisposable, INvencBitstreamSink
{
    /// <summary>
    /// Pictures the queue will hold before <see cref="WriteFrame"/> waits.
    /// </summary>
    public const int QueueCapacity = 64;

    /// <summary>How long <see cref="WriteFrame"/> tolerates a stalled ffmpeg before failing.</summary>
    public static readonly TimeSpan DefaultStallTimeout = TimeSpan.FromSeconds(3);

    /// <summary>How much stderr to retain for diagnostics.</summary>
    private const int StderrTailLines = 50;

    /// <summary>Length of the IVF file header that precedes frame packets.</summary>
    public const int IvfHeaderSize = 32;

    /// <summary>Length of the 12 byte IVF frame header: u32 size plus u64 timestamp.</summary>
    public const int IvfFrameHeaderSize = 12;

    private readonly ILogger _logger;
    private readonly Process _process;
    private readonly Stream _stdin;
    private readonly bool _ivf;
    private readonly TimeSpan _stallTimeout;

    /// <summary>
    /// The single consumer of <see cref="_queue"/>: drains it into stdin.
    /// </summary>
    private readonly Thread _writer;

    // Bytes queued and bytes written to stdin, for diagnosing a stalled mux.
    private long _bytesQueued;
    private long _bytesWritten;
    private volatile Exception? _writerFault;

    // Bounded, so a wedged ffmpeg turns into a visible "ffmpeg mux stalled" error rather than
    // a silent grow to gigabytes.
    private readonly Channel<QueuedFrame> _queue = Channel.CreateBounded<QueuedFrame>(
        new BoundedChannelOptions(QueueCapacity)
        {
            SingleReader = true,
            SingleWriter = true,
            FullMode = BoundedChannelFullMode.Wait,
        });

    private readonly TaskCompletionSource _writerDone = new(
        TaskCreationOptions.RunContinuationsAsynchronously);

    private NvencMuxProcess(
        ILogger logger,
        Process process,
        bool ivf,
        TimeSpan stallTimeout)
    {
        _logger = logger;
        _process = process;
        _stdin = process.StandardInput.BaseStream;
        _ivf = ivf;
        _stallTimeout = stallTimeout;
        _writer = new Thread(WriterLoop)
        {
            Name = "velveno-nvenc-mux-writer",
            IsBackground = true,
        };
    }

    /// <summary>
    /// Whether the mux expects the framed stream: an IVF sequence header, then a 12 byte
    /// header of little-endian length and little-endian pts before each picture.
    /// </summary>
    public static bool UsesIvf(string codecFamily)
    {
        // Any family other than "av1" gets the IVF framing, including unknown strings; a null
        // codecFamily throws.
        return !codecFamily.Equals("av1", StringComparison.OrdinalIgnoreCase);
    }

    public static string BuildArguments(string codecFamily, int fps, string outputPath)
    {
        var ivf = UsesIvf(codecFamily);

        // A raw OBU stream carries no frame rate, so ffmpeg is given one.
        var input = ivf ? "-f ivf" : $"-f obu -framerate {fps}";

        // Fragmented MP4 with an empty init segment; the IVF path also delays the init
        // segment until the first frames have arrived. The output is tagged BT.709 TV range.
        var movflags = ivf ? "+frag_keyframe+empty_moov+delay_moov" : "+frag_keyframe+empty_moov";

        // A quote cannot appear in a Windows path; dropping any keeps the path one argument.
        var safeOutputPath = outputPath.Replace("\"", string.Empty);

        return $"-loglevel warning -hide_banner {input} "
            + "-i pipe:0 -c copy "
            + "-color_primaries bt709 -colorspace bt709 -color_trc bt709 -color_range tv "
            + $"-movflags {movflags} -y \"{safeOutputPath}\"";
    }

    /// <summary>
    /// Build the 32 byte IVF sequence header that precedes frame packets: the <c>DKIF</c>
    /// signature, version and header length, the codec's four character code, the frame
    /// size, the frame rate as fps over 1, then the frame count and a reserved word, both zero.
    /// </summary>
    public static byte[] IvfHeader(string fourcc, int width, int height, int fps)
    {
        if (fourcc.Length != 4)
        {
            throw new ArgumentException("fourcc must be 4 characters", nameof(fourcc));
        }

        var header = new byte[IvfHeaderSize];

        // Signature, version 0 and the header length.
        "DKIF"u8.CopyTo(header.AsSpan(0, 4));
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(4), 0);
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(6), IvfHeaderSize);

        System.Text.Encoding.ASCII.GetBytes(fourcc).CopyTo(header.AsSpan(8, 4));
        // Checked casts throw OverflowException for sizes outside 0 to 65535 rather than writing a
        // wrapped value.
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(12), checked((ushort)width));
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(14), checked((ushort)height));

        // Frame rate as fps over 1, then the frame count and a reserved word, both zero.
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(16), checked((uint)fps));
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(20), 1);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(24), 0);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(28), 0);

        return header;
    }

    /// <summary>
    /// Write the 12 byte IVF frame header: a little-endian u32 length followed by a
    /// little-endian u64 timestamp in timebase units.
    /// </summary>
    public static void WriteIvfFrameHeader(Span<byte> destination, int size, ulong pts)
    {
        // Throws for a negative size; a pts is written in full 64 bits.
        BinaryPrimitives.WriteUInt32LittleEndian(destination, checked((uint)size));
        BinaryPrimitives.WriteUInt64LittleEndian(destination[4..], pts);
    }

    /// <summary>
    /// Spawn the muxer and put the IVF sequence header in the pipe. The header is written
    /// through the same channel the frames use, so it lands before any frame without a
    /// separate path to guard. AV1 goes in raw: ffmpeg demuxes the OBU stream itself.
    ///
    /// Throws <see cref="InvalidOperationException"/> when ffmpeg cannot be started.
    /// </summary>
    public static NvencMuxProcess Start(
        ILogger logger,
        string ffmpegPath,
        string codecFamily,
        int width,
        int height,
        int fps,
        string outputPath)
    {
        var arguments = BuildArguments(codecFamily, fps, outputPath);
        logger.LogInformation("[nvenc.mux] ffmpeg {Args}", arguments);

        // The "H264" fourcc is written for every IVF session, HEVC included, since only AV1 skips
        // the header.
        var ivfHeader = UsesIvf(codecFamily) ? IvfHeader("H264", width, height, fps) : null;

        return StartProcess(
            logger,
            ffmpegPath,
            arguments,
            ivfHeader,
            DefaultStallTimeout);
    }

    /// <summary>
    /// Spawn an arbitrary process under the same pipe, stderr and writer machinery, for
    /// exercising the dead-child and stall paths without a recording session.
    /// </summary>
    internal static NvencMuxProcess StartForTest(
        ILogger logger,
        string fileName,
        string arguments,
        TimeSpan stallTimeout,
        bool ivf = false)
    {
        return StartProcess(
            logger,
            fileName,
            arguments,
            ivf ? IvfHeader("H264", 1280, 720, 60) : null,
            stallTimeout);
    }

    private static NvencMuxProcess StartProcess(
        ILogger logger,
        string fileName,
        string arguments,
        byte[]? ivfHeader,
        TimeSpan stallTimeout)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = fileName,
            Arguments = arguments,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardError = true,
            RedirectStandardOutput = false,
        };

        var process = new Process
        {
            StartInfo = startInfo,
        };

        try
        {
            process.Start();
        }
        catch (Exception ex)
        {
            // The Process is disposed here because the caller never receives it on failure.
            process.Dispose();
            throw new InvalidOperationException(
                $"Could not start the mux process at '{fileName}'",
                ex);
        }

        try
        {
            // The mux object exists before the header is queued, so the queue has room: a fresh
            // channel of capacity 64 accepts this first TryWrite.
            var mux = new NvencMuxProcess(logger, process, ivf: ivfHeader != null, stallTimeout);
            // Subscribed before BeginErrorReadLine so no early stderr line is missed.
            process.ErrorDataReceived += (_, e) => mux.OnStderr(e.Data);
            process.BeginErrorReadLine();

            // The IVF sequence header enters the same queue the frames use, so it cannot be
            // reordered behind a frame and needs no dedicated write path. AV1 sessions pass
            // none: the OBU stream stands on its own.
            if (ivfHeader != null)
            {
                // Rented, like the frames: WriterLoop returns every consumed buffer to
                // the pool.
                var rented = ArrayPool<byte>.Shared.Rent(ivfHeader.Length);
                ivfHeader.CopyTo(rented, 0);
                // The header occupies one of the 64 queue slots, so at most 63 pictures fit until
                // the writer drains it.
                mux._queue.Writer.TryWrite(new QueuedFrame(rented, ivfHeader.Length));
                Interlocked.Add(ref mux._bytesQueued, ivfHeader.Length);
            }

            mux._writer.Start();
            return mux;
        }
        catch
        {
            try
            {
                // Any failure after the start must not leave an orphan ffmpeg holding the output
                // file.
                if (!process.HasExited)
                {
                    process.Kill(entireProcessTree: true);
                }
            }
            catch
            {
                // Already gone.
            }

            process.Dispose();
            throw;
        }
    }

    public bool HasExited
    {
        get
        {
            try
            {
                // HasExited throws InvalidOperationException when no process is associated, which
                // is treated as exited.
                return _process.HasExited;
            }
            catch (InvalidOperationException)
            {
                return true;
            }
        }
    }

    public int? ExitCode { get; private set; }

    /// <summary>
    /// Id of the child process, for tests.
    /// </summary>
    internal int ProcessId => _process.Id;

    // Whether the writer thread has been started; until then nothing completes _writerDone.
    private bool IsWriterStarted =>
        (_writer.ThreadState & System.Threading.ThreadState.Unstarted) == 0;

    public long BytesQueued => Interlocked.Read(ref _bytesQueued);

    public long BytesWritten => Interlocked.Read(ref _bytesWritten);

    public Exception? WriterFault => _writerFault;

    private void OnStderr(string? line)
    {
        // Null arrives when stderr reaches end of stream; empty lines are not worth keeping.
        if (string.IsNullOrEmpty(line))
        {
            return;
        }

        _logger.LogWarning("[nvenc.mux] {Line}", line);

        lock (_stderrLock)
        {
            _stderrTail.Add(line);
            // Keeps only the latest 50 lines; RemoveAt(0) is linear but the list stays small.
            if (_stderrTail.Count > StderrTailLines)
            {
                _stderrTail.RemoveAt(0);
            }
        }
    }

    private readonly object _stderrLock = new();
    private readonly List<string> _stderrTail = [];

    public IReadOnlyList<string> StderrTail
    {
        get
        {
            lock (_stderrLock)
            {
                // A copy under the lock, so callers can enumerate while stderr lines keep
                // arriving.
                return _stderrTail.ToArray();
            }
        }
    }

    /// <summary>
    /// Queue one frame: for IVF the 12 byte IVF frame header then the NVENC bitstream, copied
    /// out of the caller's span because the encoder reclaims that buffer as soon as this
    /// returns.
    ///
    /// Never writes the pipe on this thread. When the queue is full it waits as deliberate
    /// back-pressure, but only up to the stall timeout; past it ffmpeg is killed and an
    /// <see cref="IOException"/> is thrown. Also throws <see cref="IOException"/> once the
    /// writer has faulted.
    /// </summary>
    public void WriteFrame(ReadOnlySpan<byte> bitstream, ulong pts)
    {
        // Read once into a local because the volatile field can be set by the writer thread at any
        // time.
        var writerFault = _writerFault;
        if (writerFault != null)
        {
            throw new IOException(
                $"mux writer faulted: {writerFault.Message}",
                writerFault);
        }

        // Rented, not allocated: this runs once per encoded picture.
        var headerLength = _ivf ? IvfFrameHeaderSize : 0;
        var totalLength = headerLength + bitstream.Length;
        // Rent may return a larger array; only totalLength bytes are queued and written.
        var buffer = ArrayPool<byte>.Shared.Rent(totalLength);

        if (_ivf)
        {
            // The header takes bytes 0 to 11, and the bitstream is copied right after at offset
            // headerLength.
            WriteIvfFrameHeader(buffer, bitstream.Length, pts);
        }

        bitstream.CopyTo(buffer.AsSpan(headerLength));

        if (_queue.Writer.TryWrite(new QueuedFrame(buffer, totalLength)))
        {
            Interlocked.Add(ref _bytesQueued, totalLength);
            return;
        }

        // Full queue: wait briefly for the writer to drain, rather than growing without
        // bound or failing on a transient stall. If the child really is wedged, fail loudly
        // instead of blocking forever.
        var deadline = Stopwatch.GetTimestamp()
                       + (long)(_stallTimeout.TotalSeconds * Stopwatch.Frequency);
        while (Stopwatch.GetTimestamp() < deadline)
        {
            var fault = _writerFault;
            if (fault != null)
            {
                ArrayPool<byte>.Shared.Return(buffer);
                throw new IOException($"mux writer faulted: {fault.Message}", fault);
            }

            // A 5 ms poll keeps the capture thread waiting cheaply; FullMode.Wait only affects
            // WriteAsync, not TryWrite, so the retry loop does the waiting.
            Thread.Sleep(5);
            if (_queue.Writer.TryWrite(new QueuedFrame(buffer, totalLength)))
            {
                Interlocked.Add(ref _bytesQueued, totalLength);
                return;
            }
        }

        // The frame was never queued, so its buffer is returned here rather than by the writer.
        ArrayPool<byte>.Shared.Return(buffer);

        var stall = new IOException(
            $"ffmpeg mux stalled: {QueueCapacity} pictures queued and none drained in {_stallTimeout.TotalSeconds:F0} s");
        // Only set if the writer has not already recorded its own fault, so the first cause is the
        // one reported.
        _writerFault ??= stall;
        _logger.LogError("[nvenc.mux] {Message} - killing ffmpeg", stall.Message);
        // Killing the child breaks the pipe, which unblocks a writer stuck in the stdin write so
        // it can return its buffers and complete.
        Kill();
        throw stall;
    }

    /// <summary>
    /// The one thread that writes <see cref="_stdin"/>. It blocks on the pipe, by design -
    /// that is the back-pressure path.
    /// </summary>
    private void WriterLoop()
    {
        var reader = _queue.Reader;

        try
        {
            while (true)
            {
                // TryRead first so a queue that already holds frames is drained without allocating
                // a wait task per picture.
                if (!reader.TryRead(out var queued))
                {
                    // Block this thread until more frames arrive or the queue is completed.
                    if (reader.WaitToReadAsync().AsTask().GetAwaiter().GetResult())
                    {
                        continue;
                    }

                    break;
                }

                try
                {
                    _stdin.Write(queued.Buffer, 0, queued.Length);
                    Interlocked.Add(ref _bytesWritten, queued.Length);
                }
                finally
                {
                    // Every consumed buffer goes back to the pool, whether or not the write
                    // succeeded.
                    ArrayPool<byte>.Shared.Return(queued.Buffer);
                }
            }

            _stdin.Flush();
        }
        catch (Exception ex)
        {
            _writerFault ??= ex;

            _logger.LogWarning(ex, "[nvenc.mux] writer stopped");

            // After a fault, remaining buffers are returned here since nothing else reads the
            // queue again.
            while (reader.TryRead(out var queued))
            {
                ArrayPool<byte>.Shared.Return(queued.Buffer);
            }
        }
        finally
        {
            // Lets FinishAsync know the queue has been drained.
            _writerDone.TrySetResult();
        }
    }

    /// <summary>
    /// Close stdin and wait for the exact exit. This is what finalises the container, and it
    /// must never wait forever: a hung ffmpeg is killed and the session records a failure.
    ///
    /// Returns the exit code, or <c>-1</c> if it had to be killed or the writer faulted.
    /// </summary>
    public async Task<int> FinishAsync(TimeSpan timeout, CancellationToken ct)
    {
        // Stop accepting frames, then let the writer drain what is already queued - closing
        // stdin first would drop the tail of the recording.
        _queue.Writer.TryComplete();

        if (IsWriterStarted)
        {
            try
            {
                // Waits for the writer to drain and flush before stdin is closed; without the
                // writer started nothing completes this task, hence the guard.
                await _writerDone.Task.WaitAsync(timeout, ct).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                _logger.LogError(
                    "[nvenc.mux] writer did not drain within {Timeout}s - killing ffmpeg",
                    timeout.TotalSeconds);
                // The writer may still be blocked on the pipe; killing ffmpeg breaks it so the
                // thread ends instead of leaking.
                Kill();
                ExitCode = -1;
                return -1;
            }
        }

        try
        {
            // Closing stdin sends EOF, which is what makes ffmpeg write the trailer and exit.
            _stdin.Close();
        }
        catch (Exception ex)
        {
            // The pipe may already be broken if ffmpeg has gone away.
            _logger.LogDebug(ex, "[nvenc.mux] stdin close failed");
        }

        // The same timeout is applied again to the exit wait, so the whole call can take up to
        // twice it.
        using var timeoutCts = new CancellationTokenSource(timeout);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);
        try
        {
            await _process.WaitForExitAsync(linked.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            _logger.LogError(
                "[nvenc.mux] ffmpeg did not exit within {Timeout}s after EOF - killing it",
                timeout.TotalSeconds);
            Kill();
            ExitCode = -1;
            return -1;
        }

        // A clean exit code is not trusted once the writer faulted, because frames may have been
        // dropped before EOF.
        ExitCode = _writerFault == null ? _process.ExitCode : -1;
        return ExitCode.Value;
    }

    public void Kill()
    {
        try
        {
            if (!_process.HasExited)
            {
                _process.Kill(entireProcessTree: true);
            }
        }
        catch
        {
            // Already gone, or the process has been disposed.
        }
    }

    public void Dispose()
    {
        // Completing first lets an idle writer waiting on the queue wake and end.
        _queue.Writer.TryComplete();
        Kill();

        // Killing the child breaks the pipe, so a writer blocked on stdin fails and finishes.
        if (IsWriterStarted)
        {
            // Bounded wait so Dispose cannot hang; the thread is a background thread and will not
            // keep the app alive.
            _writer.Join(TimeSpan.FromSeconds(2));
        }

        try
        {
            _stdin.Dispose();
        }
        catch
        {
            // Already closed.
        }

        _process.Dispose();
    }

    private readonly record struct QueuedFrame(byte[] Buffer, int Length);
}
