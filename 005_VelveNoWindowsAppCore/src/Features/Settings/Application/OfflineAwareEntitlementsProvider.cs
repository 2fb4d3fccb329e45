using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Text.Json;
using VelveNo.Policies;
using VelveNo.WindowsApp.Core.Features.Auth.Domain.Models;
using VelveNo.WindowsApp.Core.Features.Auth.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.Connectivity.Domain;
using VelveNo.WindowsApp.Core.Features.Settings.Domain.Ports;
using VelveNo.WindowsApp.Core.Shared;
using VelveNo.WindowsApp.Core.Shared.Security;
using VelveNo.WindowsApp.Core.Features.Settings.Infrastructure;
using VelveNo.WindowsApp.Core.Host.Ipc.Contracts;
using VelveNo.WindowsApp.Core.Host.Gates;

namespace VelveNo.WindowsApp.Core.Features.Settings.Application;

/// <summary>
/// Application service for managing entitlements with offline-first support.
/// Select EntitlementsMode based on network + session + cache.
/// Issue #130: Zero-Trust — validates signature, exp, user_id before applying.
/// </summary>
public class OfflineAwareEntitlementsProvider : IEntitlementsProvider, IEntitlementsSourceAccessor
{
    private readonly IIdentityContext _identity;
    private readonly IConnectivityService _connectivity;
    private readonly IEntitlementsCache _cache;
    private readonly IGracePeriodPolicy _gracePolicy;
    private readonly IJwsVerifier _jwsVerifier;
    private readonly IEntitlementsGate _entitlementsGate;
    private readonly IDatabaseGate _databaseGate;
    private readonly ILogger<OfflineAwareEntitlementsProvider> _logger;
    private readonly EntitlementsOptions _options;
    private string? _lastValidJws;
    private EntitlementsSource _currentSource;

    // Current in-memory state
    private readonly object _lock = new();
    /// <summary>
    /// Starts at the free tier with no expiry, so reads before any envelope or cache load report
    /// free caps and MinValue means "nothing set".
    /// </summary>
    private EntitlementCaps _current = EntitlementCaps.ForPlan("free");
    private DateTimeOffset _expiresAt = DateTimeOffset.MinValue;

    public OfflineAwareEntitlementsProvider(
        IIdentityContext identity,
        IConnectivityService connectivity,
        IEntitlementsCache cache,
        IGracePeriodPolicy gracePolicy,
        IJwsVerifier jwsVerifier,
        IEntitlementsGate entitlementsGate,
        IDatabaseGate databaseGate,
        ILogger<OfflineAwareEntitlementsProvider> logger,
        IOptions<EntitlementsOptions> options)
    {
        _identity = identity ?? throw new ArgumentNullException(nameof(identity));
        _connectivity = connectivity ?? throw new ArgumentNullException(nameof(connectivity));
        _cache = cache ?? throw new ArgumentNullException(nameof(cache));
        _gracePolicy = gracePolicy ?? throw new ArgumentNullException(nameof(gracePolicy));
        _jwsVerifier = jwsVerifier ?? throw new ArgumentNullException(nameof(jwsVerifier));
        _entitlementsGate = entitlementsGate ?? throw new ArgumentNullException(nameof(entitlementsGate));
        _databaseGate = databaseGate ?? throw new ArgumentNullException(nameof(databaseGate));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // A null options wrapper or a null Value falls back to default options instead of
        // throwing, unlike the other dependencies.
        _options = options?.Value ?? new EntitlementsOptions();

        // Subscribe to connectivity changes
        _connectivity.StateChanged += OnConnectivityChanged;

        _logger.LogInformation("OfflineAwareEntitlementsProvider initialized with {PolicyVersion}",
            PolicyVersion.GetVersionString());
    }

    /// <inheritdoc />
    public EntitlementCaps Current
    {
        get { lock (_lock) return _current; }
    }

    /// <inheritdoc />
    public DateTimeOffset ExpiresAt
    {
        get { lock (_lock) return _expiresAt; }
    }

    /// <inheritdoc />
    public EntitlementsSource CurrentSource
    {
        get
        {
            lock (_lock)
            {
                return _currentSource;
            }
        }
    }

    /// <inheritdoc />
    public event Action<EntitlementCaps>? Updated;

    /// <inheritdoc />
    public event Action<EntitlementsSource>? SourceChanged;

    private string? _lastEnvelopeRejection;

    /// <inheritdoc />
    public string? LastEnvelopeRejection
    {
        get
        {
            lock (_lock)
            {
                return _lastEnvelopeRejection;
            }
        }
    }

