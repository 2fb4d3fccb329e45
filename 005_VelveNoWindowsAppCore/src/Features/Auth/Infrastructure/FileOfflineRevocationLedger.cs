/*
 * Keeps a list of sign-outs that still have to take away offline sign-in from cached accounts, and
 * stores it as a marker file so the list survives a restart. Record adds an entry and saves it at
 * once. ApplyAsync later clears LastOnlineAuthAtUtc for every cached user that a stored sign-out
 * covers, then removes the entries it handled. The list is read from disk lazily, once, into
 * _pending under _lock. A separate async semaphore lets only one ApplyAsync run at a time, because
 * a lock cannot be held across awaits.
 */
using Microsoft.Extensions.Logging;
using VelveNo.Core.Diagnostics;
using VelveNo.WindowsApp.Core.Features.Auth.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.SyncStorage.Interfaces;

namespace VelveNo.WindowsApp.Core.Features.Auth.Infrastructure;

/// <summary>
/// File-backed implementation of <see cref="IOfflineRevocationLedger"/>.
/// The marker file holds a JSON array of <see cref="PendingOfflineRevocation"/>; writes go through
/// a sibling <c>.tmp</c> + atomic rename so a crash mid-write leaves the previous contents intact.
/// </summary>
public sealed class FileOfflineRevocationLedger : IOfflineRevocationLedger
{
    private static readonly System.Text.Json.JsonSerializerOptions Json = new() { WriteIndented = true };

    private readonly string _markerPath;
    private readonly Microsoft.Extensions.Logging.ILogger<FileOfflineRevocationLedger> _logger;
    // null until the first read, so go-offline always reconciles markers a previous run left behind.
    private List<PendingOfflineRevocation>? _pending;
    private readonly object _lock = new();
    private readonly System.Threading.SemaphoreSlim _applyLock = new(1, 1);

    public FileOfflineRevocationLedger(
        string markerPath,
        Microsoft.Extensions.Logging.ILogger<FileOfflineRevocationLedger> logger)
    {
        // Null, empty or whitespace paths throw here instead of failing later in file calls.
        System.ArgumentException.ThrowIfNullOrWhiteSpace(markerPath);
        _markerPath = markerPath;
        _logger = logger ?? throw new System.ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Reading this property can trigger the first disk read, which includes the fallback for an
    /// unreadable marker.
    /// </summary>
    public bool HasPending
    {
        get
        {
            lock (_lock)
            {
                return LoadedLocked().Count > 0;
            }
        }
    }

    public void Record(string? firebaseUid, System.DateTimeOffset signedOutAtUtc)
    {
        lock (_lock)
        {
            var pending = LoadedLocked();
            // An empty uid is stored as null, and ApplyAsync treats a null uid as matching every
            // cached account.
            pending.Add(new PendingOfflineRevocation(string.IsNullOrEmpty(firebaseUid) ? null : firebaseUid, signedOutAtUtc));
            SaveLocked(pending);
        }
    }

    public async System.Threading.Tasks.Task ApplyAsync(
        ILocalUserRepository users,
        System.Threading.CancellationToken ct = default)
    {
        System.ArgumentNullException.ThrowIfNull(users);

        // This serializes whole apply passes, so two passes cannot update the same users at once;
        // _lock stays free for Record during the awaits.
        await _applyLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            List<PendingOfflineRevocation> snapshot;
            lock (_lock)
            {
                // A copy is taken so the pass works on a fixed set while Record may add entries
                // after the lock is released.
                snapshot = [.. LoadedLocked()];
            }

            if (snapshot.Count == 0)
            {
                return;
            }

            var cachedUsers = await users.GetAllAsync(ct).ConfigureAwait(false);
            foreach (var user in cachedUsers)
            {
                // Users with no LastOnlineAuthAtUtc already have no offline eligibility, so there
                // is nothing to end.
                if (user.LastOnlineAuthAtUtc is not { } lastOnline)
                {
                    continue;
                }

                // For example, a user last online at 10:00 with a null-uid sign-out at 10:05
                // matches and loses eligibility. If that user was online again at 10:10, the
                // earlier sign-out no longer applies.
                var signedOutSinceLastOnline = snapshot.Any(r =>
                    (r.FirebaseUid is null
                        || string.Equals(r.FirebaseUid, user.FirebaseUid, System.StringComparison.Ordinal))
                    && lastOnline <= r.SignedOutAtUtc);

                if (signedOutSinceLastOnline)
                {
                    user.LastOnlineAuthAtUtc = null;
                    await users.AddOrUpdateAsync(user, ct).ConfigureAwait(false);
                    _logger.LogInformation(
                        "Offline session eligibility ended for {UserGuid} on sign-out",
                        user.UserGuid);
                }
            }

            lock (_lock)
            {
                var pending = LoadedLocked();
                // Only entries equal to a snapshot entry are removed, so sign-outs recorded during
                // the awaits normally stay for the next pass.
                pending.RemoveAll(snapshot.Contains);
                SaveLocked(pending);
            }
        }
        finally
        {
            _applyLock.Release();
        }
    }

    /// <summary>Reads the marker once; an unreadable marker is treated as pending for every account.</summary>
    private List<PendingOfflineRevocation> LoadedLocked()
    {
        if (_pending is not null)
        {
            return _pending;
        }

        // The cache is set before the read, so a failed read is not retried for the life of this
        // instance.
        _pending = [];
        try
        {
            if (System.IO.File.Exists(_markerPath))
            {
                var read = System.Text.Json.JsonSerializer.Deserialize<List<PendingOfflineRevocation>>(
                    System.IO.File.ReadAllText(_markerPath), Json);
                _pending.AddRange(read ?? []);
                if (_pending.Count > 0)
                {
                    _logger.LogInformation(
                        "{Count} sign-out(s) from an earlier run still have to end offline eligibility",
                        _pending.Count);
                }
            }
        }
        catch (Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException
            or System.Text.Json.JsonException or System.NotSupportedException)
        {
            _logger.LogWarning(ex,
                "Unreadable pending sign-out marker {Path}; ending offline eligibility for every cached account",
                _markerPath);
            _pending.Clear();
            // The fallback entry has a null uid and the current time, so every cached user whose
            // last online sign-in is not later than now loses eligibility.
            _pending.Add(new PendingOfflineRevocation(null, System.DateTimeOffset.UtcNow));
        }

        return _pending;
    }

    private void SaveLocked(List<PendingOfflineRevocation> pending)
    {
        try
        {
            // An empty list deletes the marker rather than writing an empty array, so the file
            // exists only while work is pending.
            if (pending.Count == 0)
            {
                if (System.IO.File.Exists(_markerPath))
                {
                    System.IO.File.Delete(_markerPath);
                }
                return;
            }

            // GetFullPath lets a relative marker path still yield a parent directory to create.
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(_markerPath))!);
            var tmp = _markerPath + ".tmp";
            System.IO.File.WriteAllText(tmp, System.Text.Json.JsonSerializer.Serialize(pending, Json));
            System.IO.File.Move(tmp, _markerPath, overwrite: true);
        }
        catch (Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException)
        {
            // A failed write is only logged. The in-memory list keeps the change, so the file can
            // differ from memory until a later save succeeds.
            _logger.LogWarning(ex, "Could not update the pending sign-out marker {Path}", _markerPath);
        }
    }
}
