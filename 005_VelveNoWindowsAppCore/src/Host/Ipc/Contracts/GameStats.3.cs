#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace VelveNo.WindowsApp.Core.Host.Ipc.Contracts {

    #region Messages

    /// <summary>
    /// Message with fields 1 to 4: id uses implicit presence and counts as absent when empty, fight
    /// has explicit presence through a bit, and tape and window are nested messages that are absent
    /// when null.
    /// </summary>
    [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
    public sealed class CoachReviewExampleDto : pb::IMessage<CoachReviewExampleDto>
        , pb::IBufferMessage {
        /// <summary>
        /// A single shared parser whose factory lambda builds a fresh empty instance for each
        /// parse, so parsed messages never share state.
        /// </summary>
        private static readonly pb::MessageParser<CoachReviewExampleDto> _parser = new pb::MessageParser<CoachReviewExampleDto>(() => new CoachReviewExampleDto());
        /// <summary>
        /// Stays null until InternalMergeFrom meets a tag it does not handle. Equals, GetHashCode,
        /// CalculateSize and InternalWriteTo all include it, so unrecognised data survives a read
        /// and write round trip.
        /// </summary>
        private pb::UnknownFieldSet _unknownFields;
        /// <summary>
        /// Only bit value 1 is used here, and it records whether Fight was assigned.
        /// </summary>
        private int _hasBits0;
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public static pb::MessageParser<CoachReviewExampleDto> Parser { get { return _parser; } }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public static pbr::MessageDescriptor Descriptor {
            // Looked up by position 50 in the descriptor's message list, so this index must match
            // where this type sits in that list, or reflection and JSON formatting will describe
            // the wrong message.
            get { return global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.GamestatsReflection.Descriptor.MessageTypes[50]; }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        pbr::MessageDescriptor pb::IMessage.Descriptor {
            get { return Descriptor; }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public CoachReviewExampleDto() {
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public CoachReviewExampleDto(CoachReviewExampleDto other) : this() {
            // The presence bits are copied together with the raw values, so the clone gives the
            // same HasFight answer as the source.
            _hasBits0 = other._hasBits0;
            id_ = other.id_;
            fight_ = other.fight_;
            // Nested messages are deep cloned, so later edits to the clone's Tape or Window leave
            // the source untouched. Strings are immutable, so sharing id_ is enough.
            tape_ = other.tape_ != null ? other.tape_.Clone() : null;
            window_ = other.window_ != null ? other.window_.Clone() : null;
            _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public CoachReviewExampleDto Clone() {
            return new CoachReviewExampleDto(this);
        }

        /// <summary>Field number for the "id" field.</summary>
        public const int IdFieldNumber = 1;
        /// <summary>
        /// Starts as "" and can never become null, because the setter rejects null. Other methods
        /// can therefore read Id.Length without a null check, and an empty Id is treated as not
        /// present.
        /// </summary>
        private string id_ = "";
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string Id {
            get { return id_; }
            set {
                // Assigning null throws ArgumentNullException. To clear the id, assign "" instead,
                // which also stops the field from being serialized.
                id_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
            }
        }

        /// <summary>Field number for the "fight" field.</summary>
        public const int FightFieldNumber = 2;
        private readonly static int FightDefaultValue = 0;

        private int fight_;
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public int Fight {
            // The getter masks the raw field with the presence bit. After Fight = 5 and then
            // ClearFight(), fight_ still holds 5 but the getter returns 0.
            get { if ((_hasBits0 & 1) != 0) { return fight_; } else { return FightDefaultValue; } }
            set {
                // Any assignment sets the bit, including 0. Fight = 0 is therefore written to the
                // wire as tag 16 followed by a single zero byte, whereas an unset Fight writes
                // nothing.
                _hasBits0 |= 1;
                fight_ = value;
            }
        }
        /// <summary>Gets whether the "fight" field is set</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool HasFight {
            get { return (_hasBits0 & 1) != 0; }
        }
        /// <summary>Clears the value of the "fight" field</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void ClearFight() {
            // Clears only the presence bit and leaves fight_ untouched, because the getter ignores
            // fight_ whenever the bit is clear.
            _hasBits0 &= ~1;
        }

        /// <summary>Field number for the "tape" field.</summary>
        public const int TapeFieldNumber = 3;

        /// <summary>
        /// Presence is the reference itself: null means absent, so this field needs no bit.
        /// </summary>
        private global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.CoachReviewTapeDto tape_;
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.CoachReviewTapeDto Tape {
            get { return tape_; }
            set {
                // The setter accepts null without a check, and assigning null is how the nested
                // message is removed.
                tape_ = value;
            }
        }

        /// <summary>Field number for the "window" field.</summary>
        public const int WindowFieldNumber = 4;

        private global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.CoachReviewWindowDto window_;
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.CoachReviewWindowDto Window {
            get { return window_; }
            set {
                window_ = value;
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override bool Equals(object other) {
            // The as cast turns an object of any other type into null, and the typed overload then
            // returns false for it.
            return Equals(other as CoachReviewExampleDto);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool Equals(CoachReviewExampleDto other) {
            if (ReferenceEquals(other, null)) {
                return false;
            }
            if (ReferenceEquals(other, this)) {
                return true;
            }
            // Comparison goes through the getters, so a message with Fight unset and one with
            // Fight explicitly set to 0 compare equal, even though only the second writes field 2.
            if (Id != other.Id) return false;
            if (Fight != other.Fight) return false;
            // object.Equals treats two nulls as equal and otherwise calls the nested message's
            // Equals, so the comparison is deep.
            if (!object.Equals(Tape, other.Tape)) return false;
            if (!object.Equals(Window, other.Window)) return false;
            // Unknown fields count too, so two messages that differ only in unrecognised data are
            // not equal.
            return Equals(_unknownFields, other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override int GetHashCode() {
            // Starts from 1 and XORs in each field that would be serialized, following the same
            // presence tests as InternalWriteTo.
            int hash = 1;
            if (Id.Length != 0) hash ^= Id.GetHashCode();
            if (HasFight) hash ^= Fight.GetHashCode();
            if (tape_ != null) hash ^= Tape.GetHashCode();
            if (window_ != null) hash ^= Window.GetHashCode();
            if (_unknownFields != null) {
                hash ^= _unknownFields.GetHashCode();
            }
            return hash;
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override string ToString() {
            // Renders the message as JSON for debugging, which is also what DebuggerDisplay shows.
            return pb::JsonFormatter.ToDiagnosticString(this);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void WriteTo(pb::CodedOutputStream output) {
            // WriteRawMessage calls back into InternalWriteTo below, so that method holds the
            // actual encoding.
            output.WriteRawMessage(this);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
            // Fields are written in ascending field-number order. Each tag byte is (field number
            // << 3) | wire type, so 10 means field 1 with wire type 2, a length-delimited string.
            if (Id.Length != 0) {
                output.WriteRawTag(10);
                output.WriteString(Id);
            }
            if (HasFight) {
                // 16 means field 2 with wire type 0, a varint.
                output.WriteRawTag(16);
                // Varint length depends on the value. For example, 300 takes two bytes (0xAC
                // 0x02), so the field costs 3 bytes including its tag.
                output.WriteInt32(Fight);
            }
            if (tape_ != null) {
                // 26 means field 3, length-delimited. WriteMessage writes the nested message's
                // size first and then its body.
                output.WriteRawTag(26);
                output.WriteMessage(Tape);
            }
            if (window_ != null) {
                // 34 means field 4, length-delimited, encoded the same way as tape.
                output.WriteRawTag(34);
                output.WriteMessage(Window);
            }
            if (_unknownFields != null) {
                // Unknown fields are emitted after all known fields, in the form they were read.
                _unknownFields.WriteTo(ref output);
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public int CalculateSize() {
            // Must match InternalWriteTo byte for byte, because the length prefixes of enclosing
            // messages rely on this count. Every field number here is below 16, so each tag costs
            // exactly one byte.
            int size = 0;
            if (Id.Length != 0) {
                // ComputeStringSize includes the length prefix. For example, Id "abc" gives 1 tag
                // + 1 length + 3 data = 5 bytes.
                size += 1 + pb::CodedOutputStream.ComputeStringSize(Id);
            }
            if (HasFight) {
                // A negative int32 is encoded as a 10-byte varint, so Fight = -1 adds 11 bytes.
                size += 1 + pb::CodedOutputStream.ComputeInt32Size(Fight);
            }
            if (tape_ != null) {
                // ComputeMessageSize counts the nested message's own size plus its varint length
                // prefix.
                size += 1 + pb::CodedOutputStream.ComputeMessageSize(Tape);
            }
            if (window_ != null) {
                size += 1 + pb::CodedOutputStream.ComputeMessageSize(Window);
            }
            if (_unknownFields != null) {
                size += _unknownFields.CalculateSize();
            }
            return size;
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void MergeFrom(CoachReviewExampleDto other) {
            // Merging from null does nothing rather than throwing.
            if (other == null) {
                return;
            }
            // An empty Id in the source never overwrites a non-empty one here, because empty
            // counts as absent.
            if (other.Id.Length != 0) {
                Id = other.Id;
            }
            // Copies only when the source has Fight set. Going through the setter also sets the
            // presence bit on this message.
            if (other.HasFight) {
                Fight = other.Fight;
            }
            if (other.tape_ != null) {
                // An existing Tape is kept and the source's fields are merged into it, rather than
                // being replaced. A fresh instance is created first only when this side has none.
                if (tape_ == null) {
                    Tape = new global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.CoachReviewTapeDto();
                }
                Tape.MergeFrom(other.Tape);
            }
            if (other.window_ != null) {
                if (window_ == null) {
                    Window = new global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.CoachReviewWindowDto();
                }
                Window.MergeFrom(other.Window);
            }
            // Unknown fields from the source are added to this message's set rather than replacing
            // it.
            _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void MergeFrom(pb::CodedInputStream input) {
            // Merges into the current contents instead of resetting them. Fields absent from the
            // input keep their existing values.
            input.ReadRawMessage(this);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
            uint tag;
            // ReadTag returns 0 at the end of the input or the current length limit, which ends
            // the loop.
            while ((tag = input.ReadTag()) != 0) {
                // The low three bits of a tag are the wire type, and wire type 4 marks the end of
                // a group.
                if ((tag & 7) == 4) {
                    // Abort on any end group tag.
                    return;
                }
                switch(tag) {
                    default:
                        // Any tag not listed below ends up here, including a known field number
                        // sent with a different wire type. For example, tag 17 (field 2 as a
                        // 64-bit value) is kept as unknown, and Fight is not changed.
                        _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                        break;
                    case 10: {
                        // If the same scalar field appears more than once, the last value read
                        // wins.
                        Id = input.ReadString();
                        break;
                    }
                    case 16: {
                        Fight = input.ReadInt32();
                        break;
                    }
                    case 26: {
                        // Repeated occurrences of field 3 are merged into one Tape instance rather
                        // than replacing it.
                        if (tape_ == null) {
                            Tape = new global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.CoachReviewTapeDto();
                        }
                        input.ReadMessage(Tape);
                        break;
                    }
                    case 34: {
                        if (window_ == null) {
                            Window = new global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.CoachReviewWindowDto();
                        }
                        input.ReadMessage(Window);
                        break;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Message with fields 1 to 6 that uses three presence styles: type and value count as absent
    /// when they hold their default, basis and unit are absent when null, and pct is tracked by a
    /// bit.
    /// </summary>
    [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
    public sealed class CoachReviewMatchLineDto : pb::IMessage<CoachReviewMatchLineDto>
        , pb::IBufferMessage {
        private static readonly pb::MessageParser<CoachReviewMatchLineDto> _parser = new pb::MessageParser<CoachReviewMatchLineDto>(() => new CoachReviewMatchLineDto());
        private pb::UnknownFieldSet _unknownFields;
        /// <summary>
        /// Only bit value 1 is used here, and it records whether Pct was assigned.
        /// </summary>
        private int _hasBits0;
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public static pb::MessageParser<CoachReviewMatchLineDto> Parser { get { return _parser; } }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public static pbr::MessageDescriptor Descriptor {
            // Position 51 in the same descriptor list, which must agree with this type's place
            // there.
            get { return global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.GamestatsReflection.Descriptor.MessageTypes[51]; }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        pbr::MessageDescriptor pb::IMessage.Descriptor {
            get { return Descriptor; }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public CoachReviewMatchLineDto() {
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public CoachReviewMatchLineDto(CoachReviewMatchLineDto other) : this() {
            _hasBits0 = other._hasBits0;
            type_ = other.type_;
            value_ = other.value_;
            basis_ = other.basis_;
            // Usual is deep cloned. basis_ and unit_ are copied as references, null included, so
            // the clone keeps the same HasBasis and HasUnit answers.
            usual_ = other.usual_ != null ? other.usual_.Clone() : null;
            unit_ = other.unit_;
            pct_ = other.pct_;
            _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public CoachReviewMatchLineDto Clone() {
            return new CoachReviewMatchLineDto(this);
        }

        /// <summary>Field number for the "type" field.</summary>
        public const int TypeFieldNumber = 1;

        /// <summary>
        /// Never null because the setter rejects null. An empty Type is neither written nor merged.
        /// </summary>
        private string type_ = "";
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string Type {
            get { return type_; }
            set {
                type_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
            }
        }

        /// <summary>Field number for the "value" field.</summary>
        public const int ValueFieldNumber = 2;

        /// <summary>
        /// This field has no presence tracking, so 0 and unset cannot be told apart, and only
        /// non-zero values are written.
        /// </summary>
        private double value_;
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public double Value {
            get { return value_; }
            set {
                value_ = value;
            }
        }

        /// <summary>Field number for the "basis" field.</summary>
        public const int BasisFieldNumber = 3;
        private readonly static string BasisDefaultValue = "";

        /// <summary>
        /// Null means unset, so presence needs no bit. Any non-null string, even "", counts as set.
        /// </summary>
        private string basis_;
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string Basis {
            // The getter turns null into "", so reading Basis cannot tell unset from empty. Use
            // HasBasis for that.
            get { return basis_ ?? BasisDefaultValue; }
            set {
                // Assigning "" marks the field present, and it is then written as tag 26 plus a
                // zero length byte, 2 bytes in total.
                basis_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
            }
        }
        /// <summary>Gets whether the "basis" field is set</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool HasBasis {
            get { return basis_ != null; }
        }
        /// <summary>Clears the value of the "basis" field</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void ClearBasis() {
            basis_ = null;
        }

        /// <summary>Field number for the "usual" field.</summary>
        public const int UsualFieldNumber = 4;
        private global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.CoachReviewUsualDto usual_;
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.CoachReviewUsualDto Usual {
            get { return usual_; }
            set {
                usual_ = value;
            }
        }

        /// <summary>Field number for the "unit" field.</summary>
        public const int UnitFieldNumber = 5;
        private readonly static string UnitDefaultValue = "";

        /// <summary>
        /// Follows the same null-means-unset pattern as basis_, with HasUnit and ClearUnit working
        /// on the reference.
        /// </summary>
        private string unit_;
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string Unit {
            get { return unit_ ?? UnitDefaultValue; }
            set {
                unit_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
            }
        }
        /// <summary>Gets whether the "unit" field is set</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool HasUnit {
            get { return unit_ != null; }
        }
        /// <summary>Clears the value of the "unit" field</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void ClearUnit() {
            unit_ = null;
        }

        /// <summary>Field number for the "pct" field.</summary>
        public const int PctFieldNumber = 6;
        private readonly static double PctDefaultValue = 0D;

        private double pct_;
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public double Pct {
            // When the bit is clear the getter returns 0 regardless of what pct_ holds, so
            // ClearPct only needs to clear the bit.
            get { if ((_hasBits0 & 1) != 0) { return pct_; } else { return PctDefaultValue; } }
            set {
                // Any assignment sets the bit, so Pct = 0 is still written as 9 bytes.
                _hasBits0 |= 1;
                pct_ = value;
            }
        }
        /// <summary>Gets whether the "pct" field is set</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool HasPct {
            get { return (_hasBits0 & 1) != 0; }
        }
        /// <summary>Clears the value of the "pct" field</summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void ClearPct() {
            _hasBits0 &= ~1;
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override bool Equals(object other) {
            return Equals(other as CoachReviewMatchLineDto);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool Equals(CoachReviewMatchLineDto other) {
            if (ReferenceEquals(other, null)) {
                return false;
            }
            if (ReferenceEquals(other, this)) {
                return true;
            }
            if (Type != other.Type) return false;
            // The bitwise comparer compares the raw 64-bit patterns. Two NaN values with the same
            // bits are equal, while 0.0 and -0.0 are not.
            if (!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(Value, other.Value)) return false;
            // Compared through the getter, so an unset Basis equals one explicitly set to "".
            if (Basis != other.Basis) return false;
            if (!object.Equals(Usual, other.Usual)) return false;
            if (Unit != other.Unit) return false;
            if (!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(Pct, other.Pct)) return false;
            return Equals(_unknownFields, other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override int GetHashCode() {
            int hash = 1;
            if (Type.Length != 0) hash ^= Type.GetHashCode();
            // -0.0 == 0D is true, so a negative-zero Value leaves the hash unchanged, just like 0.
            if (Value != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(Value);
            if (HasBasis) hash ^= Basis.GetHashCode();
            if (usual_ != null) hash ^= Usual.GetHashCode();
            if (HasUnit) hash ^= Unit.GetHashCode();
            if (HasPct) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(Pct);
            if (_unknownFields != null) {
                hash ^= _unknownFields.GetHashCode();
            }
            return hash;
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override string ToString() {
            return pb::JsonFormatter.ToDiagnosticString(this);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void WriteTo(pb::CodedOutputStream output) {
            output.WriteRawMessage(this);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
            if (Type.Length != 0) {
                output.WriteRawTag(10);
                output.WriteString(Type);
            }
            // -0.0 == 0D holds, so a negative-zero Value is not written and reads back as +0.0,
            // while NaN is not equal to 0 and is written.
            if (Value != 0D) {
                // 17 means field 2 with wire type 1, a fixed 64-bit value, which WriteDouble emits
                // as 8 little-endian bytes.
                output.WriteRawTag(17);
                output.WriteDouble(Value);
            }
            if (HasBasis) {
                // 26 means field 3, length-delimited. An empty string is still written when
                // HasBasis is true.
                output.WriteRawTag(26);
                output.WriteString(Basis);
            }
            if (usual_ != null) {
                output.WriteRawTag(34);
                output.WriteMessage(Usual);
            }
            if (HasUnit) {
                // 42 means field 5, length-delimited.
                output.WriteRawTag(42);
                output.WriteString(Unit);
            }
            if (HasPct) {
                // 49 means field 6 with wire type 1. It is written whenever HasPct is true, even
                // when the value is 0.
                output.WriteRawTag(49);
                output.WriteDouble(Pct);
            }
            if (_unknownFields != null) {
                _unknownFields.WriteTo(ref output);
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public int CalculateSize() {
            int size = 0;
            if (Type.Length != 0) {
                size += 1 + pb::CodedOutputStream.ComputeStringSize(Type);
            }
            if (Value != 0D) {
                // A double always takes 8 bytes, so the field costs a fixed 1 tag byte + 8.
                size += 1 + 8;
            }
            if (HasBasis) {
                size += 1 + pb::CodedOutputStream.ComputeStringSize(Basis);
            }
            if (usual_ != null) {
                size += 1 + pb::CodedOutputStream.ComputeMessageSize(Usual);
            }
            if (HasUnit) {
                size += 1 + pb::CodedOutputStream.ComputeStringSize(Unit);
            }
            if (HasPct) {
                size += 1 + 8;
            }
            if (_unknownFields != null) {
                size += _unknownFields.CalculateSize();
            }
            return size;
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void MergeFrom(CoachReviewMatchLineDto other) {
            if (other == null) {
                return;
            }
            if (other.Type.Length != 0) {
                Type = other.Type;
            }
            // A zero Value in the source is skipped, so merging can never reset a non-zero Value
            // back to 0.
            if (other.Value != 0D) {
                Value = other.Value;
            }
            if (other.HasBasis) {
                // Copies whenever the source has basis set, so a present empty string overwrites a
                // non-empty Basis here.
                Basis = other.Basis;
            }
            if (other.usual_ != null) {
                if (usual_ == null) {
                    Usual = new global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.CoachReviewUsualDto();
                }
                Usual.MergeFrom(other.Usual);
            }
            if (other.HasUnit) {
                Unit = other.Unit;
            }
            if (other.HasPct) {
                // Copies whenever the source has the bit set, so an explicit 0 in the source
                // overwrites a non-zero Pct here.
                Pct = other.Pct;
            }
            _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void MergeFrom(pb::CodedInputStream input) {
            input.ReadRawMessage(this);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
            uint tag;
            while ((tag = input.ReadTag()) != 0) {
                // Wire type 4 ends a group, so parsing stops here and leaves the remaining bytes
                // to the caller.
                if ((tag & 7) == 4) {
                    return;
                }
                switch(tag) {
                    default:
                        _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                        break;
                    case 10: {
                        Type = input.ReadString();
                        break;
                    }
                    // Value is accepted only as wire type 1. The same field number sent with
                    // another wire type falls to the default branch.
                    case 17: {
                        Value = input.ReadDouble();
                        break;
                    }
                    case 26: {
                        Basis = input.ReadString();
                        break;
                    }
                    case 34: {
                        // Repeated occurrences of field 4 are merged into a single Usual instance.
                        if (usual_ == null) {
                            Usual = new global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.CoachReviewUsualDto();
                        }
                        input.ReadMessage(Usual);
                        break;
                    }
                    case 42: {
                        Unit = input.ReadString();
                        break;
                    }
                    case 49: {
                        // Reading sets the presence bit through the setter, so a 0 read from the
                        // input still reports HasPct as true.
                        Pct = input.ReadDouble();
                        break;
                    }
                }
            }
        }
    }
    #endregion

}
#endregion Designer generated code