    /// <summary>
    /// Try to apply a new entitlements JWS envelope.
    /// Validates signature, user and exp before applying.
    /// </summary>
    public bool TryApplyEnvelope(string? jws, string currentUserId, out string? error)
    {
        error = null;

        try
        {
            // Verify JWS signature and claims
            var (valid, payload, verificationError) = _jwsVerifier.Verify(
                jws,
                TimeSpan.FromSeconds(_options.EnvelopeLeewaySeconds));

            // A valid verdict without a payload is treated as a failure, so the payload is never
            // null past this point.
            if (!valid || payload == null)
            {
                // Signature failures go to the error out-parameter only; LastEnvelopeRejection is
                // kept for payload rejections.
                error = $"JWS verification failed: {verificationError}";
                _logger.LogWarning("Entitlements JWS verification failed: {Error}", verificationError);
                return false;
            }

            // Validate userId matches
            if (!ValidatePayload(payload, currentUserId, out var caps, out var planId, out var expiresAt, out error))
            {
                // The recorded reason is never null, even when validation failed without producing
                // an error text.
                RecordEnvelopeRejection(error ?? "Entitlements payload validation failed");
                _logger.LogWarning("Entitlements payload validation failed: {Error}", error);
                return false;
            }

            // Save raw JWS for future offline cache updates (Zero-Trust)
            bool wasChanged;
            EntitlementsSource? transitionedSource = null;
            // Caps, expiry, raw envelope and source are swapped under one lock so readers never
            // see caps from one envelope with the expiry of another.
            lock (_lock)
            {
                // Kept so subscribers are told only when the caps really differ, not on every
                // re-apply of the same envelope.
                var oldCaps = _current;
                _current = caps;
                _expiresAt = expiresAt;
                _lastValidJws = jws;
                // A successful apply clears any earlier rejection, so the property only reflects
                // the latest outcome.
                _lastEnvelopeRejection = null;

                // Issue #231 — Fresh applies flip the visible source to Fresh.
                if (TrySetSourceLocked(EntitlementsSource.Fresh))
                {
                    transitionedSource = EntitlementsSource.Fresh;
                }

                wasChanged = !CapsEqual(oldCaps, caps);
            }

            // Cache for offline use (valid user + grace period)
            var userGuid = GetUserGuid(currentUserId);
            var effective = new EffectiveEntitlements
            {
                Caps = caps,
                PlanId = planId,
                PlanName = MapPlanIdToDisplayName(planId),
                ExpiresAt = expiresAt
            };
            // Story 3-10b: write through the database gate. A gate that is not
            // Ready cannot accept a write — skip cleanly and warn instead of
            // throwing into a background entitlement apply.
            if (_databaseGate.Snapshot.State == DatabaseGateState.Ready)
            {
                // Fire-and-forget: the apply returns before the cache write finishes, and a failed
                // write is not seen here.
                _ = _cache.SaveAsync(userGuid, effective, jws);
            }
            else
            {
                _logger.LogWarning(
                    "Skipping entitlements cache write - database gate is {State} ({Category})",
                    _databaseGate.Snapshot.State,
                    _databaseGate.Snapshot.FailureCategory?.ToString() ?? "(none)");
            }

            // Issue #125/#285: Real entitlements acknowledged — clear any licensing preflight lock.
            // ExpiresAt forwarded so the gate holds it as license expiry (Issue #256).
            _entitlementsGate.SetEntitlementsStatus(isValid: true, expiresAt: expiresAt);

            _logger.LogInformation(
                "Entitlements updated: MaxResolution={MaxResolution}, MaxFps={MaxFps}, AllowMic={AllowMic}, ExpiresAt={ExpiresAt}",
                caps.MaxResolution, caps.MaxFps, caps.AllowMic, expiresAt);

            // Events are raised after the lock is released so a handler that reads Current or
            // CurrentSource cannot deadlock.
            if (transitionedSource != null)
            {
                NotifySourceChanged(transitionedSource.Value);
            }

            if (wasChanged)
            {
                Updated?.Invoke(caps);
            }

            return true;
        }
        catch (Exception ex)
        {
            // Any unexpected exception becomes a false return, so callers only need to check the
            // result.
            error = $"Failed to apply entitlements: {ex.Message}";
            _logger.LogError(ex, "Error applying entitlements envelope");
            return false;
        }
    }

