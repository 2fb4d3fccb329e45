namespace VelveNo.WindowsApp.Core.Shared.Application;

/// <summary>
/// Runs fire-and-forget async work from event handlers and timer callbacks: an exception is logged
/// instead of escaping to the thread pool. The returned task never faults.
/// </summary>
public static class SafeVoid
{
    public static async Task Run(Func<Task> work, ILogger logger, string operation)
    {
        try
        {
            await work().ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            logger.LogDebug("{Operation} cancelled", operation);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "{Operation} failed", operation);
        }
    }

    public static Task Run<TState>(TState state, Func<TState, Task> work, ILogger logger, string operation) =>
        Run(() => work(state), logger, operation);
}
