/*
 * Runs an OpenVPN client as a child process and drives it through its TCP management interface.
 * Start rewrites the config template to disk, stops leftover openvpn processes, launches the
 * client with management options and connects. A reader thread hands each line to ParseLine.
 * Notifications (">KIND:...") become LogMessage events, and other replies advance a small state
 * machine held in _waitState. Notifications that arrive while a reply is pending wait in _todo and
 * are replayed as FinishHoldWait frees the state. Results such as credential requests, state
 * changes and pushed DNS or gateway are reported to the OpenVpnClient, and StopService or Dispose
 * send SIGTERM, close the socket and wait for the process.
 */
using DorlaTor.Core;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using Zenrora.CrossSolution.Logging;
using DorlaTor.Core.WebApiInterface;
using MessageLogging;
using OpenVpnConnector;
using ServiceRunner;
using static DorlaTor.Core.Vpn.ConnectionErrorType;

namespace OpenVpnManagement
{
    /// <summary>
    /// The management interface class.
    /// </summary>
    public class OpenVpnManager : IServiceRunner, IDisposable
    {
        public string ConfigTemplate => _configTemplate;

        private static readonly Logger Logger = LogManager.GetLogger("openvpn");

        private readonly OpenVpnClient _serviceConnection;
        private readonly OpenVPNConfig _config;
        /// <summary>
        /// Which command reply the manager is currently waiting for. None means idle, and only in
        /// that state are asynchronous notifications dispatched at once instead of being queued.
        /// </summary>
        private ManagementLockState _waitState;
        /// <summary>
        /// Queue of notifications received while _waitState is not None. It is guarded by locking
        /// the list itself, because Start clears it from the caller's thread while the reader
        /// thread adds and removes entries.
        /// </summary>
        private List<LogMessage> _todo;                  //list with incoming things todo
        private bool _dispose;
        /// <summary>
        /// Gates whether a "&gt;HOLD:Waiting" notification starts the log on, state on, hold
        /// release chain. Start and Connect set it, and SendQuit and SendReconnect clear it so a
        /// hold seen during a signal is not released.
        /// </summary>
        private bool _releaseHold;
        /// <summary>
        /// Set only after HandlePasswordNeed has sent a real username and password. When it stays
        /// false, placeholder "-" credentials are sent instead.
        /// </summary>
        private bool _managementAuthenticated;
        /// <summary>
        /// When true, the next hold asks for the full log history with "log on all" rather than
        /// "log on", and then clears itself.
        /// </summary>
        private bool _firstRun;

        private ProcessStartInfo _startInfo;            //PS startup info structure
        private Process _process;                       //Process structure for spawned client instance

        private readonly string _configTemplate;
        private readonly string _host;
        private readonly int _port;
        private TcpClient _tcpClient;		//gets socket when connected
        private Thread _readerThread;		//reader thread
        private StreamReader _reader;		//reader object
        private StreamWriter _writer;		//writer object
        private CancellationTokenSource _managementShutdown;
        /// <summary>
        /// Cancelled by Disconnect just before it joins the reader thread.
        /// </summary>
        private CancellationTokenSource _portControlShutdown;
        /// <summary>
        /// True only while StopService runs. Connect swallows its exceptions in that window instead
        /// of rethrowing them.
        /// </summary>
        private bool _shutdownRequested;

        /// <summary>
        /// Named event passed to OpenVPN through --service. Because the name is static, setting it
        /// in SendExitSignalToOpenVpn reaches every client started by this class with the same
        /// product name.
        /// </summary>
        private static string _terminateEventName = DorlaTorProcess.ProductName + "_ovpn_exit";
        /// <summary>
        /// Listeners raised from OpenVPN_Exited. They are combined and removed with
        /// compare-and-swap loops rather than a lock.
        /// </summary>
        private EventHandler _exited;
        /// <summary>
        /// Gateway address text stored by SetServiceName and parsed as an IP when the remote lines
        /// of the config are rewritten.
        /// </summary>
        private string _gatewayIp;

        /// <summary>
        /// Set true right after Process.Start succeeds and false by OpenVPN_Exited. SetLock,
        /// SendQuit and StopService poll it.
        /// </summary>
        public bool IsProcessRunning { get; private set; }

        public OpenVpnManager(OpenVPNConfig config, OpenVpnClient serviceConnection, string configTemplate, string host, int port, string logFilePath)
        {
            _todo = new List<LogMessage>();
            _releaseHold = true;
            _config = config;
            _serviceConnection = serviceConnection;
            _configTemplate = configTemplate;
            _host = host;
            _port = port;
            // Create process for external instance of OpenVPN
            _startInfo = new ProcessStartInfo
            {
                FileName = config.OpenVpnExePath,
                WorkingDirectory = Path.GetDirectoryName(config.OpenVpnExePath),
                WindowStyle = ProcessWindowStyle.Hidden,
                CreateNoWindow = true,
                UseShellExecute = false
            };

            // --management-hold keeps OpenVPN idle until "hold release" is sent.
            // --management-query-passwords makes it ask for credentials over the socket (handled
            // in HandlePasswordNeed). The --service event gives a way to stop it without the
            // socket.
            _startInfo.Arguments = (logFilePath != null ? $"--log \"{logFilePath}\"" : string.Empty) +
                                    $" --management {host} {port.ToString(CultureInfo.InvariantCulture)} " +
                                    $"--management-query-passwords --management-hold --management-signal " +
                                    $"--management-forget-disconnect --auth-retry interact --auth-nocache " +
                                    $"--service \"{_terminateEventName}\" 0";

            // The config file named here is written only later by PrepareConfigFile during Start,
            // so the process must not be started before that step.
            if (configTemplate != null)
            {
                _startInfo.Arguments += $" --config \"{config.OpenVpnConfigFilePath}\"";
            }
            else
            {
                throw new ArgumentException("Cannot initialize openvpn connection due to the missing ovpnConfigFileTemplate");
            }
        }

