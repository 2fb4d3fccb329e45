/*
 * Stores signed-in user records and each user's entitlements in a local database through Entity
 * Framework Core, and edits JSON trees with slash-separated pointer paths. Every repository and
 * cache operation opens its own short-lived context from the injected factory and disposes it
 * before returning, so no context is shared between calls. Entitlements go through a fixed
 * sequence: serialize to JSON, encrypt with ASP.NET Core Data Protection, then upsert as one row
 * per user; loading reverses this and deletes rows that cannot be decrypted. A policy object then
 * decides from the stored expiry whether a loaded cache may still be used. The pointer helper
 * validates a pointer first and only then walks nested JsonObject nodes.
 */
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using VelveNo.WindowsApp.Core.Features.Settings.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.SyncStorage.Interfaces;
using VelveNo.WindowsApp.Data;
using VelveNo.WindowsApp.Data.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;



namespace VelveNo.WindowsApp.Core.Features.SyncStorage.Repositories
{
    /// <summary>
    /// Each public method opens a new context from _dbFactory, so instances hold no database state
    /// between calls.
    /// </summary>
    public class LocalUserRepository : ILocalUserRepository
    {
        private readonly IDbContextFactory<LocalDbContext> _dbFactory;

        public LocalUserRepository(IDbContextFactory<LocalDbContext> _dbFactory)
        {
            this._dbFactory = _dbFactory;
        }

        /// <summary>
        /// The query uses no tracking, so the returned entity is detached; changes to it are saved
        /// only by passing it to AddOrUpdateAsync. SingleOrDefaultAsync throws if more than one row
        /// shares the guid.
        /// </summary>
        public async Task<LocalUser?> GetAsync(Guid userGuid, CancellationToken ct = default)
        {
            await using var db = await _dbFactory.CreateDbContextAsync(ct);
            return await db.Users
                .AsNoTracking()
                .SingleOrDefaultAsync(u => u.UserGuid == userGuid, ct);
        }

        /// <summary>
        /// Upsert in one context: match by UserGuid first, then by FirebaseUid, and insert only
        /// when neither finds a row. A row found through FirebaseUid takes on the incoming
        /// UserGuid, so later lookups by the new guid find the same row instead of creating a
        /// duplicate.
        /// </summary>
        public async Task AddOrUpdateAsync(LocalUser user, CancellationToken ct = default)
        {
            await using var db = await _dbFactory.CreateDbContextAsync(ct);

            var existing = await db.Users.SingleOrDefaultAsync(u => u.UserGuid == user.UserGuid, ct);

            // Fallback: check by FirebaseUid if not found by UserGuid
            if (existing == null && !string.IsNullOrEmpty(user.FirebaseUid))
            {
                // Skipped when FirebaseUid is null or empty, so a user without one is matched by
                // guid alone.
                existing = await db.Users.SingleOrDefaultAsync(u => u.FirebaseUid == user.FirebaseUid, ct);
                if (existing != null && existing.UserGuid != user.UserGuid)
                {
                    // Update UserGuid to match server
                    existing.UserGuid = user.UserGuid;
                }
            }

            if (existing == null)
            {
                // The caller's own instance is added and becomes tracked by this context until it
                // is disposed.
                await db.Users.AddAsync(user, ct);
            }
            else
            {
                // Only the properties assigned below are overwritten on the tracked row; any other
                // column keeps its stored value.
                existing.Username = user.Username;
                existing.Email = user.Email;
                existing.LastLogin = user.LastLogin;
                existing.FirebaseUid = user.FirebaseUid;  // Update Firebase UID
                existing.HomeAccountId = user.HomeAccountId;
                existing.TenantId = user.TenantId;
                existing.LastOnlineAuthAtUtc = user.LastOnlineAuthAtUtc;
                existing.CachedDisplayName = user.CachedDisplayName;
                existing.CachedEmail = user.CachedEmail;
                existing.OfflineSessionProof = user.OfflineSessionProof;
                existing.LastMatchSyncCursor = user.LastMatchSyncCursor;
            }

            // All changes in this call, including a rewritten UserGuid, are saved together here.
            await db.SaveChangesAsync(ct);
        }

