/*
 * Streaming hub that binds a connected client to the user profile service. SetCallback adds the
 * connection to a callback group, registers a logging broadcast proxy with the service, loads the
 * profile for the owner SID of the client process, sends the current profile to that connection
 * alone, and then raises OnCallbackChanged. The service receives the callback only through
 * SetCallback, so profile changes reach clients only after it has run. UpdateUserProfile forwards
 * updates and triggers a reload when the force-refresh flag turns on.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using MagicOnion.Server.Hubs;
using DorlaTor.Core.Extensions;
using DorlaTor.Core.Ipc.Client;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.Misc;

namespace UserProfileHosting
{
  public class UserProfileHub : StreamingHubBase<IUserProfileHub, IUserProfileCallback>, IUserProfileHub, CallbackHolder<IUserProfileCallback>
  {
    private readonly UserProfileService profileService;
    private readonly NotificationSender notificationSender;
    private readonly NetworkMonitor networkMonitor;
    private IGroup callbackGroup;
    private IUserProfileCallback callback;
    public IUserProfileCallback Callback
    {
      get
      {
        return this.callback;
      }
      private set
      {
        this.callback = value;
      }
    }
    /// <summary>
    /// Backing delegate for OnCallbackChanged, updated without locks by the accessors below.
    /// </summary>
    private EventHandler callbackChanged;
    public event EventHandler OnCallbackChanged
    {
      add
      {
        EventHandler eventHandler = this.callbackChanged;
        // Compare-and-swap loop: if another thread changed the delegate between the read and the
        // exchange, CompareExchange returns that newer value and the combine is retried on it.
        while (true)
        {
          EventHandler eventHandler2 = eventHandler;
          EventHandler value2 = (EventHandler)Delegate.Combine(eventHandler2, value);
          eventHandler = Interlocked.CompareExchange(ref this.callbackChanged, value2, eventHandler2);
          if (eventHandler == eventHandler2)
          {
            break;
          }
        }
      }
      remove
      {
        EventHandler eventHandler = this.callbackChanged;
        while (true)
        {
          EventHandler eventHandler2 = eventHandler;
          EventHandler value2 = (EventHandler)Delegate.Remove(eventHandler2, value);
          eventHandler = Interlocked.CompareExchange(ref this.callbackChanged, value2, eventHandler2);
          if (eventHandler == eventHandler2)
          {
            break;
          }
        }
      }
    }

      public async Task SetCallback(int clientPid, string userProfileDir)
      {
          // Process.GetProcessById throws if no process has this id, so the call fails before any
          // group or service state is touched.
          string OwnerSidStr = Process.GetProcessById(clientPid).OwnerSidStr();
          this.callbackGroup = await this.Group.AddAsync("callback");
          this.Callback =
              LoggingProxy.CreateProxy<IUserProfileCallback>(this.Broadcast(this.callbackGroup));
          // The callback and directory are set before LoadUserProfile, so the load runs with both
          // already in place.
          this.profileService.SetUserProfileCallback(this.Callback);
          this.profileService.SetUserProfileDir(userProfileDir);
          SidIdentity options = new SidIdentity(OwnerSidStr);
          if (!this.profileService.LoadUserProfile(options))
          {
              throw new Exception("User profile load unexpectedly failed");
          }
          // BroadcastTo limits this initial profile push to the calling connection, so other group
          // members do not receive it again.
          LoggingProxy.CreateProxy<IUserProfileCallback>(this.BroadcastTo(this.callbackGroup, this.ConnectionId))
              .OnUserProfileChanged(this.profileService.GetUserProfile(), false);
          EventHandler eventHandler = this.callbackChanged;
          eventHandler?.Invoke(this, EventArgs.Empty);
      }

      public UserProfileHub(UserProfileService profileService, NotificationSender notificationSender, NetworkMonitor networkMonitor)
    {
      this.profileService = profileService;
      this.notificationSender = notificationSender;
      this.networkMonitor = networkMonitor;
    }

    public Task<UserProfile> GetUserProfile()
    {
      UserProfile result = this.profileService.GetUserProfile();
      return Task.FromResult(result);
    }

    public Task<Nil> UpdateUserProfile(UserProfile profile)
    {
      // The flag is read before and after the update. A reload runs only when the flag goes from
      // false to true, and it is waited on synchronously before the call returns.
      bool isChanged = this.profileService.GetForceRefresh(false);
      this.profileService.UpdateProfile(profile);
      if (this.profileService.GetForceRefresh(false) && !isChanged)
      {
        CallTracer.ReloadAsync(this.notificationSender, "UpdateUserProfile").GetAwaiter().GetResult();
      }

      return Task.FromResult(Nil.Default);
    }
  }
}
