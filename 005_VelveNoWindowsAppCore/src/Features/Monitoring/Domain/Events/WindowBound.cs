/*
 * Records, as an immutable event, a window handle bound to a process with its bounds, client area,
 * fullscreen and minimized flags and DPI. New events from the public constructor or From get
 * null-checked rectangles, a DPI default and SchemaVersion 1, while the JSON constructor restores
 * a stored event and passes its timing, identity and schema fields to the DomainEvent base.
 * ToString and PrintMembers render every property, including the derived IsRebind, after the base
 * members.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Text.Json.Serialization;
using VelveNo.WindowsApp.Core.Shared.Domain;

namespace VelveNo.WindowsApp.Core.Features.Monitoring.Domain.Events;

/// <summary>
/// Event contract emitted when a window binding transitions to valid or rebinds between handles.
/// </summary>
public sealed record class WindowBound : DomainEvent
{
    [SetsRequiredMembers]
    public WindowBound(
        int processId,
        nint hwnd,
        nint? previousHwnd,
        Models.WindowRect bounds,
        Models.WindowRect clientArea,
        bool isFullscreen,
        bool isMinimized,
        double dpi)
    {
        ProcessId = processId;
        Hwnd = hwnd;
        PreviousHwnd = previousHwnd;
        Bounds = bounds ?? throw new ArgumentNullException(nameof(bounds));
        ClientArea = clientArea ?? throw new ArgumentNullException(nameof(clientArea));
        IsFullscreen = isFullscreen;
        IsMinimized = isMinimized;
        // Any dpi not above zero falls back to 96; for example 0, -120 or NaN all yield 96, while
        // 144 stays 144.
        Dpi = dpi > 0 ? dpi : 96d;
        SchemaVersion = 1;
    }

    [JsonConstructor]
    [SetsRequiredMembers]
    internal WindowBound(
        int processId,
        nint hwnd,
        nint? previousHwnd,
        Models.WindowRect bounds,
        Models.WindowRect clientArea,
        bool isFullscreen,
        bool isMinimized,
        double dpi,
        DateTimeOffset occurredAt,
        Guid eventId,
        Guid? correlationId,
        Guid? causationId,
        int schemaVersion)
        : base(occurredAt, eventId, correlationId, causationId, schemaVersion)
    {
        ProcessId = processId;
        Hwnd = hwnd;
        PreviousHwnd = previousHwnd;
        // Values are assigned exactly as read, so a stored event round-trips with its original
        // rectangles and Dpi.
        Bounds = bounds;
        ClientArea = clientArea;
        IsFullscreen = isFullscreen;
        IsMinimized = isMinimized;
        Dpi = dpi;
    }

    public required int ProcessId { get; init; }

    public required nint Hwnd { get; init; }

    public nint? PreviousHwnd { get; init; }

    public required Models.WindowRect Bounds { get; init; }

    public required Models.WindowRect ClientArea { get; init; }

    public bool IsFullscreen { get; init; }

    public bool IsMinimized { get; init; }

    public double Dpi { get; init; }

    /// <summary>
    /// True only for a real handle change: PreviousHwnd 0x1A with Hwnd 0x2B gives true, while a
    /// null or zero PreviousHwnd, or one equal to Hwnd, gives false.
    /// </summary>
    public bool IsRebind => PreviousHwnd is not null && PreviousHwnd != IntPtr.Zero && PreviousHwnd != Hwnd;

    /// <summary>
    /// Goes through the public constructor, so a binding with null rectangles throws and a zero Dpi
    /// becomes 96.
    /// </summary>
    public static WindowBound From(Models.WindowBinding binding) => new(
        binding.ProcessId,
        binding.Hwnd,
        binding.PreviousHwnd,
        binding.Bounds,
        binding.ClientArea,
        binding.IsFullscreen,
        binding.IsMinimized,
        binding.Dpi);

    public override string ToString()
    {
        StringBuilder builder = new();
        builder.Append(nameof(WindowBound));
        builder.Append(" { ");
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }
        builder.Append('}');
        return builder.ToString();
    }

    /// <summary>
    /// Base members come first, followed by ", " only when the base wrote something; the constant
    /// true return makes ToString add a space before the closing brace.
    /// </summary>
    protected override bool PrintMembers(StringBuilder builder)
    {
        if (base.PrintMembers(builder))
        {
            builder.Append(", ");
        }

        builder.Append("ProcessId = ");
        builder.Append(ProcessId);
        builder.Append(", Hwnd = ");
        builder.Append(Hwnd);
        builder.Append(", PreviousHwnd = ");
        builder.Append(PreviousHwnd);
        builder.Append(", Bounds = ");
        builder.Append(Bounds);
        builder.Append(", ClientArea = ");
        builder.Append(ClientArea);
        builder.Append(", IsFullscreen = ");
        builder.Append(IsFullscreen);
        builder.Append(", IsMinimized = ");
        builder.Append(IsMinimized);
        builder.Append(", Dpi = ");
        builder.Append(Dpi);
        builder.Append(", IsRebind = ");
        builder.Append(IsRebind);
        return true;
    }
}
