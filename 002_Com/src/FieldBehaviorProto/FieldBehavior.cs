#pragma warning disable CS1591 // Missing XML comment for publicly visible type or member

namespace FieldBehaviorProto {

	#region Enums

	/// <summary>
	/// Numeric values are the protobuf wire values and must never change; OriginalName maps each
	/// member to its schema name for JSON and reflection.
	/// </summary>
	public enum FieldBehavior {
		/// <summary>
		/// Zero is the protobuf default, so an unset field reads as Unspecified.
		/// </summary>
		[Google.Protobuf.Reflection.OriginalNameAttribute("FIELD_BEHAVIOR_UNSPECIFIED")]
		Unspecified = 0,
		[Google.Protobuf.Reflection.OriginalNameAttribute("OPTIONAL")]
		Optional = 1,
		[Google.Protobuf.Reflection.OriginalNameAttribute("REQUIRED")]
		Required = 2,
		[Google.Protobuf.Reflection.OriginalNameAttribute("OUTPUT_ONLY")]
		OutputOnly = 3,
		[Google.Protobuf.Reflection.OriginalNameAttribute("INPUT_ONLY")]
		InputOnly = 4,
		[Google.Protobuf.Reflection.OriginalNameAttribute("IMMUTABLE")]
		Immutable = 5,
		[Google.Protobuf.Reflection.OriginalNameAttribute("UNORDERED_LIST")]
		UnorderedList = 6,
		[Google.Protobuf.Reflection.OriginalNameAttribute("NON_EMPTY_DEFAULT")]
		NonEmptyDefault = 7,
	}

	#endregion

}

#pragma warning restore CS1591 // Missing XML comment for publicly visible type or member
