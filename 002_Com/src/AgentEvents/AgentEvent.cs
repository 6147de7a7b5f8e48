/*
 * Defines a protocol buffer message that carries an agent event: an optional nested
 * AgentCommonAttributes message, an event type string, and a string-keyed map of Value entries.
 * The read path runs from Parser or MergeFrom(CodedInputStream) into InternalMergeFrom, which
 * sorts each wire tag into a field. The write path runs from WriteTo into InternalWriteTo, and
 * CalculateSize must count exactly the same fields under the same emptiness tests. Any data with
 * an unrecognized tag is kept in _unknownFields, so it is written back out and counts in equality
 * and hashing.
 */
using Google.Protobuf;
using Google.Protobuf.Collections;
using Google.Protobuf.Reflection;
using Google.Protobuf.WellKnownTypes;

namespace Com.EVBEZO.Yarkon.Agent.Events;
public sealed class BiGeneralEvent : global::Google.Protobuf.IMessage<BiGeneralEvent>, global::Google.Protobuf.IMessage, global::System.IEquatable<BiGeneralEvent>, global::Google.Protobuf.IDeepCloneable<BiGeneralEvent>, global::Google.Protobuf.IBufferMessage
{
    /// <summary>
    /// The factory builds an empty instance for each parse, and the parser then fills it through
    /// InternalMergeFrom.
    /// </summary>
    private static readonly global::Google.Protobuf.MessageParser<BiGeneralEvent> _parser = new global::Google.Protobuf.MessageParser<BiGeneralEvent>(() => new BiGeneralEvent());
    /// <summary>
    /// Stays null until a parse or merge meets unknown data. Every use checks for null or goes
    /// through UnknownFieldSet helpers that accept it.
    /// </summary>
    private global::Google.Protobuf.UnknownFieldSet _unknownFields = null;
    private global::Com.EVBEZO.Yarkon.Agent.Common.AgentCommonAttributes agentCommon_;
    /// <summary>
    /// Starting at "" keeps EventType non-null, and the empty string counts as unset in hashing,
    /// writing and merging.
    /// </summary>
    private string eventType_ = "";

