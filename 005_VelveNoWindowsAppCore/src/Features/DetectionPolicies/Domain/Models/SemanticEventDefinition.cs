/*
 * Data classes that a detection policy's JSON binds to through System.Text.Json: semantic events
 * with their triggers, evidence and data extractions, the detection state machine with its states,
 * transitions and condition trees, and descriptive metadata. Each property names its own JSON key.
 * All keys are snake case apart from the two valueRef keys. The classes hold no logic and check no
 * value, so when a key is absent the property keeps its initializer; ranges, operators and which
 * fields may be combined are left to the code that reads them.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelveNo.WindowsApp.Core.Features.DetectionPolicies.Domain.Models;

/// <summary>
/// A semantic event the policy emits when one of its triggers fires (e.g. "match_ended").
/// </summary>
public sealed class SemanticEventDefinition
{
    /// <summary>
    /// System.Text.Json treats the required modifier as a required JSON property, so an event whose
    /// JSON lacks event_id fails to deserialize. Name, Category and the rest fall back to their
    /// initializers.
    /// </summary>
    [JsonPropertyName("event_id")]
    public required string EventId { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("category")]
    public string Category { get; set; } = string.Empty;

    [JsonPropertyName("priority")]
    public int Priority { get; set; }

    /// <summary>
    /// An event without a triggers key gets an empty list, not null.
    /// </summary>
    [JsonPropertyName("triggers")]
    public List<EventTrigger> Triggers { get; set; } = [];

    /// <summary>Output data key → how its value is read.</summary>
    [JsonPropertyName("extract")]
    public Dictionary<string, DataExtraction>? Extract { get; set; }

    /// <summary>
    /// Nullable, so an absent key (null) stays distinct from an explicit 0. The same holds for
    /// ttl_ms below.
    /// </summary>
    [JsonPropertyName("min_confidence")]
    public float? MinConfidence { get; set; }

    /// <summary>
    /// This flag, once_per_phase and emit_on_change are all false when their key is absent.
    /// </summary>
    [JsonPropertyName("immediate")]
    public bool Immediate { get; set; }

    [JsonPropertyName("ttl_ms")]
    public int? TtlMs { get; set; }

    [JsonPropertyName("once_per_phase")]
    public bool OncePerPhase { get; set; }

    [JsonPropertyName("emit_on_change")]
    public bool EmitOnChange { get; set; }
}

/// <summary>
/// One way an event fires: evidence combined by <see cref="EvidenceLogic"/>, limited to ROI sets
/// and phases.
/// </summary>
public sealed class EventTrigger
{
    [JsonPropertyName("type")]
    public TriggerType Type { get; set; }

    [JsonPropertyName("evidence")]
    public List<EvidenceRequirement> Evidence { get; set; } = [];

    [JsonPropertyName("evidence_logic")]
    public EvidenceLogic EvidenceLogic { get; set; }

    [JsonPropertyName("roi_sets")]
    public List<string>? RoiSets { get; set; }

    [JsonPropertyName("phases")]
    public List<string>? Phases { get; set; }

    /// <summary>
    /// Plain ints that are 0 when absent; nothing here rejects negative values.
    /// </summary>
    [JsonPropertyName("cooldown_ms")]
    public int CooldownMs { get; set; }

    [JsonPropertyName("same_frame")]
    public bool SameFrame { get; set; }

    [JsonPropertyName("time_window_ms")]
    public int TimeWindowMs { get; set; }

    [JsonPropertyName("boost")]
    public float? Boost { get; set; }
}

/// <summary>
/// One piece of evidence: a source (e.g. "text.result_banner") tested with an operator.
/// </summary>
public sealed class EvidenceRequirement
{
    /// <summary>
    /// Required like EventId: evidence JSON without a source fails to deserialize.
    /// </summary>
    [JsonPropertyName("source")]
    public required string Source { get; set; }

    [JsonPropertyName("value")]
    public string? Value { get; set; }

    [JsonPropertyName("operator")]
    public EvidenceOperator Operator { get; set; }

    /// <summary>
    /// Evidence that has no required key counts as required, so a policy must write false to make
    /// it optional.
    /// </summary>
    [JsonPropertyName("required")]
    public bool Required { get; set; } = true;

    /// <summary>
    /// Defaults to a weight of 1.0 when the key is absent.
    /// </summary>
    [JsonPropertyName("weight")]
    public float Weight { get; set; } = 1.0f;

    [JsonPropertyName("region")]
    public string? Region { get; set; }

    [JsonPropertyName("fuzzy_threshold")]
    public int? FuzzyThreshold { get; set; }

    /// <summary>
    /// This key is spelled valueRef in camel case, unlike the snake-case keys around it, and
    /// ExtractionResolve uses the same spelling.
    /// </summary>
    [JsonPropertyName("valueRef")]
    public string? ValueRef { get; set; }

    [JsonPropertyName("seen_within_ms")]
    public int? SeenWithinMs { get; set; }

    [JsonPropertyName("negate")]
    public bool Negate { get; set; }
}

/// <summary>
/// How one data value of an event is read: from a source, shaped by pattern, transform and maps,
/// or fixed, or resolved through the catalog.
/// </summary>
public sealed class DataExtraction
{
    /// <summary>
    /// Unlike EvidenceRequirement.Source this one is optional and is empty when absent.
    /// </summary>
    [JsonPropertyName("source")]
    public string Source { get; set; } = string.Empty;

    [JsonPropertyName("pattern")]
    public string? Pattern { get; set; }

    [JsonPropertyName("transform")]
    public TransformType? Transform { get; set; }

    [JsonPropertyName("default")]
    public string? Default { get; set; }

    [JsonPropertyName("required")]
    public bool Required { get; set; }

    /// <summary>
    /// value_map and its older name map_values bind independently. A policy may carry either or
    /// both, and this class does not merge them.
    /// </summary>
    [JsonPropertyName("value_map")]
    public Dictionary<string, string>? ValueMap { get; set; }

    /// <summary>Older name of <see cref="ValueMap"/>.</summary>
    [JsonPropertyName("map_values")]
    public Dictionary<string, string>? MapValues { get; set; }

    [JsonPropertyName("alternative_sources")]
    public List<string>? AlternativeSources { get; set; }

    [JsonPropertyName("fuzzy_match")]
    public bool FuzzyMatch { get; set; }

    /// <summary>
    /// The same fuzzy_threshold key also appears on EvidenceRequirement and ExtractionResolve. Each
    /// is a nullable int, so an absent key stays null.
    /// </summary>
    [JsonPropertyName("fuzzy_threshold")]
    public int? FuzzyThreshold { get; set; }

    /// <summary>A fixed value; excludes every other shaping field.</summary>
    [JsonPropertyName("value")]
    public string? Value { get; set; }

    [JsonPropertyName("resolve")]
    public ExtractionResolve? Resolve { get; set; }
}

/// <summary>
/// Resolves an extracted value to a catalog id (<c>catalog.maps|modes|playlists|terms</c>).
/// </summary>
public sealed class ExtractionResolve
{
    [JsonPropertyName("valueRef")]
    public string? ValueRef { get; set; }

    /// <summary>Comma-separated catalog ids the value is limited to.</summary>
    [JsonPropertyName("value")]
    public string? Value { get; set; }

    [JsonPropertyName("fuzzy_threshold")]
    public int? FuzzyThreshold { get; set; }
}

/// <summary>
/// The policy's detection state machine. State names are detection states, never GamePhase names.
/// </summary>
public sealed class StateMachineDefinition
{
    /// <summary>
    /// A state machine without initial fails to deserialize. Nothing here checks that the value
    /// names a key of States.
    /// </summary>
    [JsonPropertyName("initial")]
    public required string Initial { get; set; }

    [JsonPropertyName("states")]
    public Dictionary<string, StateDefinition> States { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    [JsonPropertyName("global_transitions")]
    public List<StateTransition>? GlobalTransitions { get; set; }

    [JsonPropertyName("track_history")]
    public bool TrackHistory { get; set; }

    /// <summary>
    /// Defaults to 10 when the key is absent, whatever track_history says.
    /// </summary>
    [JsonPropertyName("max_history")]
    public int MaxHistory { get; set; } = 10;
}

/// <summary>
/// One state of the machine, keyed by name in StateMachineDefinition.States. Name has its own JSON
/// key, and nothing here ties it to that dictionary key.
/// </summary>
public sealed class StateDefinition
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("type")]
    public StateType Type { get; set; }

    /// <summary>
    /// Entry and exit lists default to empty, so a state without them needs no null check unless
    /// its JSON sets them to null.
    /// </summary>
    [JsonPropertyName("on_entry")]
    public List<string> OnEntry { get; set; } = [];

    [JsonPropertyName("on_exit")]
    public List<string> OnExit { get; set; } = [];

    /// <summary>
    /// Nullable, unlike the entry and exit lists: a state with no transitions key gets null here.
    /// </summary>
    [JsonPropertyName("transitions")]
    public List<StateTransition>? Transitions { get; set; }

    [JsonPropertyName("timeout_ms")]
    public int? TimeoutMs { get; set; }

    [JsonPropertyName("timeout_target")]
    public string? TimeoutTarget { get; set; }

    [JsonPropertyName("timeout_emit")]
    public List<string> TimeoutEmit { get; set; } = [];

    [JsonPropertyName("sampling_rate_ms")]
    public int? SamplingRateMs { get; set; }

    /// <summary>
    /// The evaluator's compiled state carries a threshold of the same name. lobby_detected is
    /// dropped from a frame until the session's run of consecutive lobby frames reaches it; with 3,
    /// frames one and two are held back and the third in a row is the first to let the event
    /// through.
    /// </summary>
    [JsonPropertyName("consecutive_lobby_threshold")]
    public int? ConsecutiveLobbyThreshold { get; set; }

    [JsonPropertyName("suspend_detection")]
    public bool SuspendDetection { get; set; }
}

/// <summary>
/// A move to Target. Event and Condition are both optional here.
/// </summary>
public sealed class StateTransition
{
    [JsonPropertyName("target")]
    public required string Target { get; set; }

    [JsonPropertyName("event")]
    public string? Event { get; set; }

    [JsonPropertyName("condition")]
    public TransitionCondition? Condition { get; set; }

    /// <summary>
    /// Among the compiled transitions, the evaluator orders the current state's transitions
    /// followed by the global ones by this value, highest first. The ordering is stable, so on a
    /// tie a state transition is tried before a global one.
    /// </summary>
    [JsonPropertyName("priority")]
    public int Priority { get; set; }

    [JsonPropertyName("emit")]
    public List<string>? Emit { get; set; }

    /// <summary><c>abort_match</c> or <c>discard_match</c>.</summary>
    [JsonPropertyName("action")]
    public string? Action { get; set; }
}

/// <summary>
/// Field, Operator and Value are kept as raw strings. ConditionType selects how they are read.
/// </summary>
public sealed class TransitionCondition
{
    [JsonPropertyName("type")]
    public ConditionType Type { get; set; }

    [JsonPropertyName("field")]
    public string? Field { get; set; }

    [JsonPropertyName("operator")]
    public string? Operator { get; set; }

    [JsonPropertyName("value")]
    public string? Value { get; set; }

    /// <summary>
    /// A condition can hold further conditions, so a condition tree may nest to any depth.
    /// </summary>
    [JsonPropertyName("conditions")]
    public List<TransitionCondition>? Conditions { get; set; }
}

/// <summary>
/// Descriptive metadata; keys it does not model land in <see cref="ExtensionData"/>.
/// </summary>
public sealed class PolicyMetadata
{
    /// <summary>
    /// Hash, signature and timestamps are kept as raw strings; nothing here parses or verifies
    /// them.
    /// </summary>
    [JsonPropertyName("content_hash_sha256")]
    public string? ContentHashSha256 { get; set; }

    [JsonPropertyName("signed_at")]
    public string? SignedAt { get; set; }

    [JsonPropertyName("signature")]
    public string? Signature { get; set; }

    [JsonPropertyName("author")]
    public string? Author { get; set; }

    /// <summary>
    /// A nullable int with no range check here.
    /// </summary>
    [JsonPropertyName("rollout_percentage")]
    public int? RolloutPercentage { get; set; }

    [JsonPropertyName("rollout_cohort")]
    public string? RolloutCohort { get; set; }

    [JsonPropertyName("expires_at")]
    public string? ExpiresAt { get; set; }

    [JsonPropertyName("notes")]
    public string? Notes { get; set; }

    [JsonPropertyName("changelog")]
    public List<string>? Changelog { get; set; }

    [JsonPropertyName("tags")]
    public List<string>? Tags { get; set; }

    [JsonPropertyName("game_id")]
    public string? GameId { get; set; }

    [JsonPropertyName("game_name")]
    public string? GameName { get; set; }

    [JsonPropertyName("updated_at")]
    public string? UpdatedAt { get; set; }

    [JsonPropertyName("description")]
    public string? Description { get; set; }

    [JsonPropertyName("validation_hash")]
    public string? ValidationHash { get; set; }

    /// <summary>
    /// When this object is serialized, System.Text.Json writes these entries back out, so
    /// unmodelled keys survive a read-then-write round trip.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; set; }
}
