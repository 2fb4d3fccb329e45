using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;
using VelveNo.WindowsApp.Core.Common;
using VelveNo.WindowsApp.Core.Features.DetectionPolicies.Application;
using VelveNo.WindowsApp.Core.Features.DetectionPolicies.Domain.Models;
using VelveNo.WindowsApp.Core.Features.DetectionPolicies.Infrastructure;
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using VelveNo.WindowsApp.Core.Features.MatchDetection.Domain.Models;
using VelveNo.WindowsApp.Core.Shared.Application.Time;

namespace VelveNo.WindowsApp.Core.Features.DetectionPolicies.Application;

/// <summary>
/// Adapter classes implementing policy engine interfaces.
/// Bridges existing infrastructure (frame analysis, state machine, session events)
/// to the policy interfaces without modifying existing components.
/// </summary>
internal static class PolicyEventAdapters
{
    /// <summary>
    /// Builds an <see cref="IEvidenceContext"/> from a per-frame evidence snapshot,
    /// constructed fresh by the frame evaluation loop on each tick.
    /// </summary>
    internal sealed class FrameEvidenceContext : IEvidenceContext
    {
        /// <summary>
        /// Default confidence assigned to keyword-sourced evidence samples.
        /// </summary>
        private const float KEYWORD_CONFIDENCE = 0.95f;

        /// <summary>
        /// Default confidence assigned to explicit pattern-match-sourced evidence samples.
        /// </summary>
        private const float PATTERN_CONFIDENCE = 0.9f;

        /// <summary>
        /// Default confidence assigned to entity-sourced evidence samples.
        /// </summary>
        private const float ENTITY_CONFIDENCE = 0.85f;

        /// <summary>
        /// Default confidence assigned to raw OCR-sourced evidence samples.
        /// </summary>
        private const float OCR_CONFIDENCE = 0.8f;

        /// <summary>
        /// Confidence assigned to direct session-data evidence (own properties, no OCR).
        /// </summary>
        private const float SESSION_DATA_CONFIDENCE = 1.0f;

        /// <summary>
        /// Each instance serves one frame, so the per-frame maps below never need clearing; only
        /// the seen-at map outlives the frame.
        /// </summary>
        private readonly DetectionFrame _frame;
        private readonly Dictionary<string, object> _sessionData;
        private readonly string _stateMachineState;
        private readonly CatalogIntegration? _catalogIntegration;
        private readonly IReadOnlyDictionary<string, CompiledPattern[]>? _patterns;
        /// <summary>
        /// Owned by the engine and shared across frames, so writes here persist after this context
        /// is discarded; null turns recency tracking off.
        /// </summary>
        private readonly Dictionary<string, DateTimeOffset>? _evidenceSeenAt;

        /// <summary>
        /// Wall-clock time the frame was evaluated.
        /// </summary>
        public DateTimeOffset Timestamp { get; }

        /// <summary>
        /// Frame index of the evaluated frame.
        /// </summary>
        public long CurrentFrameId => _frame.FrameNumber;

        /// <summary>
        /// Application phase recorded on the evaluated frame.
        /// </summary>
        public string CurrentPhase => _frame.Phase;

        /// <summary>
        /// Active OCR region set recorded on the evaluated frame.
        /// </summary>
        public string CurrentRoiSet => _frame.ActiveRoiSet;

        /// <summary>
        /// State-machine state captured at evaluation time.
        /// </summary>
        public string StateMachineState => _stateMachineState;

