using System;

namespace ChannelInfo {

	/// <summary>
	/// Carries the id and name of a channel; both fields stay at their defaults unless set by the
	/// sender.
	/// </summary>
	public sealed class ChannelInfoEventArgs : EventArgs {

		#region Constructors (1)

		public ChannelInfoEventArgs() {
		} //End  Constructor 

		#endregion Constructors

		#region Fields (2)

		// Public Fields (2)

		public Guid ChannelId;

		public string ChannelName;

		#endregion Fields
	}
} //End of namespace ChannelInfo
