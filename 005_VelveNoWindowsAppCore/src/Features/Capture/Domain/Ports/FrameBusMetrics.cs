namespace VelveNo.WindowsApp.Core.Features.Capture.Domain.Ports;

using VelveNo.WindowsApp.Core.Features.Capture.Domain.Shared;
using System.Collections.Generic;

/// <summary>
/// DTO de observabilidad del bus de frames: totales globales y métricas por stream.
/// </summary>
public sealed record FrameBusMetrics(
    ulong Published,
    ulong DroppedGlobal,
    DateTimeOffset LastPublishAt,
    IReadOnlyDictionary<FrameStreamKind, FrameStreamMetrics> Streams);

/// <summary>
/// Métricas por stream.
/// </summary>
public sealed record FrameStreamMetrics(
    int Capacity,
    int Depth,
    ulong Enqueued,
    ulong Dequeued,
    ulong Dropped,
    long? OldestTimestamp100ns,
    long? NewestTimestamp100ns,
    double ApproxFps);