        /// <summary>
        /// Returns detached entities, or an empty list when the table has no rows.
        /// </summary>
        public async Task<IReadOnlyList<LocalUser>> GetAllAsync(CancellationToken ct = default)
        {
            await using var db = await _dbFactory.CreateDbContextAsync(ct);
            return await db.Users.AsNoTracking().ToListAsync(ct);
        }

    }

}
namespace VelveNo.WindowsApp.Core.Features.Settings.Infrastructure
{
    /// <summary>
    /// Local SQLite cache for effective entitlements (tier + caps).
    /// </summary>
    public class EntitlementsCache : IEntitlementsCache
    {
        /// <summary>
        /// Acquire this lock around DB access
        /// </summary>
        private readonly SemaphoreSlim _writeGate = new(1, 1);

        private readonly IDbContextFactory<LocalDbContext> _dbFactory;
        /// <summary>
        /// Created with a fixed purpose string, so only a protector with that same purpose can read
        /// the stored blobs.
        /// </summary>
        private readonly IDataProtector _protector;
        private readonly ILogger<EntitlementsCache> _logger;

        /// <summary>
        /// Each dependency is checked for null at construction; a null provider makes the ?. chain
        /// yield null, which then throws.
        /// </summary>
        public EntitlementsCache(
            IDbContextFactory<LocalDbContext> dbFactory,
            IDataProtectionProvider dataProtectionProvider,
            ILogger<EntitlementsCache> logger)
        {
            _dbFactory = dbFactory ?? throw new ArgumentNullException(nameof(dbFactory));
            // If this purpose string changes, existing rows fail to decrypt, and LoadAsync then
            // deletes them and returns null.
            _protector = (dataProtectionProvider?.CreateProtector(
                             "VelveNo.EntitlementsCache"))
                         ?? throw new ArgumentNullException(nameof(dataProtectionProvider));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        // Top-level public: gate writes only
        public async Task SaveAsync(Guid userId, EffectiveEntitlements entitlements,
                                      string jwsToken, CancellationToken cancellationToken)
        {
            // SaveAsync and ClearAsync take this one-slot semaphore, so on a single instance a
            // save and a clear never run at the same time; LoadAsync reads without it.
            await _writeGate.WaitAsync(cancellationToken);
            try
            {
                await SaveCoreAsync(userId, entitlements, jwsToken, cancellationToken);
            }
            finally
            {
                // Released in finally, so a failing save does not leave later saves and clears
                // blocked.
                _writeGate.Release();
            }
        }

        // Private: all the DB logic
        private async Task SaveCoreAsync(Guid userId,
                                        EffectiveEntitlements entitlements,
                                        string jwsToken,
                                        CancellationToken cancellationToken)
        {
            try
            {
                // The JWS token is placed inside the encrypted blob, not in a column of its own.
                await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken);
                // Serialize CachedEntitlements to JSON
                var cached = new CachedEntitlements
                {
                    Caps = entitlements.Caps,
                    PlanId = entitlements.PlanId,
                    PlanName = entitlements.PlanName,
                    JwsToken = jwsToken,
                    CachedAt = DateTimeOffset.UtcNow,
                    ExpiresAt = entitlements.ExpiresAt
                };

                // CachedAt is a DateTimeOffset set here, separate from the row's DateTime
                // UpdatedAt.
                var json = JsonSerializer.Serialize(cached);
                // The Data Protection string overload produces encrypted text, so the column holds
                // an opaque string rather than readable JSON.
                var encrypted = _protector.Protect(json);

                // At most one row per user is kept: an existing row is overwritten in place,
                // otherwise a new one is inserted.
                var existing = await db.EntitlementsCache
                    .FirstOrDefaultAsync(e => e.UserGuid == userId, cancellationToken);

                if (existing == null)
                {
                    db.EntitlementsCache.Add(new LocalEntitlementsCache
                    {
                        UserGuid = userId,
                        EncryptedData = encrypted,
                        UpdatedAt = DateTime.UtcNow
                    });
                }
                else
                {
                    existing.EncryptedData = encrypted;
                    existing.UpdatedAt = DateTime.UtcNow;
                }

                await db.SaveChangesAsync(cancellationToken);
                _logger.LogInformation(
                    "Cached entitlements for user {UserId} (expires: {ExpiresAt})",
                    userId,
                    entitlements.ExpiresAt);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,
                    "Failed to save entitlements cache for user {UserId}",
                    userId);
                // Unlike ClearCoreAsync, save failures are logged and rethrown, so callers see
                // every failed write.
                throw;
            }
        }

