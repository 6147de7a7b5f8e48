/*
 * Starts a local OpenVPN process, steers it through its management interface over TCP, and turns
 * its notifications into calls on a VpnCallbacks object and into the process-stopped and
 * connection-lost events. StartOpenVpn does four things in order: it ends leftover OpenVPN
 * processes, writes the config file, launches the executable and then connects the management
 * socket. The socket's reader thread parses each line and passes it on, either as a notification
 * or as a command reply. A single waitState field records which reply is awaited. Notifications
 * that arrive while a reply is pending wait in pendingEvents and run one at a time as replies
 * release the state. Stop and Dispose send SIGTERM, close the socket and then wait for the process
 * to exit or kill it.
 */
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
using DorlaTor.Core.WebApiInterface;
using Process = System.Diagnostics.Process;

namespace OpenVpnControl
{
    using Messaging;
    using DorlaTor.Core;
    using DorlaTor.Core.Vpn;

    public class OpenVPN : IDisposable
    {
        private static readonly Logger logger = LogManager.GetLogger("openvpn");
        private readonly OpenVPNConfig config;
        private VpnCallbacks callbacks;
        /// <summary>
        /// Names the management reply currently awaited; OpenVpnState.None means no reply is
        /// pending, so a notification may run at once instead of being queued.
        /// </summary>
        private OpenVpnState waitState;
        /// <summary>
        /// Notifications that arrived while waitState was not None, kept oldest first; the list
        /// also serves as the lock object guarding itself.
        /// </summary>
        private List<Message> pendingEvents;
        private bool disposed;
        /// <summary>
        /// When false, a "Waiting" hold notification is ignored and OpenVPN stays held; the quit
        /// and restart paths clear it so a held process is not released while being stopped.
        /// </summary>
        private bool autoReleaseHold;
        private bool credentialsSent;
        private bool logAll;
        private ProcessStartInfo startInfo;
        private Process process;
        /// <summary>
        /// Set to true only after process.Start succeeds, and set back to false by
        /// ProcessHasExited.
        /// </summary>
        private bool isRunning;

        private string configText;
        private readonly string managementHost;
        private readonly int managementPort;
        private TcpClient managementClient;
        private Thread readerThread;
        private StreamReader reader;
        private StreamWriter writer;
        private CancellationTokenSource connectionCancellation;
        private CancellationTokenSource readerCancellation;
        private bool isStopping;
        /// <summary>
        /// Shared by the --service argument and SignalExitEvent, so setting this named event asks
        /// every OpenVPN instance started with it to exit.
        /// </summary>
        private static readonly string ExitEventName = DorlaTorProcess.ProductName + "_ovpn_exit";
        private string gatewayIp;

        public string GetConfigText()
        {
            return configText;
        }

        /// <summary>
        /// Only builds the ProcessStartInfo; nothing is started until StartOpenVpn. The process is
        /// told to hold until released, to ask for passwords over the management port, and to watch
        /// ExitEventName.
        /// </summary>
        public OpenVPN(OpenVPNConfig config, 
            VpnCallbacks callbacks,
            string configText, string managementHost, int managementPort, string logFilePath)
        {
            pendingEvents = new List<Message>();
            autoReleaseHold = true;
            this.config = config;
            this.callbacks = callbacks;
            this.configText = configText;
            this.managementHost = managementHost;
            this.managementPort = managementPort;
            startInfo = new ProcessStartInfo();
            startInfo.FileName = config.OpenVpnExePath;
            startInfo.WorkingDirectory = Path.GetDirectoryName(config.OpenVpnExePath);
            startInfo.WindowStyle = ProcessWindowStyle.Hidden;
            startInfo.CreateNoWindow = true;
            startInfo.UseShellExecute = false;
            // With a null logFilePath the argument string begins with a space before --management,
            // which is harmless in a command line.
            startInfo.Arguments = (logFilePath != null ? ("--log \"" + logFilePath + "\"") : string.Empty) +
                " --management " + managementHost + " " + managementPort.ToString(CultureInfo.InvariantCulture) +
                " --management-query-passwords --management-hold --management-signal --management-forget-disconnect --auth-retry interact --auth-nocache --service "
                + "\"" + ExitEventName + "\"" + " 0";
            // --config is added only when config text was given, because WriteConfigFile writes
            // OpenVpnConfigFilePath only in that case.
            if (configText != null)
            {
                startInfo.Arguments += (" --config \"" + config.OpenVpnConfigFilePath + "\"");
            }
        }

