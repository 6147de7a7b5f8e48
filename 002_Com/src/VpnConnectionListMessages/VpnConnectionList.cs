/*
 * Represents a protobuf message holding a repeated list of VpnConnection events, with deep
 * copying, equality, hashing, sizing, writing and parsing. Its Descriptor comes from
 * ErrorVpnConnectionReflection at index 1, matching the order in which that file registers
 * VpnConnectionList. Writing goes through WriteRawMessage to InternalWriteTo. Parsing goes through
 * ReadRawMessage to InternalMergeFrom. Both use one static codec for field 1. Unrecognised fields
 * are collected in _unknownFields and emitted again on write.
 */
using System;
using Google.Protobuf.Collections;
using ErrorVpnConnectionMessages;
using Google.Protobuf.Reflection;
using Google.Protobuf;

namespace Com.EVBEZO.Yarkon.Agent.Events
{
    public sealed class VpnConnectionList : IMessage<VpnConnectionList>, IMessage, System.IEquatable<VpnConnectionList>, IDeepCloneable<VpnConnectionList>, IBufferMessage
    {
        /// <summary>
        /// Created in the static constructor with a factory for empty instances, which parsing then
        /// fills.
        /// </summary>
        private static readonly MessageParser<VpnConnectionList> _parser;

        /// <summary>
        /// Null until parsing or merging meets an unknown field. The size, hash and write steps
        /// check for null first.
        /// </summary>
        private UnknownFieldSet _unknownFields;

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public static MessageParser<VpnConnectionList> Parser { get { return _parser; } }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public static MessageDescriptor Descriptor
        {
            // Index 1 relies on VpnConnectionList being the second GeneratedClrTypeInfo entry
            // registered in ErrorVpnConnectionReflection. If that order changes, this returns the
            // wrong message type.
            get { return ErrorVpnConnectionReflection.Descriptor.MessageTypes[1]; }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        MessageDescriptor IMessage.Descriptor
        {
            get { return Descriptor; }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public VpnConnectionList()
        {
            ProtoRuntime.RuntimeBootstrap.EnsureInitialized();
            // Always starts as an empty list, never null.
            events_ = new RepeatedField<global::Com.EVBEZO.Yarkon.Agent.Events.VpnConnection>();
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public VpnConnectionList(VpnConnectionList other) : this()
        {
            ProtoRuntime.RuntimeBootstrap.EnsureInitialized();
            // Replaces the empty list that this() created with a deep clone of the other list, so
            // later edits to either instance do not affect the other.
            events_ = other.events_.Clone();
            // Copies the other instance's unknown fields, so a clone writes exactly the same bytes
            // as the original.
            _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public VpnConnectionList Clone()
        {
            return new VpnConnectionList(this);
        }

        /// <summary>
        /// Field 1 with wire type 2 gives tag (1 &lt;&lt; 3) | 2 = 10. The same number appears in
        /// the case 10 branch of the parser.
        /// </summary>
        private static readonly FieldCodec<global::Com.EVBEZO.Yarkon.Agent.Events.VpnConnection> _repeated_events_codec;
        /// <summary>
        /// Exposed only through the getter, with no setter. Callers change the list in place.
        /// </summary>
        private readonly RepeatedField<global::Com.EVBEZO.Yarkon.Agent.Events.VpnConnection> events_;

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public RepeatedField<global::Com.EVBEZO.Yarkon.Agent.Events.VpnConnection> Events
        {
            get { return events_; }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override bool Equals(object other)
        {
            // The as-cast turns any non-VpnConnectionList object into null, which the typed
            // overload reports as not equal.
            return Equals(other as VpnConnectionList);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool Equals(VpnConnectionList other)
        {
            if (ReferenceEquals(other, null))
            {
                return false;
            }
            if (ReferenceEquals(other, this))
            {
                return true;
            }
            // Events are compared one by one in order. Equal contents in a different order give
            // false.
            if (!events_.Equals(other.events_)) return false;
            // The static object.Equals handles null on either side, so two messages without
            // unknown fields compare equal here.
            return Equals(_unknownFields, other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override int GetHashCode()
        {
            // Combines the list hash and any unknown-field hash by XOR, starting from 1, in line
            // with Equals.
            int hash = 1;
            hash ^= events_.GetHashCode();
            if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
            return hash;
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override string ToString()
        {
            return JsonFormatter.ToDiagnosticString(this);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void WriteTo(CodedOutputStream output)
        {
            output.WriteRawMessage(this);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        void IBufferMessage.InternalWriteTo(ref WriteContext output)
        {
            // Writes every event as tag 10, then its length, then its bytes. Unknown fields follow
            // at the end.
            events_.WriteTo(ref output, _repeated_events_codec);
            if (_unknownFields != null)
            {
                _unknownFields.WriteTo(ref output);
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public int CalculateSize()
        {
            int size = 0;
            // Example: two events with bodies of 4 and 130 bytes cost (1 + 1 + 4) + (1 + 2 + 130)
            // = 139. A length of 130 needs a 2-byte varint.
            size += events_.CalculateSize(_repeated_events_codec);
            if (_unknownFields != null)
            {
                size += _unknownFields.CalculateSize();
            }
            return size;
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void MergeFrom(VpnConnectionList other)
        {
            // A null argument is ignored and nothing changes.
            if (other == null)
            {
                return;
            }
            // Adds the other message's events after the existing ones. Nothing is removed or
            // overwritten.
            events_.Add(other.events_);
            _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void MergeFrom(CodedInputStream input)
        {
            // Leaves this instance's existing events in place and appends the parsed ones, because
            // parsing goes through the same merge logic.
            input.ReadRawMessage(this);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        void IBufferMessage.InternalMergeFrom(ref ParseContext input)
        {
            uint tag;
            // A tag of 0 marks the end of the input for this message and stops the loop.
            while ((tag = input.ReadTag()) != 0)
            {
                switch (tag)
                {
                    default:
                        // Tags other than 10 are kept as unknown fields instead of being
                        // discarded, so newer fields survive a round trip.
                        _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                        break;
                    case 10:
                        // Reads the VpnConnection entries for this tag with the shared codec and
                        // appends them to the list.
                        events_.AddEntriesFrom(ref input, _repeated_events_codec);
                        break;
                }
            }
        }

        /// <summary>
        /// Builds the parser and the codec once, before any static member is first used.
        /// </summary>
        static VpnConnectionList()
        {
            ProtoRuntime.RuntimeBootstrap.EnsureInitialized();
            _parser = new MessageParser<VpnConnectionList>(() => new VpnConnectionList());
            _repeated_events_codec = FieldCodec.ForMessage(10u, global::Com.EVBEZO.Yarkon.Agent.Events.VpnConnection.Parser);
        }

    }

}