        /// <summary>
        /// Loads cached entitlements for the given user.
        /// </summary>
        /// <param name="userId">The user's unique identifier</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>Cached entitlements, or null if not found</returns>
        public async Task<CachedEntitlements?> LoadAsync(Guid userId, CancellationToken cancellationToken)
        {
            // Returns null in three cases: no row exists, the row cannot be decrypted or parsed
            // (the row is then deleted), or any other error occurs. A caller cannot tell these
            // cases apart.
            try
            {
                await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken);

                var cached = await db.EntitlementsCache
                    .AsNoTracking()
                    .FirstOrDefaultAsync(e => e.UserGuid == userId, cancellationToken);

                if (cached == null)
                {
                    _logger.LogDebug("No cached entitlements found for user {UserId}", userId);
                    return null;
                }

                // The inner try limits row deletion to decryption and parsing failures; a failed
                // database read only reaches the outer catch.
                try
                {
                    var json = _protector.Unprotect(cached.EncryptedData); // throws CryptographicException if tampered
                    var cachedEntitlements = JsonSerializer.Deserialize<CachedEntitlements>(json);

                    // Deserializing the JSON literal null yields null, which is returned without
                    // logging and without clearing the row.
                    if (cachedEntitlements != null)
                    {
                        _logger.LogInformation(
                            "Loaded cached entitlements for user {UserId} (cached: {CachedAt}, expires: {ExpiresAt})",
                            userId,
                            cachedEntitlements.CachedAt,
                            cachedEntitlements.ExpiresAt);
                    }

                    return cachedEntitlements;
                }
                catch (Exception ex)
                {
                    // ClearAsync waits on the write gate, which LoadAsync does not hold, so this
                    // call cannot deadlock; its own errors are swallowed in ClearCoreAsync.
                    _logger.LogError(ex,
                        "Failed to decrypt cached entitlements for user {UserId}",
                        userId);

                    // Invalid cache - clear it
                    await ClearAsync(userId, cancellationToken);
                    return null;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,
                    "Failed to load entitlements cache for user {UserId}",
                    userId);
                // Cancellation is also caught here, so a cancelled load returns null instead of
                // throwing.
                return null;
            }
        }

        // Top-level public: gate writes
        public async Task ClearAsync(Guid userId, CancellationToken cancellationToken)
        {
            // Waiting on the gate can throw when the token is cancelled; errors after that point
            // are logged and not rethrown.
            await _writeGate.WaitAsync(cancellationToken);
            try
            {
                await ClearCoreAsync(userId, cancellationToken);
            }
            finally
            {
                _writeGate.Release();
            }
        }

        // Private: all the DB logic
        private async Task ClearCoreAsync(Guid userId, CancellationToken cancellationToken)
        {
            // Failures are logged and swallowed, so ClearAsync completes normally even if nothing
            // was deleted.
            try
            {
                await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken);

                var cache = await db.EntitlementsCache
                    .FirstOrDefaultAsync(e => e.UserGuid == userId, cancellationToken);

                if (cache != null)
                {
                    // Only the first matching row is removed; clearing a user with no row is a
                    // no-op that saves and logs nothing.
                    db.EntitlementsCache.Remove(cache);
                    await db.SaveChangesAsync(cancellationToken);
                    _logger.LogInformation(
                        "Cleared entitlements cache for user {UserId}", userId);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,
                    "Failed to clear entitlements cache for user {UserId}",
                    userId);
            }
        }

    }
}
namespace VelveNo.WindowsApp.Core.Features.Settings.Infrastructure
{
    /// <summary>
    /// Policy deciding whether cached entitlements may still be used.
    /// Expired entitlements are rejected.
    /// </summary>
    public class GracePeriodPolicy : IGracePeriodPolicy
    {
        /// <summary>
        /// Set once at construction and only reported through GracePeriod; IsUsable compares
        /// against ExpiresAt alone.
        /// </summary>
        private readonly TimeSpan _gracePeriod;
        private readonly ILogger<GracePeriodPolicy> _logger;

        /// <summary>
        /// Creates a new grace period policy.
        /// </summary>
        /// <param name="gracePeriod">
        /// Grace period reported by <see cref="GracePeriod"/> (default: 72 hours).
        /// </param>
        /// <param name="logger">Logger instance.</param>
        public GracePeriodPolicy(
            ILogger<GracePeriodPolicy> logger,
            TimeSpan? gracePeriod = null)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            // When no value is given, GracePeriod reports 72 hours.
            _gracePeriod = gracePeriod ?? TimeSpan.FromHours(72);
        }

