/*
 * Holds the protobuf schema and the AgentStatus message type for status reports sent over the
 * status service. The static constructor of StatusReflection decodes an embedded serialized file
 * descriptor, links it to the Empty and Timestamp descriptors it depends on, and maps the schema's
 * enums and messages onto CLR types; the Descriptor properties of services and messages index into
 * that result. AgentStatus has eleven fields and implements copying, equality, hashing, size
 * calculation, writing and parsing. Each of these steps skips a field at its default value (false,
 * empty string, null Timestamp, Unspecified enum), so default values are never written to the
 * wire. Tags the parser does not recognise are kept in _unknownFields and written out again, so
 * data from a newer schema survives a parse-and-write round trip.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace VelveNo.WindowsApp.Core.Host.Ipc.Contracts {

  #region Descriptor
  /// <summary>
  /// Owns the single FileDescriptor that every message and service descriptor in this schema is
  /// read from.
  /// </summary>
  public static class StatusReflection {
    /// <summary>
    /// Assigned once by the static constructor; the runtime runs that constructor before the first
    /// member access, so Descriptor is never seen unset.
    /// </summary>
    private static pbr::FileDescriptor descriptor;
    public static pbr::FileDescriptor Descriptor {
      get { return descriptor; }
    }

    static StatusReflection() {
      // The Base64 fragments are joined and decoded into the serialized descriptor bytes; the text
      // must not be edited by hand, because any change alters the schema the runtime sees.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "ChZyYW5ra2QvdjEvc3RhdHVzLnByb3RvEhJyYW5ra2QuaG9zdC5pcGMudjEa",
            "G2dvb2dsZS9wcm90b2J1Zi9lbXB0eS5wcm90bxofZ29vZ2xlL3Byb3RvYnVm",
            "L3RpbWVzdGFtcC5wcm90byKeBAoLQWdlbnRTdGF0dXMSIQoMY29yZV9lbmFi",
            "bGVkGAEgASgIUgtjb3JlRW5hYmxlZBIbCgl1cGRhdGVfb2sYAiABKAhSCHVw",
            "ZGF0ZU9rEiMKDWFnZW50X3ZlcnNpb24YAyABKAlSDGFnZW50VmVyc2lvbhIp",
            "ChByZXF1aXJlZF92ZXJzaW9uGAQgASgJUg9yZXF1aXJlZFZlcnNpb24SFwoH",
            "YXV0aF9vaxgFIAEoCFIGYXV0aE9rEicKD2VudGl0bGVtZW50c19vaxgGIAEo",
            "CFIOZW50aXRsZW1lbnRzT2sSUgoXZW50aXRsZW1lbnRzX2V4cGlyZXNfYXQY",
            "ByABKAsyGi5nb29nbGUucHJvdG9idWYuVGltZXN0YW1wUhVlbnRpdGxlbWVu",
            "dHNFeHBpcmVzQXQSNgoIZGJfc3RhdGUYCCABKA4yGy5yYW5ra2QuaG9zdC5p",
            "cGMudjEuRGJTdGF0ZVIHZGJTdGF0ZRIbCglkYl9kZXRhaWwYCSABKAlSCGRi",
            "RGV0YWlsEjsKC29jY3VycmVkX2F0GAogASgLMhouZ29vZ2xlLnByb3RvYnVm",
            "LlRpbWVzdGFtcFIKb2NjdXJyZWRBdBJXChNlbnRpdGxlbWVudHNfc291cmNl",
            "GAsgASgOMiYucmFua2tkLmhvc3QuaXBjLnYxLkVudGl0bGVtZW50c1NvdXJj",
            "ZVISZW50aXRsZW1lbnRzU291cmNlIsEBChNWZXJzaW9uU3RhdHVzVXBkYXRl",
            "EhsKCWlzX2xhdGVzdBgBIAEoCFIIaXNMYXRlc3QSJwoPY3VycmVudF92ZXJz",
            "aW9uGAIgASgJUg5jdXJyZW50VmVyc2lvbhIpChByZXF1aXJlZF92ZXJzaW9u",
            "GAMgASgJUg9yZXF1aXJlZFZlcnNpb24SOQoKY2hlY2tlZF9hdBgKIAEoCzIa",
            "Lmdvb2dsZS5wcm90b2J1Zi5UaW1lc3RhbXBSCWNoZWNrZWRBdCrSAQoHRGJT",
            "dGF0ZRIYChREQl9TVEFURV9VTlNQRUNJRklFRBAAEhIKDkRCX1NUQVRFX1JF",
            "QURZEAESFgoSREJfU1RBVEVfTUlHUkFUSU5HEAISHQoZREJfU1RBVEVfRkFJ",
            "TEVEX1RSQU5TSUVOVBADEhsKF0RCX1NUQVRFX0ZBSUxFRF9DT1JSVVBUEAQS",
            "JgoiREJfU1RBVEVfRkFJTEVEX1NDSEVNQV9GUk9NX0ZVVFVSRRAFEh0KGURC",
            "X1NUQVRFX0ZBSUxFRF9NSUdSQVRJT04QBiqaAQoSRW50aXRsZW1lbnRzU291",
            "cmNlEiMKH0VOVElUTEVNRU5UU19TT1VSQ0VfVU5TUEVDSUZJRUQQABIdChlF",
            "TlRJVExFTUVOVFNfU09VUkNFX0ZSRVNIEAESHgoaRU5USVRMRU1FTlRTX1NP",
            "VVJDRV9DQUNIRUQQAhIgChxFTlRJVExFTUVOVFNfU09VUkNFX0JBU0VMSU5F",
            "EAMy+AEKDVN0YXR1c1NlcnZpY2USRAoJR2V0U3RhdHVzEhYuZ29vZ2xlLnBy",
            "b3RvYnVmLkVtcHR5Gh8ucmFua2tkLmhvc3QuaXBjLnYxLkFnZW50U3RhdHVz",
            "EkkKDFN0cmVhbVN0YXR1cxIWLmdvb2dsZS5wcm90b2J1Zi5FbXB0eRofLnJh",
            "bmtrZC5ob3N0LmlwYy52MS5BZ2VudFN0YXR1czABElYKE1VwZGF0ZVZlcnNp",
            "b25TdGF0dXMSJy5yYW5ra2QuaG9zdC5pcGMudjEuVmVyc2lvblN0YXR1c1Vw",
            "ZGF0ZRoWLmdvb2dsZS5wcm90b2J1Zi5FbXB0eUIsqgIpUmFua0tELldpbmRv",
            "d3NBcHAuQ29yZS5Ib3N0LklwYy5Db250cmFjdHNiBnByb3RvMw=="));
      // The dependency array must list the Empty and Timestamp descriptors, because the schema
      // refers to both. The name arrays must follow field-number order, so that reflection maps
      // each field to the matching property (for example, the seventh entry,
      // EntitlementsExpiresAt, goes with field 7).
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { global::Google.Protobuf.WellKnownTypes.EmptyReflection.Descriptor, global::Google.Protobuf.WellKnownTypes.TimestampReflection.Descriptor, },
          new pbr::GeneratedClrTypeInfo(new[] { typeof(global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.DbState), typeof(global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.EntitlementsSource), }, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.AgentStatus), global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.AgentStatus.Parser, new[]{ "CoreEnabled", "UpdateOk", "AgentVersion", "RequiredVersion", "AuthOk", "EntitlementsOk", "EntitlementsExpiresAt", "DbState", "DbDetail", "OccurredAt", "EntitlementsSource" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.VersionStatusUpdate), global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.VersionStatusUpdate.Parser, new[]{ "IsLatest", "CurrentVersion", "RequiredVersion", "CheckedAt" }, null, null, null, null)
          }));
    }
  }
  #endregion

#region Messages
/// <summary>
/// Makes the debugger show the JSON diagnostic text from ToString instead of the type name.
/// </summary>
[global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
public sealed class AgentStatus : pb::IMessage<AgentStatus>, pb::IBufferMessage
{
    /// <summary>
    /// The factory lambda gives each parse its own fresh AgentStatus, so parses never share state.
    /// </summary>
    static readonly pb::MessageParser<AgentStatus> _parser = new pb::MessageParser<AgentStatus>(() => new AgentStatus());
    /// <summary>
    /// Stays null until parsing meets a tag this type does not handle; every method that uses it
    /// checks for null or passes it to UnknownFieldSet helpers.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<AgentStatus> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Index 0 is the first message in the schema, which the reflection setup above registers as
      // AgentStatus.
      get { return global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.StatusReflection.Descriptor.MessageTypes[0]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public AgentStatus() {
    }

    /// <summary>
    /// Makes a deep copy. Bools and enums are copied by value, and strings can be shared because
    /// they are immutable. The two Timestamps are cloned so that later edits to one message never
    /// show up in the other.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public AgentStatus(AgentStatus other) : this() {
      coreEnabled_ = other.coreEnabled_;
      updateOk_ = other.updateOk_;
      agentVersion_ = other.agentVersion_;
      requiredVersion_ = other.requiredVersion_;
      authOk_ = other.authOk_;
      entitlementsOk_ = other.entitlementsOk_;
      // Without Clone, both messages would hold the same mutable Timestamp object; a null
      // Timestamp stays null, which keeps the field absent.
      entitlementsExpiresAt_ = other.entitlementsExpiresAt_ != null ? other.entitlementsExpiresAt_.Clone() : null;
      dbState_ = other.dbState_;
      dbDetail_ = other.dbDetail_;
      occurredAt_ = other.occurredAt_ != null ? other.occurredAt_.Clone() : null;
      entitlementsSource_ = other.entitlementsSource_;
      // Unknown fields are cloned as well, so a copy writes out the same extra data as its source.
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public AgentStatus Clone() {
      return new AgentStatus(this);
    }

    /// <summary>Field number for the "core_enabled" field.</summary>
    public const int CoreEnabledFieldNumber = 1;
    /// <summary>
    /// Defaults to false; a false value is neither written nor merged, so on the wire it cannot be
    /// told apart from an unset field.
    /// </summary>
    private bool coreEnabled_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool CoreEnabled {
      get { return coreEnabled_; }
      set {
        coreEnabled_ = value;
      }
    }

    /// <summary>Field number for the "update_ok" field.</summary>
    public const int UpdateOkFieldNumber = 2;
    private bool updateOk_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool UpdateOk {
      get { return updateOk_; }
      set {
        updateOk_ = value;
      }
    }

    /// <summary>Field number for the "agent_version" field.</summary>
    public const int AgentVersionFieldNumber = 3;
    /// <summary>
    /// Starts as "" rather than null, which lets the Length checks elsewhere run without a null
    /// test. The setter rejects null through CheckNotNull.
    /// </summary>
    private string agentVersion_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string AgentVersion {
      get { return agentVersion_; }
      set {
        agentVersion_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "required_version" field.</summary>
    public const int RequiredVersionFieldNumber = 4;
    private string requiredVersion_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string RequiredVersion {
      get { return requiredVersion_; }
      set {
        requiredVersion_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "auth_ok" field.</summary>
    public const int AuthOkFieldNumber = 5;
    private bool authOk_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool AuthOk {
      get { return authOk_; }
      set {
        authOk_ = value;
      }
    }

    /// <summary>Field number for the "entitlements_ok" field.</summary>
    public const int EntitlementsOkFieldNumber = 6;
    private bool entitlementsOk_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool EntitlementsOk {
      get { return entitlementsOk_; }
      set {
        entitlementsOk_ = value;
      }
    }

    /// <summary>Field number for the "entitlements_expires_at" field.</summary>
    public const int EntitlementsExpiresAtFieldNumber = 7;
    /// <summary>
    /// A null reference means the field is absent. Presence is tested with a null check, not with
    /// the timestamp's value, so a Timestamp set to its zero value is still written.
    /// </summary>
    private global::Google.Protobuf.WellKnownTypes.Timestamp entitlementsExpiresAt_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Google.Protobuf.WellKnownTypes.Timestamp EntitlementsExpiresAt {
      get { return entitlementsExpiresAt_; }
      set {
        entitlementsExpiresAt_ = value;
      }
    }

    /// <summary>Field number for the "db_state" field.</summary>
    public const int DbStateFieldNumber = 8;
    /// <summary>
    /// Defaults to Unspecified, and only other values are written. Values read from the wire are
    /// cast without a range check, so an unrecognised number is kept as that integer.
    /// </summary>
    private global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.DbState dbState_ = global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.DbState.Unspecified;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.DbState DbState {
      get { return dbState_; }
      set {
        dbState_ = value;
      }
    }

    /// <summary>Field number for the "db_detail" field.</summary>
    public const int DbDetailFieldNumber = 9;
    /// <summary>
    /// Like the version strings, this defaults to "" and rejects null in the setter.
    /// </summary>
    private string dbDetail_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string DbDetail {
      get { return dbDetail_; }
      set {
        dbDetail_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "occurred_at" field.</summary>
    public const int OccurredAtFieldNumber = 10;
    /// <summary>
    /// Follows the same null-means-absent rule as EntitlementsExpiresAt.
    /// </summary>
    private global::Google.Protobuf.WellKnownTypes.Timestamp occurredAt_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Google.Protobuf.WellKnownTypes.Timestamp OccurredAt {
      get { return occurredAt_; }
      set {
        occurredAt_ = value;
      }
    }

    /// <summary>Field number for the "entitlements_source" field.</summary>
    public const int EntitlementsSourceFieldNumber = 11;
    /// <summary>
    /// Defaults to Unspecified; any other value, including an integer with no named member, is
    /// written as its number.
    /// </summary>
    private global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.EntitlementsSource entitlementsSource_ = global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.EntitlementsSource.Unspecified;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.EntitlementsSource EntitlementsSource {
      get { return entitlementsSource_; }
      set {
        entitlementsSource_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      // Any object that is not an AgentStatus becomes null through the as cast, and so compares
      // unequal.
      return Equals(other as AgentStatus);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(AgentStatus other) {
      // Null is never equal; the same reference is equal without any field comparison.
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      if (CoreEnabled != other.CoreEnabled) return false;
      if (UpdateOk != other.UpdateOk) return false;
      if (AgentVersion != other.AgentVersion) return false;
      if (RequiredVersion != other.RequiredVersion) return false;
      if (AuthOk != other.AuthOk) return false;
      if (EntitlementsOk != other.EntitlementsOk) return false;
      // object.Equals treats two null Timestamps as equal and a null versus a set Timestamp as
      // unequal, then compares their values.
      if (!object.Equals(EntitlementsExpiresAt, other.EntitlementsExpiresAt)) return false;
      if (DbState != other.DbState) return false;
      if (DbDetail != other.DbDetail) return false;
      if (!object.Equals(OccurredAt, other.OccurredAt)) return false;
      if (EntitlementsSource != other.EntitlementsSource) return false;
      // Unknown fields take part, so two messages with the same known fields but different extra
      // data are unequal.
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      // Starts at 1 and XORs in the hash of each non-default field. Skipping defaults means an
      // explicitly default field and an unset field hash alike, which matches Equals. For example,
      // with only CoreEnabled set to true, the hash is 1 ^ true.GetHashCode().
      int hash = 1;
      if (CoreEnabled != false) hash ^= CoreEnabled.GetHashCode();
      if (UpdateOk != false) hash ^= UpdateOk.GetHashCode();
      if (AgentVersion.Length != 0) hash ^= AgentVersion.GetHashCode();
      if (RequiredVersion.Length != 0) hash ^= RequiredVersion.GetHashCode();
      if (AuthOk != false) hash ^= AuthOk.GetHashCode();
      if (EntitlementsOk != false) hash ^= EntitlementsOk.GetHashCode();
      if (entitlementsExpiresAt_ != null) hash ^= EntitlementsExpiresAt.GetHashCode();
      if (DbState != global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.DbState.Unspecified) hash ^= DbState.GetHashCode();
      if (DbDetail.Length != 0) hash ^= DbDetail.GetHashCode();
      if (occurredAt_ != null) hash ^= OccurredAt.GetHashCode();
      if (EntitlementsSource != global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.EntitlementsSource.Unspecified) hash ^= EntitlementsSource.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      // Gives the diagnostic JSON form of the message, which the DebuggerDisplay attribute above
      // also uses.
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      // WriteRawMessage passes control to InternalWriteTo below, so the field layout is defined in
      // one place.
      output.WriteRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Each raw tag is the field number shifted left by 3, OR the wire type. For example,
      // CoreEnabled is field 1 as a varint, so 1<<3|0 = 8; AgentVersion is field 3,
      // length-delimited, so 3<<3|2 = 26; EntitlementsSource is field 11 as a varint, so 11<<3|0 =
      // 88. Fields are written in ascending number order.
      if (CoreEnabled != false) {
        output.WriteRawTag(8);
        output.WriteBool(CoreEnabled);
      }
      if (UpdateOk != false) {
        output.WriteRawTag(16);
        output.WriteBool(UpdateOk);
      }
      if (AgentVersion.Length != 0) {
        output.WriteRawTag(26);
        output.WriteString(AgentVersion);
      }
      if (RequiredVersion.Length != 0) {
        output.WriteRawTag(34);
        output.WriteString(RequiredVersion);
      }
      if (AuthOk != false) {
        output.WriteRawTag(40);
        output.WriteBool(AuthOk);
      }
      if (EntitlementsOk != false) {
        output.WriteRawTag(48);
        output.WriteBool(EntitlementsOk);
      }
      // Presence is tested on the backing field, so a set Timestamp is written as a
      // length-delimited nested message under tag 58 (7<<3|2).
      if (entitlementsExpiresAt_ != null) {
        output.WriteRawTag(58);
        output.WriteMessage(EntitlementsExpiresAt);
      }
      // The enum is written as its integer value under tag 64 (8<<3|0); Unspecified is skipped.
      if (DbState != global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.DbState.Unspecified) {
        output.WriteRawTag(64);
        output.WriteEnum((int) DbState);
      }
      if (DbDetail.Length != 0) {
        output.WriteRawTag(74);
        output.WriteString(DbDetail);
      }
      if (occurredAt_ != null) {
        output.WriteRawTag(82);
        output.WriteMessage(OccurredAt);
      }
      if (EntitlementsSource != global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.EntitlementsSource.Unspecified) {
        output.WriteRawTag(88);
        output.WriteEnum((int) EntitlementsSource);
      }
      // Unknown fields are written last, after all known fields.
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      // Must produce the exact byte count that InternalWriteTo writes. All field numbers are 15 or
      // below, so every tag fits in 1 byte.
      int size = 0;
      if (CoreEnabled != false) {
        // A bool field costs 1 tag byte plus 1 varint byte.
        size += 1 + 1;
      }
      if (UpdateOk != false) {
        size += 1 + 1;
      }
      if (AgentVersion.Length != 0) {
        // ComputeStringSize counts the length prefix and the UTF-8 bytes. For example,
        // AgentVersion "1.2.3" costs 1 tag byte, plus 1 length byte, plus 5 bytes, for 7 bytes in
        // total.
        size += 1 + pb::CodedOutputStream.ComputeStringSize(AgentVersion);
      }
      if (RequiredVersion.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(RequiredVersion);
      }
      if (AuthOk != false) {
        size += 1 + 1;
      }
      if (EntitlementsOk != false) {
        size += 1 + 1;
      }
      if (entitlementsExpiresAt_ != null) {
        // ComputeMessageSize adds the nested message size and its length prefix; the leading 1 is
        // the tag byte.
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(EntitlementsExpiresAt);
      }
      if (DbState != global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.DbState.Unspecified) {
        // ComputeEnumSize sizes the integer value as a varint.
        size += 1 + pb::CodedOutputStream.ComputeEnumSize((int) DbState);
      }
      if (DbDetail.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(DbDetail);
      }
      if (occurredAt_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(OccurredAt);
      }
      if (EntitlementsSource != global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.EntitlementsSource.Unspecified) {
        size += 1 + pb::CodedOutputStream.ComputeEnumSize((int) EntitlementsSource);
      }
      if (_unknownFields != null) {
        // Unknown fields add their own tags and payloads, which are not fixed at 1 byte.
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(AgentStatus other) {
      // Merging null does nothing.
      if (other == null) {
        return;
      }
      // Only non-default values in other overwrite this message, so a default in other never
      // clears a value already set here. For example, if this.CoreEnabled is true and
      // other.CoreEnabled is false, the result stays true.
      if (other.CoreEnabled != false) {
        CoreEnabled = other.CoreEnabled;
      }
      if (other.UpdateOk != false) {
        UpdateOk = other.UpdateOk;
      }
      if (other.AgentVersion.Length != 0) {
        AgentVersion = other.AgentVersion;
      }
      if (other.RequiredVersion.Length != 0) {
        RequiredVersion = other.RequiredVersion;
      }
      if (other.AuthOk != false) {
        AuthOk = other.AuthOk;
      }
      if (other.EntitlementsOk != false) {
        EntitlementsOk = other.EntitlementsOk;
      }
      // Timestamps merge field by field instead of being replaced. An empty Timestamp is created
      // first when this message has none, so the values are copied rather than the other message's
      // object being shared.
      if (other.entitlementsExpiresAt_ != null) {
        if (entitlementsExpiresAt_ == null) {
          EntitlementsExpiresAt = new global::Google.Protobuf.WellKnownTypes.Timestamp();
        }
        EntitlementsExpiresAt.MergeFrom(other.EntitlementsExpiresAt);
      }
      if (other.DbState != global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.DbState.Unspecified) {
        DbState = other.DbState;
      }
      if (other.DbDetail.Length != 0) {
        DbDetail = other.DbDetail;
      }
      if (other.occurredAt_ != null) {
        if (occurredAt_ == null) {
          OccurredAt = new global::Google.Protobuf.WellKnownTypes.Timestamp();
        }
        OccurredAt.MergeFrom(other.OccurredAt);
      }
      if (other.EntitlementsSource != global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.EntitlementsSource.Unspecified) {
        EntitlementsSource = other.EntitlementsSource;
      }
      // Unknown fields from both messages are combined, keeping this message's own fields.
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      // ReadRawMessage passes control to InternalMergeFrom, which merges into the existing
      // contents rather than clearing them first.
      input.ReadRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      // ReadTag returns 0 at the end of input, which ends the loop; a tag with wire type 4 (end
      // group) also stops parsing.
      while ((tag = input.ReadTag()) != 0)
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      } else {
      // The switch matches the full tag, including the wire type. A known field number sent with
      // an unexpected wire type (for example, field 1 as tag 10) lands in unknown fields instead
      // of in CoreEnabled.
      switch(tag) {
          default:
            // Tags not handled here are stored in _unknownFields, so they are written out again
            // later instead of being lost.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 8: {
            // When a scalar field appears more than once, the last value read wins.
            CoreEnabled = input.ReadBool();
            break;
          }
          case 16: {
            UpdateOk = input.ReadBool();
            break;
          }
          case 26: {
            AgentVersion = input.ReadString();
            break;
          }
          case 34: {
            RequiredVersion = input.ReadString();
            break;
          }
          case 40: {
            AuthOk = input.ReadBool();
            break;
          }
          case 48: {
            EntitlementsOk = input.ReadBool();
            break;
          }
          case 58: {
            // The existing Timestamp is reused, so a repeated field 7 merges into the one already
            // read instead of replacing it.
            if (entitlementsExpiresAt_ == null) {
              EntitlementsExpiresAt = new global::Google.Protobuf.WellKnownTypes.Timestamp();
            }
            input.ReadMessage(EntitlementsExpiresAt);
            break;
          }
          case 64: {
            // The cast accepts any integer, so an enum number this code does not name is kept as
            // that value and written back unchanged.
            DbState = (global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.DbState) input.ReadEnum();
            break;
          }
          case 74: {
            DbDetail = input.ReadString();
            break;
          }
          case 82: {
            // The same reuse-and-merge rule as field 7 applies to field 10.
            if (occurredAt_ == null) {
              OccurredAt = new global::Google.Protobuf.WellKnownTypes.Timestamp();
            }
            input.ReadMessage(OccurredAt);
            break;
          }
          case 88: {
            // Like DbState, this cast keeps unrecognised enum numbers as they are.
            EntitlementsSource = (global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.EntitlementsSource) input.ReadEnum();
            break;
          }
        }
      }
    }
  }

#endregion
}

#endregion Designer generated code
