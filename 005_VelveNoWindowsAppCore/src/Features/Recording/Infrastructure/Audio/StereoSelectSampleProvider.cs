using System.Buffers;
using NAudio.Wave;

namespace VelveNo.WindowsApp.Core.Features.Recording.Infrastructure.Audio;

/// <summary>
/// Projects a source's interleaved <c>channels</c>-channel signal down to interleaved
/// stereo by selecting two channel indices — e.g. a 5.1 mix whose FL/FR are channels
/// 0/1 — so a multi-channel capture can feed a stereo encoder.
///
/// Selecting, not mixing: sample values are only scaled by the configured volume; no
/// limiter is applied. A stereo source with the 0/1 selection is read straight into
/// the output with no per-frame copy.
/// </summary>
internal sealed class StereoSelectSampleProvider : ISampleProvider
{
    private readonly ISampleProvider _source;
    private readonly int _channels;
    private readonly int _left;
    private readonly int _right;
    private readonly float _volume;

    /// <summary>
    /// <paramref name="leftIndex"/>/<paramref name="rightIndex"/> are clamped into
    /// <c>[0, channels - 1]</c>, so out-of-range indices degrade gracefully instead of
    /// throwing. 0/1 selects the FL/FR pair of the standard 5.1/7.1 layouts.
    /// </summary>
    public StereoSelectSampleProvider(ISampleProvider source, int channels, int leftIndex, int rightIndex, float volume)
    {
        if (channels <= 0)
            throw new ArgumentOutOfRangeException(nameof(channels));
        _source = source;
        _channels = channels;
        // Clamping lets both indices fall on the same channel, for example 0/0 on a mono source,
        // which duplicates that channel into both sides.
        _left = Math.Clamp(leftIndex, 0, channels - 1);
        _right = Math.Clamp(rightIndex, 0, channels - 1);
        _volume = volume;
        WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(source.WaveFormat.SampleRate, 2);
    }

    public WaveFormat WaveFormat { get; }

    public int Read(float[] buffer, int offset, int count)
    {
        // An odd count leaves the last sample unwritten; a count below 2 returns 0, which the
        // caller may read as end of stream.
        int frames = count / 2; // stereo output frames we can fill
        if (frames == 0)
            return 0;

        // Stereo source with the front pair selected: read straight into the output,
        // then apply the volume in place unless it is unity.
        if (_channels == 2 && _left == 0 && _right == 1)
        {
            // Only this path may return an odd number of samples, if the source itself returns
            // one.
            int read = _source.Read(buffer, offset, frames * 2);
            if (_volume != 1f)
                for (int i = 0; i < read; i++)
                    buffer[offset + i] *= _volume;
            return read;
        }

        int srcSamples = frames * _channels;
        // The rented array can be larger than srcSamples, so only the first srcSamples entries are
        // read into and used.
        float[] src = ArrayPool<float>.Shared.Rent(srcSamples);
        try
        {
            // Integer division drops a trailing partial frame returned by the source.
            int srcFrames = _source.Read(src, 0, srcSamples) / _channels;
            for (int f = 0; f < srcFrames; f++)
            {
                int srcIndex = f * _channels;
                buffer[offset + f * 2] = src[srcIndex + _left] * _volume;
                buffer[offset + f * 2 + 1] = src[srcIndex + _right] * _volume;
            }
            return srcFrames * 2;
        }
        finally
        {
            ArrayPool<float>.Shared.Return(src);
        }
    }
}
