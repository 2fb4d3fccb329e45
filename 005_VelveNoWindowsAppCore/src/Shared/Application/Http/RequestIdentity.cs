namespace VelveNo.WindowsApp.Core.Shared.Application.Http;

/// <summary>
/// The account a unit of outgoing work belongs to. The outbox binds an entry's owner before it
/// runs the entry, and <see cref="BearerTokenHandler"/> refuses to send that work under another
/// account's token. The binding flows with the async call chain and is undone on dispose.
/// </summary>
public static class RequestIdentity
{
    private static readonly AsyncLocal<string?> BoundIdentity = new();

    /// <summary>The identity bound to the current call chain, or null when none is bound.</summary>
    public static string? Current => BoundIdentity.Value;

    public static IDisposable Bind(string identity)
    {
        ArgumentException.ThrowIfNullOrEmpty(identity);
        var previous = BoundIdentity.Value;
        BoundIdentity.Value = identity;
        return new Scope(previous);
    }

    private sealed class Scope(string? previous) : IDisposable
    {
        private bool _disposed;

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            BoundIdentity.Value = previous;
        }
    }
}
