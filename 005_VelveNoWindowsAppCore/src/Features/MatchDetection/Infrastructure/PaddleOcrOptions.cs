using System;

namespace VelveNo.WindowsApp.Core.Features.MatchDetection.Infrastructure;

/// <summary>
/// Конфигурация для PaddleOCR провайдера
/// </summary>
public sealed record PaddleOcrOptions(
    int MaxConcurrency = 2,
    int TargetHeight = 720,
    bool AllowRotation = false,
    bool Enable180Classification = false,
    TimeSpan DetectionTimeout = default,
    int InitialBackoffMs = 100,
    int MaxBackoffMs = 5000,
    bool EnableDebugSave = false,
    bool SaveRawImages = false,
    bool FastMode = true)
{
    /// <summary>
    /// The primary constructor's DetectionTimeout defaults to TimeSpan.Zero, so this parameterless
    /// form supplies the 2-second timeout; keep both default lists in sync when changing values.
    /// </summary>
    public PaddleOcrOptions()
        : this(2, 720, false, false, TimeSpan.FromSeconds(2), 100, 5000, false, false, true)
    {
    }

    /// <summary>
    /// Таймаут ожидания priority_read engine. Default 5s.
    /// </summary>
    public TimeSpan PriorityReadEngineWait { get; init; } = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Таймаут ожидания other_read engine. Default 1s.
    /// </summary>
    public TimeSpan OtherReadEngineWait { get; init; } = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Таймаут ожидания shutdown engine. Default 2s.
    /// </summary>
    public TimeSpan ShutdownEngineWait { get; init; } = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Включить Arena allocator для CPU EP (внутренний пул памяти ORT).
    /// Default: false — Arena растягивает PrivateBytes на N bytes за пиковую tensor-аллокацию и не возвращает.
    /// </summary>
    public bool EnableCpuMemArena { get; init; } = false;

    /// <summary>
    /// A new instance on every access, so callers may modify it with "with" without affecting each
    /// other.
    /// </summary>
    public static PaddleOcrOptions Default => new();
}
