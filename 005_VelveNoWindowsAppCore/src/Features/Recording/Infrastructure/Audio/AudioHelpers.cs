using System.Runtime.InteropServices;

namespace VelveNo.WindowsApp.Core.Features.Recording.Infrastructure.Audio;

internal readonly struct AudioPacket {
    public readonly byte[] Buffer;
    public readonly int Count;
    public AudioPacket(byte[] buffer, int count) {
        Buffer = buffer;
        Count = count;
    }
}

internal static class AudioHelpers {
    /// <summary>
    /// Returns 0 for an empty span; a trailing odd byte is ignored.
    /// </summary>
    public static float Rms16(ReadOnlySpan<byte> pcmS16) {
        long sum = 0;
        var samples = pcmS16.Length / 2;
        var s = MemoryMarshal.Cast<byte, short>(pcmS16);
        for (var i = 0; i < samples; i++) {
            var v = s[i];
            // Squares are summed in long so full-scale 16-bit samples cannot overflow the sum.
            sum += (long)v * v;
        }

        return samples <= 0 ? 0f : (float)Math.Sqrt(sum / (double)samples);
    }

    /// <summary>Picks a stereo pair from a channel mask: front left/right, otherwise side
    /// left/right, otherwise back left/right, otherwise the frames' first pair. Frames are
    /// interleaved in the mask's channel bit order, so the returned indices are frame positions.</summary>
    public static (int Left, int Right) PickStereoFromMask(uint mask, int channelCount) {
        // Bits are walked in ascending order because frame channels are interleaved in that order;
        // the index assigned is each channel's frame position.
        var bits = new uint[] { 0x1, 0x2, 0x4, 0x8, 0x10, 0x20, 0x40, 0x80, 0x100, 0x200, 0x400, 0x800, 0x1000, 0x2000, 0x4000, 0x8000, 0x10000, 0x20000 };
        var map = new Dictionary<uint, int>();
        var idx = 0;
        foreach (var b in bits) {
            if ((mask & b) != 0) {
                map[b] = idx++;
                // Mask bits beyond the channel count are ignored so no index can point past the
                // frame.
                if (idx >= channelCount) { break; }
            }
        }

        if (map.TryGetValue(0x1, out var l) && map.TryGetValue(0x2, out var r)) { return (l, r); }
        if (map.TryGetValue(0x200, out var l2) && map.TryGetValue(0x400, out var r2)) { return (l2, r2); }
        if (map.TryGetValue(0x10, out var l3) && map.TryGetValue(0x20, out var r3)) { return (l3, r3); }

        // With a single channel both sides use channel 0.
        return (0, Math.Min(1, channelCount - 1));
    }
}
