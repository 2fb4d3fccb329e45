using System;
using System.Threading;

namespace VelveNo.WindowsApp.Core.Features.Capture.Domain.Shared;

/// <summary>
/// Carries a <see cref="CapturedFrame"/> to its consumers with a reference count.
/// When the count reaches zero the optional release callback is invoked, at
/// most once.
/// </summary>
public sealed class RefCountedFrame : IDisposable
{
    private readonly CapturedFrame _frame;
    private readonly Action<CapturedFrame>? _releaseCallback;
    /// <summary>
    /// The callback fires only on an exact transition to zero. Extra Release calls push the count
    /// below zero without firing again.
    /// </summary>
    private int _refCount;
    /// <summary>
    /// Set from 0 to 1 by whichever release claims the callback, and never reset.
    /// </summary>
    private int _disposed;

    /// <param name="initialRefCount">
    /// Number of references held at construction; must be positive.
    /// </param>
    /// <param name="releaseCallback">
    /// Invoked with the frame when the last reference is released; may be null.
    /// </param>
    public RefCountedFrame(CapturedFrame frame, int initialRefCount = 1, Action<CapturedFrame>? releaseCallback = null)
    {
        // A zero or negative start would leave no reference whose release could ever trigger the
        // callback.
        if (initialRefCount <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(initialRefCount));
        }

        _frame = frame;
        _refCount = initialRefCount;
        _releaseCallback = releaseCallback;
    }

    public CapturedFrame Frame => _frame;

    /// <summary>
    /// Adds one reference.
    /// </summary>
    public void AddRef()
    {
        // An AddRef after the count reached zero does not revive the frame, because _disposed
        // stays set and the callback cannot fire again.
        Interlocked.Increment(ref _refCount);
    }

    /// <summary>
    /// Adds <paramref name="count"/> references; non-positive counts are ignored.
    /// </summary>
    public void AddRefs(int count)
    {
        if (count <= 0)
        {
            return;
        }

        Interlocked.Add(ref _refCount, count);
    }

    /// <summary>
    /// Drops one reference; the release callback fires on the transition to zero.
    /// </summary>
    public void Release()
    {
        // The exchange on _disposed makes the callback fire at most once,
        // even if several threads release concurrently.
        if (Interlocked.Decrement(ref _refCount) == 0
            && Interlocked.Exchange(ref _disposed, 1) == 0)
        {
            _releaseCallback?.Invoke(_frame);
        }
    }

    public void Dispose()
    {
        // Dispose is a single Release, so disposing twice drops two references.
        Release();
    }
}
