/*
 * Enumerates field behavior markers, each member carrying through OriginalName the protobuf-style
 * name it maps to; Unspecified is zero and so is the default value.
 */
using Grpc.Core;
using App.FieldBehaviors;
using Google.Protobuf.Reflection;

namespace App.FieldBehaviors
{
	public enum FieldBehavior
	{
		[OriginalName("FIELD_BEHAVIOR_UNSPECIFIED")]
		Unspecified = 0,

		[OriginalName("OPTIONAL")]
		Optional = 1,

		[OriginalName("REQUIRED")]
		Required = 2,

		[OriginalName("OUTPUT_ONLY")]
		OutputOnly = 3,

		[OriginalName("INPUT_ONLY")]
		InputOnly = 4,

		[OriginalName("IMMUTABLE")]
		Immutable = 5,

		[OriginalName("UNORDERED_LIST")]
		UnorderedList = 6,

		[OriginalName("NON_EMPTY_DEFAULT")]
		NonEmptyDefault = 7
	}
}