    /// <summary>
    /// Check if entitlements are valid for start gate.
    /// Issue #125/#287: Offline sessions are exempt — Free caps are the correct baseline
    /// and there is no JWT to validate. Only online sessions require fresh entitlements.
    /// </summary>
    public bool IsValidForStart(DateTimeOffset now)
    {
        // Checked before connectivity, so an offline session may start even with no entitlements
        // ever set.
        if (_identity.SessionMode == SessionMode.OfflineSession)
        {
            _logger.LogDebug("Offline session - allowing start with Free caps");
            return true;
        }

        // Allow start if online (posture is enough)
        if (_connectivity.CurrentState != ConnectivityState.Offline)
        {
            return true;
        }

        // Check cached grace period
        lock (_lock)
        {
            // No entitlements set yet
            if (_expiresAt == DateTimeOffset.MinValue)
            {
                _logger.LogWarning("No entitlements have been set");
                return false;
            }

            // Check if expired
            if (_expiresAt <= now)
            {
                _logger.LogWarning("Entitlements expired at {ExpiresAt}", _expiresAt);
                return false;
            }

            // Grace period is checked by whoever set the entitlements via IGracePeriodPolicy
            return true;
        }
    }

    /// <inheritdoc />
    public async Task<EntitlementCaps> GetCurrentCapsAsync(string userId)
    {
        var userGuid = GetUserGuid(userId);

        // Issue #125/#287: Offline sessions get Free caps — there is no licensing JWT for
        // offline authentication so JWT cache lookups would always miss/fail.
        // Return Free caps immediately to avoid unnecessary cache I/O.
        if (_identity.SessionMode == SessionMode.OfflineSession)
        {
            _logger.LogInformation("Offline session active - returning Free caps (no cached entitlements used)");
            // Issue #130: Offline sessions fall back to Free caps — notify UI of source transition.
            EntitlementsSource? offlineTransition = null;
            lock (_lock)
            {
                if (TrySetSourceLocked(EntitlementsSource.Baseline))
                {
                    offlineTransition = EntitlementsSource.Baseline;
                }
            }
            if (offlineTransition != null)
            {
                NotifySourceChanged(offlineTransition.Value);
            }
            return EntitlementCaps.ForPlan("free");
        }

        // Determine mode based on network
        var mode = DetermineMode();
        EntitlementsSource? transitionedSource = null;

        _logger.LogDebug(
            "Entitlements mode: {Mode} for user {UserId} (connectivity: {State})",
            mode,
            userId,
            _connectivity.CurrentState);

        switch (mode)
        {
            case EntitlementMode.RealTime:
                // Use what server said (already stored) - no DB read
                lock (_lock)
                {
                    // Stored caps are reused only while they came from a fresh envelope and are
                    // unexpired; cached or baseline state forces a cache read.
                    if (_currentSource == EntitlementsSource.Fresh && _expiresAt > DateTimeOffset.UtcNow)
                    {
                        return _current;
                    }
                }
                // Fall through to cached if nothing set for realtime
                goto case EntitlementMode.Cached;

            case EntitlementMode.Cached:
                {
                    var cached = await _cache.LoadAsync(userGuid);
                    if (cached != null)
                    {
                        var now = DateTimeOffset.UtcNow;
                        // Usability, including grace period, is decided by the policy; an entry
                        // past its expiry may still be accepted.
                        if (_gracePolicy.IsUsable(cached, now))
                        {
                            _logger.LogInformation(
                                "Using cached entitlements (expires: {ExpiresAt}, cached: {CachedAt})",
                                cached.ExpiresAt,
                                cached.CachedAt);

                            lock (_lock)
                            {
                                // Cached caps replace the in-memory state, so later reads of
                                // Current and ExpiresAt follow the cache until a fresh envelope
                                // arrives.
                                _current = cached.Caps;
                                _expiresAt = cached.ExpiresAt;

                                // Issue #130: Cached mode indicates no-internet/session.
                                if (TrySetSourceLocked(EntitlementsSource.Cached))
                                {
                                    transitionedSource = EntitlementsSource.Cached;
                                }
                            }

                            if (transitionedSource != null)
                            {
                                NotifySourceChanged(transitionedSource.Value);
                            }

                            return cached.Caps;
                        }
                    }

                    _logger.LogWarning("No usable cached entitlements, falling back to Free");
                    break;
                }

            case EntitlementMode.FallbackFree:
            // Any connectivity state not mapped in DetermineMode lands here and gets the free
            // tier.
            default:
                break;
        }

        // Fallback to Free tier
        _logger.LogInformation("Using Free tier entitlements (offline/no cache)");
        var freeCaps = EntitlementCaps.ForPlan("free");

        lock (_lock)
        {
            _current = freeCaps;
            // Clearing the expiry makes IsValidForStart refuse offline starts and
            // GetEntitlementsInfoAsync return null.
            _expiresAt = DateTimeOffset.MinValue; // Expired = no access

            // Issue #130: Free-tier fallback.
            if (TrySetSourceLocked(EntitlementsSource.Baseline))
            {
                transitionedSource = EntitlementsSource.Baseline;
            }
        }

        if (transitionedSource != null)
        {
            NotifySourceChanged(transitionedSource.Value);
        }

        return freeCaps;
    }