        /// <summary>
        /// The finalizer path still runs StopService(false) but leaves the Process object
        /// undisposed.
        /// </summary>
        ~OpenVpnManager() => Dispose(false);

        /// <summary>
        /// The compare-and-swap loop retries when another thread changed _exited between the read
        /// and the exchange, so concurrent adds or removes are not lost.
        /// </summary>
        public void AddStateListener(EventHandler handler)
        {
            EventHandler current = _exited;
            EventHandler original;
            do
            {
                original = current;
                var combined = (EventHandler)Delegate.Combine(original, handler);
                current = Interlocked.CompareExchange(ref _exited, combined, original);
            } while (current != original);
        }

        /// <summary>
        /// Uses the same retry loop as AddStateListener. Removing a handler that is not subscribed
        /// leaves the delegate unchanged, and the loop ends on the first pass.
        /// </summary>
        public void RemoveStateListener(EventHandler handler)
        {
            EventHandler current = _exited;
            EventHandler original;
            do
            {
                original = current;
                var remaining = (EventHandler)Delegate.Remove(original, handler);
                current = Interlocked.CompareExchange(ref _exited, remaining, original);
            } while (current != original);
        }

        public string GetServiceName()
        {
            // Returns the gateway IP text set through SetServiceName, which
            // ProcessRemoteGatewayServerAddress parses. It stays null until that setter is called.
            return _gatewayIp;
        }

        public void SetServiceName(string serviceName)
        {
            _gatewayIp = serviceName;
        }

        public bool IsRunning()
        {
            // Reports the management socket's connection state, not whether the process is alive.
            // It is false before Connect and after Disconnect.
            return _tcpClient?.Connected ?? false;
        }

        public bool IsHealthy()
        {
            return _shutdownRequested;
        }