        // Records source keys whose resolution writes or transforms an evaluation value on this frame (first write-wins within a frame).
        private readonly Dictionary<string, string?> _resolvedValues = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Initializes a new per-frame evidence context.
        /// </summary>
        /// <param name="frame">Frame carrying the pre-analyzed detections.</param>
        /// <param name="sessionData">Session property bag backing <c>session.*</c> sources.</param>
        /// <param name="stateMachineState">State-machine state snapshot.</param>
        /// <param name="timestamp">Wall-clock time of the frame.</param>
        /// <param name="catalogIntegration">Catalog integration for <see cref="IEvidenceContext.GetScoreLimit"/>.</param>
        /// <param name="patterns">Compiled patterns for <c>pattern.&lt;name&gt;</c> sources.</param>
        /// <param name="evidenceSeenAt">Shared engine-scoped map of recency-key to last-seen time.</param>
        public FrameEvidenceContext(DetectionFrame frame, Dictionary<string, object> sessionData, string stateMachineState, DateTimeOffset timestamp, CatalogIntegration? catalogIntegration = null, IReadOnlyDictionary<string, CompiledPattern[]>? patterns = null, Dictionary<string, DateTimeOffset>? evidenceSeenAt = null)
        {
            // Stores references without copying, so later mutation of the session bag or seen-at
            // map by the caller is visible through this context.
            _evidenceSeenAt = evidenceSeenAt;
            _frame = frame;
            _sessionData = sessionData;
            _stateMachineState = stateMachineState;
            Timestamp = timestamp;
            _catalogIntegration = catalogIntegration;
            _patterns = patterns;
        }

