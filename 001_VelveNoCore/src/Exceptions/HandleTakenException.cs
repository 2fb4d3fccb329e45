namespace VelveNo.Core.Exceptions;

/// <summary>
/// Another account already holds the requested handle. Constructed only by the
/// two UserService.UpdateHandleAsync implementations - the HTTP adapter of the handle PATCH
/// and the same core's admin CLI - which both match "conflict" case-sensitively
/// to classify it; keep the exact text.
/// </summary>
public sealed class HandleTakenException : InvalidOperationException
{
    /// <summary>
    /// The handle that could not be taken.
    /// </summary>
    public string Handle { get; }

    /// <summary>
    /// The message is fixed and independent of the handle, so callers that classify on the text
    /// keep working; the handle travels only on the property.
    /// </summary>
    public HandleTakenException(string handle)
        : base("That handle is already taken. Please choose a different one.")
    {
        Handle = handle;
    }
}
