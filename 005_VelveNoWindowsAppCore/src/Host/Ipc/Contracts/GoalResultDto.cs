/*
 * Carries one goal-evaluation result as a protobuf message, so the host can pass it over IPC and
 * compare, copy, merge and serialize it with the Google.Protobuf runtime. Most string and number
 * fields use implicit presence: an empty string or a zero counts as unset and is never written.
 * Ten fields track explicit presence, the seven numeric ones through bits in one shared int and
 * three strings through a null backing field. Writing, sizing, merging and hashing all use the
 * same presence tests, and parsing fills the properties tag by tag while keeping unrecognised tags
 * so they can be written back out.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;

namespace VelveNo.WindowsApp.Core.Host.Ipc.Contracts;

#region Messages
/// <summary>
/// One credited goal left active by the standing-goal evaluator (Behavior/
/// Goals_plan.md §8) - a goal the evaluator left ACTIVE (still working toward)
/// or SATISFIED_SUSTAINABLE (graduated, still being sustained). A NON_CREDITED
/// goal (inapplicable / warmup) is NOT surfaced - produce no entry (plan §6).
///
/// Looked up by `goal_id` (the closed-vocab stable id) - the kit's per-goal
/// "Progress Towards" view looks up the entry whose goal_id matches the goal
/// it renders, so the wire carries exactly what the kit needs to locate it.
/// The fields with explicit presence (value_this_match, reason, sample_count,
/// sample_noun, the pool_* fields and mode_id) are optional: an older device
/// build with an unrecognised/missing field still decodes (protobuf3 default
/// = unset / unknown).
/// </summary>
[global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
public sealed class GoalResultDto : pb::IMessage<GoalResultDto>
    , pb::IBufferMessage
{
  /// <summary>
  /// Holds tags the parser did not recognise, such as fields added by a newer peer, and stays null
  /// until one arrives. WriteTo, CalculateSize, Equals, GetHashCode, MergeFrom and the copy
  /// constructor all include it, so such fields survive a parse-then-write round trip.
  /// </summary>
  private pb::UnknownFieldSet _unknownFields;
  /// <summary>
  /// Presence bits for the seven numeric fields with explicit presence: 1 value_this_match, 2
  /// sample_count, 4 pooled_value, 8 pool_matches, 16 pool_samples, 32 pool_min_matches, 64
  /// pool_min_samples. A cleared bit makes the getter return the default even if the backing field
  /// still holds an earlier value.
  /// </summary>
  private int _hasBits0;

    /// <summary>
    /// One shared parser for all callers; its factory creates a fresh empty instance for each
    /// parse, so parsed messages never share state with one another.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public static pb::MessageParser<GoalResultDto> Parser { get { return _parser; } }

    /// <summary>
    /// Looks up the reflection descriptor by position 85 in the message list of the
    /// GamestatsReflection file descriptor. The index therefore has to match where this message
    /// sits in that file, or reflection and JSON formatting would describe a different message.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public static pbr::MessageDescriptor Descriptor {
    get { return global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.GamestatsReflection.Descriptor.MessageTypes[85]; }
  }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  pbr::MessageDescriptor pb::IMessage.Descriptor {
    get { return Descriptor; }
  }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public GoalResultDto() {
  }

    /// <summary>
    /// Copy constructor. It copies the presence bits along with every backing field, so the copy
    /// gives the same Has* answers, including for a field that was cleared but still holds an old
    /// value. Strings are immutable and are shared, while the unknown-field set is cloned rather
    /// than shared.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public GoalResultDto(GoalResultDto other) : this() {
    _hasBits0 = other._hasBits0;
    goalId_ = other.goalId_;
    metricId_ = other.metricId_;
    skillArea_ = other.skillArea_;
    comparator_ = other.comparator_;
    targetValue_ = other.targetValue_;
    targetProvenance_ = other.targetProvenance_;
    scope_ = other.scope_;
    valueThisMatch_ = other.valueThisMatch_;
    outcome_ = other.outcome_;
    reason_ = other.reason_;
    state_ = other.state_;
    sampleCount_ = other.sampleCount_;
    sampleNoun_ = other.sampleNoun_;
    pooledValue_ = other.pooledValue_;
    poolMatches_ = other.poolMatches_;
    poolSamples_ = other.poolSamples_;
    poolMinMatches_ = other.poolMinMatches_;
    poolMinSamples_ = other.poolMinSamples_;
    goalStatus_ = other.goalStatus_;
    modeId_ = other.modeId_;
    _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
  }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public GoalResultDto Clone() {
    return new GoalResultDto(this);
  }

  /// <summary>Field number for the "goal_id" field.</summary>
  public const int GoalIdFieldNumber = 1;
  /// <summary>
  /// Sent as a varint under tag 8. Zero counts as unset, so a goal id of 0 is never written and
  /// cannot be told apart from a missing id after parsing.
  /// </summary>
  private int goalId_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public int GoalId {
    get { return goalId_; }
    set {
      goalId_ = value;
    }
  }

  /// <summary>Field number for the "metric_id" field.</summary>
  public const int MetricIdFieldNumber = 2;
  /// <summary>
  /// Non-null string with implicit presence. The setter throws ArgumentNullException on null
  /// through CheckNotNull, and an empty string is treated as unset when writing, sizing, hashing
  /// and merging. skill_area, comparator, target_provenance, scope, outcome, state and goal_status
  /// follow the same rule.
  /// </summary>
  private string metricId_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public string MetricId {
    get { return metricId_; }
    set {
      metricId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
    }
  }

  /// <summary>Field number for the "skill_area" field.</summary>
  public const int SkillAreaFieldNumber = 3;
  private string skillArea_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public string SkillArea {
    get { return skillArea_; }
    set {
      skillArea_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
    }
  }

  /// <summary>Field number for the "comparator" field.</summary>
  public const int ComparatorFieldNumber = 4;
  private string comparator_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public string Comparator {
    get { return comparator_; }
    set {
      comparator_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
    }
  }

  /// <summary>Field number for the "target_value" field.</summary>
  public const int TargetValueFieldNumber = 5;
  /// <summary>
  /// Written as a fixed 8-byte double under tag 41 (field 5, wire type 1). A target of exactly 0 is
  /// not written and reads back as 0 anyway.
  /// </summary>
  private double targetValue_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public double TargetValue {
    get { return targetValue_; }
    set {
      targetValue_ = value;
    }
  }

  /// <summary>Field number for the "target_provenance" field.</summary>
  public const int TargetProvenanceFieldNumber = 6;
  private string targetProvenance_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public string TargetProvenance {
    get { return targetProvenance_; }
    set {
      targetProvenance_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
    }
  }

  /// <summary>Field number for the "scope" field.</summary>
  public const int ScopeFieldNumber = 7;
  private string scope_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public string Scope {
    get { return scope_; }
    set {
      scope_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
    }
  }

  /// <summary>Field number for the "value_this_match" field.</summary>
  public const int ValueThisMatchFieldNumber = 8;
  private double valueThisMatch_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public double ValueThisMatch {
    // Returns the stored value only when bit 1 is set, and otherwise ValueThisMatchDefaultValue
    // (0). Setting any value, including 0, sets the bit. An explicit 0 is therefore written as tag
    // 65 plus eight bytes, while an unset field writes nothing.
    get { if ((_hasBits0 & 1) != 0) { return valueThisMatch_; } else { return ValueThisMatchDefaultValue; } }
    set {
      _hasBits0 |= 1;
      valueThisMatch_ = value;
    }
  }
  /// <summary>Gets whether the "value_this_match" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public bool HasValueThisMatch {
    get { return (_hasBits0 & 1) != 0; }
  }
  /// <summary>Clears the value of the "value_this_match" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public void ClearValueThisMatch() {
    // Clears only the presence bit. The old double stays in valueThisMatch_, but the getter hides
    // it, and writing, sizing, hashing and merging skip it.
    _hasBits0 &= ~1;
  }

  /// <summary>Field number for the "outcome" field.</summary>
  public const int OutcomeFieldNumber = 9;
  private string outcome_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public string Outcome {
    get { return outcome_; }
    set {
      outcome_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
    }
  }

  /// <summary>Field number for the "reason" field.</summary>
  public const int ReasonFieldNumber = 10;
  /// <summary>
  /// Null means unset for this explicit-presence string. The getter maps null to an empty string,
  /// so callers must use HasReason to tell an unset reason from an empty one.
  /// </summary>
  private string reason_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public string Reason {
    get { return reason_ ?? ReasonDefaultValue; }
    set {
      // Null is rejected here, so ClearReason is the only way back to the unset state. Assigning
      // an empty string marks the field present, and it is written as tag 82 followed by a zero
      // length byte.
      reason_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
    }
  }
  /// <summary>Gets whether the "reason" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public bool HasReason {
    get { return reason_ != null; }
  }
  /// <summary>Clears the value of the "reason" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public void ClearReason() {
    reason_ = null;
  }

  /// <summary>Field number for the "state" field.</summary>
  public const int StateFieldNumber = 11;
  private string state_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public string State {
    get { return state_; }
    set {
      state_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
    }
  }

  /// <summary>Field number for the "sample_count" field.</summary>
  public const int SampleCountFieldNumber = 12;
  private int sampleCount_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public int SampleCount {
    // Bit 2 controls sample_count. For example, after SampleCount = 0, HasSampleCount is true and
    // the field is written as tag 96 followed by a one-byte varint 0. A fresh instance writes
    // nothing for this field, yet both read back 0 through the getter.
    get { if ((_hasBits0 & 2) != 0) { return sampleCount_; } else { return SampleCountDefaultValue; } }
    set {
      _hasBits0 |= 2;
      sampleCount_ = value;
    }
  }
  /// <summary>Gets whether the "sample_count" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public bool HasSampleCount {
    get { return (_hasBits0 & 2) != 0; }
  }
  /// <summary>Clears the value of the "sample_count" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public void ClearSampleCount() {
    _hasBits0 &= ~2;
  }

  /// <summary>Field number for the "sample_noun" field.</summary>
  public const int SampleNounFieldNumber = 13;
  /// <summary>
  /// sample_noun uses the same rule as reason: a null backing field means unset, the getter returns
  /// an empty string, and ClearSampleNoun is the only way to unset it.
  /// </summary>
  private string sampleNoun_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public string SampleNoun {
    get { return sampleNoun_ ?? SampleNounDefaultValue; }
    set {
      sampleNoun_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
    }
  }
  /// <summary>Gets whether the "sample_noun" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public bool HasSampleNoun {
    get { return sampleNoun_ != null; }
  }
  /// <summary>Clears the value of the "sample_noun" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public void ClearSampleNoun() {
    sampleNoun_ = null;
  }

  /// <summary>Field number for the "pooled_value" field.</summary>
  public const int PooledValueFieldNumber = 14;
  private double pooledValue_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public double PooledValue {
    // pooled_value uses bit 4. Like the other doubles, it is written as a fixed 8-byte value, here
    // under tag 113 (field 14 shifted left three, OR wire type 1).
    get { if ((_hasBits0 & 4) != 0) { return pooledValue_; } else { return PooledValueDefaultValue; } }
    set {
      _hasBits0 |= 4;
      pooledValue_ = value;
    }
  }
  /// <summary>Gets whether the "pooled_value" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public bool HasPooledValue {
    get { return (_hasBits0 & 4) != 0; }
  }
  /// <summary>Clears the value of the "pooled_value" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public void ClearPooledValue() {
    _hasBits0 &= ~4;
  }

  /// <summary>Field number for the "pool_matches" field.</summary>
  public const int PoolMatchesFieldNumber = 15;
  private int poolMatches_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public int PoolMatches {
    // Bits 8, 16, 32 and 64 control pool_matches, pool_samples, pool_min_matches and
    // pool_min_samples, in that order. Each setter ORs in only its own bit, so setting one pool
    // field leaves the other three reporting unset.
    get { if ((_hasBits0 & 8) != 0) { return poolMatches_; } else { return PoolMatchesDefaultValue; } }
    set {
      _hasBits0 |= 8;
      poolMatches_ = value;
    }
  }
  /// <summary>Gets whether the "pool_matches" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public bool HasPoolMatches {
    get { return (_hasBits0 & 8) != 0; }
  }
  /// <summary>Clears the value of the "pool_matches" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public void ClearPoolMatches() {
    _hasBits0 &= ~8;
  }

  /// <summary>Field number for the "pool_samples" field.</summary>
  public const int PoolSamplesFieldNumber = 16;
  /// <summary>
  /// Field 16 is the first field whose tag no longer fits in one byte. From here to field 20, each
  /// tag costs two bytes on the wire.
  /// </summary>
  private int poolSamples_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public int PoolSamples {
    get { if ((_hasBits0 & 16) != 0) { return poolSamples_; } else { return PoolSamplesDefaultValue; } }
    set {
      _hasBits0 |= 16;
      poolSamples_ = value;
    }
  }
  /// <summary>Gets whether the "pool_samples" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public bool HasPoolSamples {
    get { return (_hasBits0 & 16) != 0; }
  }
  /// <summary>Clears the value of the "pool_samples" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public void ClearPoolSamples() {
    _hasBits0 &= ~16;
  }

  /// <summary>Field number for the "pool_min_matches" field.</summary>
  public const int PoolMinMatchesFieldNumber = 17;
  private int poolMinMatches_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public int PoolMinMatches {
    get { if ((_hasBits0 & 32) != 0) { return poolMinMatches_; } else { return PoolMinMatchesDefaultValue; } }
    set {
      _hasBits0 |= 32;
      poolMinMatches_ = value;
    }
  }
  /// <summary>Gets whether the "pool_min_matches" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public bool HasPoolMinMatches {
    get { return (_hasBits0 & 32) != 0; }
  }
  /// <summary>Clears the value of the "pool_min_matches" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public void ClearPoolMinMatches() {
    _hasBits0 &= ~32;
  }

  /// <summary>Field number for the "pool_min_samples" field.</summary>
  public const int PoolMinSamplesFieldNumber = 18;
  private int poolMinSamples_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public int PoolMinSamples {
    get { if ((_hasBits0 & 64) != 0) { return poolMinSamples_; } else { return PoolMinSamplesDefaultValue; } }
    set {
      _hasBits0 |= 64;
      poolMinSamples_ = value;
    }
  }
  /// <summary>Gets whether the "pool_min_samples" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public bool HasPoolMinSamples {
    get { return (_hasBits0 & 64) != 0; }
  }
  /// <summary>Clears the value of the "pool_min_samples" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public void ClearPoolMinSamples() {
    _hasBits0 &= ~64;
  }

  /// <summary>Field number for the "goal_status" field.</summary>
  public const int GoalStatusFieldNumber = 19;
  /// <summary>
  /// goal_status uses implicit presence even though the fields around it use explicit presence. An
  /// empty status is not written, does not affect the hash, and is not copied by MergeFrom.
  /// </summary>
  private string goalStatus_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public string GoalStatus {
    get { return goalStatus_; }
    set {
      goalStatus_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
    }
  }

  /// <summary>Field number for the "mode_id" field.</summary>
  public const int ModeIdFieldNumber = 20;
  /// <summary>
  /// mode_id uses a null backing field to mean unset, like reason and sample_noun. Its getter
  /// returns an empty string in that case.
  /// </summary>
  private string modeId_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public string ModeId {
    get { return modeId_ ?? ModeIdDefaultValue; }
    set {
      modeId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
    }
  }
  /// <summary>Gets whether the "mode_id" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public bool HasModeId {
    get { return modeId_ != null; }
  }
  /// <summary>Clears the value of the "mode_id" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public void ClearModeId() {
    modeId_ = null;
  }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public override bool Equals(object other) {
    // The object overload casts with as, so an argument of any other type becomes null and
    // compares unequal.
    return Equals(other as GoalResultDto);
  }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public bool Equals(GoalResultDto other) {
    if (ReferenceEquals(other, null)) {
      return false;
    }
    if (ReferenceEquals(other, this)) {
      return true;
    }
    // Compares field by field through the getters, then the unknown fields. Doubles go through the
    // bitwise comparer, so two NaN values with identical bits compare equal, while 0.0 and -0.0 do
    // not.
    if (GoalId != other.GoalId) return false;
    if (MetricId != other.MetricId) return false;
    if (SkillArea != other.SkillArea) return false;
    if (Comparator != other.Comparator) return false;
    if (!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(TargetValue, other.TargetValue)) return false;
    if (TargetProvenance != other.TargetProvenance) return false;
    if (Scope != other.Scope) return false;
    if (!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(ValueThisMatch, other.ValueThisMatch)) return false;
    if (Outcome != other.Outcome) return false;
    if (Reason != other.Reason) return false;
    if (State != other.State) return false;
    if (SampleCount != other.SampleCount) return false;
    if (SampleNoun != other.SampleNoun) return false;
    if (!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(PooledValue, other.PooledValue)) return false;
    if (PoolMatches != other.PoolMatches) return false;
    if (PoolSamples != other.PoolSamples) return false;
    if (PoolMinMatches != other.PoolMinMatches) return false;
    if (PoolMinSamples != other.PoolMinSamples) return false;
    if (GoalStatus != other.GoalStatus) return false;
    if (ModeId != other.ModeId) return false;
    return Equals(_unknownFields, other._unknownFields);
  }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public override int GetHashCode() {
    // Starts from 1 and XORs in the hash of each field that would be written. Implicit fields
    // count only when non-zero or non-empty, and explicit ones only when their presence bit is set
    // or their backing string is non-null.
    int hash = 1;
    if (GoalId != 0) hash ^= GoalId.GetHashCode();
    if (MetricId.Length != 0) hash ^= MetricId.GetHashCode();
    if (SkillArea.Length != 0) hash ^= SkillArea.GetHashCode();
    if (Comparator.Length != 0) hash ^= Comparator.GetHashCode();
    if (TargetValue != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(TargetValue);
    if (TargetProvenance.Length != 0) hash ^= TargetProvenance.GetHashCode();
    if (Scope.Length != 0) hash ^= Scope.GetHashCode();
    if (HasValueThisMatch) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(ValueThisMatch);
    if (Outcome.Length != 0) hash ^= Outcome.GetHashCode();
    if (HasReason) hash ^= Reason.GetHashCode();
    if (State.Length != 0) hash ^= State.GetHashCode();
    if (HasSampleCount) hash ^= SampleCount.GetHashCode();
    if (HasSampleNoun) hash ^= SampleNoun.GetHashCode();
    if (HasPooledValue) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(PooledValue);
    if (HasPoolMatches) hash ^= PoolMatches.GetHashCode();
    if (HasPoolSamples) hash ^= PoolSamples.GetHashCode();
    if (HasPoolMinMatches) hash ^= PoolMinMatches.GetHashCode();
    if (HasPoolMinSamples) hash ^= PoolMinSamples.GetHashCode();
    if (GoalStatus.Length != 0) hash ^= GoalStatus.GetHashCode();
    if (HasModeId) hash ^= ModeId.GetHashCode();
    if (_unknownFields != null) {
      hash ^= _unknownFields.GetHashCode();
    }
    return hash;
  }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public override string ToString() {
    // Renders the message as JSON through the diagnostic formatter. The DebuggerDisplay attribute
    // on the class calls this, so the debugger shows the same text.
    return pb::JsonFormatter.ToDiagnosticString(this);
  }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public void WriteTo(pb::CodedOutputStream output) {
    // Hands off to the buffer-based writer in the runtime, which in turn calls InternalWriteTo
    // below.
    output.WriteRawMessage(this);
  }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
    // Fields are written in ascending field-number order. Each tag is the field number shifted
    // left three bits, OR'd with the wire type. For example, goal_id gives 1<<3|0 = 8, and
    // metric_id, a length-delimited string, gives 2<<3|2 = 18.
    if (GoalId != 0) {
      output.WriteRawTag(8);
      output.WriteInt32(GoalId);
    }
    if (MetricId.Length != 0) {
      output.WriteRawTag(18);
      output.WriteString(MetricId);
    }
    if (SkillArea.Length != 0) {
      output.WriteRawTag(26);
      output.WriteString(SkillArea);
    }
    if (Comparator.Length != 0) {
      output.WriteRawTag(34);
      output.WriteString(Comparator);
    }
    if (TargetValue != 0D) {
      output.WriteRawTag(41);
      output.WriteDouble(TargetValue);
    }
    if (TargetProvenance.Length != 0) {
      output.WriteRawTag(50);
      output.WriteString(TargetProvenance);
    }
    if (Scope.Length != 0) {
      output.WriteRawTag(58);
      output.WriteString(Scope);
    }
    if (HasValueThisMatch) {
      output.WriteRawTag(65);
      output.WriteDouble(ValueThisMatch);
    }
    if (Outcome.Length != 0) {
      output.WriteRawTag(74);
      output.WriteString(Outcome);
    }
    if (HasReason) {
      output.WriteRawTag(82);
      output.WriteString(Reason);
    }
    if (State.Length != 0) {
      output.WriteRawTag(90);
      output.WriteString(State);
    }
    if (HasSampleCount) {
      output.WriteRawTag(96);
      output.WriteInt32(SampleCount);
    }
    if (HasSampleNoun) {
      output.WriteRawTag(106);
      output.WriteString(SampleNoun);
    }
    if (HasPooledValue) {
      output.WriteRawTag(113);
      output.WriteDouble(PooledValue);
    }
    if (HasPoolMatches) {
      output.WriteRawTag(120);
      output.WriteInt32(PoolMatches);
    }
    if (HasPoolSamples) {
      // Field 16 as a varint gives tag 16<<3|0 = 128, which needs eight bits. It is therefore
      // emitted as two varint bytes: 128 (low seven bits 0 plus the continuation bit), then 1.
      output.WriteRawTag(128, 1);
      output.WriteInt32(PoolSamples);
    }
    if (HasPoolMinMatches) {
      output.WriteRawTag(136, 1);
      output.WriteInt32(PoolMinMatches);
    }
    if (HasPoolMinSamples) {
      output.WriteRawTag(144, 1);
      output.WriteInt32(PoolMinSamples);
    }
    if (GoalStatus.Length != 0) {
      // Field 19, wire type 2, gives 19<<3|2 = 154. Its low seven bits are 26, which becomes 154
      // once the continuation bit is added, and 154 >> 7 = 1 follows, hence the bytes 154, 1.
      output.WriteRawTag(154, 1);
      output.WriteString(GoalStatus);
    }
    if (HasModeId) {
      output.WriteRawTag(162, 1);
      output.WriteString(ModeId);
    }
    // Unknown fields are written last, after every known field, in the order the parser stored
    // them.
    if (_unknownFields != null) {
      _unknownFields.WriteTo(ref output);
    }
  }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public int CalculateSize() {
    // Mirrors InternalWriteTo condition for condition, so the computed length matches the bytes
    // actually written. Each term is the tag bytes plus the payload size. For example, metric_id
    // "abc" costs 1 tag byte, 1 length byte and 3 bytes of data, which is 5.
    int size = 0;
    if (GoalId != 0) {
      size += 1 + pb::CodedOutputStream.ComputeInt32Size(GoalId);
    }
    if (MetricId.Length != 0) {
      size += 1 + pb::CodedOutputStream.ComputeStringSize(MetricId);
    }
    if (SkillArea.Length != 0) {
      size += 1 + pb::CodedOutputStream.ComputeStringSize(SkillArea);
    }
    if (Comparator.Length != 0) {
      size += 1 + pb::CodedOutputStream.ComputeStringSize(Comparator);
    }
    if (TargetValue != 0D) {
      // One tag byte plus a fixed 8-byte payload. A double never uses varint encoding, so its size
      // does not depend on its value.
      size += 1 + 8;
    }
    if (TargetProvenance.Length != 0) {
      size += 1 + pb::CodedOutputStream.ComputeStringSize(TargetProvenance);
    }
    if (Scope.Length != 0) {
      size += 1 + pb::CodedOutputStream.ComputeStringSize(Scope);
    }
    if (HasValueThisMatch) {
      size += 1 + 8;
    }
    if (Outcome.Length != 0) {
      size += 1 + pb::CodedOutputStream.ComputeStringSize(Outcome);
    }
    if (HasReason) {
      size += 1 + pb::CodedOutputStream.ComputeStringSize(Reason);
    }
    if (State.Length != 0) {
      size += 1 + pb::CodedOutputStream.ComputeStringSize(State);
    }
    if (HasSampleCount) {
      size += 1 + pb::CodedOutputStream.ComputeInt32Size(SampleCount);
    }
    if (HasSampleNoun) {
      size += 1 + pb::CodedOutputStream.ComputeStringSize(SampleNoun);
    }
    if (HasPooledValue) {
      size += 1 + 8;
    }
    if (HasPoolMatches) {
      size += 1 + pb::CodedOutputStream.ComputeInt32Size(PoolMatches);
    }
    if (HasPoolSamples) {
      // Fields 16 to 20 add 2 instead of 1 because their tags take two varint bytes, as shown in
      // InternalWriteTo.
      size += 2 + pb::CodedOutputStream.ComputeInt32Size(PoolSamples);
    }
    if (HasPoolMinMatches) {
      size += 2 + pb::CodedOutputStream.ComputeInt32Size(PoolMinMatches);
    }
    if (HasPoolMinSamples) {
      size += 2 + pb::CodedOutputStream.ComputeInt32Size(PoolMinSamples);
    }
    if (GoalStatus.Length != 0) {
      size += 2 + pb::CodedOutputStream.ComputeStringSize(GoalStatus);
    }
    if (HasModeId) {
      size += 2 + pb::CodedOutputStream.ComputeStringSize(ModeId);
    }
    if (_unknownFields != null) {
      size += _unknownFields.CalculateSize();
    }
    return size;
  }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public void MergeFrom(GoalResultDto other) {
    // A null source is ignored and leaves this instance unchanged.
    if (other == null) {
      return;
    }
    // Implicit-presence fields are copied only when the source holds a non-default value, so
    // merging can never reset a field here to 0 or an empty string. Explicit-presence fields are
    // copied whenever the source has them set, including an explicit 0 or empty string, and their
    // setters mark them present here too.
    if (other.GoalId != 0) {
      GoalId = other.GoalId;
    }
    if (other.MetricId.Length != 0) {
      MetricId = other.MetricId;
    }
    if (other.SkillArea.Length != 0) {
      SkillArea = other.SkillArea;
    }
    if (other.Comparator.Length != 0) {
      Comparator = other.Comparator;
    }
    if (other.TargetValue != 0D) {
      TargetValue = other.TargetValue;
    }
    if (other.TargetProvenance.Length != 0) {
      TargetProvenance = other.TargetProvenance;
    }
    if (other.Scope.Length != 0) {
      Scope = other.Scope;
    }
    if (other.HasValueThisMatch) {
      ValueThisMatch = other.ValueThisMatch;
    }
    if (other.Outcome.Length != 0) {
      Outcome = other.Outcome;
    }
    if (other.HasReason) {
      Reason = other.Reason;
    }
    if (other.State.Length != 0) {
      State = other.State;
    }
    if (other.HasSampleCount) {
      SampleCount = other.SampleCount;
    }
    if (other.HasSampleNoun) {
      SampleNoun = other.SampleNoun;
    }
    if (other.HasPooledValue) {
      PooledValue = other.PooledValue;
    }
    if (other.HasPoolMatches) {
      PoolMatches = other.PoolMatches;
    }
    if (other.HasPoolSamples) {
      PoolSamples = other.PoolSamples;
    }
    if (other.HasPoolMinMatches) {
      PoolMinMatches = other.PoolMinMatches;
    }
    if (other.HasPoolMinSamples) {
      PoolMinSamples = other.PoolMinSamples;
    }
    if (other.GoalStatus.Length != 0) {
      GoalStatus = other.GoalStatus;
    }
    if (other.HasModeId) {
      ModeId = other.ModeId;
    }
    // The source's unknown fields are added to this instance's set, which is created if it was
    // null.
    _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
  }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  public void MergeFrom(pb::CodedInputStream input) {
    // Delegates to the runtime's buffer parser, which calls InternalMergeFrom. Fields already set
    // on this instance stay set unless the input overwrites them.
    input.ReadRawMessage(this);
  }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
  void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
    uint tag;
    // Reads tags until ReadTag returns 0 at end of input. A field seen twice is assigned twice, so
    // the later value wins.
    while ((tag = input.ReadTag()) != 0) {
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }
      switch(tag) {
        default:
          // Any tag not listed below is stored in _unknownFields rather than rejected. This
          // includes a known field number that arrives with an unexpected wire type, since the
          // case labels match whole tags.
          _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
          break;
        case 8: {
          GoalId = input.ReadInt32();
          break;
        }
        case 18: {
          MetricId = input.ReadString();
          break;
        }
        case 26: {
          SkillArea = input.ReadString();
          break;
        }
        case 34: {
          Comparator = input.ReadString();
          break;
        }
        case 41: {
          TargetValue = input.ReadDouble();
          break;
        }
        case 50: {
          TargetProvenance = input.ReadString();
          break;
        }
        case 58: {
          Scope = input.ReadString();
          break;
        }
        // Assigning through the property also records presence. Reading tag 65 sets bit 1 even
        // when the decoded double is 0, so HasValueThisMatch then reports true.
        case 65: {
          ValueThisMatch = input.ReadDouble();
          break;
        }
        case 74: {
          Outcome = input.ReadString();
          break;
        }
        case 82: {
          Reason = input.ReadString();
          break;
        }
        case 90: {
          State = input.ReadString();
          break;
        }
        case 96: {
          SampleCount = input.ReadInt32();
          break;
        }
        case 106: {
          SampleNoun = input.ReadString();
          break;
        }
        case 113: {
          PooledValue = input.ReadDouble();
          break;
        }
        case 120: {
          PoolMatches = input.ReadInt32();
          break;
        }
        // The switch matches the decoded tag value, so 128 here is the whole two-byte varint 128,
        // 1 read by ReadTag, not just its first byte.
        case 128: {
          PoolSamples = input.ReadInt32();
          break;
        }
        case 136: {
          PoolMinMatches = input.ReadInt32();
          break;
        }
        case 144: {
          PoolMinSamples = input.ReadInt32();
          break;
        }
        case 154: {
          GoalStatus = input.ReadString();
          break;
        }
        case 162: {
          ModeId = input.ReadString();
          break;
        }
      }
    }
  }

  private static readonly pb::MessageParser<GoalResultDto> _parser = new pb::MessageParser<GoalResultDto>(() => new GoalResultDto());
  /// <summary>
  /// Defaults returned by the explicit-presence getters while a field is unset: zero for numbers
  /// and an empty string for strings.
  /// </summary>
  private static readonly double ValueThisMatchDefaultValue = 0D;
  private static readonly string ReasonDefaultValue = "";
  private static readonly int SampleCountDefaultValue = 0;
  private static readonly string SampleNounDefaultValue = "";
  private static readonly double PooledValueDefaultValue = 0D;
  private static readonly int PoolMatchesDefaultValue = 0;
  private static readonly int PoolSamplesDefaultValue = 0;
  private static readonly int PoolMinMatchesDefaultValue = 0;
  private static readonly int PoolMinSamplesDefaultValue = 0;
  private static readonly string ModeIdDefaultValue = "";

}

#endregion

#endregion Designer generated code
