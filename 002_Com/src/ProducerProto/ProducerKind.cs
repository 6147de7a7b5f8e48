/*
 * Declares the producer kinds as a protobuf enum. Its members keep their proto names through
 * OriginalNameAttribute, and Unspecified is the zero default.
 */
#pragma warning disable CS1591 // Missing XML comment for publicly visible type or member

namespace ProducerProto {

	#region Enums

	public enum ProducerKind {
		[Google.Protobuf.Reflection.OriginalNameAttribute("UNSPECIFIED_PRODUCER")]
		UnspecifiedProducer = 0,
		[Google.Protobuf.Reflection.OriginalNameAttribute("AGENT")]
		Agent = 1,
		[Google.Protobuf.Reflection.OriginalNameAttribute("CORE")]
		Core = 2,
	}

	#endregion

}

#pragma warning restore CS1591 // Missing XML comment for publicly visible type or member
