/*
 * Declares the shared types around GPU surface conversion: a metrics snapshot record, an options
 * record with default sizes and formats, an exception that carries a string error code, and
 * pixel-format helpers that give per-pixel byte sizes and say whether a format is planar.
 */
using System.Runtime.InteropServices;

namespace VelveNo.WindowsApp.Core.Features.MatchDetection.Domain.Ports;

/// <summary>
/// Represents runtime metrics for a GPU surface converter.
/// </summary>
public sealed record SurfaceConverterMetrics(
    long TotalConversions,
    long FailedConversions,
    double AverageConversionMs,
    double P95ConversionMs,
    double MaxConversionMs,
    long BytesTransferred,
    double BytesPerSecond,
    double GpuTimeMs,
    double CpuTimeMs,
    long MemoryPoolHits,
    long MemoryPoolMisses,
    DateTimeOffset LastReset
);

/// <summary>
/// Options for GPU surface conversion operations.
/// </summary>
public sealed record SurfaceConverterOptions(
    int MemoryPoolSizeMB = 64,
    int MaxBufferSizeMB = 16,
    bool EnableGpuCropping = true,
    bool EnableParallelTransfer = false,
    PixelFormat PreferredFormat = PixelFormat.BGRA8,
    int DownscaleWidth = 0,
    int DownscaleHeight = 720,
    ColorSpace OutputColorSpace = ColorSpace.sRGB,
    ColorRange OutputColorRange = ColorRange.Full
)
{
    /// <summary>
    /// Repeats the positional defaults by hand, so a changed default must be edited in both places
    /// or `new()` and positional construction will disagree.
    /// </summary>
    public SurfaceConverterOptions()
        : this(64, 16, true, false, PixelFormat.BGRA8, 0, 720, ColorSpace.sRGB, ColorRange.Full)
    {
    }
}

/// <summary>
/// Error codes for surface conversion failures.
/// </summary>
public sealed class SurfaceConversionException : Exception
{
    /// <summary>
    /// Well-known codes, but `ErrorCode` stores whatever string the caller passes.
    /// </summary>
    public const string InvalidFormat = "INVALID_FORMAT";
    public const string GpuResourceLost = "GPU_RESOURCE_LOST";
    public const string MemoryAllocationFailed = "MEMORY_ALLOCATION_FAILED";
    public const string DeviceRemoved = "DEVICE_REMOVED";
    public const string UnsupportedOperation = "UNSUPPORTED_OPERATION";

    public string ErrorCode { get; }

    /// <summary>
    /// A null message becomes, for example, "Surface conversion failed: DEVICE_REMOVED".
    /// </summary>
    public SurfaceConversionException(string errorCode, string? message = null, Exception? innerException = null)
        : base(message ?? $"Surface conversion failed: {errorCode}", innerException)
    {
        ErrorCode = errorCode;
    }
}

/// <summary>
/// Extension methods for PixelFormat.
/// </summary>
public static class PixelFormatExtensions
{
    /// <summary>
    /// Planar formats report only the Y plane's size, so a 1280-wide row is 1280 bytes for NV12 and
    /// 5120 for BGRA8. Any format not listed throws `NotSupportedException`.
    /// </summary>
    public static int BytesPerPixel(this PixelFormat format) => format switch
    {
        PixelFormat.BGRA8 or PixelFormat.RGBA8 => 4,
        PixelFormat.BGR8 => 3,
        PixelFormat.Gray8 => 1,
        PixelFormat.NV12 => 1, // Y plane only
        PixelFormat.P010 => 2, // Y plane only
        _ => throw new NotSupportedException($"Unsupported pixel format: {format}")
    };

    /// <summary>
    /// Only NV12 and P010 count as planar, which are the same two formats sized by their Y plane
    /// above.
    /// </summary>
    public static bool IsPlanar(this PixelFormat format) => format is PixelFormat.NV12 or PixelFormat.P010;
}
