/*
 * Defines three protobuf messages for the settings IPC contract: a patch request that carries a
 * user id and a list of SettingsPatchOp entries, a patch response, and a response that carries
 * effective settings as one JSON string. The patch response reports success, clamped paths,
 * effective values, a reason and per-path errors. Each class serializes through IBufferMessage:
 * WriteTo hands off to InternalWriteTo, which skips default scalars, then writes repeated and map
 * fields, then any unknown fields it kept. CalculateSize applies the same skip rules, so the size
 * it returns matches the bytes written. InternalMergeFrom parses by switching on raw wire tags,
 * and equality, hashing, cloning and message merging follow proto3 rules, where empty strings and
 * false count as absent.
 */
using System;

namespace VelveNo.WindowsApp.Core.Host.Ipc.Contracts
{
    /// <summary>
    /// Request that applies a list of patch operations for one user; UserId starts as "" and Ops as
    /// an empty list, so neither is ever null.
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("{ToString(),nq}")]
    public sealed class UpdateSettingsPatchRequest : Google.Protobuf.IMessage<UpdateSettingsPatchRequest>, IEquatable<UpdateSettingsPatchRequest>, Google.Protobuf.IDeepCloneable<UpdateSettingsPatchRequest>, Google.Protobuf.IBufferMessage
    {
        /// <summary>
        /// Wire tags come from (field number &lt;&lt; 3) | wire type, so field 1 as a
        /// length-delimited string becomes tag 10 and field 2 becomes tag 18, matching the cases in
        /// InternalMergeFrom.
        /// </summary>
        public const int UserIdFieldNumber = 1;
        public const int OpsFieldNumber = 2;

        private static readonly Google.Protobuf.MessageParser<UpdateSettingsPatchRequest> _parser = new(() => new UpdateSettingsPatchRequest());
        /// <summary>
        /// Each op is written as its own length-delimited record under tag 18; a request with three
        /// ops emits tag 18 three times.
        /// </summary>
        private static readonly Google.Protobuf.FieldCodec<SettingsPatchOp> _repeated_ops_codec = Google.Protobuf.FieldCodec.ForMessage(18, SettingsPatchOp.Parser);

        /// <summary>
        /// Stays null until a tag outside the switch is parsed or merged in, which is why every use
        /// below checks for null first.
        /// </summary>
        private Google.Protobuf.UnknownFieldSet _unknownFields;
        private string userId_ = "";
        private readonly Google.Protobuf.Collections.RepeatedField<SettingsPatchOp> ops_ = new Google.Protobuf.Collections.RepeatedField<SettingsPatchOp>();

        public static Google.Protobuf.MessageParser<UpdateSettingsPatchRequest> Parser => _parser;
        /// <summary>
        /// Found by position in SettingsReflection's message list, so this class relies on sitting
        /// at index 4 there.
        /// </summary>
        public static Google.Protobuf.Reflection.MessageDescriptor Descriptor => SettingsReflection.Descriptor.MessageTypes[4];
        Google.Protobuf.Reflection.MessageDescriptor Google.Protobuf.IMessage.Descriptor => Descriptor;

        public UpdateSettingsPatchRequest()
        {
        }

        /// <summary>
        /// Deep copy: the op list and unknown fields are cloned, so changing the copy's Ops does
        /// not touch the source; the string can be shared because strings are immutable.
        /// </summary>
        public UpdateSettingsPatchRequest(UpdateSettingsPatchRequest other) : this()
        {
            userId_ = other.userId_;
            ops_ = other.ops_.Clone();
            _unknownFields = Google.Protobuf.UnknownFieldSet.Clone(other._unknownFields);
        }

        public string UserId
        {
            get { return userId_; }
            // CheckNotNull throws ArgumentNullException on null, which keeps the "" default
            // invariant that the Length checks below depend on.
            set { userId_ = Google.Protobuf.ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        /// <summary>
        /// Read-only: callers add or remove ops on this list in place and cannot replace the list
        /// itself.
        /// </summary>
        public Google.Protobuf.Collections.RepeatedField<SettingsPatchOp> Ops => ops_;

        public UpdateSettingsPatchRequest Clone() => new UpdateSettingsPatchRequest(this);

        public override bool Equals(object other) => Equals(other as UpdateSettingsPatchRequest);

        /// <summary>
        /// Ops are compared element by element, and unknown fields count too, so two requests that
        /// differ only in unrecognised data are not equal.
        /// </summary>
        public bool Equals(UpdateSettingsPatchRequest other)
        {
            if (ReferenceEquals(other, null)) return false;
            if (ReferenceEquals(other, this)) return true;
            if (UserId != other.UserId) return false;
            if (!ops_.Equals(other.ops_)) return false;
            return Equals(_unknownFields, other._unknownFields);
        }

        public override int GetHashCode()
        {
            int hash = 1;
            // An empty id is skipped; this stays consistent with Equals because two equal messages
            // have the same id either way.
            if (UserId.Length != 0) hash ^= UserId.GetHashCode();
            hash ^= ops_.GetHashCode();
            if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
            return hash;
        }

        public override string ToString() => Google.Protobuf.JsonFormatter.ToDiagnosticString(this);

        public void WriteTo(Google.Protobuf.CodedOutputStream output)
        {
            output.WriteRawMessage(this);
        }

        /// <summary>
        /// Writes field 1, then all ops, then preserved unknown fields, which is also the order
        /// CalculateSize adds them up.
        /// </summary>
        void Google.Protobuf.IBufferMessage.InternalWriteTo(ref Google.Protobuf.WriteContext output)
        {
            // An empty UserId is left off the wire, and a reader that gets no tag 10 keeps "", so
            // the value round-trips.
            if (UserId.Length != 0)
            {
                output.WriteRawTag(10);
                output.WriteString(UserId);
            }
            ops_.WriteTo(ref output, _repeated_ops_codec);
            if (_unknownFields != null)
            {
                _unknownFields.WriteTo(ref output);
            }
        }

        public int CalculateSize()
        {
            int size = 0;
            if (UserId.Length != 0)
            {
                // One tag byte plus the varint length plus the UTF-8 bytes; for "abc" that is 1 +
                // 1 + 3 = 5.
                size += 1 + Google.Protobuf.CodedOutputStream.ComputeStringSize(UserId);
            }
            size += ops_.CalculateSize(_repeated_ops_codec);
            if (_unknownFields != null)
            {
                size += _unknownFields.CalculateSize();
            }
            return size;
        }

        /// <summary>
        /// Message merge: a non-empty UserId in other replaces this one, an empty one leaves it
        /// alone, and a null other does nothing.
        /// </summary>
        public void MergeFrom(UpdateSettingsPatchRequest other)
        {
            if (other == null) return;
            if (other.UserId.Length != 0)
            {
                UserId = other.UserId;
            }
            // Ops are appended, not replaced: merging a request with 2 ops into one with 3 leaves
            // 5.
            ops_.Add(other.ops_);
            _unknownFields = Google.Protobuf.UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        public void MergeFrom(Google.Protobuf.CodedInputStream input)
        {
            input.ReadRawMessage(this);
        }

        /// <summary>
        /// Reads tags until ReadTag returns 0 at the end of the input or the current length limit.
        /// </summary>
        void Google.Protobuf.IBufferMessage.InternalMergeFrom(ref Google.Protobuf.ParseContext input)
        {
            uint tag;
            while ((tag = input.ReadTag()) != 0)
            {
                // Wire type 4 ends a group, so parsing stops there and hands control back to the
                // enclosing reader.
                if ((tag & 7) == 4) return;
                switch (tag)
                {
                    case 10:
                        // If tag 10 appears more than once, the last value wins.
                        UserId = input.ReadString();
                        break;
                    case 18:
                        // Each tag 18 record is parsed with SettingsPatchOp.Parser and added to
                        // the list.
                        ops_.AddEntriesFrom(ref input, _repeated_ops_codec);
                        break;
                    default:
                        // Fields this class does not know, including a known number sent with an
                        // unexpected wire type, are kept so that WriteTo sends them out again.
                        _unknownFields = Google.Protobuf.UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Result of a patch: a success flag, paths whose values were clamped, effective values per
    /// path, a reason string, and an error message per path.
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("{ToString(),nq}")]
    public sealed class UpdateSettingsPatchResponse : Google.Protobuf.IMessage<UpdateSettingsPatchResponse>, IEquatable<UpdateSettingsPatchResponse>, Google.Protobuf.IDeepCloneable<UpdateSettingsPatchResponse>, Google.Protobuf.IBufferMessage
    {
        public const int SuccessFieldNumber = 1;
        public const int ClampedPathsFieldNumber = 2;
        public const int EffectiveValuesFieldNumber = 3;
        public const int ReasonFieldNumber = 4;
        public const int PathErrorsFieldNumber = 5;

        private static readonly Google.Protobuf.MessageParser<UpdateSettingsPatchResponse> _parser = new(() => new UpdateSettingsPatchResponse());
        /// <summary>
        /// Each clamped path is written as its own string record under tag 18 (field 2).
        /// </summary>
        private static readonly Google.Protobuf.FieldCodec<string> _repeated_clampedPaths_codec = Google.Protobuf.FieldCodec.ForString(18);
        /// <summary>
        /// Map entries are written as nested messages, with the key under tag 10 and the Value
        /// under tag 18, and each entry is tagged 26 (field 3).
        /// </summary>
        private static readonly Google.Protobuf.Collections.MapField<string, Google.Protobuf.WellKnownTypes.Value>.Codec _map_effectiveValues_codec =
            new Google.Protobuf.Collections.MapField<string, Google.Protobuf.WellKnownTypes.Value>.Codec(
                Google.Protobuf.FieldCodec.ForString(10, ""),
                Google.Protobuf.FieldCodec.ForMessage(18, Google.Protobuf.WellKnownTypes.Value.Parser),
                26);
        /// <summary>
        /// Same entry layout for string-to-string errors, with each entry tagged 42 (field 5).
        /// </summary>
        private static readonly Google.Protobuf.Collections.MapField<string, string>.Codec _map_pathErrors_codec =
            new Google.Protobuf.Collections.MapField<string, string>.Codec(
                Google.Protobuf.FieldCodec.ForString(10, ""),
                Google.Protobuf.FieldCodec.ForString(18, ""),
                42);

        private Google.Protobuf.UnknownFieldSet _unknownFields;
        private bool success_;
        private readonly Google.Protobuf.Collections.RepeatedField<string> clampedPaths_ = new Google.Protobuf.Collections.RepeatedField<string>();
        /// <summary>
        /// Values use the well-known Value type, so one entry can hold a number, string, bool,
        /// null, list or struct.
        /// </summary>
        private readonly Google.Protobuf.Collections.MapField<string, Google.Protobuf.WellKnownTypes.Value> effectiveValues_ = new Google.Protobuf.Collections.MapField<string, Google.Protobuf.WellKnownTypes.Value>();
        private string reason_ = "";
        private readonly Google.Protobuf.Collections.MapField<string, string> pathErrors_ = new Google.Protobuf.Collections.MapField<string, string>();

        public static Google.Protobuf.MessageParser<UpdateSettingsPatchResponse> Parser => _parser;
        public static Google.Protobuf.Reflection.MessageDescriptor Descriptor => SettingsReflection.Descriptor.MessageTypes[5];
        Google.Protobuf.Reflection.MessageDescriptor Google.Protobuf.IMessage.Descriptor => Descriptor;

        public UpdateSettingsPatchResponse()
        {
        }

        /// <summary>
        /// Clones the list and both maps so the copy's collections can change on their own, apart
        /// from the source.
        /// </summary>
        public UpdateSettingsPatchResponse(UpdateSettingsPatchResponse other) : this()
        {
            success_ = other.success_;
            clampedPaths_ = other.clampedPaths_.Clone();
            effectiveValues_ = other.effectiveValues_.Clone();
            reason_ = other.reason_;
            pathErrors_ = other.pathErrors_.Clone();
            _unknownFields = Google.Protobuf.UnknownFieldSet.Clone(other._unknownFields);
        }

        public bool Success
        {
            get { return success_; }
            set { success_ = value; }
        }

        public Google.Protobuf.Collections.RepeatedField<string> ClampedPaths => clampedPaths_;

        public Google.Protobuf.Collections.MapField<string, Google.Protobuf.WellKnownTypes.Value> EffectiveValues => effectiveValues_;

        public string Reason
        {
            get { return reason_; }
            set { reason_ = Google.Protobuf.ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        public Google.Protobuf.Collections.MapField<string, string> PathErrors => pathErrors_;

        public UpdateSettingsPatchResponse Clone() => new UpdateSettingsPatchResponse(this);

        public override bool Equals(object other) => Equals(other as UpdateSettingsPatchResponse);

        public bool Equals(UpdateSettingsPatchResponse other)
        {
            if (ReferenceEquals(other, null)) return false;
            if (ReferenceEquals(other, this)) return true;
            if (Success != other.Success) return false;
            if (!clampedPaths_.Equals(other.clampedPaths_)) return false;
            // Map equality compares keys and values and ignores insertion order.
            if (!EffectiveValues.Equals(other.EffectiveValues)) return false;
            if (Reason != other.Reason) return false;
            if (!PathErrors.Equals(other.PathErrors)) return false;
            return Equals(_unknownFields, other._unknownFields);
        }

        public override int GetHashCode()
        {
            int hash = 1;
            // False adds nothing, just as a false Success is never written.
            if (Success) hash ^= Success.GetHashCode();
            hash ^= clampedPaths_.GetHashCode();
            hash ^= EffectiveValues.GetHashCode();
            if (Reason.Length != 0) hash ^= Reason.GetHashCode();
            hash ^= PathErrors.GetHashCode();
            if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
            return hash;
        }

        public override string ToString() => Google.Protobuf.JsonFormatter.ToDiagnosticString(this);

        public void WriteTo(Google.Protobuf.CodedOutputStream output)
        {
            output.WriteRawMessage(this);
        }

        void Google.Protobuf.IBufferMessage.InternalWriteTo(ref Google.Protobuf.WriteContext output)
        {
            // False is the proto3 default and is not written, so a missing field 1 reads back as
            // false.
            if (Success)
            {
                output.WriteRawTag(8);
                output.WriteBool(Success);
            }
            clampedPaths_.WriteTo(ref output, _repeated_clampedPaths_codec);
            // Effective values follow clamped paths on the wire, one tag 26 record per entry.
            effectiveValues_.WriteTo(ref output, _map_effectiveValues_codec);
            if (Reason.Length != 0)
            {
                output.WriteRawTag(34);
                output.WriteString(Reason);
            }
            pathErrors_.WriteTo(ref output, _map_pathErrors_codec);
            if (_unknownFields != null)
            {
                _unknownFields.WriteTo(ref output);
            }
        }

        public int CalculateSize()
        {
            int size = 0;
            if (Success)
            {
                // One tag byte plus one byte for the bool varint.
                size += 1 + 1;
            }
            size += clampedPaths_.CalculateSize(_repeated_clampedPaths_codec);
            size += effectiveValues_.CalculateSize(_map_effectiveValues_codec);
            if (Reason.Length != 0)
            {
                size += 1 + Google.Protobuf.CodedOutputStream.ComputeStringSize(Reason);
            }
            size += pathErrors_.CalculateSize(_map_pathErrors_codec);
            if (_unknownFields != null)
            {
                size += _unknownFields.CalculateSize();
            }
            return size;
        }

        public void MergeFrom(UpdateSettingsPatchResponse other)
        {
            if (other == null) return;
            // Merging can set Success to true but never reset it to false, because false in other
            // looks the same as absent.
            if (other.Success)
            {
                Success = other.Success;
            }
            clampedPaths_.Add(other.clampedPaths_);
            // Keys from other overwrite the same keys here; other keys already here are kept.
            effectiveValues_.MergeFrom(other.effectiveValues_);
            if (other.Reason.Length != 0)
            {
                Reason = other.Reason;
            }
            // PathErrors merges the same way: a path already present takes other's message.
            pathErrors_.MergeFrom(other.pathErrors_);
            _unknownFields = Google.Protobuf.UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        public void MergeFrom(Google.Protobuf.CodedInputStream input)
        {
            input.ReadRawMessage(this);
        }

        void Google.Protobuf.IBufferMessage.InternalMergeFrom(ref Google.Protobuf.ParseContext input)
        {
            uint tag;
            while ((tag = input.ReadTag()) != 0)
            {
                if ((tag & 7) == 4) return;
                switch (tag)
                {
                    // Tag 8 is field 1 with varint wire type, the bool flag.
                    case 8:
                        Success = input.ReadBool();
                        break;
                    case 18:
                        clampedPaths_.AddEntriesFrom(ref input, _repeated_clampedPaths_codec);
                        break;
                    case 26:
                        // Each tag 26 record adds one entry; a later entry with a key already seen
                        // replaces the earlier value.
                        effectiveValues_.AddEntriesFrom(ref input, _map_effectiveValues_codec);
                        break;
                    case 34:
                        Reason = input.ReadString();
                        break;
                    case 42:
                        pathErrors_.AddEntriesFrom(ref input, _map_pathErrors_codec);
                        break;
                    default:
                        // Unrecognised tags, such as a field sent with a different wire type, go
                        // into _unknownFields and are written back out as-is.
                        _unknownFields = Google.Protobuf.UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Carries the effective settings as one JSON string; this class stores and sends the text
    /// without parsing or checking it.
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("{ToString(),nq}")]
    public sealed class EffectiveConfigResponse : Google.Protobuf.IMessage<EffectiveConfigResponse>, IEquatable<EffectiveConfigResponse>, Google.Protobuf.IDeepCloneable<EffectiveConfigResponse>, Google.Protobuf.IBufferMessage
    {
        public const int EffectiveSettingsJsonFieldNumber = 1;

        private static readonly Google.Protobuf.MessageParser<EffectiveConfigResponse> _parser = new(() => new EffectiveConfigResponse());

        private Google.Protobuf.UnknownFieldSet _unknownFields;
        private string effectiveSettingsJson_ = "";

        public static Google.Protobuf.MessageParser<EffectiveConfigResponse> Parser => _parser;
        /// <summary>
        /// Looked up at index 6 of SettingsReflection's message list.
        /// </summary>
        public static Google.Protobuf.Reflection.MessageDescriptor Descriptor => SettingsReflection.Descriptor.MessageTypes[6];
        Google.Protobuf.Reflection.MessageDescriptor Google.Protobuf.IMessage.Descriptor => Descriptor;

        public EffectiveConfigResponse()
        {
        }

        /// <summary>
        /// Copies the string, which is shared safely because strings are immutable, and clones the
        /// unknown fields.
        /// </summary>
        public EffectiveConfigResponse(EffectiveConfigResponse other) : this()
        {
            effectiveSettingsJson_ = other.effectiveSettingsJson_;
            _unknownFields = Google.Protobuf.UnknownFieldSet.Clone(other._unknownFields);
        }

        public string EffectiveSettingsJson
        {
            get { return effectiveSettingsJson_; }
            set { effectiveSettingsJson_ = Google.Protobuf.ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        public EffectiveConfigResponse Clone() => new EffectiveConfigResponse(this);

        public override bool Equals(object other) => Equals(other as EffectiveConfigResponse);

        public bool Equals(EffectiveConfigResponse other)
        {
            if (ReferenceEquals(other, null)) return false;
            if (ReferenceEquals(other, this)) return true;
            if (EffectiveSettingsJson != other.EffectiveSettingsJson) return false;
            return Equals(_unknownFields, other._unknownFields);
        }

        public override int GetHashCode()
        {
            int hash = 1;
            // An empty JSON string is skipped, as in serialization.
            if (EffectiveSettingsJson.Length != 0) hash ^= EffectiveSettingsJson.GetHashCode();
            if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
            return hash;
        }

        public override string ToString() => Google.Protobuf.JsonFormatter.ToDiagnosticString(this);

        public void WriteTo(Google.Protobuf.CodedOutputStream output)
        {
            output.WriteRawMessage(this);
        }

        void Google.Protobuf.IBufferMessage.InternalWriteTo(ref Google.Protobuf.WriteContext output)
        {
            // An empty string is not sent, so a reader sees "" whether or not the sender set it.
            if (EffectiveSettingsJson.Length != 0)
            {
                output.WriteRawTag(10);
                output.WriteString(EffectiveSettingsJson);
            }
            if (_unknownFields != null)
            {
                _unknownFields.WriteTo(ref output);
            }
        }

        public int CalculateSize()
        {
            int size = 0;
            if (EffectiveSettingsJson.Length != 0)
            {
                // Tag byte, then the varint length and the UTF-8 bytes, the same formula as UserId
                // above.
                size += 1 + Google.Protobuf.CodedOutputStream.ComputeStringSize(EffectiveSettingsJson);
            }
            if (_unknownFields != null)
            {
                size += _unknownFields.CalculateSize();
            }
            return size;
        }

        public void MergeFrom(EffectiveConfigResponse other)
        {
            if (other == null) return;
            // An empty string in other never clears a non-empty value here.
            if (other.EffectiveSettingsJson.Length != 0)
            {
                EffectiveSettingsJson = other.EffectiveSettingsJson;
            }
            _unknownFields = Google.Protobuf.UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        public void MergeFrom(Google.Protobuf.CodedInputStream input)
        {
            input.ReadRawMessage(this);
        }

        void Google.Protobuf.IBufferMessage.InternalMergeFrom(ref Google.Protobuf.ParseContext input)
        {
            uint tag;
            while ((tag = input.ReadTag()) != 0)
            {
                // Wire type 4 ends a group, so parsing stops there and hands control back to the
                // caller.
                if ((tag & 7) == 4) return;
                switch (tag)
                {
                    case 10:
                        // If field 1 repeats, the last string read is kept.
                        EffectiveSettingsJson = input.ReadString();
                        break;
                    default:
                        _unknownFields = Google.Protobuf.UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                        break;
                }
            }
        }
    }
}