    /// <summary>
    /// Wire tags follow (field number &lt;&lt; 3) | wire type. Key tag 10 is entry field 1 and
    /// value tag 18 is entry field 2, both length-delimited. Tag 26 is field 3, the map itself,
    /// with one such record per entry.
    /// </summary>
    private static readonly global::Google.Protobuf.Collections.MapField<string, global::Google.Protobuf.WellKnownTypes.Value>.Codec _map_fields_codec = new global::Google.Protobuf.Collections.MapField<string, global::Google.Protobuf.WellKnownTypes.Value>.Codec(global::Google.Protobuf.FieldCodec.ForString(10), global::Google.Protobuf.FieldCodec.ForMessage(18, global::Google.Protobuf.WellKnownTypes.Value.Parser), 26);
    /// <summary>
    /// The field is readonly, so callers change the map in place through Fields and never replace
    /// it.
    /// </summary>
    private readonly global::Google.Protobuf.Collections.MapField<string, global::Google.Protobuf.WellKnownTypes.Value> fields_ = new global::Google.Protobuf.Collections.MapField<string, global::Google.Protobuf.WellKnownTypes.Value>();

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static global::Google.Protobuf.MessageParser<BiGeneralEvent> Parser => _parser;

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static global::Google.Protobuf.Reflection.MessageDescriptor Descriptor => global::Com.EVBEZO.Yarkon.Agent.Events.BiGeneralEventReflection.Descriptor.MessageTypes[0];

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    global::Google.Protobuf.Reflection.MessageDescriptor global::Google.Protobuf.IMessage.Descriptor => Descriptor;

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public BiGeneralEvent()
    {
        eventType_ = "";
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public BiGeneralEvent(BiGeneralEvent other) : this()
    {
        // The nested message is cloned rather than shared, so editing the copy's AgentCommon
        // leaves the source untouched.
        agentCommon_ = ((other.agentCommon_ != null) ? other.agentCommon_.Clone() : null);
        eventType_ = other.eventType_;
        fields_ = other.fields_.Clone();
        _unknownFields = global::Google.Protobuf.UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public BiGeneralEvent Clone()
    {
        return new BiGeneralEvent(this);
    }
    public global::Com.EVBEZO.Yarkon.Agent.Common.AgentCommonAttributes AgentCommon
    {
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        get
        { return agentCommon_; }
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        set
        {
            agentCommon_ = value;
        }
    }
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string EventType
    {
        get { return eventType_; }
        set
        {
            // A null assignment throws ArgumentNullException, which keeps eventType_ non-null for
            // the Length checks elsewhere.
            eventType_ = global::Google.Protobuf.ProtoPreconditions.CheckNotNull(value, "value");
        }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::Google.Protobuf.Collections.MapField<string, global::Google.Protobuf.WellKnownTypes.Value> Fields => fields_;

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other)
    {
        return Equals(other as BiGeneralEvent);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(BiGeneralEvent other)
    {
        if (other == null)
        {
            return false;
        }
        if (object.ReferenceEquals(other, this))
        {
            return true;
        }
        // object.Equals treats two null AgentCommon values as equal and a null against a set value
        // as unequal.
        if (!object.Equals(AgentCommon, other.AgentCommon))
        {
            return false;
        }
        if (EventType != other.EventType)
        {
            return false;
        }
        if (!Fields.Equals(other.Fields))
        {
            return false;
        }
        // Unknown fields take part too, so two events that differ only in unrecognized data are
        // not equal.
        return object.Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode()
    {
        // Fields are combined with XOR, and an unset AgentCommon or an empty EventType adds
        // nothing, which keeps the hash in step with Equals.
        int hash = 1;
        if (agentCommon_ != null)
        {
            hash ^= AgentCommon.GetHashCode();
        }
        if (EventType.Length != 0)
        {
            hash ^= EventType.GetHashCode();
        }
        hash ^= Fields.GetHashCode();
        if (_unknownFields != null)
        {
            hash ^= _unknownFields.GetHashCode();
        }
        return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString()
    {
        return global::Google.Protobuf.JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(global::Google.Protobuf.CodedOutputStream output)
    {
        // The stream calls back into InternalWriteTo below.
        output.WriteRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void global::Google.Protobuf.IBufferMessage.InternalWriteTo(ref global::Google.Protobuf.WriteContext output)
    {
        if (agentCommon_ != null)
        {
            // Tag 10 is field 1 with the length-delimited wire type; the message's length prefix
            // comes before its bytes.
            output.WriteRawTag(10);
            output.WriteMessage(AgentCommon);
        }
        if (EventType.Length != 0)
        {
            output.WriteRawTag(18);
            output.WriteString(EventType);
        }
        // An empty map writes no bytes.
        fields_.WriteTo(ref output, _map_fields_codec);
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
        if (agentCommon_ != null)
        {
            // Each tag costs one byte because 10 and 18 both fit in a single varint byte. For
            // example, EventType "ab" adds 1 + (1 length byte + 2) = 4.
            size += 1 + global::Google.Protobuf.CodedOutputStream.ComputeMessageSize(AgentCommon);
        }
        if (EventType.Length != 0)
        {
            size += 1 + global::Google.Protobuf.CodedOutputStream.ComputeStringSize(EventType);
        }
        size += fields_.CalculateSize(_map_fields_codec);
        if (_unknownFields != null)
        {
            size += _unknownFields.CalculateSize();
        }
        return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(BiGeneralEvent other)
    {
        if (other == null)
        {
            return;
        }
        // A set AgentCommon is merged field by field into this one rather than replacing it, and
        // an instance is created first if this one has none.
        if (other.agentCommon_ != null)
        {
            if (agentCommon_ == null)
            {
                AgentCommon = new global::Com.EVBEZO.Yarkon.Agent.Common.AgentCommonAttributes();
            }
            AgentCommon.MergeFrom(other.AgentCommon);
        }
        // An empty EventType in other never clears a value already set here.
        if (other.EventType.Length != 0)
        {
            EventType = other.EventType;
        }
        fields_.Add(other.fields_);
        // MergeFrom accepts a null on either side and combines both sets.
        _unknownFields = global::Google.Protobuf.UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(global::Google.Protobuf.CodedInputStream input)
    {
        // The stream calls back into InternalMergeFrom below, which merges into current values
        // rather than clearing them first.
        input.ReadRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void global::Google.Protobuf.IBufferMessage.InternalMergeFrom(ref global::Google.Protobuf.ParseContext input)
    {
        uint tag;
        // ReadTag returns 0 at the end of the input or of the current length limit, which ends the
        // loop.
        while ((tag = input.ReadTag()) != 0)
        {
            switch (tag)
            {
                case 10u:
                    // A repeated field-1 record merges into the existing AgentCommon, so several
                    // occurrences combine and do not overwrite each other.
                    if (agentCommon_ == null)
                    {
                        AgentCommon = new global::Com.EVBEZO.Yarkon.Agent.Common.AgentCommonAttributes();
                    }
                    input.ReadMessage(AgentCommon);
                    break;
                case 18u:
                    // With several field-2 records, the last one read wins.
                    EventType = input.ReadString();
                    break;
                case 26u:
                    // Each tag-26 record holds one map entry, decoded with the same codec used for
                    // writing.
                    fields_.AddEntriesFrom(ref input, _map_fields_codec);
                    break;
                default:
                    // Unrecognized tags are kept rather than dropped, so InternalWriteTo writes
                    // them back out.
                    _unknownFields = global::Google.Protobuf.UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                    break;
            }
        }
    }
}
