namespace Com.EVBEZO.Ixrilia.Firefly.Events {
    [System.Diagnostics.DebuggerDisplay("{ToString(),nq}")]
    public sealed class URLFiltering : Google.Protobuf.IMessage<URLFiltering>, Google.Protobuf.IMessage, System.IEquatable<URLFiltering>, Google.Protobuf.IDeepCloneable<URLFiltering>, Google.Protobuf.IBufferMessage {
        private static readonly Google.Protobuf.MessageParser<URLFiltering> _parser = new Google.Protobuf.MessageParser<URLFiltering>(() => new URLFiltering());
        private Google.Protobuf.UnknownFieldSet _unknownFields;

        public const int AppiNameFieldNumber = 1;
        private string appiName_ = "";

        public const int AppRiskFieldNumber = 2;
        private int appRisk_;

        public const int CategoriesFieldNumber = 3;
        private static readonly Google.Protobuf.FieldCodec<long> _repeated_categories_codec = Google.Protobuf.FieldCodec.ForInt64(26u);
        private readonly Google.Protobuf.Collections.RepeatedField<long> categories_ = new Google.Protobuf.Collections.RepeatedField<long>();

        public const int AdditionalFieldsFieldNumber = 4;
        private static readonly Google.Protobuf.Collections.MapField<string, string>.Codec _map_additionalFields_codec = new Google.Protobuf.Collections.MapField<string, string>.Codec(Google.Protobuf.FieldCodec.ForString(10u, ""), Google.Protobuf.FieldCodec.ForString(18u, ""), 34u);
        private readonly Google.Protobuf.Collections.MapField<string, string> additionalFields_ = new Google.Protobuf.Collections.MapField<string, string>();

        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public static Google.Protobuf.MessageParser<URLFiltering> Parser {
            get { return _parser; }
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public static Google.Protobuf.Reflection.MessageDescriptor Descriptor {
            get { return AccessReflection.Descriptor.MessageTypes[3]; }
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        Google.Protobuf.Reflection.MessageDescriptor Google.Protobuf.IMessage.Descriptor {
            get { return Descriptor; }
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public URLFiltering() {
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public URLFiltering(URLFiltering other) : this() {
            appiName_ = other.appiName_;
            appRisk_ = other.appRisk_;
            categories_ = other.categories_.Clone();
            additionalFields_ = other.additionalFields_.Clone();
            _unknownFields = Google.Protobuf.UnknownFieldSet.Clone(other._unknownFields);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public URLFiltering Clone() {
            return new URLFiltering(this);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public string AppiName {
            get { return appiName_; }
            set { appiName_ = Google.Protobuf.ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public int AppRisk {
            get { return appRisk_; }
            set { appRisk_ = value; }
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public Google.Protobuf.Collections.RepeatedField<long> Categories {
            get { return categories_; }
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public Google.Protobuf.Collections.MapField<string, string> AdditionalFields {
            get { return additionalFields_; }
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override bool Equals(object other) {
            return Equals(other as URLFiltering);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool Equals(URLFiltering other) {
            if (ReferenceEquals(other, null)) {
                return false;
            }
            if (ReferenceEquals(other, this)) {
                return true;
            }
            if (AppiName != other.AppiName) return false;
            if (AppRisk != other.AppRisk) return false;
            if (!categories_.Equals(other.categories_)) return false;
            if (!AdditionalFields.Equals(other.AdditionalFields)) return false;
            return Equals(_unknownFields, other._unknownFields);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override int GetHashCode() {
            int hash = 1;
            if (AppiName.Length != 0) hash ^= AppiName.GetHashCode();
            if (AppRisk != 0) hash ^= AppRisk.GetHashCode();
            hash ^= categories_.GetHashCode();
            hash ^= AdditionalFields.GetHashCode();
            if (_unknownFields != null) {
                hash ^= _unknownFields.GetHashCode();
            }
            return hash;
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override string ToString() {
            return Google.Protobuf.JsonFormatter.ToDiagnosticString(this);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void WriteTo(Google.Protobuf.CodedOutputStream output) {
            output.WriteRawMessage(this);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        void Google.Protobuf.IBufferMessage.InternalWriteTo(ref Google.Protobuf.WriteContext output) {
            if (AppiName.Length != 0) {
                output.WriteRawTag(10);
                output.WriteString(AppiName);
            }
            if (AppRisk != 0) {
                output.WriteRawTag(16);
                output.WriteInt32(AppRisk);
            }
            categories_.WriteTo(ref output, _repeated_categories_codec);
            additionalFields_.WriteTo(ref output, _map_additionalFields_codec);
            if (_unknownFields != null) {
                _unknownFields.WriteTo(ref output);
            }
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public int CalculateSize() {
            int size = 0;
            if (AppiName.Length != 0) {
                size += 1 + Google.Protobuf.CodedOutputStream.ComputeStringSize(AppiName);
            }
            if (AppRisk != 0) {
                size += 1 + Google.Protobuf.CodedOutputStream.ComputeInt32Size(AppRisk);
            }
            size += categories_.CalculateSize(_repeated_categories_codec);
            size += additionalFields_.CalculateSize(_map_additionalFields_codec);
            if (_unknownFields != null) {
                size += _unknownFields.CalculateSize();
            }
            return size;
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void MergeFrom(URLFiltering other) {
            if (other == null) {
                return;
            }
            if (other.AppiName.Length != 0) {
                AppiName = other.AppiName;
            }
            if (other.AppRisk != 0) {
                AppRisk = other.AppRisk;
            }
            categories_.Add(other.categories_);
            additionalFields_.MergeFrom(other.additionalFields_);
            _unknownFields = Google.Protobuf.UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void MergeFrom(Google.Protobuf.CodedInputStream input) {
            input.ReadRawMessage(this);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        void Google.Protobuf.IBufferMessage.InternalMergeFrom(ref Google.Protobuf.ParseContext input) {
            uint tag;
            while ((tag = input.ReadTag()) != 0) {
                if ((tag & 7) == 4) {
                    return;
                }
                switch (tag) {
                    default:
                        _unknownFields = Google.Protobuf.UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                        break;
                    case 10: {
                        AppiName = input.ReadString();
                        break;
                    }
                    case 16: {
                        AppRisk = input.ReadInt32();
                        break;
                    }
                    case 26:
                    case 24: {
                        categories_.AddEntriesFrom(ref input, _repeated_categories_codec);
                        break;
                    }
                    case 34: {
                        additionalFields_.AddEntriesFrom(ref input, _map_additionalFields_codec);
                        break;
                    }
                }
            }
        }
    }
}
