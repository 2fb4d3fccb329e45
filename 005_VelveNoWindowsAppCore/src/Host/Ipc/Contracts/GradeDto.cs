/*
 * Holds a grade as five string fields and converts it to and from the protobuf binary format:
 * letter, an optional verdict text, a repeated list of verdict basis entries, a grade version and
 * an optional disclosure. Writing goes through WriteTo into InternalWriteTo, which emits fields in
 * field-number order. It skips an empty letter or version, and skips an optional field that was
 * never set. CalculateSize applies the same skip conditions so that the computed length matches
 * the bytes written. Parsing goes through MergeFrom into InternalMergeFrom, which dispatches on
 * each tag. Tags this type does not recognise are kept in _unknownFields, which is written back
 * out, compared and cloned along with the known fields.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace VelveNo.WindowsApp.Core.Host.Ipc.Contracts {
#region Messages
[global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
public sealed class GradeDto : pb::IMessage<GradeDto>
    , pb::IBufferMessage
{
    /// <summary>
    /// Shared parser whose factory creates an empty instance, which parsing then fills through
    /// MergeFrom.
    /// </summary>
    private static readonly pb::MessageParser<GradeDto> _parser = new pb::MessageParser<GradeDto>(() => new GradeDto());
    /// <summary>
    /// Stays null until an unrecognised tag is read, so a message without foreign data carries no
    /// extra allocation.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<GradeDto> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
        // Looks the descriptor up by position, so this index must stay in step with the order of
        // message types in GamestatsReflection's file descriptor.
        get { return global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.GamestatsReflection.Descriptor.MessageTypes[84]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
        get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public GradeDto() {
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public GradeDto(GradeDto other) : this() {
      letter_ = other.letter_;
      verdictText_ = other.verdictText_;
      // The list is cloned so the copy can be modified without affecting the original; the strings
      // are immutable and are simply assigned.
      verdictBasis_ = other.verdictBasis_.Clone();
      gradeVersion_ = other.gradeVersion_;
      gradeDisclosure_ = other.gradeDisclosure_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public GradeDto Clone() {
      return new GradeDto(this);
    }

    /// <summary>Field number for the "letter" field.</summary>
    public const int LetterFieldNumber = 1;
    /// <summary>
    /// Has no presence tracking: "" counts as unset, and an empty letter is neither written nor
    /// merged.
    /// </summary>
    private string letter_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string Letter {
      get { return letter_; }
      set {
        // CheckNotNull throws ArgumentNullException on null, so the field is never null and the
        // other members can read Length without checks.
        letter_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "verdict_text" field.</summary>
    public const int VerdictTextFieldNumber = 2;
    private readonly static string VerdictTextDefaultValue = "";

    /// <summary>
    /// Null means the field is not set. The getter still returns "", and HasVerdictText is what
    /// tells an explicit "" apart from an absent value.
    /// </summary>
    private string verdictText_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string VerdictText {
      get { return verdictText_ ?? VerdictTextDefaultValue; }
      set {
        verdictText_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }
    /// <summary>Gets whether the "verdict_text" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasVerdictText {
      get { return verdictText_ != null; }
    }
    /// <summary>Clears the value of the "verdict_text" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearVerdictText() {
      verdictText_ = null;
    }

    /// <summary>Field number for the "verdict_basis" field.</summary>
    public const int VerdictBasisFieldNumber = 3;
    /// <summary>
    /// The tag is 26 because field 3 with wire type 2 (length-delimited) gives 3 &lt;&lt; 3 | 2 =
    /// 26.
    /// </summary>
    private static readonly pb::FieldCodec<string> _repeated_verdictBasis_codec
        = pb::FieldCodec.ForString(26);
    /// <summary>
    /// The field is readonly and has no setter, so callers change the list in place instead of
    /// replacing it.
    /// </summary>
    private readonly pbc::RepeatedField<string> verdictBasis_ = new pbc::RepeatedField<string>();
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public pbc::RepeatedField<string> VerdictBasis {
      get { return verdictBasis_; }
    }

    /// <summary>Field number for the "grade_version" field.</summary>
    public const int GradeVersionFieldNumber = 4;
    private string gradeVersion_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string GradeVersion {
      get { return gradeVersion_; }
      set {
        gradeVersion_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "grade_disclosure" field.</summary>
    public const int GradeDisclosureFieldNumber = 5;
    private readonly static string GradeDisclosureDefaultValue = "";

    /// <summary>
    /// Uses the same presence scheme as verdictText: null means unset and the getter falls back to
    /// "".
    /// </summary>
    private string gradeDisclosure_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string GradeDisclosure {
      get { return gradeDisclosure_ ?? GradeDisclosureDefaultValue; }
      set {
        gradeDisclosure_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }
    /// <summary>Gets whether the "grade_disclosure" field is set</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool HasGradeDisclosure {
      get { return gradeDisclosure_ != null; }
    }
    /// <summary>Clears the value of the "grade_disclosure" field</summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearGradeDisclosure() {
      gradeDisclosure_ = null;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      return Equals(other as GradeDto);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(GradeDto other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // Compares through the getters, so an optional field reads as "" whether it is unset or set
      // to "".
      if (Letter != other.Letter) return false;
      if (VerdictText != other.VerdictText) return false;
      // RepeatedField equality is element by element, in order, so two lists holding the same
      // strings in a different order are not equal.
      if(!verdictBasis_.Equals(other.verdictBasis_)) return false;
      if (GradeVersion != other.GradeVersion) return false;
      if (GradeDisclosure != other.GradeDisclosure) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      // Combines field hashes with XOR. Scalar fields contribute only when non-empty, and optional
      // fields contribute only when set.
      int hash = 1;
      if (Letter.Length != 0) hash ^= Letter.GetHashCode();
      if (HasVerdictText) hash ^= VerdictText.GetHashCode();
      hash ^= verdictBasis_.GetHashCode();
      if (GradeVersion.Length != 0) hash ^= GradeVersion.GetHashCode();
      if (HasGradeDisclosure) hash ^= GradeDisclosure.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      // Renders the message as diagnostic JSON; the DebuggerDisplay attribute on the class shows
      // this string.
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      // Goes through the buffer-based path, which ends in InternalWriteTo.
      output.WriteRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Tag 10 is field 1 with wire type 2 (1 << 3 | 2). The tags 18, 34 and 42 below follow the
      // same rule for fields 2, 4 and 5.
      if (Letter.Length != 0) {
        output.WriteRawTag(10);
        output.WriteString(Letter);
      }
      if (HasVerdictText) {
        output.WriteRawTag(18);
        output.WriteString(VerdictText);
      }
      // Writes one tag-26 record per element, and writes nothing when the list is empty.
      verdictBasis_.WriteTo(ref output, _repeated_verdictBasis_codec);
      if (GradeVersion.Length != 0) {
        output.WriteRawTag(34);
        output.WriteString(GradeVersion);
      }
      if (HasGradeDisclosure) {
        output.WriteRawTag(42);
        output.WriteString(GradeDisclosure);
      }
      // Unknown fields come after all known fields, so bytes that were read but not understood are
      // passed on unchanged.
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      // Each known field adds one byte for its tag, because all of these tags are below 128 and
      // fit in a single varint byte. ComputeStringSize adds the length prefix plus the UTF-8
      // bytes. For example, Letter "A" costs 1 + 1 + 1 = 3 bytes.
      int size = 0;
      if (Letter.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(Letter);
      }
      if (HasVerdictText) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(VerdictText);
      }
      size += verdictBasis_.CalculateSize(_repeated_verdictBasis_codec);
      if (GradeVersion.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(GradeVersion);
      }
      if (HasGradeDisclosure) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(GradeDisclosure);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(GradeDto other) {
      // Merging from null leaves this instance unchanged.
      if (other == null) {
        return;
      }
      // A scalar field is copied only when it is non-empty, so an empty value in other cannot
      // clear this one. Optional fields are copied whenever they are set, even when their value is
      // "".
      if (other.Letter.Length != 0) {
        Letter = other.Letter;
      }
      if (other.HasVerdictText) {
        VerdictText = other.VerdictText;
      }
      // Entries are appended, not replaced: merging two messages that each hold ["x"] gives ["x",
      // "x"].
      verdictBasis_.Add(other.verdictBasis_);
      if (other.GradeVersion.Length != 0) {
        GradeVersion = other.GradeVersion;
      }
      if (other.HasGradeDisclosure) {
        GradeDisclosure = other.GradeDisclosure;
      }
      // Combines both unknown-field sets, and stays null when neither message has one.
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      // Parsed values merge into the current contents, so parsing into a non-empty instance
      // appends to VerdictBasis and overwrites only the fields that are present in the input.
      input.ReadRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.Runtime.CompilerServices.CompilerGenerated, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      // ReadTag returns 0 at the end of input, which ends the loop.
      while ((tag = input.ReadTag()) != 0) {
      // The low three bits of a tag hold the wire type, and type 4 marks the end of a group, so
      // parsing hands control back to the enclosing reader.
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }
      switch(tag) {
          default:
            // A known field number that arrives with an unexpected wire type, such as 8 (field 1
            // as a varint), also ends up here, among the unknown fields.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            // If a singular field appears more than once, each read overwrites the last, so the
            // final occurrence wins.
            Letter = input.ReadString();
            break;
          }
          case 18: {
            VerdictText = input.ReadString();
            break;
          }
          case 26: {
            // Each tag-26 record appends one more string to the list.
            verdictBasis_.AddEntriesFrom(ref input, _repeated_verdictBasis_codec);
            break;
          }
          case 34: {
            GradeVersion = input.ReadString();
            break;
          }
          case 42: {
            GradeDisclosure = input.ReadString();
            break;
          }
        }
      }
    }
}
#endregion
}
#endregion
