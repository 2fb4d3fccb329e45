/*
 * Turns each InputEvent into one UTF-8 JSON line and writes it to the caller's stream, followed by
 * a single newline byte. PadSample builds the pad info and pad sample lines. The session header,
 * connection and summary lines are built here with a Utf8JsonWriter into a growable buffer.
 * Nothing is flushed per event; the caller decides when to call FlushAsync.
 */
using System.Buffers;
using System.Text.Json;
using VelveNo.WindowsApp.Core.Features.InputCapture.Domain.Ports;

namespace VelveNo.WindowsApp.Core.Features.InputCapture.Infrastructure;

/// <summary>
/// Writes input events as JSON Lines: a <c>session_metadata</c> header, the pad info line, one row
/// per written pad sample, connection lines stamped with ticks, and a closing
/// <c>session_summary</c>.
/// </summary>
public sealed class JsonInputSerializer : IInputSerializer
{
    /// <summary>
    /// Written as format_version in every session_metadata header line.
    /// </summary>
    public const int FormatVersion = 2;

    private static readonly byte[] NewLine = "\n"u8.ToArray();

    public async Task WriteAsync(InputEvent evt, Stream output, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(evt);
        // A pad sample without a State throws before any byte is written, so no partial line
        // reaches the stream.
        var line = evt.Kind switch
        {
            InputEventKind.PadInfo => System.Text.Encoding.UTF8.GetBytes(PadSample.InfoJson(evt.ControllerName, evt.ControllerType)),
            InputEventKind.PadSample => System.Text.Encoding.UTF8.GetBytes(
                PadSample.From(evt.State ?? throw new ArgumentException("A pad sample carries a state", nameof(evt))).ToJson(evt.Poll)),
            _ => Write(evt),
        };
        await output.WriteAsync(line, ct).ConfigureAwait(false);
        await output.WriteAsync(NewLine, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Only flushes the stream. WriteAsync never does, so lines stay wherever the stream buffers
    /// them until this is called.
    /// </summary>
    public Task FlushAsync(Stream output, CancellationToken ct) => output.FlushAsync(ct);

    private static byte[] Write(InputEvent evt)
    {
        var buffer = new ArrayBufferWriter<byte>(256);
        using (var w = new Utf8JsonWriter(buffer))
        {
            w.WriteStartObject();
            // Only SessionMetadata, Connection and SessionSummary reach here, since WriteAsync
            // handles PadInfo and PadSample itself; the default branch writes the summary.
            switch (evt.Kind)
            {
                case InputEventKind.SessionMetadata:
                    w.WriteString("type", "session_metadata");
                    w.WriteNumber("format_version", FormatVersion);
                    w.WriteStartObject("metadata");
                    // A null InputType or ControllerName is written as JSON null.
                    w.WriteString("inputType", evt.InputType);
                    w.WriteString("controllerName", evt.ControllerName);
                    w.WriteNumber("startTicks", evt.Ticks);
                    w.WriteNumber("frequency", evt.Frequency);
                    w.WriteNumber("sessionOriginQpc", evt.SessionOriginQpc);
                    w.WriteEndObject();
                    break;
                case InputEventKind.Connection:
                    w.WriteNumber("ticks", evt.Ticks);
                    w.WriteNumber("poll", evt.Poll);
                    // Any value other than Disconnected, null included, is written as connected;
                    // connection lines carry no type property.
                    w.WriteString("event", evt.Connection == Domain.Models.ConnectionEventType.Disconnected ? "disconnected" : "connected");
                    w.WriteString("controller", evt.ControllerName);
                    break;
                default:
                    w.WriteString("type", "session_summary");
                    w.WriteNumber("totalEvents", evt.TotalEvents);
                    w.WriteNumber("endTicks", evt.Ticks);
                    break;
            }
            w.WriteEndObject();
        }
        // Read only after the using block, because disposing the writer flushes its pending bytes
        // into the buffer.
        return buffer.WrittenSpan.ToArray();
    }
}
