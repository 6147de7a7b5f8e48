/*
 * Manages one dial-up style VPN connection through a phone-book entry and a dialer object, and
 * reports its state through z6JhAs8O6I. Connect runs on a thread-pool thread: it builds a new
 * dialer, brings the phone-book entry in line with the config, and starts an asynchronous dial
 * whose result arrives in OnDialCompleted. A shared watcher reports connect and disconnect events
 * by name. A disconnect starts a background reconnect loop that runs only while reconnection is
 * enabled and the recorded session hash still matches the dropped session. HangUp and Dispose turn
 * that loop off. Every phone-book access goes through UsePhoneBook, which holds one static lock
 * shared by all instances.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Threading;
using NLog;
using VpnStateDelegates;
using Payloads;
using DorlaTor.Core.Sdp;
using DorlaTor.Core.Vpn;
using DorlaTor.Core.WebApiInterface;

namespace RasVpn.Connections
{
    public abstract class RasVpnConnection : memnFaquQwUP3wKcbwo<RasVPNConfig>
    {
        /// <summary>
        /// The OS-version gate used when creating an entry and after a reconnect; set to 6.1 in the
        /// static constructor.
        /// </summary>
        protected static readonly System.Version minimumOsVersion;
        protected ERbYDuR1CqNJ1bWDmEE dialer;
        protected readonly fb17JGHrCb9lyLwOF5W watcher;
        private bool disposed;
        /// <summary>
        /// Number of retried dials since the last dial from Connect; ShouldRetryDial reads it and
        /// OnDialCompleted increments it.
        /// </summary>
        private long dialRetryCount;
        /// <summary>
        /// Hash of the handle of the session this object last saw as connected, or -1 when none is
        /// known. A reconnect loop keeps going only while this equals the hash it was started with.
        /// </summary>
        private int activeSessionHash;
        private static readonly NLog.Logger Log;
        /// <summary>
        /// Shared by every instance, so phone-book reads and writes from different connections and
        /// threads never overlap.
        /// </summary>
        private static readonly object PhoneBookLock;
        /// <summary>
        /// Kept as a long so Interlocked can read and write it from thread-pool threads: 1 means
        /// reconnects are allowed, 0 means they are not.
        /// </summary>
        private long reconnectEnabled;
        /// <summary>
        /// How long each reconnect attempt waits before dialing; the constructor sets it to 5
        /// seconds.
        /// </summary>
        private System.TimeSpan reconnectTimeout;

        private bool IsReconnectEnabled()
        {
            return System.Threading.Interlocked.Read(ref reconnectEnabled) == 1L;
        }

        private void SetReconnectEnabled(bool value)
        {
            System.Threading.Interlocked.Exchange(ref reconnectEnabled, (long)(value ? 1 : 0));
        }

        public System.TimeSpan GetReconnectTimeout()
        {
            return reconnectTimeout;
        }

        public void SetReconnectTimeout(System.TimeSpan value)
        {
            reconnectTimeout = value;
        }

        public static readonly string PhonebookEntryName;

        static RasVpnConnection()
        {
            Log = NLog.LogManager.GetCurrentClassLogger();
            minimumOsVersion = new System.Version(6, 1);
            PhoneBookLock = new object();
            PhonebookEntryName = "ZenroraEntry";
        }

        /// <summary>
        /// Traced case by case: when current is Reconnecting, the inner test is always true because
        /// current cannot also be Disconnecting, so the method returns false. For any other current
        /// state it returns true. HangUp passes it with the Disconnected request.
        /// </summary>
        internal static bool CanTransition(VPNConnectionState current, VPNConnectionState requested)
        {
            if (current == VPNConnectionState.Reconnecting)
            {
                if (requested != VPNConnectionState.Reconnecting || current != VPNConnectionState.Disconnecting)
                {
                    return requested == VPNConnectionState.Connecting && current == VPNConnectionState.Disconnecting;
                }
            }

            return true;
        }

        /// <summary>
        /// Derived classes must override this method to return a dial entry
        /// </summary>
        /// <param name="config">VPN Config for this connection</param>
        /// <param name="phoneBook">Current Ras Phone Book</param>
        /// <returns>A dial entry for this connection.</returns>
        protected abstract vlbPT0KHevQgmPOMMqu CreateEntry(RasVPNConfig config, iq6pdbUHJeUt2mv16XI phoneBook);

        /// <summary>
        /// Registers handlers on the shared watcher, so Dispose(true) must run to remove them
        /// again.
        /// </summary>
        protected RasVpnConnection(SdpChannel channel, RasVPNConfig config, fb17JGHrCb9lyLwOF5W connectionWatcher) : base(channel)
        {
            // -1 means no session is known; AttachAlreadyConnected records its handle hash
            // over any earlier value.
            activeSessionHash = -1;
            reconnectTimeout = System.TimeSpan.FromSeconds(5.0);
            GfL4LmnXpE = config.Name;
            hhi4qEVR3d = config.NetworkId;
            MesxGJIcYG(config);
            QHhh77Mihw();
            watcher = connectionWatcher;
            connectionWatcher.C5vH6JGpMi(OnWatcherConnected);
            connectionWatcher.VlfHwMnTMt(OnWatcherDisconnected);
        }

        /// <summary>
        /// Disables reconnects first so a running reconnect loop stops at its next check. If the
        /// dialer is absent or BGXRJjQMnr is false, the method then hangs up the matching active
        /// connection, or reports Disconnected when none exists. In every non-Disconnected case it
        /// ends by removing the phone-book entry.
        /// </summary>
        public override void HangUp()
        {
            SetReconnectEnabled(false);
            if (ConnectionState == VPNConnectionState.Disconnected)
            {
                return;
            }

            J3bhhSFfgD();
            z6JhAs8O6I(VPNConnectionState.Disconnecting, null);
            // Copied to a local so a dialer replaced by another thread does not change which
            // object is used in the checks below.
            ERbYDuR1CqNJ1bWDmEE currentDialer = dialer;
            currentDialer?.xB7R4xN8Q3();
            if (currentDialer == null || !currentDialer.BGXRJjQMnr)
            {
                try
                {
                    ResultData connection = GetActiveConnection();
                    if (connection != null)
                    {
                        Log.Trace("Hangup connection");
                        connection.YAKWcnoU8B();
                    }
                    else
                    {
                        // Only reached when no active connection exists; with CanTransition, the
                        // change is refused while the state is Reconnecting.
                        z6JhAs8O6I(VPNConnectionState.Disconnected, new VpnStateTransitionPredicate(CanTransition));
                    }
                }
                catch (System.Exception exception)
                {
                    Log.Error(exception, "Exception while hanging up RAS connection on Disconnect");
                }

                TryRemoveRasConnection();
            }
        }

        /// <summary>
        /// Adopts a session that is already up without dialing. The new dialer lets a later drop
        /// reconnect, and the state passes through Connecting to Connected.
        /// </summary>
        public void AttachAlreadyConnected(ResultData connection)
        {
            int hashCode = connection.Handle.GetHashCode();
            Log.Info("Setting as already connected connection with RasHandle hash code " + hashCode.ToString());
            dialer = CreateDialer();
            // Records this session hash, replacing any earlier one.
            System.Threading.Interlocked.Exchange(ref activeSessionHash, hashCode);
            SetReconnectEnabled(true);
            z6JhAs8O6I(VPNConnectionState.Connecting, null);
            SetStateConnected();
        }

        /// <summary>
        /// Reports the Error state before the base class handles the error.
        /// </summary>
        internal override void HandleConnectionError(ConnectionErrorType errorType)
        {
            z6JhAs8O6I(VPNConnectionState.Error, null);
            base.HandleConnectionError(errorType);
        }

        protected Op4FgAWVbK7AQ988y5h FindDeviceByName(string name)
        {
            Op4FgAWVbK7AQ988y5h device = null;
            DorlaTor.Retries.InvokeWithRetries(delegate
            {
                // Matches the first device whose name equals the given name ignoring case;
                // returns null if none matches after the retries.
                device = Op4FgAWVbK7AQ988y5h.e7wWMDrBu8().FirstOrDefault((Op4FgAWVbK7AQ988y5h d) => string.Compare(d.IAKW3HM0mZ(), name, System.StringComparison.CurrentCultureIgnoreCase) == 0);
            }, 2, new System.TimeSpan?(System.TimeSpan.FromSeconds(1.0)));
            return device;
        }

        protected virtual void OnBeforeDial()
        {
        }

        protected virtual void OnDialEntry(vlbPT0KHevQgmPOMMqu entry)
        {
        }

        /// <summary>
        /// Only Disconnected or Error start a dial; any other state is logged and ignored. The work
        /// runs on a thread-pool thread, so the caller returns before the dial finishes.
        /// </summary>
        public override void Connect()
        {
            if (disposed)
            {
                Log.Info("Attempt to connect using disposed {0} connection", GetType().Name);
                return;
            }

            switch (ConnectionState)
            {
                case VPNConnectionState.Disconnected:
                case VPNConnectionState.Error:
                    ERbYDuR1CqNJ1bWDmEE dialingDialer = null;
                    ThreadPool.QueueUserWorkItem(delegate (object state)
                    {
                        try
                        {
                            Log.Info("Trying to connect to: {0}, VPN Type: {1}, FQDN: {2}", GfL4LmnXpE, GetType().Name, i7Ox7d3jWu()?.DomainName ?? "");
                            // If PRmhq93RXJ returns false, the state goes straight back to
                            // Disconnected and no dialer is created.
                            z6JhAs8O6I(VPNConnectionState.Connecting);
                            mkGxEUkv6M();
                            if (!PRmhq93RXJ())
                            {
                                z6JhAs8O6I(VPNConnectionState.Disconnected);
                            }
                            else
                            {
                                dialer = CreateDialer();
                                // Resetting the session hash to -1 stops any reconnect loop still
                                // waiting on an earlier session.
                                Interlocked.Exchange(ref activeSessionHash, -1);
                                SetReconnectEnabled(true);
                                OnBeforeDial();
                                // False here means either the matching entry is already connected,
                                // so the state was set to Connected, or nothing should be dialed.
                                bool flag = PreparePhonebookEntry();
                                dialingDialer = dialer;
                                // The dial is asynchronous; its result arrives in OnDialCompleted.
                                // The retry count is reset so each Connect allows its own retries.
                                if (flag && dialingDialer != null && !dialingDialer.XvARoY6Nx3())
                                {
                                    Interlocked.Exchange(ref dialRetryCount, 0L);
                                    dialingDialer.h1rRhmNvGy();
                                }
                                else if (ConnectionState != VPNConnectionState.Connected)
                                {
                                    LogSkippedDial(dialingDialer, flag);
                                    z6JhAs8O6I(VPNConnectionState.Disconnected);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // An exception thrown after the dialer was canceled is dropped without
                            // moving to Error.
                            if (!(dialingDialer != null && dialingDialer.XvARoY6Nx3()))
                            {
                                LogConnectionFailure(ex);
                                FailConnection();
                            }
                        }
                    });
                    break;
                default:
                    Log.Info("Attempt to connect " + mcxxcTrveV() + " connection, which is already active.");
                    break;
            }
        }

        /// <summary>
        /// Runs under the phone-book lock. If an entry with this connection's name exists, its
        /// MiJKbd1YCb is compared with that of a freshly built entry. If they are equal and a
        /// session is active, the state becomes Connected and false is returned. If they are equal
        /// and no session is active, the existing entry is dialed. If they differ, the entry takes
        /// the new value, any active session is hung up, and the entry is saved. If no entry
        /// exists, a new one is created with fixed settings. OnDialEntry sees the entry only when
        /// true is returned.
        /// </summary>
        private bool PreparePhonebookEntry()
        {
            bool entryIsOkToDial = true;
            vlbPT0KHevQgmPOMMqu entry = null;
            bool flag = false;
            UsePhoneBook(delegate (iq6pdbUHJeUt2mv16XI phoneBook)
            {
                entry = FindExistingEntry(phoneBook);
                if (entry != null)
                {
                    // Built with a null phone book only to get the expected value for comparison;
                    // it is not added anywhere.
                    vlbPT0KHevQgmPOMMqu expectedEntry = CreateEntry(i7Ox7d3jWu(), null);
                    if (expectedEntry.MiJKbd1YCb().Equals(entry.MiJKbd1YCb()))
                    {
                        if (GetActiveConnection() != null)
                        {
                            SetStateConnected();
                            entryIsOkToDial = false;
                            return;
                        }
                    }
                    else
                    {
                        entry.ogDKtQOsec(expectedEntry.MiJKbd1YCb());
                        ResultData connection = GetActiveConnection();
                        if (connection != null)
                        {
                            connection.YAKWcnoU8B();
                        }
                        entry.G58KOD6XmS();
                    }
                }
                else
                {
                    flag = true;
                }

                if (flag)
                {
                    entry = CreateEntry(i7Ox7d3jWu(), phoneBook);
                    entry.AYTK3QHp8e().nCYTaa9X0b(false);
                    entry.AYTK3QHp8e().Y4aTcUAkwe(false);
                    entry.AYTK3QHp8e().u00TqwfAsO(false);
                    entry.AYTK3QHp8e().rkV08x9WfI(false);
                    entry.AYTK3QHp8e().a2WT5yiHp1(false);
                    entry.O5WJ2U7iIT(30);
                    entry.eEmJZy3N1i(0);
                    entry.AYTK3QHp8e().T970fM4drt(true);
                    entry.AYTK3QHp8e().pqMTBrB8US(true);
                    entry.AYTK3QHp8e().BGgTouEYGq(true);
                    entry.AYTK3QHp8e().Nw3TDT64GX(true);
                    // Gives the entry the fixed static PhonebookEntryName rather than the
                    // per-connection name used for lookups.
                    entry.xYQoYrm8DN(RasVpnConnection.PhonebookEntryName);
                    if (System.Environment.OSVersion.Version >= RasVpnConnection.minimumOsVersion)
                    {
                        entry.HM9JqstZdK().sSEU4Pi7GP(false);
                    }
                    entry.G58KOD6XmS();
                }
            });
            if (entryIsOkToDial)
            {
                OnDialEntry(entry);
            }

            return entryIsOkToDial;
        }

        /// <summary>
        /// Each dialer uses the same phone-book path as UsePhoneBook and the connection's name. It
        /// gets fresh credentials from the current config, and OnDialCompleted is subscribed to it.
        /// </summary>
        private ERbYDuR1CqNJ1bWDmEE CreateDialer()
        {
            ERbYDuR1CqNJ1bWDmEE newDialer = new ERbYDuR1CqNJ1bWDmEE();
            newDialer.OdIRZbZW7M(new JaT9sgBiIZ0vtBUOHPN(true, false, false));
            newDialer.XuTRmjZJ7C(0);
            newDialer.W5wRVw1Ahy(GfL4LmnXpE);
            newDialer.loRRUK0hAu(iq6pdbUHJeUt2mv16XI.VJnUBc5nJt(XJA0YufhTrgsZTnrr6v.phmnBjihLx));
            newDialer.e6VBrXFcki(true);
            newDialer.MwURsgSE0x(Jarli1HWI2a3JHlnd6K.Ea8HDA1ivt);
            newDialer.r3eR8n0tXG = CreateCredentials();
            newDialer.YWlBAesxU8(OnDialCompleted);
            newDialer.W8ZBIYIhVl((object sender, f8RXBbgpolcZFHjjaGx args) =>
                Log.Trace(args.Handle.GetHashCode().ToString() + " " + args.afbg2ilve9().ToString())
            );
            return newDialer;
        }

        /// <summary>
        /// Unsubscribes itself first, so a completion is handled only once unless a retry
        /// subscribes again. A completion from a dialer that is no longer the current one, for
        /// example after ReconnectNow replaced it, is ignored. The cases are checked in order:
        /// cancel, timeout, error, then success. A success records the session hash and sets
        /// Connected.
        /// </summary>
        private void OnDialCompleted(object sender, kyQNGxHxR67NMLIqD6v args)
        {
            Log.Info(mcxxcTrveV() + " Dialer_DialCompleted");
            ERbYDuR1CqNJ1bWDmEE completedDialer = (ERbYDuR1CqNJ1bWDmEE)sender;
            completedDialer.uqXBEq5EJA(OnDialCompleted);
            if (completedDialer != dialer)
            {
                return;
            }

            if (args.Cancelled || completedDialer.XvARoY6Nx3())
            {
                Log.Info("The connection was canceled by the user");
                TryRemoveRasConnection();
                z6JhAs8O6I(VPNConnectionState.Disconnected);
            }
            else if (args.jvXHuXPjgu())
            {
                Log.Info("Connection Timeout: The connection timedout, please check you internet connectivity and try again");
                FailConnection();
            }
            else if (args.Error != null)
            {
                if (ShouldRetryDial(args.Error))
                {
                    long value = Interlocked.Increment(ref dialRetryCount);
                    Log.Info(args.Error, $"{GfL4LmnXpE} going to retry dial, retry attempt #{value}. ");
                    // Subscribes again before redialing, because the handler was removed at the
                    // top of this method.
                    completedDialer.YWlBAesxU8(OnDialCompleted);
                    completedDialer.h1rRhmNvGy();
                }
                else
                {
                    LogConnectionFailure(args.Error, LogLevel.Warn);
                    FailConnection();
                }
            }
            else if (args.kUERr2Ifgp())
            {
                int hashCode = args.Handle.GetHashCode();
                Log.Info($"Connected successfully to {GfL4LmnXpE} VPN type: {GetType().Name} RasHandle hash code: {hashCode}");
                Interlocked.Exchange(ref activeSessionHash, hashCode);
                SetStateConnected();
            }
        }

        /// <summary>
        /// Allows a redial only for RAS error codes 868 and 809, and only while fewer than two
        /// retries have been made. Example: errors at counts 0 and 1 are redialed and push the
        /// count to 2; a third error fails the connection, so there are at most three dials in all.
        /// </summary>
        private bool ShouldRetryDial(System.Exception exception)
        {
            if (System.Threading.Interlocked.Read(ref dialRetryCount) >= 2L)
            {
                return false;
            }

            return exception is ProtocolException rasException && (rasException.ErrorCode == 868 || rasException.ErrorCode == 809);
        }

        /// <summary>
        /// Events for other connections are filtered out by comparing names without regard to case.
        /// Recording the new hash ends any reconnect loop tied to an earlier session.
        /// </summary>
        private void OnWatcherConnected(object sender, PayloadEventArgs args)
        {
            if (!GfL4LmnXpE.Equals(args.GetPayload().pGWWIwk5Pe(), System.StringComparison.CurrentCultureIgnoreCase) || disposed)
            {
                return;
            }

            int hashCode = args.GetPayload().Handle.GetHashCode();
            Log.Info(GfL4LmnXpE + " watcher received connect event. RasHandle hash code: " + hashCode.ToString());
            Interlocked.Exchange(ref activeSessionHash, hashCode);
        }

        /// <summary>
        /// Calls zaMWLt7mSP(true) on the dropped session, logging rather than rethrowing any
        /// exception, then starts a reconnect tied to that session's hash.
        /// </summary>
        private void OnWatcherDisconnected(object sender, PayloadEventArgs args)
        {
            if (!GfL4LmnXpE.Equals(args.GetPayload().pGWWIwk5Pe(), System.StringComparison.CurrentCultureIgnoreCase) || disposed)
            {
                return;
            }

            int hashCode = args.GetPayload().Handle.GetHashCode();
            Log.Info(GfL4LmnXpE + " watcher received disconnect event. RasHandle hash code: " + hashCode.ToString());
            try
            {
                args.GetPayload().zaMWLt7mSP(true);
            }
            catch (System.Exception exception)
            {
                Log.Error(exception, "Ex while hanging up");
            }

            StartReconnectThread(hashCode);
        }

        /// <summary>
        /// If the current dialer is canceled, the method reports Disconnected and does not
        /// reconnect. Otherwise a thread-pool thread waits initialDelayMs and gives up if there is
        /// no dialer, if BGXRJjQMnr is set, or if the session hash has changed. Each loop pass
        /// dials again and waits up to 20 seconds for the connection to show as Connected with the
        /// new handle.
        /// </summary>
        private void StartReconnectThread(int sessionHandleHash, int initialDelayMs = 5000)
        {
            Log.Debug($"StartReconnectThread({sessionHandleHash})");
            if (dialer != null && dialer.XvARoY6Nx3())
            {
                Log.Info("No reconnects required for RasHandle hash code {0} - dialer is Canceled", sessionHandleHash);
                z6JhAs8O6I(VPNConnectionState.Disconnected);
            }
            else
            {
                Log.Info("Preparing reconnection thread for RasHandle hash code " + sessionHandleHash.ToString());
                ThreadPool.QueueUserWorkItem(delegate (object state)
                {
                    try
                    {
                        if (disposed)
                        {
                            return;
                        }

                        Thread.Sleep(initialDelayMs);
                        if (dialer == null)
                        {
                            Log.Warn("No reconnects possible for RasHandle hash code {0} - dialer is null ", sessionHandleHash);
                            return;
                        }

                        int currentSession = activeSessionHash;
                        // The session check makes a drop that was already handled elsewhere, or a
                        // newer session, cancel this reconnect.
                        if (dialer.BGXRJjQMnr || currentSession != sessionHandleHash)
                        {
                            string text = dialer.BGXRJjQMnr ? " dialer is busy" : $" active session changed to {currentSession}";
                            Log.Info("No reconnects required for RasHandle hash code {0} - {1}", sessionHandleHash, text);
                        }
                        else if (IsReconnectEnabled())
                        {
                            int num = 0;
                            bool connected;
                            Log.Info(GfL4LmnXpE + " starting reconnection attempts");
                            // Also rechecked after each failed pass, so HangUp or a new session
                            // ends the loop.
                            while (IsReconnectEnabled() && activeSessionHash == sessionHandleHash)
                            {
                                num++;
                                try
                                {
                                    z6JhAs8O6I(VPNConnectionState.Reconnecting);
                                    // The PRmhq93RXJ result is checked only after the wait below;
                                    // if it is false, the loop removes the entry and stops.
                                    bool isDns = PRmhq93RXJ();
                                    dialer.r3eR8n0tXG = CreateCredentials();
                                    TryRemoveRasConnection();
                                    OnBeforeDial();
                                    // The return value is ignored here: the loop dials even when
                                    // the existing entry was found connected.
                                    PreparePhonebookEntry();
                                    WaitBeforeReconnect();
                                    if (!IsReconnectEnabled() || !isDns)
                                    {
                                        TryRemoveRasConnection();
                                        break;
                                    }

                                    connected = false;
                                    mewEeWd114O8RQYKFpw rh = dialer.h1rRhmNvGy();
                                    // Exceptions thrown while reading the connection status are
                                    // swallowed, and that poll counts as not connected.
                                    SpinWait.SpinUntil(delegate
                                    {
                                        ResultData activeConnection = GetActiveConnection();
                                        try
                                        {
                                            connected = activeConnection != null && activeConnection.Handle == rh && activeConnection.LtFV2KqoSG().cIvdsCAW5u() == AxWKhWd0ZhUFgZXZ016.hToQabdoxLkQZta6In8.Connected;
                                        }
                                        catch { }
                                        return connected;
                                    }, 1000 * 20);
                                    if (!connected)
                                    {
                                        // A dial that is not Connected within 20 seconds is
                                        // stopped with xB7R4xN8Q3, and the next pass starts
                                        // without the 5-second pause used after exceptions.
                                        dialer.xB7R4xN8Q3();
                                        continue;
                                    }

                                    if (System.Environment.OSVersion.Version >= minimumOsVersion)
                                    {
                                        ResultData connection = GetActiveConnection();
                                        if (connection != null)
                                        {
                                            CUuhL6AL0i(connection.LtFV2KqoSG().we8dMLa6MG());
                                        }
                                    }
                                    z6JhAs8O6I(VPNConnectionState.Connected);
                                    Log.Info("{0} reconnection attempts finished successfully. Number of attempts: {1}", GfL4LmnXpE, num);
                                    return;
                                }
                                catch (System.Exception exception)
                                {
                                    // Logs only attempts 1, 7, 13 and so on, which limits log
                                    // volume during long outages.
                                    if (num % 6 == 1)
                                    {
                                        Log.Trace(exception, "Reconnection attempt " + num.ToString() + " failed.");
                                    }

                                    Thread.Sleep(5000);
                                }
                            }

                            // Reached when reconnects were disabled, the session changed, or
                            // PRmhq93RXJ returned false. The message says "canceled" only when
                            // reconnects are now disabled.
                            Log.Info("{0} reconnection attempts {1}. Number of attempts: {2}", GfL4LmnXpE, IsReconnectEnabled() ? "finished unsuccessfully" : "have been canceled", num);
                            z6JhAs8O6I(VPNConnectionState.Disconnected);
                        }
                        else
                        {
                            Log.Info("No reconnects required for RasHandle hash code {0}", sessionHandleHash);
                            z6JhAs8O6I(VPNConnectionState.Disconnected);
                        }
                    }
                    catch (System.Exception exception)
                    {
                        Log.Error(exception, "Unexpected exception in connWatcher_Disconnected");
                    }
                });
            }
        }

        /// <summary>
        /// Replaces the dialer and starts the reconnect loop at once with no initial delay, tied to
        /// the current session hash. Because the hash matches, the loop runs unless the new dialer
        /// reports BGXRJjQMnr.
        /// </summary>
        public void ReconnectNow()
        {
            dialer = CreateDialer();
            SetReconnectEnabled(true);
            J3bhhSFfgD();
            StartReconnectThread(activeSessionHash, 0);
        }

        public void SetStateConnected()
        {
            z6JhAs8O6I(VPNConnectionState.Connected, null);
        }

        /// <summary>
        /// The order ends in Disconnected after Error, which leaves the object in a state that
        /// Connect accepts again.
        /// </summary>
        private void FailConnection()
        {
            TryRemoveRasConnection();
            F9HhGUYyDA(ConnectionErrorType.CONNECTION_ERROR);
            z6JhAs8O6I(VPNConnectionState.Error, null);
            z6JhAs8O6I(VPNConnectionState.Disconnected);
        }

        /// <summary>
        /// Deletes this connection's entry from the phone book by name. RAS error 623 counts as
        /// success; any other failure is logged and returns false instead of throwing.
        /// </summary>
        public bool TryRemoveRasConnection()
        {
            try
            {
                RasVpnConnection.UsePhoneBook(delegate (iq6pdbUHJeUt2mv16XI phoneBook)
                {
                    phoneBook.p7MUVDaK4c.p5ooxRbroP(GfL4LmnXpE);
                });
            }
            catch (System.Exception exception)
            {
                if (exception is ProtocolException rasException && rasException.ErrorCode == 623)
                {
                    return true;
                }

                Log.WarnException("Failed to remove RAS connection from the collection on error", exception);
                return false;
            }

            return true;
        }

        ~RasVpnConnection()
        {
            Dispose(false);
        }

        /// <summary>
        /// Runs only once. Watcher handlers and the dialer are released only on an explicit
        /// Dispose; the finalizer path just marks the object disposed and clears its references.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposed)
            {
                return;
            }

            if (disposing)
            {
                if (watcher != null)
                {
                    watcher.M6FHSPNQMx(OnWatcherConnected);
                    watcher.h0jHngibsQ(OnWatcherDisconnected);
                }

                if (dialer != null)
                {
                    dialer.Dispose();
                }
            }

            // Set before the base call, so Connect and the watcher handlers stop acting on this
            // object.
            disposed = true;
            MesxGJIcYG(null);
            dialer = null;
            base.Dispose(disposing);
        }

        /// <summary>
        /// Never throws: any failure is logged, at Warn for RAS errors and at Error otherwise, and
        /// an empty collection is returned.
        /// </summary>
        public static ReadOnlyCollection<ResultData> GetActiveRasConnections()
        {
            try
            {
                return ResultData.r2XVya2bXF();
            }
            catch (System.Exception exception)
            {
                if (exception is ProtocolException rasException)
                {
                    Log.WarnException("Failed to get active Ras connections. ErrorCode: " + rasException.ErrorCode.ToString(), exception);
                }
                else
                {
                    Log.ErrorException("Failed to get active Ras connections.", exception);
                }

                return new ReadOnlyCollection<ResultData>(new List<ResultData>());
            }
        }

        /// <summary>
        /// Matches by exact, case-sensitive string equality, unlike the case-insensitive name
        /// checks in the watcher handlers.
        /// </summary>
        protected ResultData GetActiveConnection()
        {
            return GetActiveRasConnections().FirstOrDefault((ResultData x) => x.pGWWIwk5Pe() == mcxxcTrveV());
        }

        /// <summary>
        /// A missing entry is reported as null instead of a KeyNotFoundException.
        /// </summary>
        private vlbPT0KHevQgmPOMMqu FindExistingEntry(iq6pdbUHJeUt2mv16XI phoneBook)
        {
            vlbPT0KHevQgmPOMMqu result = null;
            try
            {
                result = phoneBook.p7MUVDaK4c.BBvoupESMe(GfL4LmnXpE);
            }
            catch (System.Collections.Generic.KeyNotFoundException)
            {
            }
            return result;
        }

        /// <summary>
        /// Opens a new phone book at the fixed path for each call and disposes it after the action.
        /// The static lock serializes all callers, and exceptions from the action propagate to the
        /// caller.
        /// </summary>
        public static void UsePhoneBook(System.Action<iq6pdbUHJeUt2mv16XI> action)
        {
            string value = iq6pdbUHJeUt2mv16XI.VJnUBc5nJt(XJA0YufhTrgsZTnrr6v.phmnBjihLx);
            lock (PhoneBookLock)
            {
                using (iq6pdbUHJeUt2mv16XI phoneBook = new iq6pdbUHJeUt2mv16XI())
                {
                    phoneBook.EbwUoFSjkb(value);
                    action(phoneBook);
                }
            }
        }

        private void LogConnectionFailure(System.Exception exception, NLog.LogLevel level = null)
        {
            if (level == null)
            {
                level = NLog.LogLevel.Error;
            }

            if (exception is ProtocolException rasException)
            {
                Log.LogException(level, "RAS - related connection failure. RAS error code: " + rasException.ErrorCode.ToString(), exception);
            }
            else
            {
                Log.LogException(level, "Connection failed.", exception);
            }
        }

        /// <summary>
        /// A timeout of one second or less is slept in a single call. A longer one is slept in
        /// one-second steps while reconnects stay enabled, so HangUp shortens the wait. Example:
        /// the default 5 seconds gives up to five one-second sleeps.
        /// </summary>
        private void WaitBeforeReconnect()
        {
            System.TimeSpan timeout = System.TimeSpan.FromSeconds(1.0);
            if (timeout >= GetReconnectTimeout())
            {
                Thread.Sleep(GetReconnectTimeout());
                return;
            }
            var sw = DateTime.Now;
            while (IsReconnectEnabled() && DateTime.Now - sw < GetReconnectTimeout())
            {
                Thread.Sleep(timeout);
            }
        }

        private static void LogSkippedDial(ERbYDuR1CqNJ1bWDmEE skippedDialer, bool canDial)
        {
            string text = $"Not really connecting... CanDialPhonebookEntry: {canDial}, ";
            text = ((skippedDialer == null) ? (text + "dialer does not exist") : (text + "dialer exists and is " + (skippedDialer.XvARoY6Nx3() ? "Canceled" : "not Canceled")));
            Log.Info(text);
        }

        /// <summary>
        /// A missing config, username or password becomes an empty string, so the credential object
        /// is always created.
        /// </summary>
        private System.Net.NetworkCredential CreateCredentials()
        {
            return new System.Net.NetworkCredential(i7Ox7d3jWu()?.VpnUsername ?? string.Empty, i7Ox7d3jWu()?.VpnPassword ?? string.Empty);
        }
    }
}