        ~OpenVPN()
        {
            Dispose(false);
        }

        private event EventHandler ProcessExited;

        private event EventHandler UnexpectedDisconnect;

        public void AddStoppedHandler(EventHandler handler)
        {
            ProcessExited += handler;
        }

        public void RemoveStoppedHandler(EventHandler handler)
        {
            ProcessExited -= handler;
        }

        public void AddConnectionLostHandler(EventHandler handler)
        {
            UnexpectedDisconnect += handler;
        }

        public void RemoveConnectionLostHandler(EventHandler handler)
        {
            UnexpectedDisconnect -= handler;
        }

        public string GetGatewayIp()
        {
            return gatewayIp;
        }

        public void SetGatewayIp(string value)
        {
            gatewayIp = value;
        }

        public bool GetIsRunning()
        {
            return isRunning;
        }

        public bool GetIsConnected()
        {
            // A null managementClient, before the first connect, counts as not connected.
            return managementClient?.Connected ?? false;
        }

        public bool GetIsStopping()
        {
            return isStopping;
        }

        public static string QuoteArgument(string what)
        {
            // Backslashes are doubled before quotes are escaped, so the backslashes added for
            // quotes are not doubled again; p"w\d becomes "p\"w\\d".
            return "\"" + what.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        void IDisposable.Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Adopts an already running process: its StartInfo replaces the one from the constructor
        /// and is used again by a later StartOpenVpn, and its exit updates isRunning just as a
        /// started process does.
        /// </summary>
        public void AttachProcess(Process process)
        {
            this.process = process;
            startInfo = process.StartInfo;
            this.process.Exited += ProcessHasExited;
            this.process.Exited += ProcessExitedLog;
            this.process.EnableRaisingEvents = true;
        }

        public virtual void StartOpenVpn()
        {
            // Detaching ProcessHasExited from the previous process keeps its later exit from
            // clearing isRunning or raising ProcessExited for the new instance.
            if (process != null)
            {
                process.Exited -= ProcessHasExited;
            }

            try
            {
                KillOpenVpnProcesses();
            }
            catch (Exception ex)
            {
                logger.Warn("Failed to check/kill openvpn processes: " + ex.Message);
            }

            logger.Info("Starting OpenVPN process...");

            // The config file must exist before Start because the --config argument points at it.
            WriteConfigFile();

            autoReleaseHold = true;
            logger.Trace("lock(todo)");
            // Notifications queued by a previous session are dropped so they are not replayed into
            // this one.
            lock (pendingEvents)
            {
                pendingEvents.Clear();
            }
            logger.Trace("lock(todo) released");

            // Starting from None lets the first hold notification run directly instead of being
            // queued.
            waitState = OpenVpnState.None;
            process = new Process();
            process.StartInfo = startInfo;
            process.Exited += ProcessHasExited;
            process.Exited += ProcessExitedLog;
            process.EnableRaisingEvents = true;
            try
            {
                process.Start();
            }
            catch (Win32Exception win32Exception)
            {
                // On launch failure isRunning stays false and no management connection is tried.
                logger.Error(win32Exception, $"Failed to start OpenVPN process. ErrorCode: {win32Exception.ErrorCode}");
                return;
            }
            isRunning = true;
            logger.Info("OpenVPN is running");
            try
            {
                // Connection failures are logged here and not passed to the caller, so a running
                // process can be left without a management link; GetIsConnected then reports
                // false.
                ConnectManagement();
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Failed to connect to OpenVPN instance");
            }
        }

        public virtual void Stop(bool cleanupOpenVpnFilesAndDirectory = true)
        {
            try
            {
                // With cleanup on, this waits up to 5 seconds for the process to be reported
                // running, so a stop issued right after a start still finds something to quit.
                // Polling is every 100 ms and ends as soon as isRunning is true.
                if (cleanupOpenVpnFilesAndDirectory)
                {
                    DateTime now = DateTime.Now;
                    while ((DateTime.Now - now).TotalSeconds < 5.0)
                    {
                        if (isRunning)
                        {
                            break;
                        }
                        Thread.Sleep(100);
                    }
                }
                // While isStopping is true, connection errors in ConnectManagement are swallowed
                // instead of rethrown; the finally block always clears it.
                isStopping = true;
                SendQuit2();
                DisconnectManagement();
                process?.WaitForExit(5000);
                if (cleanupOpenVpnFilesAndDirectory)
                {
                    KillOpenVpnProcesses();
                }
                // Process is dropped even if WaitForExit timed out; with cleanup off (as from
                // Dispose) a process still running is not killed here.
                process = null;
            }
            finally
            {
                isStopping = false;
            }
        }

        public bool SendCommand(string command, string displayText = null)
        {
            // When the troubleshooting switch is on, the password command is reported as sent
            // without being written, as if it never reached OpenVPN.
            if (Troubleshooting.SimulateAuthCmdNotReachingOvpnServer() &&
                displayText?.StartsWith("password") == true)
            {
                return true;
            }

            var wasSent = false;
            // displayText replaces the command in every log line, so a caller can keep secrets
            // such as the password out of the log.
            var logText = displayText ?? command;
            if (managementClient?.Connected ?? false)
            {
                // Writes come from both the reader thread and caller threads; locking the writer
                // keeps two commands from interleaving on the socket.
                lock (writer)
                {
                    logger.Trace("OVPN MGMT OUT: \"" + logText + "\"");
                    try
                    {
                        writer.WriteLine(command);
                        writer.Flush();
                        wasSent = true;
                    }
                    catch (Exception e)
                    {
                        logger.Warn(e, "Failed to send \"" + logText + "\" Connection closed?");
                    }
                }
            }
            else
            {
                logger.Trace("Trying to send \"" + logText + "\" command to OpenVPN process, but there is no connection");
            }
            return wasSent;
        }

        public void SendQuit2()
        {
            logger.Debug("SendQuit()");
            if (GetIsConnected())
            {
                // Claims QuitWait before signalling so the reply to the signal command releases it
                // through HandleResponse, which ends the loop below.
                SetLock(OpenVpnState.QuitWait);
                autoReleaseHold = false;
                logger.Info("Sending signal to quit");
                SendCommand("signal SIGTERM", null);
                DateTime now = DateTime.Now;
                // SIGTERM is resent every 200 ms until a reply clears QuitWait, the socket drops,
                // or 10 seconds pass, whichever comes first.
                while (waitState == OpenVpnState.QuitWait && GetIsConnected() && (DateTime.Now - now).TotalSeconds < 10.0)
                {
                    Thread.Sleep(100);
                    SendCommand("signal SIGTERM", null);
                    Thread.Sleep(100);
                }
            }
        }

        public void SendRestart()
        {
            if (GetIsConnected())
            {
                // Same pattern as SendQuit2 with SIGHUP, but with no time limit: the loop ends
                // only when the state leaves QuitWait or a send fails.
                SetLock(OpenVpnState.QuitWait);
                autoReleaseHold = false;
                logger.Info("Sending signal to restart");
                SendCommand("signal SIGHUP", null);
                while (waitState == OpenVpnState.QuitWait)
                {
                    Thread.Sleep(100);
                    if (!SendCommand("signal SIGHUP", null))
                    {
                        break;
                    }
                    Thread.Sleep(100);
                }
            }
        }

        private void ConnectManagement()
        {
            try
            {
                if (!isRunning)
                {
                    logger.Warn("OpenVPN process is not running, nothing to connect to");
                    throw new InvalidOperationException("No OpenVPN instance");
                }
                // Set again here so the hold notification from the freshly started process
                // triggers the log/state/hold-release sequence in HandleHold.
                autoReleaseHold = true;
                var cancellationTokenSource = new CancellationTokenSource();
                // Gives up on the TCP connect after 30 seconds; the cancellation surfaces as an
                // exception through GetResult.
                cancellationTokenSource.CancelAfter(30000);
                managementClient = new TcpClient();
                logger.Info($"Connecting to: {managementHost}:{managementPort}");
                managementClient.ConnectAsync(managementHost, managementPort, cancellationTokenSource.Token).GetAwaiter().GetResult();
                connectionCancellation = new CancellationTokenSource();
                readerCancellation = new CancellationTokenSource();
                // Reader and writer share one network stream; the reader is used only on
                // readerThread except for the inline reads in HandlePassword, which also run
                // there.
                reader = new StreamReader(managementClient.GetStream());
                writer = new StreamWriter(managementClient.GetStream());
                readerThread = new Thread(ReaderThreadLoop);
                readerThread.Name = "management interface reader thread";
                readerThread.Start();
            }
            catch (Exception ex)
            {
                // During Stop a failed connect is swallowed, otherwise it is logged and rethrown
                // to StartOpenVpn.
                if (!isStopping)
                {
                    logger.Error(ex, "Failed to connect to OpenVPN instance");
                    throw;
                }
            }
        }

        private void DisconnectManagement()
        {
            logger.Debug("Disconnect()");
            if (managementClient == null)
            {
                return;
            }
            if (managementClient.Connected)
            {
                logger.Info($"Disconnecting from management interface at {managementHost}:{managementPort}");
            }
            // Joining is skipped when called on the reader thread itself, since a thread waiting
            // on itself would only block. Otherwise the reader gets 500 ms to finish before the
            // streams and socket are closed anyway.
            if (readerThread != null && !Thread.CurrentThread.Equals(readerThread))
            {
                readerCancellation.Cancel();
                if (!readerThread.Join(500))
                {
                    logger.Warn("Timed-out waiting for reader thread to stop");
                }
            }
            reader?.Close();
            writer?.Close();
            managementClient.Close();
        }

        /// <summary>
        /// Matches only processes named openvpn whose executable sits in the same directory as
        /// DorlaTorProcess.OpenVpnExePath. Processes whose module cannot be read are skipped.
        /// </summary>
        private static Process[] GetOpenVpnProcesses()
        {
            var list = new List<Process>();
            try
            {
                var processesByName = Process.GetProcessesByName("openvpn");
                var directoryName = Path.GetDirectoryName(DorlaTorProcess.OpenVpnExePath);
                foreach (var process in processesByName)
                {
                    try
                    {
                        // A process whose MainModule is null or unreadable throws inside this try
                        // and is skipped, so only processes whose path can be checked are
                        // returned.
                        if (Path.GetDirectoryName(process.MainModule?.FileName)
                                .Equals(directoryName, StringComparison.OrdinalIgnoreCase))
                        {
                            list.Add(process);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception e)
            {
                // If the process list itself cannot be read, an empty array is returned and
                // callers treat it as nothing to stop.
                logger.Warn(e, "Error reading openvpn process list");
            }
            return list.ToArray();
        }

        private static void SignalExitEvent()
        {
            try
            {
                // Opens or creates the manual-reset event under ExitEventName and sets it; OpenVPN
                // instances started with --service on that name react by exiting.
                var eventWaitHandle = new EventWaitHandle(false, EventResetMode.ManualReset, ExitEventName);
                eventWaitHandle.Set();
                eventWaitHandle.Close();
            }
            catch (Exception e)
            {
                logger.Warn(e, "Exception when sending exit signal");
            }
        }

        /// <summary>
        /// Asks matching processes to exit through the shared event first, then waits for each one
        /// on its own task. Every process gets up to 5 seconds and is killed if still alive, so the
        /// whole call takes about 5 seconds however many there are.
        /// </summary>
        public static void KillOpenVpnProcesses()
        {
            var array = GetOpenVpnProcesses();
            if (!array.Any())
            {
                return;
            }
            SignalExitEvent();
            logger.Info($"{array.Length} openvpn.exe processes detected, waiting for them to finish...");
            var tasks = new List<Task>();
            foreach (var process in array)
            {
                tasks.Add(Task.Run(() =>
                {
                    try
                    {
                        // Errors while waiting or killing, such as a process that has already
                        // gone, are ignored so one process cannot stop the others from being
                        // handled.
                        if (!process.WaitForExit(5000))
                        {
                            logger.Info($"Failed to exit openvpn.exe {process.Id}, killing");
                            process.Kill();
                        }
                    }
                    catch (Exception)
                    {
                    }
                }));
            }
            Task.WaitAll(tasks.ToArray());
        }

        private void QueueOrExecuteEvent(Message extractedEvent)
        {
            logger.Trace($"Extracted async event:  {extractedEvent.GetKind()}: {extractedEvent.GetText()}, waitState={waitState}");
            // While a command reply is awaited, running a handler could send another command and
            // change waitState mid-exchange, so the notification is queued for ReleaseLock
            // instead.
            if (waitState != OpenVpnState.None)
            {
                logger.Trace("lock(todo)");
                lock (pendingEvents)
                {
                    pendingEvents.Add(extractedEvent);
                }
                logger.Trace("lock(todo) released");
                return;
            }
            ExecuteEvent(extractedEvent);
        }

        /// <summary>
        /// Called for every reply line and advances the start-up exchange by waitState. LogWait
        /// leads to "state on", StateWait leads to "hold release", and HoldReleaseWait returns to
        /// None. LogAllWait first moves to LogWait without releasing, so the line after it is also
        /// consumed as a log reply.
        /// </summary>
        private void HandleResponse(string text)
        {
            switch (waitState)
            {
                case OpenVpnState.LogAllWait:
                    SetLock(OpenVpnState.LogWait, true);
                    break;
                case OpenVpnState.LogWait:
                case OpenVpnState.LogHistoryWait:
                    ProcessLogResponse(text);
                    break;
                case OpenVpnState.StateWait:
                    ReleaseHold();
                    break;
                case OpenVpnState.HoldReleaseWait:
                    ReleaseLock();
                    break;
                case OpenVpnState.QuitWait:
                    ReleaseLock();
                    break;
                default:
                    ReleaseLock();
                    break;
            }
        }

        private void SetLock(OpenVpnState waitState)
        {
            SetLock(waitState, false);
        }

        /// <summary>
        /// Without force, this busy-waits until waitState is None and then claims it. If the
        /// process stops or the socket drops first, it returns without setting anything. With force
        /// the state is overwritten immediately, as HandleResponse does when moving from LogAllWait
        /// to LogWait.
        /// </summary>
        private void SetLock(OpenVpnState waitState, bool force)
        {
            if (force)
            {
                this.waitState = waitState;
                return;
            }
            logger.Trace($"SetLock({waitState})");
            while (GetIsRunning() && GetIsConnected())
            {
                if (this.waitState == OpenVpnState.None)
                {
                    this.waitState = waitState;
                    logger.Trace($"SetLock({waitState}) succeeded");
                    return;
                }
            }
            logger.Trace($"SetLock({waitState}) exit");
        }

        /// <summary>
        /// Only the oldest queued notification is taken, and waitState is reset to None before it
        /// runs. Because of that order, a handler that calls SetLock finds the state free at once
        /// instead of spinning.
        /// </summary>
        private void ReleaseLock()
        {
            Message extractedEvent = null;
            logger.Trace($"ReleaseLock() exit");
            logger.Trace("lock(todo)");
            lock (pendingEvents)
            {
                if (pendingEvents.Count > 0)
                {
                    extractedEvent = pendingEvents[0];
                    pendingEvents.RemoveAt(0);
                }
            }
            logger.Trace("lock(todo) released");
            logger.Trace($"ReleaseLock() reset state");
            waitState = OpenVpnState.None;
            if (extractedEvent != null)
            {
                ExecuteEvent(extractedEvent);
            }
            logger.Trace($"ReleaseLock() exit");
        }

        /// <summary>
        /// After the "state on" reply, the state is released and HoldReleaseWait is claimed before
        /// "hold release" is sent, so the reply to that command ends the exchange through
        /// HandleResponse.
        /// </summary>
        private void ReleaseHold()
        {
            ReleaseLock();
            SetLock(OpenVpnState.HoldReleaseWait);
            SendCommand("hold release", null);
        }

        private void ProcessLogResponse(string text)
        {
            ReleaseLock();
            // Every element up to index GetUpperBound(0) - 2 is logged, so the last two pieces of
            // the split are left out; a text split into two pieces logs nothing.
            string[] array = text.Split("\n".ToCharArray());
            for (int i = 0; i < array.GetUpperBound(0) - 1; i++)
            {
                LogLine(array[i]);
            }
            // Next step of the start-up exchange: turn on state notifications and wait for the
            // reply.
            SetLock(OpenVpnState.StateWait);
            SendCommand("state on", null);
        }

        private void ExecuteEvent(Message socketEvent)
        {
            logger.Trace($"ExecuteAsyncEvent({socketEvent.GetKind()})");
            switch (socketEvent.GetKind())
            {
                // Dispatches on the parsed kind. Kinds without a case here, such as NEED_OK, are
                // logged by the trace lines and otherwise dropped.
                case Message.MessageKind.Type_PASSWORD:
                    HandlePassword(socketEvent);
                    break;
                case Message.MessageKind.Type_HOLD:
                    HandleHold(socketEvent);
                    break;
                case Message.MessageKind.Type_STATE:
                    HandleState(socketEvent);
                    break;
                case Message.MessageKind.Type_INFO:
                    HandleInfo(socketEvent);
                    break;
                case Message.MessageKind.Type_INFOMSG:
                    // An INFOMSG notification is reported to the callbacks as a
                    // ConnectionErrorType.Error regardless of its text.
                    callbacks.E41STekFVLE(ConnectionErrorType.Error);
                    break;
            }
            logger.Trace($"ExecuteAsyncEvent({socketEvent.GetKind()}) finished");
        }

        private void HandleInfo(Message socketEvent)
        {
            LogLine(socketEvent.GetText());
        }

        private void HandleStateParams(string[] array)
        {
            foreach (var pArrStr in array)
            {
                logger.Info("ovpn_param: " + pArrStr);
            }
            switch (array[1].ToUpper(CultureInfo.InvariantCulture))
            {
                case "ASSIGN_IP":
                    callbacks.eQKKJN7kKt()(IPAddress.Parse(array[3]));
                    break;
                case "CONNECTED":
                    callbacks?.tV3kJn07rR(VPNConnectionState.Connected, null);
                    break;
                case "RECONNECTING":
                    // A reconnect seen while the callbacks already report Disconnecting is not
                    // turned back into Connecting.
                    if (callbacks.ConnectionState != VPNConnectionState.Disconnecting)
                    {
                        callbacks.tV3kJn07rR(VPNConnectionState.Connecting, null);
                    }
                    break;
                case "ERROR":
                    callbacks.tV3kJn07rR(VPNConnectionState.Error, null);
                    break;
                case "EXITING":
                    logger.Debug("Received EXITING");
                    break;
            }
        }

        private void HandleState(Message socketEvent)
        {
            string[] paramsArray = socketEvent.GetArguments();
            HandleStateParams(paramsArray);
            logger.Info("State change: " + socketEvent.GetArguments()[1]);
        }

        private void HandleHold(Message socketEvent)
        {
            // Only a "Waiting" hold notification starts the exchange, and only while
            // autoReleaseHold is true. The exchange turns on logging, then state notifications,
            // then releases the hold, each step waiting for its reply.
            if (socketEvent.GetText().Contains("Waiting") && autoReleaseHold)
            {
                if (logAll)
                {
                    SetLock(OpenVpnState.LogAllWait);
                    SendCommand("log on all", null);
                    // logAll applies to one hold only; later holds use plain "log on".
                    logAll = false;
                    return;
                }
                SetLock(OpenVpnState.LogWait);
                SendCommand("log on", null);
            }
        }

        private void HandlePassword(Message socketEvent)
        {
            // The arguments are null when ProcessLine did not recognise the PASSWORD text as Need
            // or Verification Failed.
            if (socketEvent.GetArguments() == null)
            {
                logger.Info("Unhandled 'PASSWORD' notification: " + socketEvent.GetText());
                return;
            }
            // Arguments come from ProcessLine as {auth type, request, status}, for example {Auth,
            // username/password, Need}.
            var authType = socketEvent.GetArguments()[0];
            var text = socketEvent.GetArguments()[1];
            var text2 = socketEvent.GetArguments()[2];
            if (text2.Equals("Need", StringComparison.OrdinalIgnoreCase))
            {
                if (authType.Equals("Auth", StringComparison.OrdinalIgnoreCase) && text.Equals("username/password", StringComparison.OrdinalIgnoreCase))
                {
                    // Element 0 of the returned pair is sent as the username and element 1 as the
                    // password; both must be non-empty for them to be sent.
                    var array = callbacks.LD4KVTmLmy();
                    credentialsSent = false;
                    if (array != null)
                    {
                        var text3 = array[0];
                        var text4 = array[1];
                        if (text3 != null && text3.Length > 0 && text4 != null && text4.Length > 0)
                        {
                            SendCommand("username \"" + authType + "\" " + QuoteArgument(text3), null);
                            // The two lines after the username command are read and processed
                            // here, on the reader thread, before the password is sent.
                            ReadNextLine();
                            ReadNextLine();
                            // The second argument masks the password in the log while the real
                            // value goes over the socket.
                            SendCommand($"password \"{authType}\" {QuoteArgument(text4)}",
                                $"password \"{authType}\" {"[...]"}");
                            credentialsSent = true;
                            callbacks?.MIKKi6qmfY()();
                        }
                    }
                    if (!credentialsSent)
                    {
                        // When no usable credentials exist, "-" is sent for both fields so
                        // OpenVPN's request is answered instead of left pending.
                        SendCommand("username '" + authType + "' -", null);
                        SendCommand("password '" + authType + "' -", null);
                        return;
                    }
                }
            }
            else
            {
                // Every status other than Need reports ConnectionErrorType.AuthFail; only an exact
                // "Verification Failed" gets the first log message.
                if (text2.Equals("Verification Failed", StringComparison.OrdinalIgnoreCase))
                {
                    logger.Info("Authentication Failed said remote server");
                    callbacks.E41STekFVLE(ConnectionErrorType.AuthFail);
                    return;
                }
                logger.Info("Unknown 'PASSWORD' reply from remote server: " + text2);
                callbacks.E41STekFVLE(ConnectionErrorType.AuthFail);
            }
        }

        private void LogLine(string responseLog)
        {
            // Splits at most into three fields, so commas inside the message survive. For
            // "123,I,text" this logs "text, 123"; a non-numeric first field logs 0, and a line
            // with fewer than three fields is logged whole.
            var array = responseLog.Split(',', 3, StringSplitOptions.None);
            if (!long.TryParse(array[0], out var val))
            {
                val = 0L;
            }
            logger.Info("{0}, {1}", array.Length > 2 ? array[2] : responseLog, val);
        }

        private void ProcessLine(string text)
        {
            if (text == null)
            {
                logger.Debug("Empty line, skipping...");
                return;
            }
            // A notification such as ">STATE:123,CONNECTED,SUCCESS" gives the kind STATE and the
            // text "123,CONNECTED,SUCCESS". A line with '>' but no ':' makes Substring throw,
            // which ends the reader thread through its catch.
            if (text.StartsWith(">", StringComparison.OrdinalIgnoreCase))
            {
                var text2 = text.Substring(1, text.IndexOf(":", StringComparison.OrdinalIgnoreCase) - 1);
                var eventArg = text.Substring(text2.Length + 2);
                string[] paramsArray = null;
                switch (Message.ParseKind(text2))
                {
                    case Message.MessageKind.Type_NEED_OK:
                        {
                            // Keeps the text between the first pair of single quotes, so "Need
                            // 'name' ok" gives {name}.
                            var rest = eventArg.Substring(eventArg.IndexOf('\'') + 1);
                            paramsArray = new string[1]
                            {
                                rest.Substring(0, rest.IndexOf('\''))
                            };
                            break;
                        }
                    case Message.MessageKind.Type_STATE:
                        paramsArray = eventArg.Split(',');
                        break;
                    case Message.MessageKind.Type_PASSWORD:
                        // For "Need 'Auth' username/password" this yields {Auth,
                        // username/password, Need}. The +2 skips the closing quote and the space
                        // after it.
                        if (eventArg.StartsWith("Need", StringComparison.OrdinalIgnoreCase))
                        {
                            var text3 = eventArg.Substring(eventArg.IndexOf('\'') + 1);
                            var num = text3.Substring(0, text3.IndexOf('\''));
                            var text4 = text3.Substring(text3.IndexOf('\'') + 2);
                            paramsArray = new string[3] { num, text4, "Need" };
                        }
                        else if (eventArg.StartsWith("Verification Failed:", StringComparison.OrdinalIgnoreCase))
                        {
                            var text5 = eventArg.Substring(eventArg.IndexOf('\'') + 1);
                            var num2 = text5.Substring(0, text5.IndexOf('\''));
                            paramsArray = new string[3] { num2, null, "Verification" };
                        }
                        break;
                }
                // Recognised notifications go to the queue or to a handler and stop here. A '>'
                // line whose kind parses as None falls through and is handled as a reply below.
                if (!Message.ParseKind(text2).Equals(Message.MessageKind.Type_None))
                {
                    QueueOrExecuteEvent(new Message(Message.ParseKind(text2), eventArg, paramsArray));
                    return;
                }
            }
            // SUCCESS:, ERROR: and unrecognised '>' lines count as replies. Other plain lines,
            // such as log history rows, are not passed on.
            if (text.StartsWith("SUCCESS: ", StringComparison.OrdinalIgnoreCase) ||
                text.StartsWith("ERROR: ", StringComparison.OrdinalIgnoreCase) ||
                text.StartsWith(">", StringComparison.OrdinalIgnoreCase) ||
                text.EndsWith("END" + Environment.NewLine,
                    StringComparison.OrdinalIgnoreCase))
            {
                HandleResponse(text + Environment.NewLine);
            }
        }

        private void ReaderThreadLoop()
        {
            // Starts as intentional: reaching end of stream, or an exception after the socket is
            // already closed, counts as a controlled shutdown.
            var intentionalDisconnect = true;
            try
            {
                while (ReadNextLine()) { }
                return;
            }
            catch (Exception ex)
            {
                // Only an exception while the socket still reports connected is treated as a lost
                // connection, which raises UnexpectedDisconnect after the socket is closed.
                if (managementClient.Connected)
                {
                    logger.Error(ex, "readerThread died unexpectedly.");
                    intentionalDisconnect = false;
                }
                return;
            }
            finally
            {
                logger.Info("Management interface connection at {0}:{1} is closed {2}.", managementHost, managementPort, intentionalDisconnect ? " due to the controlled OpenVPN process shutdown" : " unexpectedly");
                managementClient.Close();
                if (!intentionalDisconnect)
                {
                    UnexpectedDisconnect?.Invoke(this, new EventArgs());
                }
            }
        }

        /// <summary>
        /// Returns false at end of stream or on cancellation, which ends the reader loop. Other
        /// exceptions, including those from the handlers that ProcessLine runs on this thread,
        /// propagate to ReaderThreadLoop.
        /// </summary>
        private bool ReadNextLine()
        {
            try
            {
                var line = reader.ReadLine();
                logger.Trace("OVPN MGMT IN: " + line);
                if (line != null)
                {
                    ProcessLine(line);
                    return true;
                }
                return false;
            }
            catch (OperationCanceledException)
            {
                return false;
            }
        }

        /// <summary>
        /// Stop(false) skips both the 5-second start wait and the kill of leftover processes. The
        /// disposed flag makes repeated calls, and the finalizer after an explicit Dispose, do
        /// nothing.
        /// </summary>
        public void Dispose(bool disposing)
        {
            if (!disposed)
            {
                logger.Info("OpenVPN.Dispose()");
                Stop(false);
                if (disposing && process != null)
                {
                    process.Dispose();
                }
                process = null;
                disposed = true;
            }
        }

        /// <summary>
        /// Runs on the thread that reports the process exit. It unsubscribes itself so the handler
        /// fires once per process, then clears isRunning, which makes SetLock loops and Stop's
        /// start wait give up.
        /// </summary>
        private void ProcessHasExited(object sender, EventArgs e)
        {
            Process process = (Process)sender;
            process.Exited -= ProcessHasExited;
            isRunning = false;
            logger.Info("OpenVPN stopped, isRunning set to false");
            ProcessExited?.Invoke(this, new EventArgs());
        }

        private void ProcessExitedLog(object sender, EventArgs e)
        {
            Process process = (Process)sender;
            process.Exited -= ProcessExitedLog;
            logger.Info("OpenVPN.exe process exited");
        }

        /// <summary>
        /// Rewrites each line starting with "remote" to use the gateway IP and keeps the port if
        /// present. "remote host 1194" becomes " remote &lt;gateway&gt; 1194". A line with fewer
        /// than two fields throws, and an unparseable gateway leaves the line unchanged with a
        /// warning.
        /// </summary>
        private void ReplaceRemoteAddress(string[] ovpnLines)
        {
            for (var i = 0; i < ovpnLines.Length; i++)
            {
                var text = ovpnLines[i].TrimStart();
                if (text.StartsWith("remote", StringComparison.OrdinalIgnoreCase))
                {
                    var array = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (array.Length < 2)
                    {
                        throw new InvalidOperationException("Vpn server configuration is malformed - can't read 'remote'");
                    }
                    if (!IPAddress.TryParse(GetGatewayIp(), out var address))
                    {
                        logger.Warn("unable to parse gateway ip \"" + GetGatewayIp() + "\"");
                    }
                    else
                    {
                        ovpnLines[i] = array.Length > 2 ? $" remote {address} {array[2]}" : $" remote {address}";
                    }
                }
            }
        }

        /// <summary>
        /// Writes nothing when the constructor got no config text, matching the missing --config
        /// argument.
        /// </summary>
        private void WriteConfigFile()
        {
            if (configText == null)
            {
                return;
            }
            var list = Utils.TextToArray(configText).ToList();
            // Any existing reneg-sec line is replaced by "reneg-sec 0". Otherwise the line is
            // inserted before the "<ca>" line, and config text without an exact "<ca>" line makes
            // Insert throw with index -1.
            var text = list.FirstOrDefault(x => x.StartsWith("reneg-sec"));
            if (text != null)
            {
                list[list.IndexOf(text)] = "reneg-sec 0";
            }
            else
            {
                list.Insert(list.IndexOf("<ca>"), "reneg-sec 0");
            }
            var array = list.ToArray();
            ReplaceRemoteAddress(array);
            // The directory is created first because File.WriteAllLines fails when the target
            // folder does not exist.
            Directory.CreateDirectory(config.OpenVpnConfigDir);
            File.WriteAllLines(config.OpenVpnConfigFilePath, array);
        }
    }
}
