namespace VelveNo.WindowsApp.Core.Features.Recording.Infrastructure.Encoding.Nvenc;

/// <summary>
/// Orders NVENC pictures between submission and bitstream lock. Pictures wait in a pending list
/// until a submission returns success; then everything pending is promoted to ready, in
/// submission order. A ready picture is only handed out for locking while the queue is ahead of
/// the output delay, or while the stream is flushing.
///
/// Plain class, no device access.
/// </summary>
internal sealed class NvencOutputQueue<T>
{
    /// <summary>
    /// A picture stays here until some submission returns success; only then can its bitstream be
    /// locked.
    /// </summary>
    private readonly Queue<T> _pending = new();
    private readonly Queue<T> _ready = new();

    public NvencOutputQueue(int outputDelay)
    {
        // Zero is allowed: with no delay every ready picture can be taken at once.
        if (outputDelay < 0) throw new ArgumentOutOfRangeException(nameof(outputDelay), "output delay cannot be negative");
        OutputDelay = outputDelay;
    }

    public int OutputDelay { get; }

    /// <summary>Pictures submitted and not yet locked.</summary>
    public int InFlight => _pending.Count + _ready.Count;

    public int ReadyCount => _ready.Count;
    public int PendingCount => _pending.Count;

    /// <summary>Record a submission. <paramref name="encodeReturnedSuccess"/> false keeps the picture
    /// pending.</summary>
    public void Submitted(T picture, bool encodeReturnedSuccess)
    {
        _pending.Enqueue(picture);
        // A successful submission means everything submitted before it has entered the pipeline,
        // and bitstreams come back in submission order.
        if (encodeReturnedSuccess) PromoteAll();
    }

    /// <summary>The EOS submission returned success: every pending picture becomes ready.</summary>
    public void Flush() => PromoteAll();

    /// <summary>Take the next bitstream to lock, only while flushing or while the queue is ahead of
    /// the output delay; otherwise the bitstream is left unlocked.</summary>
    public bool TryTakeLockable(bool flushing, out T picture)
    {
        // Example: delay 2, three in flight, one ready: 3 > 2, so it is taken; with two in flight
        // it waits until another submit or a flush.
        if (_ready.Count > 0 && (flushing || InFlight > OutputDelay))
        {
            picture = _ready.Dequeue();
            return true;
        }
        // The out value is meaningless on false; callers must test the return first.
        picture = default!;
        return false;
    }

    /// <summary>Everything left, for teardown only.</summary>
    public List<T> DrainAll()
    {
        // Ready first, then pending, so the list keeps submission order across both queues.
        var all = new List<T>(InFlight);
        all.AddRange(_ready);
        all.AddRange(_pending);
        _ready.Clear();
        _pending.Clear();
        return all;
    }

    /// <summary>
    /// FIFO to FIFO, so submission order is kept when promoting.
    /// </summary>
    private void PromoteAll()
    {
        while (_pending.TryDequeue(out T? picture)) _ready.Enqueue(picture);
    }
}
