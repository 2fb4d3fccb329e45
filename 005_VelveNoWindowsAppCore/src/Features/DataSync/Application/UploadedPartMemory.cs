namespace VelveNo.WindowsApp.Core.Features.DataSync.Application;

using System.Collections.Concurrent;
using System.Security.Cryptography;

/// <summary>
/// Sent-part map + cursor hash survive resume; During: Sent is O(1), Remember commits
/// after an ack'd PUT, ParkHash moves the hash out of the per-attempt task local into
/// durable memory once AbortAll frees that attempt's workers. After: Forget drops the
/// hash (nothing could resume, and releases the lock that guards its bytes).
/// </summary>
public sealed class UploadedPartMemory
{
    private sealed class Session
    {
        /// <summary>
        /// Keyed by part number; a later Remember for the same part overwrites size and ETag.
        /// </summary>
        public ConcurrentDictionary<int, (long Size, string ETag)> Parts { get; } = new();
        public IncrementalHash? Hash { get; set; }
        public int HashedThrough { get; set; }
    }
    private readonly ConcurrentDictionary<(string Upload, string File), Session> _sessions = new();

    public void Remember(string uploadId, string fileTag, int partNumber, long size, string etag) =>
        _sessions.GetOrAdd((uploadId, fileTag), _ => new Session()).Parts[partNumber] = (size, etag);

    /// <summary>
    /// A part counts as sent only when size and ETag both match what was stored, with the ETag
    /// compared case-insensitively, so a changed part is uploaded again.
    /// </summary>
    public bool Sent(string uploadId, string fileTag, int partNumber, long size, string etag) =>
        _sessions.TryGetValue((uploadId, fileTag), out var session) &&
        session.Parts.TryGetValue(partNumber, out var part) &&
        part.Size == size &&
        string.Equals(part.ETag, etag, StringComparison.OrdinalIgnoreCase);

    public void ParkHash(string uploadId, string fileTag, IncrementalHash hash, int hashedThrough)
    {
        var session = _sessions.GetOrAdd((uploadId, fileTag), _ => new Session());
        // Locking the session keeps park, take and forget from interleaving on the same hash slot.
        lock (session)
        {
            // Two bodies may park for one part (the stalled retry's attempt and the
            // original's, each success-disposed after parking): the newer overwrite
            // must release the older or its lock guards scratch forever.
            session.Hash?.Dispose();
            session.Hash = hash;
            session.HashedThrough = hashedThrough;
        }
    }

    /// <summary>
    /// Hands ownership of the hash to the caller and clears the slot, so a second take returns null
    /// until another park.
    /// </summary>
    public (IncrementalHash Hash, int HashedThrough)? TakeHash(string uploadId, string fileTag)
    {
        if (!_sessions.TryGetValue((uploadId, fileTag), out var session))
        {
            return null;
        }
        lock (session)
        {
            if (session.Hash is null)
            {
                return null;
            }
            var result = (session.Hash, session.HashedThrough);
            session.Hash = null;
            return result;
        }
    }

    public void Forget(string uploadId)
    {
        // Keys are copied to a list first so removal does not run during the live enumeration;
        // every file of the upload is dropped.
        foreach (var key in _sessions.Keys.Where(k => k.Upload == uploadId).ToList())
        {
            if (_sessions.TryRemove(key, out var session))
            {
                lock (session)
                {
                    // A parked hash pins the attempt scratch's read lock forever:
                    // dispose it here or the next attempt's content writer can
                    // never open the file again.
                    session.Hash?.Dispose();
                    session.Hash = null;
                }
            }
        }
    }
}