        /// <summary>
        /// Returns the evidence samples available in this frame for the given source expression and optional region.
        /// </summary>
        /// <param name="source">Source expression — <c>keywords.&lt;category&gt;</c>, <c>text.&lt;region&gt;</c>, <c>ocr.&lt;region&gt;</c>, <c>patterns.&lt;name&gt;</c>, <c>pattern.&lt;name&gt;</c>, <c>entities.&lt;type&gt;</c>, <c>entity.&lt;type&gt;</c>, <c>session.&lt;key&gt;</c>, or <c>data.&lt;key&gt;</c> — validated upstream.</param>
        /// <param name="region">Optional region id; when omitted the prefix doubles as the region for keyword-style sources.</param>
        /// <returns>Zero or more evidence samples, in frame order.</returns>
        public IEnumerable<EvidenceSample> GetEvidence(string source, string? region = null)
        {
            // Splits at the first dot only, so "pattern.a.b" keeps "a.b" as the identifier; a
            // source with no dot yields nothing.
            string[] split = source.Split('.', 2, StringSplitOptions.TrimEntries);
            if (split.Length != 2) yield break;
            // Only the prefix is lower-cased; identifiers are matched case-insensitively below
            // instead of being normalized here.
            string prefix = split[0].ToLowerInvariant();
            string identifier = split[1];
            switch (prefix)
            {
                // Singular and plural prefixes are accepted as aliases for the same lookup.
                case "keywords":
                case "keyword":
                    foreach (var keyword in _frame.Keywords)
                    {
                        if (!keyword.Category.Equals(identifier, StringComparison.OrdinalIgnoreCase)) continue;
                        // With a region filter, a keyword whose region is null never matches;
                        // without one, every region matches.
                        if (region != null && !(keyword.RegionId?.Equals(region, StringComparison.OrdinalIgnoreCase) ?? false)) continue;
                        yield return new EvidenceSample(source, keyword.RegionId, keyword.Value, KEYWORD_CONFIDENCE, Timestamp, CurrentFrameId, NormalizeText(keyword.Value));
                    }
                    break;
                case "patterns":
                case "pattern":
                    foreach (var detection in _frame.Patterns)
                    {
                        if (!detection.PatternName.Equals(identifier, StringComparison.OrdinalIgnoreCase)) continue;
                        if (region != null && !(detection.RegionId?.Equals(region, StringComparison.OrdinalIgnoreCase) ?? false)) continue;
                        yield return new EvidenceSample(source, detection.RegionId, detection.Text, PATTERN_CONFIDENCE, Timestamp, CurrentFrameId, NormalizeText(detection.Text));
                    }

                    // Pre-detected pattern hits are yielded first, then the compiled set is run
                    // over raw OCR, so the same text can appear twice.
                    if (_patterns is null || !_patterns.TryGetValue(identifier, out var patternSet)) yield break;
                    foreach (var ocr in _frame.OcrResults)
                    {
                        // Blank OCR lines are skipped before folding so no pattern is tried on
                        // empty input.
                        if (string.IsNullOrWhiteSpace(ocr.Text)) continue;
                        if (region != null && !ocr.RegionId.Equals(region, StringComparison.OrdinalIgnoreCase)) continue;
                        // Matching runs on diacritic-folded text, so the yielded value is the
                        // folded match, not the original OCR span.
                        var folded = OcrText.FoldDiacritics(ocr.Text);
                        // Patterns are tried in array order and only the first successful match
                        // per OCR result is used.
                        var match = patternSet.Select(p => p.Match(folded)).FirstOrDefault(m => m is not null);
                        if (match is not null)
                        {
                            yield return new EvidenceSample(source, ocr.RegionId, match.Value, PATTERN_CONFIDENCE, Timestamp, CurrentFrameId, NormalizeText(match.Value));
                        }
                    }
                    break;
                case "entities":
                case "entity":
                    foreach (var entity in _frame.Entities)
                    {
                        if (!entity.Type.Equals(identifier, StringComparison.OrdinalIgnoreCase)) continue;
                        // Entities carry no region, so the region argument is ignored for this
                        // source.
                        yield return new EvidenceSample(source, null, entity.Value, ENTITY_CONFIDENCE, Timestamp, CurrentFrameId, NormalizeText(entity.Value));
                    }

                    // Falls back to a session value under the same key, yielded after frame
                    // entities; empty or null values are dropped here, unlike for session sources.
                    if (_sessionData.TryGetValue(identifier, out var entityValue))
                    {
                        var text = entityValue?.ToString() ?? String.Empty;
                        if (!String.IsNullOrEmpty(text))
                        {
                            yield return new EvidenceSample(source, null, text, ENTITY_CONFIDENCE, Timestamp, CurrentFrameId, NormalizeText(text));
                        }
                    }
                    break;
                case "text":
                case "ocr":
                    foreach (var ocr in _frame.OcrResults)
                    {
                        // The region argument overrides the identifier, so "ocr.score" with region
                        // "timer" reads the timer region.
                        string expectedRegion = region ?? identifier;

                        if (!ocr.RegionId.Equals(expectedRegion, StringComparison.OrdinalIgnoreCase)) continue;
                        yield return new EvidenceSample(source, ocr.RegionId, ocr.Text, OCR_CONFIDENCE, Timestamp, CurrentFrameId, NormalizeText(ocr.Text));
                    }
                    break;
                case "session":
                case "data":
                    // Unlike the entity fallback, a present key with a null or empty value still
                    // yields one sample with empty text.
                    if (_sessionData.TryGetValue(identifier, out var sessionValue))
                    {
                        var text = sessionValue?.ToString() ?? String.Empty;
                        yield return new EvidenceSample(source, null, text, SESSION_DATA_CONFIDENCE, Timestamp, CurrentFrameId, NormalizeText(text));
                    }
                    break;
            }
        }

