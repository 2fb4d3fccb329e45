/*
 * Raises an operational alert synchronously, given an event key, a message and optional data.
 */
namespace VelveNo.Core.Interfaces;

public interface IOpsAlertService
{
    void Raise(string eventKey, string message, IReadOnlyDictionary<string, object>? data = null);
}
