/*
 * Writes pixel data out as PNG files, by default under the app's "debug" path from AppPaths. The
 * synchronous path copies a strided BGRA byte buffer into a Mat one row at a time, drops alpha and
 * writes the file with OpenCV. The async path takes an existing Mat, converts it to three-channel
 * BGR, encodes it to PNG bytes in memory and writes them with file IO. Both paths pass the
 * caller's name through Sanitize, so the file name has no invalid characters and ends in .png.
 */
using OpenCvSharp;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;

namespace VelveNo.WindowsApp.Core.Features.Recording;

public static class ImageSaveHelper
{
    // Returns the physical image path.
    public static string? SaveBgra8AsPng(byte[] rawData, int width, int height, int rowPitch, string fileName, string? folder = null)
    {
        if (rawData == null) throw new ArgumentNullException(nameof(rawData));
        if (width <= 0 || height <= 0) throw new ArgumentOutOfRangeException(nameof(width));
        // Each row needs width*4 bytes of BGRA, and rowPitch may be larger when rows carry
        // padding: width 100 needs 400 bytes, so a pitch of 512 passes and 399 throws.
        if (rowPitch < width * 4) throw new ArgumentOutOfRangeException(nameof(rowPitch));
        // This check also counts the final row's padding, which is never read.
        if (rawData.Length < rowPitch * height) throw new ArgumentException("rawData is smaller than rowPitch * height.");

        string directory = folder ?? VelveNo.WindowsApp.Core.Shared.AppPaths.Combine("debug");
        // CreateDirectory does nothing when the folder already exists.
        Directory.CreateDirectory(directory);

        // Normalized filename
        string safeName = Sanitize(fileName);
        string fullPath = System.IO.Path.Combine(directory, safeName);

        // BGRA Mat filled row by row from the raw buffer.
        using var mat = new Mat(height, width, MatType.CV_8UC4);
        for (int y = 0; y < height; y++)
        {
            // The source advances by rowPitch but only width*4 bytes are copied, which skips each
            // row's padding: with pitch 512 and width 100, row 2 starts at byte 1024 and copies
            // 400 bytes.
            int srcOffset = y * rowPitch;
            IntPtr rowPtr = mat.Ptr(y);
            Marshal.Copy(rawData, srcOffset, rowPtr, width * 4);
        }
        using var bgr = new Mat();
        Cv2.CvtColor(mat, bgr, ColorConversionCodes.BGRA2BGR);  // Strip alpha for smaller PNG.
        // ImWrite picks the encoder from the extension, and Sanitize guarantees ".png".
        Cv2.ImWrite(fullPath, bgr);
        return fullPath;
    }

    /// <summary>
    /// Uses the WinRT PNG encoder to write premultiplied BGRA into the app's local data folder,
    /// replacing any file with the same name; the buffer is read as tightly packed rows with no
    /// pitch, and the name is used unsanitized.
    /// </summary>
    private static async Task EncodePngAsync(byte[] pixelData, int width, int height, string fileName)
    {
        // WinRT encoder path into the app's local folder.
        StorageFile file = await ApplicationData.Current.LocalFolder.CreateFileAsync(fileName, CreationCollisionOption.ReplaceExisting);
        using IRandomAccessStream stream = await file.OpenAsync(FileAccessMode.ReadWrite);
        BitmapEncoder encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, stream);
        encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, (uint)width, (uint)height, 96.0, 96.0, pixelData);
        await encoder.FlushAsync();
    }

    public static async Task<string?> SaveMatAsPngAsync(Mat? mat, string fileName, string? folder = null)
    {
        // A null or empty Mat returns an empty string rather than null.
        if (mat == null || mat.Empty()) return string.Empty;
        string targetDir = folder ?? VelveNo.WindowsApp.Core.Shared.AppPaths.Combine("debug");
        Directory.CreateDirectory(targetDir);
        // Use continuous Mat directly when possible (zero copy path, cheap flag check). Clone only for non-contiguous.
        using Mat? ownedCopy = mat.IsContinuous() ? null : mat.Clone();
        Mat contiguous = ownedCopy ?? mat;
        Mat bgr;
        // One- and four-channel input produce new Mats; three-channel input is reused; any other
        // count is cloned, so the finally block never disposes the caller's Mat.
        switch (contiguous.Channels())
        {
            case 4:
                bgr = contiguous.CvtColor(ColorConversionCodes.BGRA2BGR);  // Alpha strip.
                break;
            case 1:
                bgr = contiguous.CvtColor(ColorConversionCodes.GRAY2BGR);
                break;
            case 3:
                bgr = contiguous;  // Already BGR24; skip conversion.
                break;
            default:
                bgr = contiguous.Clone();
                break;
        }

        try
        {
            string fullPath = System.IO.Path.Combine(targetDir, Sanitize(fileName));
            Cv2.ImEncode(".png", bgr, out byte[] data);
            await File.WriteAllBytesAsync(fullPath, data);
            return fullPath;
        }
        finally
        {
            // When bgr is the same object as contiguous, it belongs to the caller or to
            // ownedCopy's using, so it is not disposed here.
            if (!ReferenceEquals(bgr, contiguous)) bgr.Dispose();
        }
    }

    private static string Sanitize(string name)
    {
        // Each invalid file-name character becomes an underscore, so "a:b" becomes "a_b.png".
        foreach (var c in System.IO.Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
        // The check ignores case, so "shot.PNG" is kept unchanged.
        if (!name.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
            return name + ".png";
        return name;
    }
}