        /// <summary>
        /// Canonicalizes free text for reliable comparisons: trims, collapses to lowercase ordinal form.
        /// </summary>
        /// <param name="text">Raw OCR or session token text.</param>
        /// <returns>Normalized comparison key; empty for blank inputs.</returns>
        private static string NormalizeText(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return string.Empty;

            // Example: "  Victory " becomes "victory"; whitespace-only input returns empty before
            // trimming.
            return text.Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Registers a resolved-value write for the current frame under <paramref name="sourceKey"/> (first write-wins).
        /// </summary>
        /// <param name="sourceKey">Synthetic or property key identifying the write (for example <c>__word_count.length</c> or <c>guardCleared</c>).</param>
        /// <param name="value">Resulting value; may be <see langword="null"/> to signal uncertainty.</param>
        /// <returns><see langword="true"/> when this write is the first for the key within the frame.</returns>
        public bool TryRecordResolvedValue(string sourceKey, string? value)
        {
            // A later write for the same key, even a null one, never replaces the first; keys
            // compare case-insensitively.
            if (!_resolvedValues.ContainsKey(sourceKey))
            {
                _resolvedValues[sourceKey] = value;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the resolved value recorded for <paramref name="sourceKey"/> on the current frame, if any.
        /// </summary>
        /// <param name="sourceKey">Synthetic or property key identifying the write.</param>
        /// <param name="value">Resulting value; may be <see langword="null"/> to signal uncertainty.</param>
        /// <returns><see langword="true"/> when the key was resolved on this frame.</returns>
        public bool TryGetResolvedValue(string sourceKey, out string? value)
        {
            return _resolvedValues.TryGetValue(sourceKey, out value);
        }

        /// <summary>
        /// Records that a recency key produced evidence on this frame; call only once the recorded bundle is first handled.
        /// </summary>
        /// <param name="recencyKey">Store group key identifying the recorded fields (for example <c>postgame.portrait</c>).</param>
        public void RecordEvidenceSeen(string recencyKey)
        {
            // Overwrites any earlier time, so the map always holds the most recent frame that saw
            // the key.
            if (_evidenceSeenAt is not null)
                _evidenceSeenAt[recencyKey] = Timestamp;
        }

        /// <summary>
        /// Returns the catalog score-win threshold for the given mode on the current frame's detected map, if known.
        /// </summary>
        /// <param name="modeId">Numeric mode id recorded for the frame; may be blank.</param>
        /// <returns>The mode's score limit; <see langword="null"/> if the catalog, map, or mode is unknown.</returns>
        public int? GetScoreLimit(string modeId)
        {
            if (_catalogIntegration is null || String.IsNullOrWhiteSpace(modeId)) return null;
            // A missing or blank map is passed as null so the catalog can answer without a map.
            string? map = _sessionData.TryGetValue("map", out var m) ? m?.ToString() : null;
            return _catalogIntegration.GetScoreLimit(String.IsNullOrWhiteSpace(map) ? null : map, modeId);
        }

        /// <summary>
        /// Reports whether a recency key produced evidence within the given window ending at this frame.
        /// </summary>
        /// <param name="recencyKey">Store group key of the evidence to test.</param>
        /// <param name="window">Window length counted back from the current frame.</param>
        /// <returns><see langword="true"/> when evidence for the key is within the window.</returns>
        public bool WasEvidenceSeenWithin(string recencyKey, TimeSpan window)
        {
            if (_evidenceSeenAt is null || !_evidenceSeenAt.TryGetValue(recencyKey, out var seenAt)) return false;
            var age = this.Timestamp - seenAt;
            // A negative age (seen-at later than this frame) counts as not seen. Example: seen at
            // 10.0s, now 12.5s, window 3s gives true.
            return age >= TimeSpan.Zero && age <= window;
        }

        /// <summary>
        /// Attempts fuzzy catalog resolution, honoring <paramref name="allowedIds"/> and recording fuzzy telemetry.
        /// </summary>
        /// <param name="input">Catalog-derived lookup text to resolve.</param>
        /// <param name="catalogRef">Catalog identifier (for example <c>maps</c>).</param>
        /// <param name="threshold">Resolver acceptance threshold.</param>
        /// <param name="resolvedId">Resolved entity identifier, or <see langword="null"/>.</param>
        /// <param name="telemetry">Fuzzy telemetry emitted by this step, or <see langword="null"/> when the integration is absent.</param>
        /// <param name="allowedIds">Optional pre-filter restricting candidates to these identifiers.</param>
        /// <returns><see langword="true"/> when the input resolved to an allowed entity.</returns>
        public bool TryResolveCatalogFuzzy(string input, string catalogRef, int threshold, out string? resolvedId, out FuzzyMatchTelemetry? telemetry, IReadOnlySet<string>? allowedIds = null)
        {
            resolvedId = null;
            telemetry = null;

            if (_catalogIntegration == null)
            {
                return false;
            }

            // Telemetry is passed out even when no match is found, so callers can log rejected
            // attempts.
            var fuzzyMatch = _catalogIntegration.ResolveFuzzy(input, catalogRef, threshold, out telemetry, allowedIds);
            if (fuzzyMatch != null)
            {
                resolvedId = fuzzyMatch.EntityId;
                return true;
            }

            return false;
        }
    }

    /// <summary>
    /// Simple state context backed by a session property bag.
    /// </summary>
    internal sealed class SessionStateContext : IStateContext
    {
        private readonly Dictionary<string, object> _sessionData;

        /// <summary>
        /// State-machine state name at the time of construction.
        /// </summary>
        public string CurrentState { get; }

        /// <summary>
        /// Timestamp at which the current state was entered.
        /// </summary>
        public DateTimeOffset EnteredAt { get; }

        /// <summary>
        /// Elapsed time between <see cref="EnteredAt"/> and <c>now</c> at construction.
        /// </summary>
        public TimeSpan TimeInState { get; }

        /// <summary>
        /// Number of times the current state has been entered in the session.
        /// </summary>
        public int StateEntryCount { get; }

        /// <summary>
        /// State-name history, oldest first.
        /// </summary>
        public IReadOnlyList<string> History { get; }

        /// <summary>
        /// Initializes a new state context snapshot.
        /// </summary>
        /// <param name="currentState">Current state name.</param>
        /// <param name="enteredAt">Timestamp when the state was entered.</param>
        /// <param name="now">Wall-clock time used to derive <see cref="TimeInState"/>.</param>
        /// <param name="stateEntryCount">Entry count for the current state.</param>
        /// <param name="history">State-name history, oldest first.</param>
        /// <param name="sessionData">Session property bag backing <see cref="GetData"/>.</param>
        public SessionStateContext(string currentState, DateTimeOffset enteredAt, DateTimeOffset now, int stateEntryCount, IReadOnlyList<string> history, Dictionary<string, object> sessionData)
        {
            CurrentState = currentState;
            EnteredAt = enteredAt;
            // Fixed at construction; the snapshot does not advance as time passes.
            TimeInState = now - enteredAt;
            StateEntryCount = stateEntryCount;
            History = history;
            _sessionData = sessionData;
        }

        /// <summary>
        /// Returns the session-data value for <paramref name="key"/>, or <see langword="null"/> when absent.
        /// </summary>
        /// <param name="key">Session-data key.</param>
        /// <returns>The stored value, or <see langword="null"/>.</returns>
        public object? GetData(string key) => _sessionData.TryGetValue(key, out var val) ? val : null;
    }

    /// <summary>
    /// Per-session holder for the compiled state machine's current state, entry time, and history.
    /// </summary>
    internal sealed class StateMachineInstance
    {
        private readonly CompiledStateMachine _machine;
        private readonly List<string> _history;
        private readonly ILogger _logger;
        private string _currentState;
        private DateTimeOffset _stateEnteredAt;
        /// <summary>
        /// Counts are case-insensitive and start with the initial state at one entry.
        /// </summary>
        private Dictionary<string, int> _stateEntryCounts;

        /// <summary>
        /// Current state name.
        /// </summary>
        public string CurrentState => _currentState;

        /// <summary>
        /// Timestamp when the current state was entered.
        /// </summary>
        public DateTimeOffset StateEnteredAt => _stateEnteredAt;

        /// <summary>
        /// State-name history, oldest first.
        /// </summary>
        public IReadOnlyList<string> StateHistory => _history;

        /// <summary>
        /// Initializes a state-machine instance at the definition's initial state unless overridden.
        /// </summary>
        /// <param name="machine">Compiled state machine to run.</param>
        /// <param name="logger">Logger for state-entry diagnostics.</param>
        /// <param name="now">Timestamp recorded as the entry time of the starting state.</param>
        /// <param name="initialState">Optional starting state override; defaults to the definition's <see cref="CompiledStateMachine.InitialState"/>.</param>
        public StateMachineInstance(CompiledStateMachine machine, ILogger logger, DateTimeOffset now, string? initialState = null)
        {
            _machine = machine;
            _logger = logger;

            // An unknown override throws; the definition's own initial state is not checked here.
            if (initialState is not null && !machine.States.ContainsKey(initialState))
                throw new ArgumentException($"State machine has no state '{initialState}'", nameof(initialState));

            _currentState = initialState ?? machine.InitialState;
            _stateEnteredAt = now;
            // History starts with the initial state, so it is never empty.
            _history = new List<string> { _currentState };
            _stateEntryCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
                {
                    [_currentState] = 1
                };
        }

        /// <summary>
        /// Reports whether the current state's declared timeout has elapsed and, if so, its timeout target.
        /// </summary>
        /// <param name="now">Wall-clock time to compare against <see cref="StateEnteredAt"/>.</param>
        /// <returns>A tuple where <c>timedOut</c> is <see langword="true"/> when the timeout elapsed and <c>target</c> is the state it should transition to.</returns>
        public (bool timedOut, string? target) CheckTimeout(DateTimeOffset now)
        {
            // A current state missing from the definition never times out.
            if (!_machine.States.TryGetValue(_currentState, out var state)) return (false, null);
            // The boundary is inclusive: a 5s timeout fires when exactly 5s have passed. States
            // without a timeout never fire.
            if (state.Timeout is TimeSpan to && (now - _stateEnteredAt) >= to)
                return (true, state.TimeoutTarget);
            return (false, null);
        }

        /// <summary>
        /// Number of times the current state has been entered in this session.
        /// </summary>
        public int CurrentStateEntryCount => _stateEntryCounts.TryGetValue(_currentState, out var count) ? count : 0;

        /// <summary>
        /// Moves to <paramref name="target"/>: the left state's on_exit and the entered state's
        /// on_entry events are returned, in that order. An unknown target changes nothing.
        /// </summary>
        public (bool success, List<string> events) Transition(string target, DateTimeOffset now)
        {
            var key = target.ToLowerInvariant();
            if (!_machine.States.TryGetValue(key, out var next))
            {
                _logger.LogWarning("State machine has no state '{Target}'; staying in {State}", target, _currentState);
                return (false, new List<string>());
            }

            var events = new List<string>();
            if (_machine.States.TryGetValue(_currentState, out var left))
            {
                events.AddRange(left.OnExit);
            }

            _currentState = key;
            _stateEnteredAt = now;
            _stateEntryCounts[key] = _stateEntryCounts.TryGetValue(key, out var count) ? count + 1 : 1;
            _history.Add(key);
            if (_history.Count > _machine.MaxHistory)
            {
                _history.RemoveAt(0);
            }

            events.AddRange(next.OnEntry);
            _logger.LogDebug("State machine entered {State}", key);
            return (true, events);
        }

        /// <summary>
        /// Returns the events the current state's timeout handler should emit when it fires.
        /// </summary>
        /// <param name="stateName">State name whose timeout emit list is requested.</param>
        /// <param name="events">Declared timeout emit events; empty when none are defined.</param>
        /// <returns><see langword="true"/> when the state declares timeout emit events.</returns>
        public bool TryGetTimeoutEmit(string stateName, out List<string> events)
        {
            // Always a fresh list, so callers may modify it without touching the compiled
            // definition.
            events = new List<string>();
            if (_machine.States.TryGetValue(stateName, out var state))
            {
                // IsDefaultOrEmpty covers both an uninitialized and an empty immutable array.
                if (!state.TimeoutEmit.IsDefaultOrEmpty)
                {
                    events.AddRange(state.TimeoutEmit);
                    return true;
                }
            }
            return false;
        }
    }
}
