using System.Diagnostics;

namespace VelveNo.WindowsApp.Core.Features.MatchDetection.Infrastructure;

/// <summary>
/// Result of <see cref="OcrEnginePool{T}.AcquireAsync"/>: the engine when Acquired, how long the
/// caller waited, and how many reads were queued ahead of it when it started waiting.
/// </summary>
internal readonly record struct OcrEngineAcquisition<T>(
    OcrEngineAcquireStatus Status,
    T? Engine,
    TimeSpan Waited,
    int QueuedAhead) where T : class;

/// <summary>
/// A fixed set of OCR engines lent out one read at a time. Waiting reads are served in order,
/// long (priority) waiters ahead of the others. Once closed, no engine is lent and every engine is
/// disposed as soon as it is free.
/// </summary>
internal sealed class OcrEnginePool<T> where T : class, IDisposable
{
    private sealed record Waiter(bool Priority, TaskCompletionSource<T?> Handoff);

    private readonly object _lock = new();
    private readonly Stack<T> _free;
    private readonly LinkedList<Waiter> _waiters = new();
    private int _inUse;
    private bool _closed;

    public OcrEnginePool(IEnumerable<T> engines)
    {
        _free = new Stack<T>(engines.Reverse());
        Count = _free.Count;
    }

    /// <summary>Number of engines the pool was built with.</summary>
    public int Count { get; }

    public async Task<OcrEngineAcquisition<T>> AcquireAsync(bool waitLong, TimeSpan maxWait, CancellationToken ct)
    {
        var clock = Stopwatch.StartNew();
        Waiter waiter;
        LinkedListNode<Waiter> node;
        int queuedAhead;
        lock (_lock)
        {
            if (_closed)
                return new(OcrEngineAcquireStatus.Closed, null, TimeSpan.Zero, 0);
            if (_free.Count > 0)
            {
                _inUse++;
                return new(OcrEngineAcquireStatus.Acquired, _free.Pop(), TimeSpan.Zero, 0);
            }

            waiter = new Waiter(waitLong, new TaskCompletionSource<T?>(TaskCreationOptions.RunContinuationsAsynchronously));
            if (waitLong)
            {
                var after = _waiters.Last;
                while (after is not null && !after.Value.Priority)
                    after = after.Previous;
                node = after is null ? _waiters.AddFirst(waiter) : _waiters.AddAfter(after, waiter);
            }
            else
            {
                node = _waiters.AddLast(waiter);
            }

            queuedAhead = 0;
            for (var n = node.Previous; n is not null; n = n.Previous)
                queuedAhead++;
        }

        try
        {
            await waiter.Handoff.Task.WaitAsync(maxWait, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is TimeoutException or OperationCanceledException)
        {
            lock (_lock)
            {
                if (node.List is not null)
                {
                    _waiters.Remove(node);
                    ct.ThrowIfCancellationRequested();
                    return new(OcrEngineAcquireStatus.Busy, null, clock.Elapsed, queuedAhead);
                }
            }

            // An engine was handed over while the wait ended; it is taken rather than lost.
        }

        var engine = waiter.Handoff.Task.Result;
        return engine is null
            ? new(OcrEngineAcquireStatus.Closed, null, clock.Elapsed, queuedAhead)
            : new(OcrEngineAcquireStatus.Acquired, engine, clock.Elapsed, queuedAhead);
    }

    /// <summary>Gives an engine back: to the first waiter, else to the free set; disposed once closed.</summary>
    public void Return(T engine)
    {
        lock (_lock)
        {
            if (_closed)
            {
                _inUse--;
                engine.Dispose();
                Monitor.PulseAll(_lock);
                return;
            }

            var first = _waiters.First;
            if (first is not null)
            {
                _waiters.RemoveFirst();
                first.Value.Handoff.SetResult(engine);
                return;
            }

            _inUse--;
            _free.Push(engine);
        }
    }

    /// <summary>
    /// Closes the pool: waiters get Closed, free engines are disposed, and it waits up to
    /// <paramref name="wait"/> for engines still reading. False when some are still out; they are
    /// disposed when returned.
    /// </summary>
    public bool Close(TimeSpan wait, out int inUseAfterWait)
    {
        lock (_lock)
        {
            if (!_closed)
            {
                _closed = true;
                foreach (var waiter in _waiters)
                    waiter.Handoff.TrySetResult(null);
                _waiters.Clear();
                while (_free.Count > 0)
                    _free.Pop().Dispose();
            }

            var deadline = Stopwatch.StartNew();
            while (_inUse > 0)
            {
                var left = wait - deadline.Elapsed;
                if (left <= TimeSpan.Zero || !Monitor.Wait(_lock, left))
                    break;
            }

            inUseAfterWait = _inUse;
            return _inUse == 0;
        }
    }
}
