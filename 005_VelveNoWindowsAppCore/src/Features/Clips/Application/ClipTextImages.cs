/*
 * Renders text and the brand mark as transparent PNG files with GDI+, drawing all text as outlines
 * of one embedded font that is loaded once into a static collection. Caption wraps upper-cased
 * lines in a sheared yellow tag and steps the font size down until the tag fits the frame.
 * HandleInkWidth measures a handle the same way Watermark later draws it, so a caller can choose a
 * size first. Watermark places the logo with an optional handle right-aligned beneath it, then
 * WithShadow blurs that image's alpha with three BoxBlur passes and composites a shifted, faded
 * shadow under it. Each image method returns the pixel size the caller needs to position the file.
 */
using System.Runtime.InteropServices;

namespace VelveNo.WindowsApp.Core.Features.Clips.Application;

/// <summary>Generates the outro's two stickers as transparent PNGs: the bold slanted label tag and the badge card.</summary>
/// <remarks>
/// **Not hardcoded.** Caption fonts live in this build and load into a PrivateFontCollection — nothing depends on what the
/// player's machine happens to have installed, and a clip renders the same on every machine.
/// </remarks>
public static class ClipTextImages
{
    /// <summary>
    /// Fraction of the blurred alpha kept for the shadow, so even a fully covered shadow pixel
    /// reaches only 0.6 opacity where no content lies over it.
    /// </summary>
    private const double ShadowOpacity = 0.6;

    /// <summary>
    /// Pixel size of a caption PNG as written; Caption makes both sides even and at least 2.
    /// </summary>
    public sealed record ImageSize(int Width, int Height);

    /// <summary>The watermark's visible size: the logo and an optional @handle on a transparent canvas.</summary>
    public sealed record Plate(int Width, int Height, int Inset);

    /// <summary>
    /// Opaque tag fill and ink colours, since the three-argument FromArgb sets alpha to 255.
    /// </summary>
    private static readonly System.Drawing.Color TagYellow = System.Drawing.Color.FromArgb(0xFA, 0xD6, 0x5D);
    private static readonly System.Drawing.Color TagInk = System.Drawing.Color.FromArgb(0x0E, 0x0D, 0x0B);
    // 8°, the same lean for every tag; italic can be ordered without installing a second face.
    private static readonly float TagShear = (float)Math.Tan(0.13962634015954636);
    /// <summary>
    /// Built on first use of the class; if the font resource is absent, the throw happens inside
    /// the static initialiser and the whole type fails to initialise.
    /// </summary>
    private static readonly System.Drawing.Text.PrivateFontCollection CaptionFonts = LoadCaptionFonts();
    /// <summary>
    /// Every drawing call takes the first family, and the collection is only ever given the one
    /// embedded font.
    /// </summary>
    private static System.Drawing.FontFamily CaptionFamily => CaptionFonts.Families[0];

    private static System.Drawing.Text.PrivateFontCollection LoadCaptionFonts()
    {
        using var stream = typeof(ClipTextImages).Assembly.GetManifestResourceStream("VelveNo.CaptionFont.ttf")
                         ?? throw new InvalidOperationException("The caption font is missing from this build.");
        // Sized from the stream length, so ReadExactly throws rather than leaving a partly filled
        // buffer.
        var font = new byte[stream.Length];
        stream.ReadExactly(font);
        // GDI needs committed memory while both the collection and its families are alive.
        var memory = Marshal.AllocCoTaskMem(font.Length);
        Marshal.Copy(font, 0, memory, font.Length);
        var collection = new System.Drawing.Text.PrivateFontCollection();
        collection.AddMemoryFont(memory, font.Length);
        return collection;
    }

    /// <summary>
    /// Rounds odd values up to the next even number with a floor of 2: 7 becomes 8, 8 stays 8, 0
    /// becomes 2.
    /// </summary>
    private static int Even(int value) => Math.Max(2, value + (value & 1));

    /// <summary>
    /// Size comes from the short edge: 1920x1080 gives scale 10.8 and 10.8 × 4.6 = 49.68, so 50 px;
    /// 1080x1920 gives 10.8 × 5.6 = 60.48, so 60 px; never below 10.
    /// </summary>
    public static int CaptionFontPx(int frameWidth, int frameHeight)
    {
        // One source of truth for the caption's size. Tall mobile frames
        // carry a deliberately heavier stroke than 16:9 at the same scale.
        var scale = Math.Min(frameWidth, frameHeight) / 100.0;
        return Math.Max(10, (int)Math.Round(scale * (frameHeight > frameWidth ? 5.6 : 4.6)));
    }

