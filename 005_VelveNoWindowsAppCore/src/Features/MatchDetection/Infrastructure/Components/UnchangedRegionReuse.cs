/*
 * Avoids repeating OCR on screen regions whose pixels have barely changed. RegionThumbnail shrinks
 * a captured region into a grayscale grid about a quarter the size on each side.
 * UnchangedRegionReuse keeps the last thumbnail and OCR result for each region key. TryReuse
 * returns the stored result when the new thumbnail matches within a per-cell tolerance and the
 * stored read is not older than three seconds; Remember stores a new result, or drops the entry
 * when there is no thumbnail. A concurrent dictionary and Interlocked counters hold the shared
 * state, and the counters tally cache hits against reads.
 */
using System.Collections.Concurrent;
using VelveNo.WindowsApp.Core.Features.MatchDetection.Domain.Ports;

namespace VelveNo.WindowsApp.Core.Features.MatchDetection.Infrastructure.Components;

public sealed class UnchangedRegionReuse
{
    /// <summary>
    /// This is the largest allowed difference, on the 0–255 gray scale, between matching cells of
    /// two thumbnails.
    /// </summary>
    public const int MaxPixelChange = 24;
    public static readonly TimeSpan MaxReuseAge = TimeSpan.FromSeconds(3);
    private readonly ConcurrentDictionary<OcrRegion, Entry> _last = new();
    private long _reused;
    private long _read;

    public long Reused => Interlocked.Read(ref _reused);
    public long Read => Interlocked.Read(ref _read);

    /// <summary>
    /// A null thumbnail always misses. Example: stored at 10,000,000 ticks and queried at
    /// 35,000,000 gives an age of 25,000,000, which is within 30,000,000 ticks (3 s), so the entry
    /// is reused if the pixels match. A timestamp earlier than the stored one misses. Every miss
    /// increments Read.
    /// </summary>
    public bool TryReuse(OcrRegion region, RegionThumbnail? thumbnail, long timestamp100ns,
        out OcrRegionResult? result)
    {
        result = null;
        if (thumbnail is not null &&
            _last.TryGetValue(Key(region), out var stored) &&
            timestamp100ns >= stored.ReadAt100ns &&
            timestamp100ns - stored.ReadAt100ns <= MaxReuseAge.Ticks &&
            stored.Thumbnail.IsSameAs(thumbnail, MaxPixelChange))
        {
            result = stored.Result;
            Interlocked.Increment(ref _reused);
            return true;
        }

        Interlocked.Increment(ref _read);
        return false;
    }

    public void Remember(OcrRegion region, RegionThumbnail? thumbnail,
        OcrRegionResult result, long timestamp100ns)
    {
        // Without a thumbnail, the new result cannot be compared later, so the old entry is
        // dropped rather than left to match stale pixels.
        if (thumbnail is null)
        {
            _last.TryRemove(Key(region), out _);
            return;
        }

        _last[Key(region)] = new Entry(thumbnail, result, timestamp100ns);
    }

    public void Forget(OcrRegion region) => _last.TryRemove(Key(region), out _);

    // Two regions that differ only in the phase-change flag read identical pixels, so they share an entry.
    private static OcrRegion Key(OcrRegion region) =>
        region.DrivesPhaseChange ? region with { DrivesPhaseChange = false } : region;

    public void Clear() => _last.Clear();

    private sealed record Entry(RegionThumbnail Thumbnail, OcrRegionResult Result, long ReadAt100ns);
}

public sealed class RegionThumbnail
{
    private const int Factor = 4;
    private readonly byte[] _pixels;

    public int Width { get; }
    public int Height { get; }

    private RegionThumbnail(byte[] pixels, int width, int height)
    {
        _pixels = pixels;
        Width = width;
        Height = height;
    }

    public static RegionThumbnail? From(OcrSnapshot snapshot) =>
        From(snapshot.Data.Memory.Span, snapshot.Width, snapshot.Height,
            snapshot.RowPitch, snapshot.Format);

    public static RegionThumbnail? From(ReadOnlySpan<byte> data, int width, int height,
        int rowPitch, PixelFormat format)
    {
        // These are the byte offsets of the blue, green and red channels within a pixel. For Gray8
        // all three point at offset 0, and the weights sum to 256, so the gray value comes back
        // unchanged. Unknown formats get 0 bytes per pixel and return null.
        var (bytesPerPixel, blue, green, red) = format switch
        {
            PixelFormat.BGRA8 => (4, 0, 1, 2),
            PixelFormat.RGBA8 => (4, 2, 1, 0),
            PixelFormat.BGR8 => (3, 0, 1, 2),
            PixelFormat.Gray8 => (1, 0, 0, 0),
            _ => (0, 0, 0, 0)
        };
        // The last row needs only width*bytesPerPixel bytes, not a full pitch. Example: height 2,
        // pitch 256 and width 50 in BGRA need 256 + 200 = 456 bytes.
        if (bytesPerPixel == 0 || width <= 0 || height <= 0 ||
            data.Length < (height - 1) * rowPitch + width * bytesPerPixel)
        {
            return null;
        }

        // Example: a width of 10 gives 2 cells covering columns 0–4 and 5–9. Widths under 4
        // collapse to a single cell spanning the whole width.
        var thumbnailWidth = Math.Max(1, width / Factor);
        var thumbnailHeight = Math.Max(1, height / Factor);
        var pixels = new byte[thumbnailWidth * thumbnailHeight];
        for (var y = 0; y < thumbnailHeight; y++)
        {
            // A thumbnail dimension never exceeds the source dimension, so every cell spans at
            // least one row and one column, and the average below never divides by zero.
            var top = y * height / thumbnailHeight;
            var bottom = (y + 1) * height / thumbnailHeight;
            for (var x = 0; x < thumbnailWidth; x++)
            {
                var left = x * width / thumbnailWidth;
                var right = (x + 1) * width / thumbnailWidth;
                long sum = 0;
                for (var row = top; row < bottom; row++)
                {
                    var data_row = data[(row * rowPitch)..];
                    for (var column = left; column < right; column++)
                    {
                        var index = column * bytesPerPixel;
                        // These integer luma weights (77 + 150 + 29 = 256) turn each pixel into
                        // gray before the cell is averaged.
                        sum += (data_row[index + red] * 77 + data_row[index + green] * 150 +
                                data_row[index + blue] * 29) >> 8;
                    }
                }

                pixels[y * thumbnailWidth + x] =
                    (byte)(sum / ((bottom - top) * (right - left)));
            }
        }

        return new RegionThumbnail(pixels, thumbnailWidth, thumbnailHeight);
    }

    public bool IsSameAs(RegionThumbnail other, int maxChange)
    {
        // Thumbnails of regions with different sizes never match, so a resized region always gets
        // a fresh read.
        if (other.Width != Width || other.Height != Height)
        {
            return false;
        }

        var pixels = _pixels;
        var comparison = other._pixels;
        for (var index = 0; index < pixels.Length; index++)
        {
            if (Math.Abs(pixels[index] - comparison[index]) > maxChange)
            {
                return false;
            }
        }

        return true;
    }
}
