using System.Buffers.Binary;
using NAudio.Wave;

namespace VelveNo.WindowsApp.Core.Features.Recording.Infrastructure.Audio;

/// <summary>Reads the speaker-position mask of a WAVE_FORMAT_EXTENSIBLE device format.</summary>
internal static class WaveFormatChannelMask
{
    // WaveFormat.Serialize writes a 4-byte length, the 18-byte WAVEFORMATEX, then for the
    // extensible form wValidBitsPerSample (2 bytes) and dwChannelMask.
    private const int ChannelMaskOffset = 4 + 18 + 2;

    public static bool TryRead(WaveFormat format, out uint mask)
    {
        mask = 0;
        if (format.Encoding != WaveFormatEncoding.Extensible || format.ExtraSize < 22)
        {
            return false;
        }

        using var buffer = new MemoryStream();
        using (var writer = new BinaryWriter(buffer, System.Text.Encoding.UTF8, leaveOpen: true))
        {
            format.Serialize(writer);
        }

        var bytes = buffer.GetBuffer().AsSpan(0, (int)buffer.Length);
        if (bytes.Length < ChannelMaskOffset + 4)
        {
            return false;
        }

        mask = BinaryPrimitives.ReadUInt32LittleEndian(bytes.Slice(ChannelMaskOffset, 4));
        return mask != 0;
    }
}