    /// <summary>Renders the caption as an upper-case yellow tag with an 8° lean. Sizes follow the frame's short edge,
    /// and the font steps down until the tag fits 86% of the frame width, so a long caption shrinks rather than
    /// being cropped.</summary>
    public static ImageSize Caption(string text, int frameWidth, int frameHeight, string path)
    {
        // Carriage returns are dropped so both CRLF and LF split lines, and invariant upper-casing
        // keeps the output the same under any culture.
        var lines = text.Replace("\r", "").Split('\n').Select(l => l.ToUpperInvariant()).ToArray();
        var scale = Math.Min(frameWidth, frameHeight) / 100.0;
        // At a 1080 px short edge this gives 24 px side padding and 12 px top and bottom padding.
        var pad = (float)Math.Round(scale * 2.2);      // side padding
        var topPad = (float)Math.Round(scale * 1.1);   // top and bottom padding
        var maxTagWidth = frameWidth * 0.86f;

        int fontPx = CaptionFontPx(frameWidth, frameHeight);
        // Each pass rebuilds the path at the current size; the loop leaves only through the
        // return, once the tag fits or the size has reached 10, and at 10 it draws the tag even if
        // it is still wider than the limit.
        while (true)
        {
            using var textPath = new System.Drawing.Drawing2D.GraphicsPath();
            using var format = (System.Drawing.StringFormat)System.Drawing.StringFormat.GenericTypographic.Clone();
            // Lines stack 1.05 font sizes apart in the regular style; GenericTypographic avoids
            // the extra spacing of the default format.
            for (var i = 0; i < lines.Length; i++)
                textPath.AddString(lines[i], CaptionFamily, 0, fontPx, new System.Drawing.PointF(0, i * fontPx * 1.05f), format);

            // These are ink bounds, whose X and Y are usually not zero; the placement matrix below
            // moves them to the padding corner.
            var bounds = textPath.GetBounds();
            var tagWidth = bounds.Width + 2 * pad;
            // A floor of half the font size keeps an empty or all-space caption from shrinking to
            // padding alone.
            var tagHeight = Math.Max(bounds.Height, fontPx * .5f) + 2 * topPad;
            // The horizontal lean across the tag's height; at tan 8° ≈ 0.1405, a 100 px tall tag
            // leans about 14 px, and the canvas is widened by that much.
            var topShear = tagHeight * TagShear;
            if (tagWidth + topShear > maxTagWidth && fontPx > 10) { fontPx--; continue; }

            // The canvas is rounded up to even sizes that still contain the whole sheared tag.
            var width = Even((int)Math.Ceiling(tagWidth + topShear));
            var height = Even((int)Math.Ceiling(tagHeight));
            using var bitmap = new System.Drawing.Bitmap(width, height,
                System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (var gfx = System.Drawing.Graphics.FromImage(bitmap))
            {
                gfx.Clear(System.Drawing.Color.Transparent);
                gfx.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                gfx.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                // Maps x to x − TagShear·y + topShear: the top edge moves right by topShear and
                // the bottom edge stays at x = 0, so the leaning tag fills the canvas exactly.
                using (var shear = new System.Drawing.Drawing2D.Matrix(1, 0, -TagShear, 1, topShear, 0))
                {
                    gfx.Transform = shear;
                    using (var tag = new System.Drawing.SolidBrush(TagYellow))
                        gfx.FillRectangle(tag, 0, 0, tagWidth, tagHeight);

                    // Moves the ink box to (pad, topPad) in tag space; because the shear is still
                    // the graphics transform, the letters lean with the tag.
                    using var placement = new System.Drawing.Drawing2D.Matrix();
                    placement.Translate(pad - bounds.X, topPad - bounds.Y);
                    textPath.Transform(placement);
                    using var ink = new System.Drawing.SolidBrush(TagInk);
                    gfx.FillPath(ink, textPath);
                }
            }
            bitmap.Save(path, System.Drawing.Imaging.ImageFormat.Png);
            return new ImageSize(width, height);
        }
    }

    /// <summary>The ink width of a handle drawn in the caption font at the given size.</summary>
    public static float HandleInkWidth(string text, int fontPx)
    {
        // Uses the same path ink bounds that Watermark positions, so a size picked with this width
        // matches what gets drawn; spaces have no outline and add no width.
        using var path = new System.Drawing.Drawing2D.GraphicsPath();
        path.AddString(text, CaptionFamily, 0, fontPx, System.Drawing.PointF.Empty,
                       System.Drawing.StringFormat.GenericTypographic);
        var bounds = path.GetBounds();
        return bounds.Width;
    }

    public static Plate Watermark(Stream logoPng, int logoWidth, string? handle, int handlePx, double scale, string path)
    {
        // Offset and radius both follow 2 × scale with a floor of 1; padding leaves room for three
        // blur passes, each spreading up to one radius, plus the shadow shift. At scale 1.5 both
        // are 3 and padding is 12.
        var offset = Math.Max(1, (int)Math.Round(2d * scale));
        var radius = Math.Max(1, (int)Math.Round(2d * scale));
        var padding = 3 * radius + offset;
        // Logo height follows its width at a fixed ratio, with a floor of 2: a 180 px logo is 31
        // px tall.
        var logoHeight = Math.Max(2, (int)Math.Round(logoWidth * 90d / 520d));

        using var handlePath = new System.Drawing.Drawing2D.GraphicsPath();
        var handleBounds = System.Drawing.RectangleF.Empty;
        // Without a handle the bounds stay empty and the gap is 0, so the content is the logo
        // alone.
        if (handle is not null)
        {
            handlePath.AddString(handle, CaptionFamily, 0, handlePx, System.Drawing.PointF.Empty,
                            System.Drawing.StringFormat.GenericTypographic);
            handleBounds = handlePath.GetBounds();
        }
        var gap = handle is null ? 0 : Math.Max(3, (int)Math.Round(5d * scale));
        var contentWidth = Math.Max(logoWidth, (int)Math.Ceiling(handleBounds.Width));
        var contentHeight = logoHeight + (handle is null ? 0 : gap + (int)Math.Ceiling(handleBounds.Height));
        var width = contentWidth + 2 * padding;
        var height = contentHeight + 2 * padding;

        using var content = new System.Drawing.Bitmap(width, height,
            System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using (var graphics = System.Drawing.Graphics.FromImage(content))
        {
            graphics.Clear(System.Drawing.Color.Transparent);
            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;

            using var source = new System.Drawing.Bitmap(logoPng);
            using var attributes = new System.Drawing.Imaging.ImageAttributes();
            attributes.SetWrapMode(System.Drawing.Drawing2D.WrapMode.TileFlipXY);
            // The logo is right-aligned within the content box; TileFlipXY mirrors the image at
            // its borders, so bicubic sampling near the edges does not pull in transparent pixels
            // from outside it.
            graphics.DrawImage(source, new System.Drawing.Rectangle(padding + contentWidth - logoWidth, padding, logoWidth, logoHeight),
                               0, 0, source.Width, source.Height, System.Drawing.GraphicsUnit.Pixel, attributes);
            if (handle is not null)
            {
                using var placement = new System.Drawing.Drawing2D.Matrix();
                // Subtracting the ink origin puts the handle's right edge on the content's right
                // edge and its top one gap below the logo.
                placement.Translate(padding + contentWidth - handleBounds.Width - handleBounds.X,
                                    padding + logoHeight + gap - handleBounds.Y);
                handlePath.Transform(placement);
                graphics.FillPath(System.Drawing.Brushes.White, handlePath);
            }
        }
        // The shadow fits inside the existing padding, so the size is unchanged, and the padding
        // is returned as Inset so the caller can line up the visible content rather than the
        // canvas.
        using var shadowed = WithShadow(content, offset, radius);
        shadowed.Save(path, System.Drawing.Imaging.ImageFormat.Png);
        return new Plate(width, height, padding);
    }

    /// <summary>
    /// Builds a new bitmap in which the content lies over a soft black shadow shifted down and
    /// right by offset pixels.
    /// </summary>
    private static System.Drawing.Bitmap WithShadow(System.Drawing.Bitmap content, int offset, int radius)
    {
        var width = content.Width;
        var height = content.Height;
        var pixels = ReadPixels(content);

        var alpha = new double[width * height];
        for (var i = 0; i < alpha.Length; i++) alpha[i] = pixels[i * 4 + 3] / 255d;
        // Three box passes approximate a gaussian; each pass widens the spread by one radius on
        // each side.
        for (var pass = 0; pass < 3; pass++) alpha = BoxBlur(alpha, width, height, radius);

        var merged = new byte[pixels.Length];
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                var index = (y * width + x) * 4;
                // Shadow alpha at (x, y) is the blurred alpha from (x − offset, y − offset);
                // pixels within offset of the top or left edge get no shadow.
                var offsetAlpha = x >= offset && y >= offset
                    ? alpha[(y - offset) * width + (x - offset)] * ShadowOpacity : 0d;
                var logoAlpha = pixels[index + 3] / 255d;
                // Content composited over the shadow: content alpha 0.5 over shadow alpha 0.6
                // gives 0.5 + 0.6 × 0.5 = 0.8.
                var total = logoAlpha + offsetAlpha * (1 - logoAlpha);
                // Pixels with neither content nor shadow keep zero in every byte.
                if (total <= 0) continue;
                for (var channel = 0; channel < 3; channel++)
                    merged[index + channel] = (byte)Math.Round(pixels[index + channel] * logoAlpha / total);
                merged[index + 3] = (byte)Math.Round(total * 255d);
            }
        }

        var result = new System.Drawing.Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        var data = result.LockBits(new System.Drawing.Rectangle(0, 0, width, height),
                                   System.Drawing.Imaging.ImageLockMode.WriteOnly,
                                   System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        try
        {
            // Rows are copied one at a time because the locked bitmap's stride can be wider than
            // width × 4.
            for (var y = 0; y < height; y++)
                Marshal.Copy(merged, y * width * 4, data.Scan0 + y * data.Stride, width * 4);
        }
        finally { result.UnlockBits(data); }
        return result;
    }

    /// <summary>
    /// Copies the bitmap into a tightly packed 4-bytes-per-pixel array whose fourth byte is alpha,
    /// the layout that WithShadow indexes.
    /// </summary>
    private static byte[] ReadPixels(System.Drawing.Bitmap bitmap)
    {
        var pixels = new byte[bitmap.Width * bitmap.Height * 4];
        var data = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height),
                                   System.Drawing.Imaging.ImageLockMode.ReadOnly,
                                   System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        try
        {
            for (var y = 0; y < bitmap.Height; y++)
                Marshal.Copy(data.Scan0 + y * data.Stride, pixels, y * bitmap.Width * 4, bitmap.Width * 4);
        }
        finally { bitmap.UnlockBits(data); }
        return pixels;
    }