    /// <inheritdoc />
    public Task UpdateEntitlementsAsync(string userId, string jwsEnvelope)
    {
        // Turns the boolean result into an exception for callers that use the async interface.
        if (!TryApplyEnvelope(jwsEnvelope, userId, out var error))
        {
            throw new InvalidOperationException($"Failed to update entitlements: {error}");
        }

        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public async Task<EntitlementsInfo?> GetEntitlementsInfoAsync(string userId)
    {
        // Runs first because it can change _expiresAt, which then decides whether info is returned
        // at all.
        var caps = await GetCurrentCapsAsync(userId);

        lock (_lock)
        {
            // Null means there are no entitlements with an expiry, e.g. free tier or nothing
            // applied yet.
            if (_expiresAt == DateTimeOffset.MinValue)
            {
                return null;
            }

            return new EntitlementsInfo
            {
                Caps = caps,
                ExpiresAtUnix = _expiresAt.ToUnixTimeSeconds()
            };
        }
    }

    /// <summary>
    /// Determine entitlement mode based on current connectivity.
    /// </summary>
    private EntitlementMode DetermineMode()
    {
        return _connectivity.CurrentState switch
        {
            ConnectivityState.Online => EntitlementMode.RealTime,
            ConnectivityState.Degraded => EntitlementMode.Cached, // Cache may be stale
            ConnectivityState.Offline => EntitlementMode.Cached,
            _ => EntitlementMode.FallbackFree
        };
    }

    private void RecordEnvelopeRejection(string reason)
    {
        lock (_lock)
        {
            _lastEnvelopeRejection = reason;
        }
    }

    /// <summary>
    /// Record a visible source transition while holding <see cref="_lock"/>.
    /// Returns <c>true</c> when the source actually changed so the caller can
    /// release the lock and emit <see cref="SourceChanged"/> without re-reading state.
    /// </summary>
    private bool TrySetSourceLocked(EntitlementsSource source)
    {
        // Returns false on no change so callers raise SourceChanged only on real transitions.
        if (_currentSource == source)
        {
            return false;
        }

        _currentSource = source;
        return true;
    }

    private void NotifySourceChanged(EntitlementsSource source)
        => SourceChanged?.Invoke(source);

    /// <summary>
    /// Only logs; mode is worked out again from the current state on each caps request.
    /// </summary>
    private void OnConnectivityChanged(object? sender, ConnectivityStateChangedEventArgs e)
    {
        _logger.LogInformation(
            "Connectivity changed: {OldState} -> {NewState}, adjusting entitlements mode",
            e.OldState,
            e.NewState);
    }

    /// <summary>
    /// Validates the JWT payload matches expectations.
    /// </summary>
    private bool ValidatePayload(
        JsonDocument payload,
        string currentUserId,
        out EntitlementCaps caps,
        out string planId,
        out DateTimeOffset expiresAt,
        out string? error)
    {
        // Placeholder outputs for early returns; they are only used when the method returns true.
        caps = new EntitlementCaps("1080p", 60, true, true, 20, 5, true, 1);
        planId = "Free";
        expiresAt = DateTimeOffset.MinValue;
        error = null;

        try
        {
            var root = payload.RootElement;

            // Parse user_id from sub claim
            if (root.TryGetProperty("sub", out var subElement))
            {
                var tokenUserId = subElement.GetString();
                var normalizedTokenUserId = NormalizeUserId(tokenUserId);
                var normalizedCurrentUserId = NormalizeUserId(currentUserId);
                // An empty or missing sub always fails, even if the current user id is empty too.
                if (string.IsNullOrEmpty(normalizedTokenUserId) || normalizedTokenUserId != normalizedCurrentUserId)
                {
                    error = $"UserId mismatch. Expected: {currentUserId}, Got: {tokenUserId}";
                    return false;
                }
            }
            else
            {
                error = "Missing 'sub' claim in JWT";
                return false;
            }

            // Parse plan
            var hasPlan = root.TryGetProperty("plan", out var planElement);
            // A plan without a value keeps "Free"; an absent plan claim also leaves "Free".
            if (hasPlan)
            {
                planId = planElement.GetString() ?? "Free";
            }

            // Prefer the capability-tier claim when present; it is authoritative for
            // resolution, FPS and audio.
            if (EntitlementsPayloadParser.TryParseCapsFromRkdCapsClaim(
                    root,
                    out var parsedCaps,
                    out var capsError))
            {
                // The parser can report the claim as present but bad; that fails the whole
                // envelope.
                if (capsError != null)
                {
                    error = capsError;
                    return false;
                }

                caps = parsedCaps;
            }
            else if (hasPlan)
            {
                // Legacy path: resolve caps from the `caps` claim next to the `plan` claim.
                if (!TryParseCaps(root, out caps, out error))
                {
                    return false;
                }
            }
            else if (root.TryGetProperty("caps", out var capsElement))
            {
                // Backend v2 token extension: caps from JWT.
                caps = EntitlementsCapsMapper.MapFromApiCaps(capsElement);
            }

            // Parse exp (Unix timestamp)
            if (root.TryGetProperty("exp", out var expElement))
            {
                // A non-integer exp throws and is reported through the catch below as a parse
                // error.
                var expUnix = expElement.GetInt64();
                expiresAt = DateTimeOffset.FromUnixTimeSeconds(expUnix);
            }
            else
            {
                error = "Missing 'exp' claim in JWT";
                return false;
            }

            // Validate not expired (with leeway)
            var now = DateTimeOffset.UtcNow;
            var leeway = TimeSpan.FromSeconds(_options.EnvelopeLeewaySeconds);
            // With 30 s leeway, an exp 20 s in the past still passes; one 40 s in the past fails.
            if (expiresAt.Add(leeway) < now)
            {
                error = $"Entitlements already expired at {expiresAt}";
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            error = $"Error parsing entitlements payload: {ex.Message}";
            return false;
        }
    }

    private static bool CapsEqual(EntitlementCaps a, EntitlementCaps b)
    {
        return a == b;
    }

    private static string NormalizeUserId(string? userId)
    {
        if (string.IsNullOrEmpty(userId))
        {
            return userId ?? string.Empty;
        }

        // Standard GUID format is already in the supported canonical form.
        if (userId.Length == 36)
        {
            return userId;
        }

        // Longer ids whose first 36 characters parse as a GUID are cut to that GUID, e.g. a GUID
        // with a suffix matches the bare GUID.
        if (userId.Length >= 36)
        {
            var trimmedGuid = userId[..36];
            if (Guid.TryParse(trimmedGuid, out _))
            {
                return trimmedGuid;
            }
        }

        return userId;
    }

    /// <summary>
    /// Tries to parse caps from the JWT payload root. If the token contains a plan but cannot resolve
    /// caps, the operation fails closed.
    /// </summary>
    private static bool TryParseCaps(JsonElement root, out EntitlementCaps caps, out string? error)
    {
        caps = new EntitlementCaps("1080p", 60, true, true, 20, 5, true, 1);
        error = null;

        if (!root.TryGetProperty("caps", out var capsElement) || capsElement.ValueKind == JsonValueKind.Null)
        {
            error = "Signed token contains plan but missing caps";
            return false;
        }

        try
        {
            // Caps may come as a JSON string holding serialized JSON, or as an inline object.
            if (capsElement.ValueKind == JsonValueKind.String)
            {
                var serializedCaps = capsElement.GetString();
                if (string.IsNullOrEmpty(serializedCaps))
                {
                    error = "Signed token contains plan but empty caps";
                    return false;
                }

                using var doc = JsonDocument.Parse(serializedCaps);
                caps = EntitlementsCapsMapper.MapFromApiCaps(doc.RootElement);
                return true;
            }

            if (capsElement.ValueKind == JsonValueKind.Object)
            {
                caps = EntitlementsCapsMapper.MapFromApiCaps(capsElement);
                return true;
            }

            error = "Signed token contains plan but unparseable caps";
            return false;
        }
        catch (Exception ex)
        {
            error = $"Signed token contains plan but unparseable caps: {ex.Message}";
            return false;
        }
    }

    private static string MapPlanIdToDisplayName(string planId)
    {
        return planId switch
        {
            "Elite" => "Elite Plan",
            "Pro" => "Pro Plan",
            "Free" => "Free Plan",
            _ => planId + " Plan"
        };
    }

    /// <summary>
    /// Issue #130: Replaces .GetHashCode() to prevent collisions.
    /// Uses Guid.TryParse first (for existing GUID userIds).
    /// Falls back to FirebaseUidConverter.ToGuid for other user ids,
    /// which maps them to a GUID deterministically.
    /// </summary>
    private static Guid GetUserGuid(string userId)
    {
        if (Guid.TryParse(userId, out var guid))
        {
            return guid;
        }

        return VelveNo.WindowsApp.Core.Shared.FirebaseUidConverter.ToGuid(userId);
    }
}
