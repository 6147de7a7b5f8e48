/*
 * Wraps a repeated list of DeviceRegisterFailed messages as a protobuf message that supports
 * copying, equality, hashing, sizing, writing and parsing. Writing runs WriteTo, then
 * CodedOutputStream.WriteRawMessage, then InternalWriteTo. Reading runs
 * MergeFrom(CodedInputStream), then ReadRawMessage, then InternalMergeFrom. Both directions encode
 * the list as field 1 through the shared static codec. Fields the parser does not recognise are
 * kept in _unknownFields and written back out, so they survive a parse-and-write round trip.
 */
using System;
using Google.Protobuf;
using Google.Protobuf.Collections;
using Google.Protobuf.Reflection;

namespace Com.EVBEZO.Yarkon.Agent.Events {

    public sealed class DeviceRegisterFailedList : IMessage<DeviceRegisterFailedList>, IMessage, System.IEquatable<DeviceRegisterFailedList>, IDeepCloneable<DeviceRegisterFailedList>, IBufferMessage {
        /// <summary>
        /// Built in the static constructor. Its factory returns an empty list, which the parser
        /// then fills.
        /// </summary>
        private static readonly MessageParser<DeviceRegisterFailedList> _parser;

        /// <summary>
        /// Stays null until an unrecognised field is parsed or merged in. The hash, size and write
        /// paths check for null before using it.
        /// </summary>
        private UnknownFieldSet _unknownFields;

        public static MessageParser<DeviceRegisterFailedList> Parser {
            [System.Diagnostics.DebuggerNonUserCode]
            [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            get {
                return _parser;
            }
        }

        public static MessageDescriptor ClassDescriptor {
            [System.Diagnostics.DebuggerNonUserCode]
            [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
            get {
                // Index 1 selects the second message type in that descriptor file, so this must
                // match the order in which that file registers its messages.
                return DeviceRegisterFailedReflection.Descriptor.MessageTypes[1];
            }
        }

        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        [System.Diagnostics.DebuggerNonUserCode]
        MessageDescriptor IMessage.Descriptor {
            get { return ClassDescriptor; }
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public DeviceRegisterFailedList() {
            ProtoRuntime.RuntimeBootstrap.EnsureInitialized();
            // The list starts empty and is never null, so callers can add to Events at once.
            events_ = new RepeatedField<DeviceRegisterFailed>();
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public DeviceRegisterFailedList(DeviceRegisterFailedList other)
        : this() {
            ProtoRuntime.RuntimeBootstrap.EnsureInitialized();
            // RepeatedField.Clone deep-copies message elements, so the copy and the original can
            // be changed independently.
            events_ = other.events_.Clone();
            _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public DeviceRegisterFailedList Clone() {
            return new DeviceRegisterFailedList(this);
        }

        /// <summary>
        /// Uses tag 10, which is field number 1 with wire type 2 (length-delimited): (1 &lt;&lt; 3)
        /// | 2 = 10. The read loop's check for tag 10 must match this value.
        /// </summary>
        private static readonly FieldCodec<DeviceRegisterFailed> _repeated_events_codec;
        private readonly RepeatedField<DeviceRegisterFailed> events_;

        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        [System.Diagnostics.DebuggerNonUserCode]
        public RepeatedField<DeviceRegisterFailed> Events {
            get {
                return events_;
            }
        }

        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        [System.Diagnostics.DebuggerNonUserCode]
        public override bool Equals(object other) {
            return Equals(other as DeviceRegisterFailedList);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool Equals(DeviceRegisterFailedList other) {
            if (ReferenceEquals(other, null)) {
                return false;
            }

            if (ReferenceEquals(other, this)) {
                return true;
            }

            // RepeatedField.Equals compares elements in order, so the same events in a different
            // order are not equal.
            if (!events_.Equals(other.events_)) return false;
            // The static object.Equals treats two null unknown-field sets as equal, and a null set
            // as unequal to a non-null one.
            return Equals(_unknownFields, other._unknownFields);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override int GetHashCode() {
            // Starts at 1 and XORs in the list hash and, when present, the unknown-field hash, so
            // lists that are equal under Equals get the same hash.
            int hash = 1;
            hash ^= events_.GetHashCode();
            if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
            return hash;
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override string ToString() {
            return JsonFormatter.ToDiagnosticString(this);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void WriteTo(CodedOutputStream output) {
            output.WriteRawMessage(this);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        void IBufferMessage.InternalWriteTo(ref WriteContext output) {
            // Each element is written as tag 10, a length prefix and its bytes. Unknown fields are
            // written after all events, so their original position in the input is not kept.
            events_.WriteTo(ref output, _repeated_events_codec);
            if (_unknownFields != null) {
                _unknownFields.WriteTo(ref output);
            }
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public int CalculateSize() {
            int size = 0;
            // An empty list contributes 0 bytes. One element with a 5-byte body contributes 1 tag
            // byte + 1 length byte + 5 = 7.
            size += events_.CalculateSize(_repeated_events_codec);
            if (_unknownFields != null) {
                size += _unknownFields.CalculateSize();
            }
            return size;
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void MergeFrom(DeviceRegisterFailedList other) {
            // Merging null leaves this message unchanged.
            if (other == null) {
                return;
            }

            // Appends rather than replaces, so merging a list of 2 events into a list of 3 gives
            // 5.
            events_.Add(other.events_);
            _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void MergeFrom(CodedInputStream input) {
            input.ReadRawMessage(this);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        void IBufferMessage.InternalMergeFrom(ref ParseContext input) {
            uint tag;
            // ReadTag returns 0 at the end of this message's input, which ends the loop.
            while ((tag = input.ReadTag()) != 0) {
                if (tag != 10) {
                    // Any tag other than field 1 as length-delimited is stored verbatim, so
                    // unknown data is preserved rather than dropped.
                    _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                } else {
                    events_.AddEntriesFrom(ref input, _repeated_events_codec);
                }
            }
        }

        /// <summary>
        /// Runs once before the first use of any static member, so Parser and the codec are ready
        /// before any instance parses or writes.
        /// </summary>
        static DeviceRegisterFailedList() {
            ProtoRuntime.RuntimeBootstrap.EnsureInitialized();
            _parser = new MessageParser<DeviceRegisterFailedList>(() => new DeviceRegisterFailedList());
            _repeated_events_codec = FieldCodec.ForMessage(10u, DeviceRegisterFailed.Parser);
        }

    }

}