        /// <inheritdoc/>
        public TimeSpan GracePeriod => _gracePeriod;

        /// <inheritdoc/>
        public bool IsUsable(CachedEntitlements cached, DateTimeOffset now)
        {
            // The comparison is strict: when now equals ExpiresAt the cache is already rejected.
            if (now < cached.ExpiresAt)
            {
                _logger.LogDebug(
                    "Cached entitlements still valid (expires: {ExpiresAt})",
                    cached.ExpiresAt);
                return true;
            }

            // NOTE: Grace period is disabled. Expired cache is always rejected.
            _logger.LogWarning(
                "Cached entitlements expired at {ExpiresAt}",
                cached.ExpiresAt);

            return false;
        }
    }
}
namespace VelveNo.WindowsApp.Core.Features.Settings.Infrastructure
{
    /// <summary>
    /// RFC 6901 JSON Pointer helpers + richer error reporting.
    /// </summary>
    public static class JsonPointerHelper
    {
        /// <summary>
        /// ~1 is replaced before ~0, so "~01" becomes the literal "~1" rather than "/"; for
        /// example, segment "a~1b" becomes key "a/b" and "c~0d" becomes "c~d".
        /// </summary>
        private static string Unescape(string token) =>
            token.Replace("~1", "/").Replace("~0", "~");

