namespace VelveNo.WindowsApp.Core.Features.InputCapture.Domain.Ports;

/// <summary>
/// Serializes input capture events to a stream (e.g., JSON Lines).
/// </summary>
public interface IInputSerializer
{
    /// <summary>
    /// Writes an input event to the output stream.
    /// </summary>
    Task WriteAsync(InputEvent evt, Stream output, CancellationToken ct);

    /// <summary>
    /// Flushes any buffered data to the output stream.
    /// </summary>
    Task FlushAsync(Stream output, CancellationToken ct);
}