        public static string QuoteFileName(string fileName)
        {
            // Backslashes are doubled before quotes are escaped, so the backslashes added for
            // quotes are not doubled again. For example, a\b"c becomes "a\\b\"c". Credentials are
            // quoted this way before being sent.
            return "\"" + fileName.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        void IDisposable.Dispose()
        {
            // Suppressing finalization stops the finalizer from running Dispose a second time.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
		/// Use this method to pass another process to continue
		/// running, e.g. after having detached. In that case, the
		/// process passed in the parameter will take precedence
		/// over this class instance.
		/// </summary>
		/// <param name="process">The other process to connect to</param>
		public void Attach(Process process)
        {
            // Adopts an already running process and its start info. Both exit handlers are
            // subscribed, and EnableRaisingEvents is required for Exited to fire. IsProcessRunning
            // is not changed and no management connection is made here.
            _process = process;
            _startInfo = process.StartInfo;
            _process.Exited += OpenVPN_Exited;
            _process.Exited += process_Exited;
            _process.EnableRaisingEvents = true;
        }

        /// <summary>
		/// Starts the spawned OpenVPN as a child process of this RC process.
		/// </summary>
		public void Start(bool useCustomOvpnConfigCreation)
        {
            // Detaches the previous process from OpenVPN_Exited so that its exit cannot mark the
            // new process as stopped or notify listeners. process_Exited stays subscribed on it,
            // and that handler only logs.
            if (_process != null)
            {
                _process.Exited -= OpenVPN_Exited;
            }

            try
            {
                // Leftover clients are stopped first, and a failure here is only logged so that
                // start-up continues.
                KillExistingOpenVPNProcesses();
            }
            catch (Exception e)
            {
                Logger.Warn("Failed to check/kill openvpn processes: " + e.Message);
            }

            Logger.Info("Starting OpenVPN process with the following args: " + _startInfo.Arguments + "...");

            // Must run before the process starts because --config points at the file written here.
            // Exceptions such as a malformed remote line propagate out of Start.
            PrepareConfigFile(useCustomOvpnConfigCreation);

            // Resets per-session state: holds will be answered, stale queued notifications are
            // dropped and the state machine starts idle.
            _releaseHold = true;
            Logger.Trace("lock(todo)");
            lock (_todo)
            {
                _todo.Clear();
            }
            Logger.Trace("lock(todo) released");

            _waitState = ManagementLockState.None;


            //Start the process
            _process = new Process();
            _process.StartInfo = _startInfo;
            _process.Exited += OpenVPN_Exited;
            _process.Exited += process_Exited;
            _process.EnableRaisingEvents = true;

            //Startup the process and start monitor thread
            try
            {
                // A Win32Exception (for example a missing executable) returns without setting
                // IsProcessRunning or connecting. Other exceptions propagate.
                _process.Start();
            }
            catch (Win32Exception ex)
            {
                Logger.Error(ex, $"Failed to start OpenVPN process. ErrorCode: {ex.ErrorCode}");
                return;
            }

            //We're running
            IsProcessRunning = true;
            Logger.Info("OpenVPN is running");

            // Initiate connection to the OpenVPN management port
            try
            {
                // Connection failures are only logged. The process keeps running and stays in its
                // management hold, because nothing will send "hold release".
                Connect();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to connect to OpenVPN instance");
            }
        }
        /// <summary>
        /// Stops the spawned OpenVPN child instance.
        /// </summary>
        public virtual void StopService(bool killProcess = true)
        {
            try
            {
                // Gives a just-started process up to 5 seconds to be marked running. The loop
                // exits immediately when IsProcessRunning is already true.
                if (killProcess)
                {
                    var timeout = DateTime.Now;
                    while ((DateTime.Now - timeout).TotalSeconds < 5)
                    {
                        if (IsProcessRunning)
                            break;

                        Thread.Sleep(100);
                    }
                }
                // While this flag is set, Connect does not rethrow, and the finally block clears
                // it even if a step below throws.
                _shutdownRequested = true;
                // Asks OpenVPN to quit over the socket first. Closing the socket and waiting for
                // the process come next, and only with killProcess are leftovers signalled and
                // killed. Dispose passes false.
                SendQuit();
                Disconnect();
                _process?.WaitForExit(5000);
                if (killProcess)
                    KillExistingOpenVPNProcesses();
                _process = null;
            }
            finally
            {
                _shutdownRequested = false;
            }
        }

        /// <summary>
		/// Sends a command to the management interface.
		/// </summary>		
		public bool ManagementWrite(string cmd, string cmdToLog = null)
        {
            // A troubleshooting switch drops "password" commands while reporting them as sent.
            if (DorlaTor.Core.Troubleshooting.SimulateAuthCmdNotReachingOvpnServer() && (cmdToLog?.StartsWith("password") == true))
                return true;
            var result = false;
            if (cmdToLog == null)
                cmdToLog = cmd;
            // Returns false when there is no connected socket. Locking _writer serializes writes
            // from the reader thread and from callers such as SendQuit.
            if (_tcpClient?.Connected == true)
            {
                lock (_writer)
                {
                    Logger.Trace($"OVPN MGMT OUT: \"{cmdToLog}\"");
                    try
                    {
                        _writer.WriteLine(cmd);
                        _writer.Flush();
                        result = true;
                    }
                    catch (Exception ex)
                    {
                        // Write errors are logged and reported through the false return instead of
                        // being thrown.
                        Logger.Warn(ex, "Failed to send \"" + cmdToLog + "\" Connection closed?");
                    }
                }
            }
            else
            {
                Logger.Trace($"Trying to send \"{cmdToLog}\" command to OpenVPN process, but there is no connection");
            }
            return result;
        }

        /// <summary>
		/// Sends a SIGTERM to OpenVPN to stop instance.
		/// </summary>		
		public void SendQuit()
        {
            Logger.Trace("SendQuit()");
            if (IsRunning())
            {
                // SetLock waits until the state machine is idle. The SIGTERM is then re-sent every
                // 200 ms until a reply resets the state through DispatchResponse, the socket
                // drops, or 10 seconds pass.
                SetLock(ManagementLockState.SignalSIGTERM);
                _releaseHold = false;
                Logger.Info("Sending signal to quit");
                ManagementWrite("signal SIGTERM");
                var startTime = DateTime.Now;
                while (_waitState == ManagementLockState.SignalSIGTERM && IsRunning() &&
                       ((DateTime.Now - startTime).TotalSeconds < 10))
                {
                    Thread.Sleep(100);
                    ManagementWrite("signal SIGTERM");
                    Thread.Sleep(100);
                }
            }
        }

        public void SendReconnect()
        {
            if (IsRunning())
            {
                // Reuses the SignalSIGTERM state for SIGHUP. This loop has no time limit: it ends
                // when a reply clears the state or when a write fails.
                SetLock(ManagementLockState.SignalSIGTERM);
                _releaseHold = false;
                Logger.Info("Sending signal to restart");
                ManagementWrite("signal SIGHUP");
                while (_waitState == ManagementLockState.SignalSIGTERM)
                {
                    Thread.Sleep(100);
                    if (!ManagementWrite("signal SIGHUP"))
                        break;
                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>
        /// Opens a network socket to the OpenVPN Management Interface as specified by the
        /// constructor values.
        /// </summary>
        /// <remarks>Correspoding docs in http://openvpn.net/index.php/open-source/documentation/miscellaneous/79-management-interface.html </remarks>
        /// <exception cref="InvalidOperationException">When the OpenVPN process isn't running</exception>
        /// <exception cref="System.Net.Sockets.SocketException">When there's a problem connecting via sockets</exception>
        private void Connect()
        {
            try
            {
                if (!IsProcessRunning)
                {
                    Logger.Warn("OpenVPN process is not running, nothing to connect to");
                    throw new InvalidOperationException("No OpenVPN instance");
                }

                _releaseHold = true;
                // Bounds the connect attempt to 30 seconds. Cancellation surfaces as an exception,
                // which is rethrown below unless a shutdown is in progress.
                var timeout = new CancellationTokenSource();
                timeout.CancelAfter(30000);
                _tcpClient = new TcpClient();
                Logger.Info($"Connecting to: {_host}:{_port}");
                Logger.Info(LogIdentity.Connect(3) + "Open VPN Connection initiated");
                // await via GetAwaiter() instead of .Wait() because this call can be cancelled through the token due to timeouts being set. If we
                // block it by calling Wait, we can't interrupt a block call with a timeout.
                _tcpClient.ConnectAsync(_host, _port, timeout.Token).GetAwaiter().GetResult();

                _managementShutdown = new CancellationTokenSource();
                _portControlShutdown = new CancellationTokenSource();

                // The reader and the writer wrap the same network stream. The reader thread starts
                // only after both exist, because parsed notifications can trigger writes.
                _reader = new StreamReader(_tcpClient.GetStream());
                _writer = new StreamWriter(_tcpClient.GetStream());

                _readerThread = new Thread(ReaderThreadMethod) { Name = "management interface reader thread" };
                _readerThread.Start();
            }
            catch (Exception ex)
            {
                if (!_shutdownRequested)
                {
                    Logger.Error(ex, "Failed to connect to OpenVPN instance");
                    throw;
                }
            }
        }

        private void Disconnect()
        {
            Logger.Trace("Disconnect()");
            // Does nothing when Connect never created a client.
            if (_tcpClient == null)
            {
                return;
            }

            if (_tcpClient.Connected)
            {
                Logger.Info($"Disconnecting from management interface at {_host}:{_port}");
            }
            // Disconnect can run on the reader thread itself, for example from a handler, and
            // joining that thread from itself would never return. After the 500 ms join times out,
            // closing the streams below ends the blocked read.
            if (_readerThread != null && !Thread.CurrentThread.Equals(_readerThread))
            {
                _portControlShutdown.Cancel();
                if (!_readerThread.Join(500))
                {
                    Logger.Warn("Timed-out waiting for reader thread to stop");
                }
            }
            _reader?.Close();
            _writer?.Close();
            _tcpClient.Close();
        }

        /// <summary>
        /// Returns with OpenVPN processes that are executed from the correct path as passed to dorlator
        /// when created.
        /// </summary>
        private static Process[] GetOpenVPNProcesses()
        {
            var processes = new List<Process>();
            try
            {
                // Lists processes named openvpn and keeps those whose executable directory matches
                // that of DorlaTorProcess.OpenVpnExePath, ignoring case. Processes whose module
                // cannot be read, or whose path is null, throw inside the inner try and are
                // skipped.
                var openVPNProcesses = Process.GetProcessesByName("openvpn");
                var dorlaTorProcessPath =
                    Path.GetDirectoryName(DorlaTorProcess.OpenVpnExePath);
                foreach (var p in openVPNProcesses)
                {
                    try
                    {
                        // process might already exited under some inknown circumstances, just skip it
                        if (Path.GetDirectoryName(p.MainModule?.FileName).Equals(dorlaTorProcessPath,
                            StringComparison.OrdinalIgnoreCase))
                        {
                            processes.Add(p);
                        }
                    }
                    catch (Exception)
                    {
                        // ignored
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Warn(e, "Error reading openvpn process list");
            }
            return processes.ToArray();
        }

        private static void SendExitSignalToOpenVpn()
        {
            try
            {
                // Opens the named event, or creates it if it does not exist, and sets it. Any
                // OpenVPN started with --service and this name will see the event and exit.
                EventWaitHandle OpenVpnExitEvent = new EventWaitHandle(false, EventResetMode.ManualReset, _terminateEventName);
                OpenVpnExitEvent.Set();
                OpenVpnExitEvent.Close();
            }
            catch (Exception e)
            {
                Logger.Warn(e, "Exception when sending exit signal");
            }
        }

        /// <summary>
        /// Prepares the class before a first client starts: clients left running by an earlier run
        /// of the service are stopped.
        /// </summary>
        public static void Initialize()
        {
            // Called before any client runs, so that clients left by an earlier run do not hold
            // the same management port or adapter.
            KillExistingOpenVPNProcesses();
        }

        public static void KillExistingOpenVPNProcesses()
        {
            // check existing processes and kill them
            var existingProcesses = GetOpenVPNProcesses();
            // With no matching process it returns without signalling.
            if (!existingProcesses.Any())
            {
                return;
            }

            // The exit event is signalled first. Each process then gets 5 seconds in parallel to
            // exit before it is killed, and WaitAll returns once every wait or kill has finished.
            // Errors for a single process are ignored.
            SendExitSignalToOpenVpn();

            Logger.Info(
                $"{existingProcesses.Length} openvpn.exe processes detected, waiting for them to finish...");
            var tasks = new List<Task>();

            foreach (var process in existingProcesses)
            {
                tasks.Add(Task.Run(() =>
                {
                    try
                    {
                        if (!process.WaitForExit(5000))
                        {
                            Logger.Info($"Failed to exit openvpn.exe {process.Id}, killing");
                            process.Kill();
                        }
                    }
                    catch (Exception)
                    {
                        // ignored
                    }
                }));
            }

            Task.WaitAll(tasks.ToArray());
        }

        private void ExecuteAsyncEvent(LogMessage message)
        {
            Logger.Trace($"Extracted async event:  {message.GetKind()}: {message.Message}, waitState={_waitState}");
            // Runs on the reader thread. While a reply is pending, the notification is queued so
            // that handlers, which may send commands of their own, never interleave with the
            // command in flight.
            if (_waitState != ManagementLockState.None)
            {
                // We are busy right now.
                Logger.Trace("lock(todo)");
                lock (_todo)
                {
                    _todo.Add(message);
                }
                Logger.Trace("lock(todo) released");
            }
            else
            {
                // We are idle right now, this makes sure everything is in sync again
                // by executing E sequentially
                DispatchAsyncEvent(message);
            }
        }

        private void DispatchResponse(string response)
        {
            // Advances the command chain on each reply. For example, a hold triggers "log on"
            // (WaitingLogOn), whose reply runs HandleState and sends "state on"
            // (WaitingStateResponse). That reply runs HoldRelease and sends "hold release"
            // (WaitingSignalHoldRelease), and its reply returns the state to None.
            switch (_waitState)
            {
                case ManagementLockState.WaitingLogOnAll:
                    // The first reply line to "log on all" only narrows the state to WaitingLogOn.
                    // It is forced because the state is not None, and SetLock would otherwise
                    // wait.
                    SetLock(ManagementLockState.WaitingLogOn, true);
                    break;

                case ManagementLockState.WaitingLogOn:
                    // No break, intentional
                case ManagementLockState.WaitingLogFinish:
                    HandleState(response);
                    break;

                case ManagementLockState.WaitingStateResponse:
                    HoldRelease();
                    break;

                case ManagementLockState.WaitingSignalHoldRelease:
                    FinishHoldWait();
                    break;

                // The reply to a SIGTERM or SIGHUP clears the state, which ends the resend loops
                // in SendQuit and SendReconnect.
                case ManagementLockState.SignalSIGTERM:
                    FinishHoldWait();
                    break;

                default:
                    FinishHoldWait();
                    break;
            }
        }

        private void SetLock(ManagementLockState newLock)
        {
            SetLock(newLock, false);
        }

        private void SetLock(ManagementLockState newLock, bool forceSet)
        {
            // A forced set replaces the state immediately, even when it is busy.
            if (forceSet)
            {
                _waitState = newLock;
                return;
            }

            Logger.Trace($"SetLock({newLock})");
            // Otherwise it spins until the state is None. If the process stops or the socket
            // disconnects first, it returns without taking the state, and callers then write their
            // command anyway.
            while (IsProcessRunning && IsRunning())
            {
                if (_waitState == ManagementLockState.None)
                {
                    _waitState = newLock;
                    Logger.Trace($"SetLock({newLock}) succeeded");
                    return;
                }
            }
            Logger.Trace($"SetLock({newLock}) exit");
        }

        private void FinishHoldWait()
        {
            LogMessage queuedMessage = null;

            Logger.Trace("ReleaseLock() exit");

            Logger.Trace("lock(todo)");
            // Only the oldest queued notification is taken. Any others stay queued until a later
            // release, and they remain queued if the replayed handler takes the state again.
            lock (_todo)
            {
                if (_todo.Count > 0)
                {
                    queuedMessage = _todo[0];
                    _todo.RemoveAt(0);
                }
            }
            Logger.Trace("lock(todo) released");

            Logger.Trace("ReleaseLock() reset state");
            // The state is reset before the queued message is dispatched, so that the dispatched
            // handler can take it with SetLock without waiting.
            _waitState = ManagementLockState.None;

            if (queuedMessage != null)
            {
                // We just released a lock, so we are idle now.
                // In case any event was queued up in the background
                // while we were waiting disaptch it now.
                DispatchAsyncEvent(queuedMessage);
            }

            Logger.Trace("ReleaseLock() exit");
        }

        private void HoldRelease()
        {
            // Frees the state before taking WaitingSignalHoldRelease, because SetLock would
            // otherwise wait for itself.
            FinishHoldWait();
            SetLock(ManagementLockState.WaitingSignalHoldRelease);
            ManagementWrite("hold release");
        }

        private void HandleState(string lines)
        {
            FinishHoldWait();
            // Lines run from index 0 up to length minus 3. For example, a one-line reply "SUCCESS:
            // ..." plus the newline appended by ParseLine splits into two elements, giving an
            // upper bound of 1 and a limit of 0, so no line is logged.
            string[] ll = lines.Split("\n".ToCharArray());

            for (int ln = 0; ln < ll.GetUpperBound(0) - 1; ln++)
            {
                ExtractLogLineParts(ll[ln]);
            }

            // Install OnStateChange() asynchronous state callback
            SetLock(ManagementLockState.WaitingStateResponse);
            ManagementWrite("state on");
        }

        private void DispatchAsyncEvent(LogMessage message)
        {
            Logger.Trace($"ExecuteAsyncEvent({message.GetKind()})");
            // Only these kinds have handlers. Any other kind, including need_str, is dropped after
            // the trace line.
            switch (message.GetKind())
            {
                case LogMessage.MessageKind.verification_needed:
                    HandlePasswordNeed(message);
                    break;

                case LogMessage.MessageKind.hold:
                    HandleHold(message);
                    break;

                case LogMessage.MessageKind.state_line:
                    HandleStateSingleLine(message);
                    break;

                case LogMessage.MessageKind.log_line:
                    HandleLog(message);
                    break;

                case LogMessage.MessageKind.fatal_error:
                    _serviceConnection.HandleConnectionError(DorlaTor.Core.Vpn.ConnectionErrorType.Native);
                    break;

                case LogMessage.MessageKind.unknown:
                default:
                    break;
            }
            Logger.Trace($"ExecuteAsyncEvent({message.GetKind()}) finished");
        }

        private void HandleLog(LogMessage message)
        {
            ExtractLogLineParts(message.Message);
            if (message.Message.Contains("PUSH_REPLY", StringComparison.InvariantCultureIgnoreCase))
            {
                string dns = null;
                string gatewayIp = null;
                string[] splits = message.Message.Split(',');
                string dnsRow =
                    splits.FirstOrDefault(x => x.StartsWith("dhcp-option DNS", StringComparison.InvariantCultureIgnoreCase));
                if (dnsRow != null)
                {
                    dns = dnsRow.Substring("dhcp-option DNS".Length).Trim();
                }

                string gatewayIpRow =
                    splits.FirstOrDefault(x => x.StartsWith("route-gateway", StringComparison.InvariantCultureIgnoreCase));
                if (gatewayIpRow != null)
                {
                    gatewayIp = gatewayIpRow.Substring("route-gateway".Length).Trim();
                }

                _serviceConnection.HandleGatewayInfo(dns, gatewayIp);
            }
        }

        private void HandleStateStringParts(string[] parts)
        {
            foreach (string p in parts)
            {
                Logger.Info("ovpn_param: " + p);
            }

            // Parts follow the STATE layout of timestamp, state name, description and local IP, so
            // at least two parts are required. States not listed here are only logged.
            switch (parts[1].ToUpper(CultureInfo.InvariantCulture))
            {
                case "ASSIGN_IP":
                    {
                        string dhcpIp = parts[3];
                        _serviceConnection.OnGatewayAddressReceived.Invoke(IPAddress.Parse(dhcpIp));
                        break;
                    }
                case "CONNECTED":
                    {
                        _serviceConnection?.HandleConnectionRestored();
                        break;
                    }
                case "RECONNECTING":
                    {
                        _serviceConnection.HandleProtocolReconnect();
                        break;
                    }
                case "ERROR":
                    {
                        _serviceConnection.HandleConnectionError(DorlaTor.Core.Vpn.ConnectionErrorType.Native);
                        break;
                    }
                case "EXITING":
                    {
                        Logger.Trace("Received EXITING");
                        break;
                    }
            }
        }

        private void HandleStateSingleLine(LogMessage message)
        {
            // Relies on ParseLine having split the state line on commas into the details.
            string[] parts = message.GetDetails();
            HandleStateStringParts(parts);

            Logger.Info("State change: " + message.GetDetails()[1]);
        }

        private void HandleHold(LogMessage message)
        {
            // Only "Waiting" holds are answered, and only while _releaseHold is set. This starts
            // the chain that ends in "hold release" through DispatchResponse.
            if (message.Message.Contains("Waiting") && _releaseHold)
            {
                if (_firstRun)
                {
                    SetLock(ManagementLockState.WaitingLogOnAll);
                    ManagementWrite("log on all");
                    _firstRun = false;
                    return;
                }

                SetLock(ManagementLockState.WaitingLogOn);
                ManagementWrite("log on");
            }
        }

        /// <param name="message"></param>
        /// <remarks> >PASSWORD:Need 'Auth' username/password or >PASSWORD:Need 'Private Key' password</remarks>
        private void HandlePasswordNeed(LogMessage message)
        {
            // ParseLine orders the details as auth type, request and kind. For example, "Need
            // 'Auth' username/password" gives args "Auth", subcmd "username/password" and response
            // "Need".
            string[] parts = message.GetDetails();
            string args = parts[0];
            string subcmd = parts[1];
            string response = parts[2];

            if (response.Equals("Need", StringComparison.OrdinalIgnoreCase))
            {
                if ((args.Equals("Auth", StringComparison.OrdinalIgnoreCase)) &&
                     (subcmd.Equals("username/password", StringComparison.OrdinalIgnoreCase)))
                {
                    // Credentials come back as username then password. Real values are sent only
                    // when the username is non-null and the password is non-empty.
                    string[] credentials = _serviceConnection.GetCredentials();
                    _managementAuthenticated = false;
                    if (credentials != null)
                    {
                        string username = credentials[0];
                        string password = credentials[1];

                        if (username != null && args.Length > 0)
                        {
                            if (password != null && password.Length > 0)
                            {
                                ManagementWrite("username \"" + args + "\" " + QuoteFileName(username));
                                // Reads two lines synchronously on the reader thread after the
                                // username is sent. Each line also goes through ParseLine, so
                                // replies are processed before the password is sent. The password
                                // is logged as "[...]".
                                ReadLine();
                                ReadLine();
                                ManagementWrite($"password \"{args}\" {QuoteFileName(password)}", $"password \"{args}\" {"[...]"}");
                                _managementAuthenticated = true;
                                _serviceConnection?.OnNetworkChanged.Invoke();
                            }
                        }
                    }

                    if (!_managementAuthenticated)
                    {
                        // With no usable credentials, "-" is sent for both fields so the request
                        // is still answered.
                        ManagementWrite("username '" + args + "' -");
                        ManagementWrite("password '" + args + "' -");
                    }
                }
            }
            else if (response.Equals("Verification Failed", StringComparison.OrdinalIgnoreCase))
            {
                Logger.Info("Authentication Failed said remote server");
                _serviceConnection.HandleConnectionError(AuthFail);
            }
            else
            {
                Logger.Info("Unknown 'PASSWORD' reply from remote server: " + response);
                _serviceConnection.HandleConnectionError(AuthFail);
            }
        }

        private void ExtractLogLineParts(string line)
        {
            // Splits into at most three parts so commas in the message text survive. For example,
            // "123,I,hello, world" logs "hello, world, 123". A non-numeric first field logs
            // timestamp 0.
            string[] args = line.Split(',', 3);
            if (!long.TryParse(args[0], out long timestamp))
                timestamp = 0;
            Logger.Info("{0}, {1}", args[2], timestamp);
        }

        /// <summary>
        /// Parses a line of output from the management interface
        /// </summary>
        /// <param name="line">output from the management interface</param>
        /// <remarks>Corresponding docs in http://openvpn.net/index.php/open-source/documentation/miscellaneous/79-management-interface.html </remarks>
        private void ParseLine(string line)
        {
            // ReadLine passes only non-null lines, so this guard applies to other callers.
            if (line == null)
            {
                Logger.Trace("Empty line, skipping...");
                // EOF, connection terminated
                return;
            }

            if (line.StartsWith(">", StringComparison.OrdinalIgnoreCase))
            {
                // The notification name is the text between '>' and the first ':'. For example,
                // ">STATE:123,CONNECTED,SUCCESS" gives notification "STATE" and args
                // "123,CONNECTED,SUCCESS".
                string notification = line.Substring(1, line.IndexOf(":", StringComparison.OrdinalIgnoreCase) - 1);
                string args = line.Substring(notification.Length + 2);
                string[] arguments = null;
                LogMessage.MessageKind type = LogMessage.ParseKind(notification);
                switch (type)
                {
                    case LogMessage.MessageKind.need_str:
                        // NEED-STR carries a single-quoted name; only the text between the first
                        // pair of quotes is kept as the one argument.
                        string quotedArgs = args.Substring(args.IndexOf('\'') + 1);
                        arguments = new string[] { quotedArgs.Substring(0, quotedArgs.IndexOf('\'')) };
                        break;

                    case LogMessage.MessageKind.state_line:
                        arguments = args.Split(',');
                        break;

                    case LogMessage.MessageKind.verification_needed:

                        // For example, "Need 'Auth' username/password" gives needArgs "Auth'
                        // username/password" and authType "Auth". Skipping the closing quote and
                        // the space leaves "username/password".
                        if (args.StartsWith("Need", StringComparison.OrdinalIgnoreCase))
                        {
                            //expecting something like >PASSWORD:Need  'Auth' username/password
                            string needArgs = args.Substring(args.IndexOf('\'') + 1);
                            string authType = needArgs.Substring(0, needArgs.IndexOf('\''));
                            string response = needArgs.Substring(needArgs.IndexOf('\'') + 2);
                            arguments = new string[] { authType, response, "Need" };
                        }
                        else if (args.StartsWith("Verification Failed:", StringComparison.OrdinalIgnoreCase))
                        {
                            //expecting something like >PASSWORD:Verification Failed:  'Auth'
                            string needArgs = args.Substring(args.IndexOf('\'') + 1);
                            string authType = needArgs.Substring(0, needArgs.IndexOf('\''));
                            arguments = new string[] { authType, null, "Verification" };
                        }
                        break;
                }
                // Notifications of unknown kind fall through to the check below, where the leading
                // '>' routes them to DispatchResponse as a reply.
                if (type != LogMessage.MessageKind.unknown)
                {
                    ExecuteAsyncEvent(new LogMessage(type, args, arguments));
                    return;
                }
            }

            if (line.StartsWith("SUCCESS: ", StringComparison.OrdinalIgnoreCase) ||
                line.StartsWith("ERROR: ", StringComparison.OrdinalIgnoreCase) ||
                line.StartsWith(">", StringComparison.OrdinalIgnoreCase) ||
                line.EndsWith("END" + Environment.NewLine, StringComparison.OrdinalIgnoreCase))
            {
                // The newline is appended so that HandleState's split on '\n' sees a trailing
                // element.
                DispatchResponse(line + Environment.NewLine);
            }
        }

        /// <summary>
        /// The worker method for the reader thread.
        /// Checks for incoming data and raises events if it's asynchronous
        /// </summary>
        private void ReaderThreadMethod()
        {
            // Errors raised after the socket is already closed, as after Disconnect, count as a
            // controlled shutdown. An error while the socket is still connected is reported to the
            // client as a Native connection error.
            bool wasController = true;
            try
            {
                while (ReadLine())
                { }
            }
            catch (Exception e)
            {
                if (_tcpClient.Connected)
                {
                    Logger.Error(e, "readerThread died unexpectedly.");
                    wasController = false;
                }
            }
            finally
            {
                Logger.Info("Management interface connection at {0}:{1} is closed {2}.", _host, _port,
                    wasController
                        ? " due to the controlled OpenVPN process shutdown"
                        : " unexpectedly");
                // The socket is closed on every exit path so that IsRunning turns false and any
                // SetLock spin ends.
                _tcpClient.Close();
                if (!wasController)
                {
                    _serviceConnection.HandleConnectionError(DorlaTor.Core.Vpn.ConnectionErrorType.Native);
                }
            }
        }

        private bool ReadLine()
        {
            try
            {
                // Blocks until a full line arrives. A null at end of stream returns false, which
                // stops the reader loop. Cancellation also returns false.
                var line = _reader.ReadLine();
                Logger.Trace("OVPN MGMT IN: " + line);

                if (line != null)
                {
                    ParseLine(line);
                    return true;
                }

                return false;
            }
            catch (OperationCanceledException) //reader shutdown 
            {
                return false;
            }
        }

        public void Dispose(bool disposing)
        {
            // Runs only once. StopService(false) neither waits for the process to be marked
            // running nor kills leftover clients, and the Process object is disposed only on the
            // explicit Dispose path.
            if (!_dispose)
            {
                Logger.Info("OpenVPN.Dispose()");
                // Make our best attempt at terminating
                StopService(false);

                if (disposing && _process != null)
                {
                    _process.Dispose();
                }
                _process = null;

                _dispose = true;
            }
        }

        /// <summary>
        /// OpenVPN exited
        /// </summary>
        private void OpenVPN_Exited(object sender, EventArgs e)
        {
            ((Process)sender).Exited -= OpenVPN_Exited;

            // Clearing this flag ends SetLock spins and lets shutdown loops finish. Listeners are
            // then told that the process has exited.
            IsProcessRunning = false;

            Logger.Info("OpenVPN stopped, isRunning set to false");

            // Tell the rest of the world that we exited...
            _exited?.Invoke(this, new EventArgs());
        }

        private void process_Exited(object sender, EventArgs e)
        {
            ((Process)sender).Exited -= process_Exited;
            // Only logs. It is subscribed alongside OpenVPN_Exited, including on adopted
            // processes.
            Logger.Info("OpenVPN.exe process exited");
        }

        /// <summary>
        /// Processes the config file and replaces "remote SERVER_IP SERVER_PORT PROTOCOL" with "remote GATEWAY_IP SERVER_PORT PROTOCOL"
        /// </summary>
        /// <param name="configEntries">Contents of the config file</param>
        private void ProcessRemoteGatewayServerAddress(string[] configEntries)
        {
            // Rewrites the array in place. Only lines whose first word is exactly "remote" match,
            // so an option such as "remote-cert-tls" is left alone, and a bare "remote" throws.
            // Port and protocol come from the service connection, then from the original line (udp
            // by default), then 1194 udp.
            for (int i = 0; i < configEntries.Length; i++)
            {
                string entry = configEntries[i].TrimStart();
                if (entry.StartsWith("remote", StringComparison.OrdinalIgnoreCase) &&
                    (entry.Length == "remote".Length || char.IsWhiteSpace(entry["remote".Length])))
                {
                    string[] remoteValues = entry.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (remoteValues.Length < 2)
                    {
                        // something wrong with the 'remote' line, bail
                        throw new InvalidOperationException($"Vpn server configuration is malformed - can't read 'remote'");
                    }

                    // If the stored gateway text is not an IP address, this remote line is kept
                    // unchanged and the loop moves on to the next line.
                    if (!IPAddress.TryParse(GetServiceName(), out IPAddress gatewayIp))
                    {
                        Logger.Warn($"unable to parse gateway ip \"{GetServiceName()}\"");
                        continue;
                    }

                    // Use data from the service connection
                    int portFromServer = _serviceConnection.ResolveListenPort;
                    string protocolFromServer = _serviceConnection.GetConnectionProtocol();

                    if (portFromServer > 0 && !string.IsNullOrEmpty(protocolFromServer))
                    {
                        configEntries[i] = $"remote {gatewayIp} {portFromServer} {protocolFromServer}";
                        Logger.Info($"Using ServiceConnection port {portFromServer} and protocol {protocolFromServer} from OnSdpServiceConnectionUpdate");
                    }
                    else if (remoteValues.Length >= 3)
                    {
                        // Fallback to original config values
                        string port = remoteValues[2];
                        string protocol = remoteValues.Length >= 4 ? remoteValues[3] : "udp";
                        configEntries[i] = $"remote {gatewayIp} {port} {protocol}";
                        Logger.Info($"Using original config port {port} and protocol {protocol}");
                    }
                    else
                    {
                        // Last resort - sensible defaults
                        configEntries[i] = $"remote {gatewayIp} 1194 udp";
                        Logger.Info("Using default values (original config incomplete)");
                    }
                }
            }
        }

        /// <summary>
        /// Returns the index where the new configuration option should be added in the ovpn file,
        /// which is the line matching the given option, or the start of the file if there is none.
        /// </summary>
        /// <param name="newOvpnConfigFileContents"></param>
        /// <param name="optionName"></param>
        private int GetNewConfigOptionInsertIndex(List<string> newOvpnConfigFileContents, string optionName)
        {
            // Matches whole lines exactly. With an inline "<ca>" line the inserts land just above
            // the CA block, and otherwise at the top of the file.
            var index = newOvpnConfigFileContents.IndexOf(optionName);
            if (index < 0)
                index = 0;
            return index;
        }

        private void PrepareConfigFile(bool useCustomOvpnConfigCreation)
        {
            // The constructor already rejects a null template, so this return only guards later
            // callers.
            if (_configTemplate == null)
                return;

            // create full config for processing
            var newConfigFileContents = Utils.TextToArray(_configTemplate).ToList();

            // Every insert uses this same index, so each new line pushes the previous inserts
            // down. The last inserted option therefore ends up first, and all of them still
            // precede "<ca>".
            var caStartIndex = GetNewConfigOptionInsertIndex(newConfigFileContents, "<ca>");

            // Disable renegotiation
            var reneg = newConfigFileContents.FirstOrDefault(x => x.StartsWith("reneg-sec"));
            // An existing reneg-sec line is replaced in place, while a missing one is inserted. In
            // both cases exactly one value is left.
            if (reneg != null)
                // Remove renegotiations
                newConfigFileContents[newConfigFileContents.IndexOf(reneg)] = "reneg-sec 0";
            else
                newConfigFileContents.Insert(caStartIndex, "reneg-sec 0");

            var ipWin32Line = newConfigFileContents.FirstOrDefault(x => x.TrimStart().StartsWith("ip-win32", StringComparison.OrdinalIgnoreCase));
            if (ipWin32Line != null)
                newConfigFileContents[newConfigFileContents.IndexOf(ipWin32Line)] = "ip-win32 ipapi";
            else
                newConfigFileContents.Insert(caStartIndex, "ip-win32 ipapi");

            // Handle timeout configuration
            var connectTimeoutLine = newConfigFileContents.FirstOrDefault(x => x.TrimStart().StartsWith("connect-timeout", StringComparison.OrdinalIgnoreCase));
            if (connectTimeoutLine != null)
                newConfigFileContents[newConfigFileContents.IndexOf(connectTimeoutLine)] = "connect-timeout 30";
            else
                newConfigFileContents.Insert(caStartIndex, "connect-timeout 30");

            // Only when a default gateway is found: pushed DNS servers are ignored, and DNS
            // servers outside the user's subnet get host routes through the local default gateway.
            if (!useCustomOvpnConfigCreation &&
                NetworkInterfaceHelper.GetDefaultGatewayAndDnsServers(out string dgatewayIp, out List<DnsAndSubnet> dnsAndSubnetsList, out _))
            {
                newConfigFileContents.Insert(caStartIndex, "pull-filter ignore \"dhcp-option DNS\"");

                foreach (var dnsAndSubnet in dnsAndSubnetsList)
                {
                    if (!dnsAndSubnet.IsDnsAndUserInSameSubnet)
                        newConfigFileContents.Insert(caStartIndex, $"route {dnsAndSubnet.DnsIp} 255.255.255.255 {dgatewayIp}");
                }
            }

            var arrayNewOpenVPNConfig = newConfigFileContents.ToArray();

            // read in config and alter the remote line
            ProcessRemoteGatewayServerAddress(arrayNewOpenVPNConfig);

            Directory.CreateDirectory(_config.OpenVpnConfigDir);
            // The directory is created first because WriteAllLines does not create it. Any
            // existing file at the config path is overwritten.
            File.WriteAllLines(_config.OpenVpnConfigFilePath, arrayNewOpenVPNConfig);
        }
    }
}
