/*
 * Adds nothing to StateBase beyond passing along an optional name.
 */
namespace StateMessages
{
	using StateMessages;
	public class MessageState : StateBase
	{
		public MessageState(string? name = null)
			: base(name)
		{
		}
	}
}
