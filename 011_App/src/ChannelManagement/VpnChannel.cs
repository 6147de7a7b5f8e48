/*
 * Implements IChannelManager with fixed results. Reconnect and the start, stop, pause and resume
 * calls each await a task that returns at once and then report true. The state query always
 * answers Disconnected, and CanReconnect answers false. The only state kept is the active flag,
 * which SetChannelActive writes and IsChannelActive reads back, with no link to the other calls.
 * Paired add and remove methods attach handlers to the two private events.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ChannelInfo;
using ChannelManagement;

namespace ChannelManagement {

	public class VpnChannel: IChannelManager, IDisposable {

		#region Events (2)

		// Private Events (2)

		private event EventHandler<sdpv2.api.constants.ChannelState> ChannelStateChanged;

		private event EventHandler<ChannelInfoEventArgs> ChannelEvent;

		#endregion Events

		#region Constructors (1)

		public VpnChannel() {
		} //End  Constructor 

		#endregion Constructors

		#region Methods (19)

		// Public Methods (4)

		public void AddChannelStateListener(EventHandler<sdpv2.api.constants.ChannelState> handler) {
			// Adding the same handler twice makes it run twice per raise, and each remove call
			// drops one such subscription.
			this.ChannelStateChanged += handler;
		} //End  Method 

		public void RemoveChannelStateListener(EventHandler<sdpv2.api.constants.ChannelState> handler) {
			this.ChannelStateChanged -= handler;
		} //End  Method 

		public void AddChannelEventListener(EventHandler<ChannelInfoEventArgs> handler) {
			this.ChannelEvent += handler;
		} //End  Method 

		public void RemoveChannelEventListener(EventHandler<ChannelInfoEventArgs> handler) {
			this.ChannelEvent -= handler;
		} //End  Method 

		// Public Methods (11)

		public async Task<bool> Reconnect() {
			// The awaited task's result is discarded, so the method returns true without checking
			// it.
			await Task.Run(() => true);
			return true;
		} //End  Method 

		public void ResetChannel() {
		} //End  Method 

		public void OpenChannel() {
		} //End  Method 

		public async Task<bool> StartChannelAsync() {
			await Task.Run(() => true);
			return true;
		} //End  Method 

		public async Task<bool> StopChannelAsync() {
			await Task.Run(() => true);
			return true;
		}

		public async Task<bool> PauseChannelAsync() {
			await Task.Run(() => true);
			return true;
		} 

		public async Task Configure(string a) {
			await Task.Run(()=>{});
		} 

		public async Task<bool> ResumeChannelAsync() {
			await Task.Run(() => true);
			return true;
		} 

		public void Dispose() {
		}

		public List<Guid> ListChannelIds() {
			// Callers get null rather than an empty list and must check before iterating.
			return null;
		}

		// Public Accessors (3)

		public bool CanReconnect() {
			return false;
		} //End  Method 

		public bool IsChannelActive() {
			// Returns whatever SetChannelActive last stored, or false if it was never called.
			return this.isActive;
		} //End  Method 

		public sdpv2.api.constants.ChannelState GetChannelState() {
			return sdpv2.api.constants.ChannelState.Disconnected;
		}

		// Public Mutators (1)

		public void SetChannelActive(bool a) {
			this.isActive = a;
		}

		public void HandleStateChange(sdpv2.api.model.events.StateChangedEvent a) {
		} //End  Method 

		#endregion Methods

		#region Fields (1)

		// Private Fields (1)

		private bool isActive = false;

		#endregion Fields
	}
} //End of namespace ChannelManagement
