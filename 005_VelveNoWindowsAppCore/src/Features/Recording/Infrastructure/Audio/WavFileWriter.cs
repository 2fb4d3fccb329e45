using System.Buffers.Binary;

namespace VelveNo.WindowsApp.Core.Features.Recording.Infrastructure.Audio;

/// <summary>
/// Writes a PCM WAV with the fixed 44-byte header (RIFF, "fmt " of 16 bytes, "data"). The sizes are
/// written as zero at the start and patched on <see cref="Dispose"/>; a writer that dies before then
/// leaves a file <see cref="WavSidecarRepair"/> can still repair.
/// </summary>
internal sealed class WavFileWriter : IDisposable
{
    private const int HeaderBytes = 44;
    private const long MaxDataBytes = 0xFFFFFFDBL;

    private readonly FileStream _stream;
    private long _dataBytes;
    private bool _disposed;

    public WavFileWriter(string path, int sampleRate, int channels, int bitsPerSample)
    {
        if (sampleRate <= 0) throw new ArgumentOutOfRangeException(nameof(sampleRate));
        if (channels <= 0) throw new ArgumentOutOfRangeException(nameof(channels));
        if (bitsPerSample <= 0 || bitsPerSample % 8 != 0) throw new ArgumentOutOfRangeException(nameof(bitsPerSample));

        SampleRate = sampleRate;
        Channels = channels;
        BitsPerSample = bitsPerSample;

        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        // Readers may open the file while it grows; no other writer may.
        _stream = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.Read, 64 * 1024, useAsync: true);
        _stream.Write(BuildHeader(0));
    }

    public int SampleRate { get; }
    public int Channels { get; }
    public int BitsPerSample { get; }
    public int BlockAlign => Channels * BitsPerSample / 8;

    public async Task WriteAsync(ReadOnlyMemory<byte> pcm, CancellationToken ct)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (pcm.IsEmpty) return;
        await _stream.WriteAsync(pcm, ct).ConfigureAwait(false);
        Interlocked.Add(ref _dataBytes, pcm.Length);
    }

    /// <summary>Patches the RIFF and data sizes, then closes the file.</summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        try
        {
            _stream.Flush();
            var data = Math.Min(Interlocked.Read(ref _dataBytes), MaxDataBytes);
            _stream.Seek(0, SeekOrigin.Begin);
            _stream.Write(BuildHeader(data));
            _stream.Flush(flushToDisk: true);
        }
        finally
        {
            _stream.Dispose();
        }
    }

    private byte[] BuildHeader(long dataBytes)
    {
        var h = new byte[HeaderBytes];
        "RIFF"u8.CopyTo(h);
        BinaryPrimitives.WriteUInt32LittleEndian(h.AsSpan(4), (uint)(36 + dataBytes));
        "WAVE"u8.CopyTo(h.AsSpan(8));
        "fmt "u8.CopyTo(h.AsSpan(12));
        BinaryPrimitives.WriteUInt32LittleEndian(h.AsSpan(16), 16);
        BinaryPrimitives.WriteUInt16LittleEndian(h.AsSpan(20), 1); // PCM
        BinaryPrimitives.WriteUInt16LittleEndian(h.AsSpan(22), (ushort)Channels);
        BinaryPrimitives.WriteUInt32LittleEndian(h.AsSpan(24), (uint)SampleRate);
        BinaryPrimitives.WriteUInt32LittleEndian(h.AsSpan(28), (uint)(SampleRate * BlockAlign));
        BinaryPrimitives.WriteUInt16LittleEndian(h.AsSpan(32), (ushort)BlockAlign);
        BinaryPrimitives.WriteUInt16LittleEndian(h.AsSpan(34), (ushort)BitsPerSample);
        "data"u8.CopyTo(h.AsSpan(36));
        BinaryPrimitives.WriteUInt32LittleEndian(h.AsSpan(40), (uint)dataBytes);
        return h;
    }
}