        /// <summary>Checks if a pointer is well-formed per RFC 6901.</summary>
        public static bool IsValidPointer(string pointer, out string? error)
        {
            error = null;

            // The checks run in order and stop at the first failure, and error names that first
            // problem only.
            if (string.IsNullOrEmpty(pointer))
            {
                error = "Pointer cannot be empty";
                return false;
            }

            // Under RFC 6901, "/" addresses a member with an empty name, but here it is refused
            // with its own message.
            if (pointer == "/")
            {
                error = "Root operations (/) are not allowed";
                return false;
            }

            if (!pointer.StartsWith('/'))
            {
                error = "Pointer must start with /";
                return false;
            }

            // Check each segment for proper escaping
            var segments = pointer.TrimStart('/').Split('/');
            // A double or trailing slash, as in "/a//b" or "/a/", leaves an empty segment and is
            // rejected.
            if (segments.Any(s => s.Length == 0))
            {
                error = "Empty segments are not allowed";
                return false;
            }

            foreach (var segment in segments)
            {
                for (int i = 0; i < segment.Length; i++)
                {
                    if (segment[i] == '~')
                    {
                        // A lone "~" at the end of a segment, as in "/a~", cannot be completed and
                        // is rejected.
                        if (i + 1 >= segment.Length)
                        {
                            error = "Invalid escape sequence at end of segment: " + segment;
                            return false;
                        }
                        // For example, "/a~2" fails with "Invalid escape sequence ~2".
                        if (segment[i + 1] != '0' && segment[i + 1] != '1')
                        {
                            error = $"Invalid escape sequence ~{segment[i + 1]}. Only ~0 and ~1 are valid";
                            return false;
                        }
                        // Skipping the checked digit means "~01" is read as "~0" followed by the
                        // plain character "1".
                        i++; // Skip the next character
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Walks the segments from root through JsonObject members only; arrays and scalars end the
        /// walk with an error that names the path reached so far. For example, with {"a":{"b":1}},
        /// "/a/b" yields 1 and "/a/b/c" fails with a scalar error at /a/b/c.
        /// </summary>
        public static bool TryGet(JsonNode root, string pointer, out JsonNode value, out string? error)
        {
            value = null!;

            // Validate pointer first
            if (!IsValidPointer(pointer, out error))
                return false;

            var node = root;
            var segments = pointer.TrimStart('/').Split('/');
            var currentPath = "";

            foreach (var raw in segments)
            {
                var key = Unescape(raw);
                // The path is built from raw segments, so error messages show the pointer as the
                // caller wrote it, escapes included.
                currentPath += "/" + raw;

                switch (node)
                {
                    case JsonObject obj:
                        if (!obj.ContainsKey(key))
                        {
                            error = "Path not found at " + currentPath;
                            return false;
                        }
                        // A member holding JSON null gives a null node: as the last segment,
                        // TryGet succeeds with a null value, and otherwise the next step reports a
                        // scalar error.
                        node = obj[key]!;  // key is definitely present because we just checked
                        break;

                    case JsonArray:
                        error = "Array traversal not supported at " + currentPath;
                        return false;

                    default:
                        error = "Cannot traverse through scalar value at " + currentPath;
                        return false;
                }
            }

            value = node;
            return true;
        }
        /// <summary>
        /// Returns null both when the path is missing and when the member holds JSON null.
        /// </summary>
        public static JsonNode? Get(JsonNode root, string pointer)
            => TryGet(root, pointer, out var n, out _) ? n : null;

        /// <summary>
        /// Creates missing intermediate objects and replaces the final member. For example, on {},
        /// "/a/b/c" with value 5 yields {"a":{"b":{"c":5}}}. Once one container is created, every
        /// deeper step also creates, so a failing call never leaves partial containers behind.
        /// </summary>
        public static bool TrySet(JsonNode root, string pointer, JsonNode value, out string? error)
        {
            // A null value is refused; TryRemove deletes members instead.
            if (value == null)
            {
                error = "Use Remove to delete values";
                return false;
            }

            // Validate pointer first
            if (!IsValidPointer(pointer, out error))
                return false;

            var segments = pointer.TrimStart('/').Split('/');
            var node = root;
            var currentPath = "";

            // Navigate to parent of target, creating intermediate containers
            for (int i = 0; i < segments.Length - 1; i++)
            {
                var raw = segments[i];
                var key = Unescape(raw);
                currentPath += "/" + raw;

                if (node is not JsonObject obj)
                {
                    error = "Cannot navigate through non-object at " + currentPath;
                    return false;
                }

                // A missing key gets a new empty object, which becomes the parent for the next
                // segment.
                if (!obj.ContainsKey(key))
                {
                    // Create intermediate object
                    obj[key] = new JsonObject();
                    node = obj[key]!;
                }
                else
                {
                    var child = obj[key]!;  // key is definitely present because we just checked
                    // An existing scalar, array or JSON null in the path is never replaced; the
                    // call fails instead.
                    if (child is not JsonObject)
                    {
                        error = "Cannot overwrite non-object value at " + currentPath;
                        return false;
                    }
                    node = child;
                }
            }

            // Set the final value
            var finalKey = Unescape(segments[^1]);
            // This check is reached only for a single-segment pointer on a non-object root, so
            // currentPath is empty in the message.
            if (node is not JsonObject parent)
            {
                error = "Parent is not an object at " + currentPath;
                return false;
            }

            // The JsonObject indexer throws if value already belongs to another parent, so such a
            // node escapes as an exception rather than a false result.
            parent[finalKey] = value;
            return true;
        }
        public static bool Set(JsonNode root, string pointer, JsonNode value)
            => TrySet(root, pointer, value, out _);

        /// <summary>
        /// Removal is idempotent: a missing intermediate key or a missing final member still
        /// returns true with no error. Only an invalid pointer or a non-object on the path returns
        /// false.
        /// </summary>
        public static bool TryRemove(JsonNode root, string pointer, out string? error)
        {
            // Validate pointer first
            if (!IsValidPointer(pointer, out error))
                return false;

            var segments = pointer.TrimStart('/').Split('/');
            var node = root;
            var currentPath = "";

            // Navigate to parent of target
            for (int i = 0; i < segments.Length - 1; i++)
            {
                var raw = segments[i];
                var key = Unescape(raw);
                currentPath += "/" + raw;

                if (node is not JsonObject obj)
                {
                    error = "Cannot navigate through non-object at " + currentPath;
                    return false;
                }

                if (!obj.ContainsKey(key))
                {
                    // Returning early also skips the non-object checks further down the path.
                    error = null; // Not found, but that's okay for remove
                    return true;
                }
                node = obj[key]!;
            }

            // Remove the final key
            var finalKey = Unescape(segments[^1]);
            if (node is not JsonObject parent)
            {
                error = "Parent is not an object at " + currentPath;
                return false;
            }

            // The boolean from Remove is ignored, so a missing final key counts as success.
            parent.Remove(finalKey);
            error = null;
            return true;
        }
        public static bool Remove(JsonNode root, string pointer)
            => TryRemove(root, pointer, out _);

        /// <summary>
        /// True for a member holding JSON null as well, since TryGet succeeds for it.
        /// </summary>
        public static bool Exists(JsonNode root, string pointer) =>
            TryGet(root, pointer, out _, out _);
    }
}
