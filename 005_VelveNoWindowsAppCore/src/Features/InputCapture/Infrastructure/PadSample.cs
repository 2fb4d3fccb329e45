using System.Buffers;
using System.Text;
using System.Text.Json;
using VelveNo.WindowsApp.Core.Features.InputCapture.Domain.Models;

namespace VelveNo.WindowsApp.Core.Features.InputCapture.Infrastructure;

/// <summary>
/// A pad sample in the pad trace's units: sticks and triggers as integers scaled by
/// <see cref="AxisScale"/>, buttons as a bit mask of the pressed button indices.
/// </summary>
public readonly record struct PadSample(short Lx, short Ly, short Rx, short Ry, short Lt, short Rt, int Buttons)
{
    /// <summary>XInput sticks are int16: -32768..32767.</summary>
    public const float AxisScale = 32767f;

    /// <summary>
    /// Converts a controller state: each axis is clamped to [-1, 1] and scaled to an
    /// integer, and each pressed button index below 31 sets its bit in the mask.
    /// </summary>
    public static PadSample From(ControllerState state)
    {
        int buttons = 0;
        foreach (int bit in state.PressedButtons)
        {
            // Bit 31 is the int sign bit, so only indices 0..30 are packed; other indices are
            // dropped silently.
            if (bit >= 0 && bit < 31) buttons |= 1 << bit;
        }

        return new PadSample(
            Quantise(state.LeftStickX),
            Quantise(state.LeftStickY),
            Quantise(state.RightStickX),
            Quantise(state.RightStickY),
            Quantise(state.LeftTrigger),
            Quantise(state.RightTrigger),
            buttons);
    }

    /// <summary>
    /// Clamping before scaling keeps the product within short range; 0.5 gives 16383.5, which
    /// rounds to even 16384, and -1 gives -32767, never -32768.
    /// </summary>
    public static short Quantise(float value)
        => (short)MathF.Round(Math.Clamp(value, -1f, 1f) * AxisScale);

    /// <summary>
    /// Builds the info header of a pad trace: the controller name, or <c>"unknown"</c>,
    /// and the controller type when one is given.
    /// </summary>
    /// <param name="controllerType">The controller type; omitted from the JSON when null.</param>
    public static string InfoJson(string? controllerName, string? controllerType)
    {
        var buffer = new ArrayBufferWriter<byte>(96);
        // Validation is skipped because each object is written in one fixed, balanced sequence.
        using (var writer = new Utf8JsonWriter(buffer, new JsonWriterOptions { SkipValidation = true }))
        {
            writer.WriteStartObject();
            writer.WriteString("controller", controllerName ?? "unknown");
            if (controllerType is not null)
            {
                writer.WriteString("type", controllerType);
            }
            writer.WriteEndObject();
        }
        // The writer is disposed, and so flushed, before the buffer is read; reading inside the
        // using block could miss bytes still held by the writer.
        return Encoding.UTF8.GetString(buffer.WrittenSpan);
    }

    public string ToJson(long poll)
    {
        var buffer = new ArrayBufferWriter<byte>(128);
        using (var writer = new Utf8JsonWriter(buffer, new JsonWriterOptions { SkipValidation = true }))
        {
            writer.WriteStartObject();
            // The poll number goes first so each line can be matched to its poll; the remaining
            // fields are the integer axis values and the button mask.
            writer.WriteNumber("poll", poll);
            writer.WriteNumber("lx", Lx);
            writer.WriteNumber("ly", Ly);
            writer.WriteNumber("rx", Rx);
            writer.WriteNumber("ry", Ry);
            writer.WriteNumber("lt", Lt);
            writer.WriteNumber("rt", Rt);
            writer.WriteNumber("buttons", Buttons);
            writer.WriteEndObject();
        }

        return Encoding.UTF8.GetString(buffer.WrittenSpan);
    }
}