    // Box blur treating pixels outside the image as empty; three passes approximate a gaussian.
    private static double[] BoxBlur(double[] source, int w, int h, int r)
    {
        // The divisor is always the full window, so missing neighbours beyond the edges count as
        // zero and alpha fades toward the borders.
        double span = 2 * r + 1;
        var horizontal = new double[source.Length];
        for (var y = 0; y < h; y++)
        {
            double sum = 0;
            // Primes the running sum with pixels 0..r, the window for x = 0.
            for (var x = 0; x <= Math.Min(r, w - 1); x++) sum += source[y * w + x];
            for (var x = 0; x < w; x++)
            {
                horizontal[y * w + x] = sum / span;
                // Slides the window right: the pixel entering at x + r + 1 is added and the one
                // leaving at x − r is removed. With r = 1, x = 0 outputs (s0+s1)/3 and x = 1
                // outputs (s0+s1+s2)/3.
                if (x + r + 1 < w) sum += source[y * w + x + r + 1];
                if (x - r >= 0) sum -= source[y * w + x - r];
            }
        }
        // The same sliding window runs down each column over the horizontal result, which
        // completes a 2D box blur.
        var vertical = new double[source.Length];
        for (var x = 0; x < w; x++)
        {
            double sum = 0;
            for (var y = 0; y <= Math.Min(r, h - 1); y++) sum += horizontal[y * w + x];
            for (var y = 0; y < h; y++)
            {
                vertical[y * w + x] = sum / span;
                if (y + r + 1 < h) sum += horizontal[(y + r + 1) * w + x];
                if (y - r >= 0) sum -= horizontal[(y - r) * w + x];
            }
        }
        return vertical;
    }
}
