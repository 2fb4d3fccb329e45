using OpenCvSharp;

namespace VelveNo.WindowsApp.Core.Features.MatchDetection.Infrastructure;

/// <summary>
/// Structural helpers for OCR results (as opposed to string substitution).
/// The OCR engine hands back boxes but does not order them, and a "box" is
/// not a line: glyphs sit off their shared baseline.
/// </summary>
public static class OcrTextLines
{
    /// <summary>
    /// Lines draw straight in-game. The box's own angle is what decides this:
    /// the orthogonal border glow is a rectangle rotated in 90° steps, and a
    /// stroke's slant tips a box by a few degrees.
    /// </summary>
    public const float MaxTiltDegrees = 15f;

    public readonly record struct Box(RotatedRect Rect, string Text, float Score)
    {
        public Rect Bounds => Rect.BoundingRect();

        public double CenterY => Rect.Center.Y;

        /// Angle is reported in (-90, 0], so wrapping modulo 90 gives the
        /// distance from axis-aligned, either way the rectangle turned.
        public bool IsLevel
        {
            get
            {
                float off = Math.Abs(Rect.Angle) % 90f;
                // Example: an angle of -80 gives off = 80 and a distance of 10, which counts as
                // level; -45 gives 45 and is rejected.
                return Math.Min(off, 90f - off) <= MaxTiltDegrees;
            }
        }
    }

    /// <summary>
    /// Cluster boxes into lines, top to bottom, each left to right.
    /// </summary>
    public static IReadOnlyList<IReadOnlyList<Box>> Lines(IEnumerable<Box> boxes)
    {
        List<List<Box>> lines = [];

        // Zero-height boxes are dropped; they would make the joining threshold zero. Sorting by
        // centre first makes each line's average settle as boxes arrive top down.
        foreach (var b in boxes.Where(b => b.Bounds.Height > 0).OrderBy(b => b.CenterY))
        {
            // Centre difference counts glyph stacking as displacement, so
            // compare against the smaller of this box and the line's tallest.
            List<Box>? line = null;
            var best = double.MaxValue;
            foreach (var l in lines)
            {
                var tallest = l.MaxBy(t => t.Bounds.Height)!;
                var gap = Math.Abs(b.CenterY - l.Average(t => t.CenterY));
                // A box joins the line whose mean centre is nearest, but only within half the
                // shorter of the box's height and that line's tallest height. Using the smaller
                // height stops one tall box from pulling in neighbouring lines.
                if (gap < 0.5 * Math.Min(b.Bounds.Height, tallest.Bounds.Height) && gap < best)
                {
                    (line, best) = (l, gap);
                }
            }

            if (line is not null) line.Add(b);
            else lines.Add([b]);
        }

        return [.. lines
            .OrderBy(line => line.Average(b => b.CenterY))
            .Select(line => (IReadOnlyList<Box>)[.. line.OrderBy(b => b.Bounds.X)])];
    }

    /// <summary>
    /// The level line: level boxes only, tallest first and widest to break ties.
    /// </summary>
    public static IReadOnlyList<Box> TallestLine(IEnumerable<Box> boxes)
    {
        return Lines(boxes.Where(b => b.IsLevel))
            .Select((line, index) => (Line: line, Height: line.Max(b => b.Bounds.Height),
                Width: line.Sum(b => b.Bounds.Width), Index: index))
            .OrderByDescending(l => l.Height)
            .ThenByDescending(l => l.Width)
            .ThenBy(l => l.Index)
            .Select(l => l.Line)
            .FirstOrDefault() ?? [];
    }
}
