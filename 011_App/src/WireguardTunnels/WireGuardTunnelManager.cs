using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using DorlaTor.Core;
using DorlaTor.Core.Misc;
using DorlaTor.Core.Vpn;
using ServiceExtensions;
using TunnelCallbacks;
using TunnelContracts;
using WireguardState;

namespace WireguardTunnels
{
    public class WireGuardTunnelManager : TunnelServiceBase
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        private DateTime lastHandshakeFailure;
        private int handshakeFailureCount;
        private bool handshakeReceived;
        private ManualResetEventSlim pipeConnected;
        private ManualResetEventSlim pipeStopped;
        private CancellationTokenSource logCts;
        private Task logTask;
        private object logTaskLock;
        private TunnelCallback callback;

        public WireGuardTunnelManager()
        {
            lastHandshakeFailure = DateTime.MinValue;
            pipeConnected = new ManualResetEventSlim(false);
            pipeStopped = new ManualResetEventSlim(false);
            logCts = new CancellationTokenSource();
            logTaskLock = new object();
        }

        public Task LogTask
        {
            get
            {
                lock (logTaskLock)
                {
                    return logTask;
                }
            }
            set
            {
                lock (logTaskLock)
                {
                    logTask = value;
                }
            }
        }

        public void RegisterCallback(TunnelCallback tunnelCallback)
        {
            callback = tunnelCallback;
        }

        public async Task Start(string tunnelName, string configFilePath, string wgConfigContent)
        {
            // The previous listener must finish first because it owns the single-instance pipe and
            // resets the shared handshake counters.
            if (LogTask != null)
            {
                logCts.Cancel();
                Log.Trace("Waiting for stop of listening for wireguard log records.");
                await LogTask;
            }

            logCts = new CancellationTokenSource();
            // The listener is started before the service is added so the pipe server exists when
            // the tunnel connects to it.
            LogTask = Task.Run(() => LogLoop());
            WriteConfig(configFilePath, wgConfigContent);
            WgHost.Tunnel.Service.Add(tunnelName, configFilePath, true);
        }

        public bool Stop(string tunnelName)
        {
            // Stops a listener still waiting for a connection; one already reading ends when the
            // pipe closes.
            logCts.Cancel();
            using (var sc = GetTunnelService(tunnelName))
            {
                // A service still starting is waited on until Running before removal; up to 120
                // seconds, and a service that disappears counts as not Running.
                if (sc.Status != ServiceControllerStatus.Stopped)
                {
                    if (!sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(120), true))
                    {
                        Log.Error("WireguardTunnelService was not Running during the disconnect. Status: " + sc.Status);
                        return false;
                    }
                }

                WgHost.Tunnel.Service.Remove(tunnelName, true);

                bool stopped;
                try
                {
                    stopped = sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(120), true);
                }
                catch (InvalidOperationException ex)
                {
                    var nicStatus = GetStatus(tunnelName);
                    if (nicStatus != OperationalStatus.Down)
                    {
                        Log.Error($"Failed to stop {GetServiceName(tunnelName)}. WG NetworkInterface status: {nicStatus}", ex);
                        return false;
                    }
                    return true;
                }

                // A timeout is still accepted when the adapter is already down.
                if (!stopped && GetStatus(tunnelName) != OperationalStatus.Down)
                {
                    Log.Error(GetServiceName(tunnelName) + " failed to stop within the allowed time.");
                    return false;
                }

                StateCleaner.Clear();
                return true;
            }
        }

        public OperationalStatus GetStatus(string tunnelName)
        {
            // A missing adapter reports as Down.
            return FindNetworkInterface(tunnelName, false, 20)?.OperationalStatus ?? OperationalStatus.Down;
        }

        /// <summary>
        /// Same as GetStatus but with no retries, for callers that cannot wait.
        /// </summary>
        public OperationalStatus GetStatusImmediate(string tunnelName)
        {
            return FindNetworkInterface(tunnelName, false, 0)?.OperationalStatus ?? OperationalStatus.Down;
        }

        public bool WaitForStart(string tunnelName, Func<bool> isCancelled)
        {
            using (var sc = GetTunnelService(tunnelName))
            {
                bool started = false;
                while (!isCancelled())
                {
                    ServiceControllerStatus status;
                    try
                    {
                        // A fresh pair of sources each pass: controllerCts aborts the status wait
                        // if the log pipe connected and then stopped, which means the tunnel
                        // service exited before reaching Running.
                        var controllerCts = new CancellationTokenSource();
                        var logLoopCts = new CancellationTokenSource();
                        Task.Run(() =>
                        {
                            try
                            {
                                pipeConnected.Wait(logLoopCts.Token);
                                pipeStopped.Wait(logLoopCts.Token);
                                controllerCts.Cancel();
                            }
                            catch (OperationCanceledException)
                            {
                            }
                        });
                        started = sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30), false, controllerCts.Token);
                        // Ends the watcher task so it does not outlive this pass and cancel a
                        // later wait.
                        logLoopCts.Cancel();
                    }
                    catch (OperationCanceledException)
                    {
                        Log.Info(GetServiceName(tunnelName) + " stopped without service running, see service.wireguard.log");
                        return false;
                    }

                    if (started)
                    {
                        // The pre-decrement gives 29 lookups about one second apart; each lookup
                        // itself may retry up to 20 times.
                        int attempts = 30;
                        NetworkInterface nic = null;
                        while (--attempts > 0)
                        {
                            if (isCancelled())
                            {
                                return false;
                            }
                            nic = GetNetworkInterface(tunnelName);
                            if (nic != null)
                            {
                                break;
                            }
                            Thread.Sleep(1000);
                        }
                        started = nic != null;
                    }

                    if (isCancelled())
                    {
                        return false;
                    }
                    if (started)
                    {
                        return true;
                    }

                    // A service that has vanished reads as Stopped, which ends the loop with
                    // failure.
                    try
                    {
                        status = sc.Status;
                    }
                    catch (InvalidOperationException)
                    {
                        status = ServiceControllerStatus.Stopped;
                    }

                    // Only a service still starting earns another 30-second round; any other
                    // status is final.
                    if (status == ServiceControllerStatus.StartPending)
                    {
                        Log.Info(GetServiceName(tunnelName) + " is still starting...");
                    }
                    else
                    {
                        Log.Error(GetServiceName(tunnelName) + " failed to start within the allowed time. Status: " + status);
                        return false;
                    }
                }
                return false;
            }
        }

        public NetworkInterface GetNetworkInterface(string tunnelName)
        {
            return FindNetworkInterface(tunnelName, true, 20);
        }

        public bool ServiceExists(string tunnelName)
        {
            return GetTunnelService(tunnelName, true) != null;
        }

        private NetworkInterface FindNetworkInterface(string tunnelName, bool logFailedRetries, int retries)
        {
            // Matches adapters whose name starts with the product id and ends with the tunnel
            // name, ignoring case; the first match wins.
            var nic = NetworkInterfaceHelper.GetInterface(
                allNics => allNics.FirstOrDefault(ni =>
                    ni.Name.StartsWith(DorlaTorProcess.ProductId, StringComparison.OrdinalIgnoreCase) &&
                    ni.Name.EndsWith(tunnelName, StringComparison.OrdinalIgnoreCase)),
                count => logFailedRetries
                    ? $"All {count} retries failed while trying to find network interface by tunnel {tunnelName}"
                    : null,
                retries);
            if (nic == null)
            {
                Log.Warn("Failed to find network interface by tunnel " + tunnelName);
            }
            return nic;
        }

        private ServiceController GetTunnelService(string tunnelName, bool validate = false)
        {
            var serviceName = GetServiceName(tunnelName);
            // The controller is not validated here; a missing service only shows up when Status is
            // read.
            var sc = new ServiceController(serviceName);

            if (validate)
            {
                try
                {
                    //Force update ServiceController object
                    Console.WriteLine(sc.Status);
                }
                catch (InvalidOperationException)
                {
                    return null;
                }
            }
            return sc;
        }

        private static string GetServiceName(string tunnelName)
        {
            return "WireGuardTunnel$" + tunnelName;
        }

        private static void WriteConfig(string path, string content)
        {
            Log.Info("Writing new wireguard config to " + path);
            try
            {
                FileHelper.WriteAllText(path, content, Encoding.ASCII);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error writing to file " + path + ": " + ex.Message);
                throw;
            }
        }

        private async Task LogLoop()
        {
            await ListenLogPipe(VPNConnectionState.Connected);
        }

        private async Task ListenLogPipe(VPNConnectionState state)
        {
            Log.Trace("Starting listening for wireguard log records.");
            // Counters reset on every listen so failures from an earlier session cannot trigger a
            // reconnect.
            lastHandshakeFailure = DateTime.MinValue;
            handshakeFailureCount = 0;
            handshakeReceived = false;

            try
            {
                var systemSid = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
                var pipeSecurity = new PipeSecurity();
                // Only LocalSystem may connect to or write to the pipe.
                pipeSecurity.AddAccessRule(new PipeAccessRule(systemSid, PipeAccessRights.ReadWrite, AccessControlType.Allow));

                // One instance only: a second listener on the same name cannot be created while
                // this one is open.
                using (var pipe = NamedPipeServerStreamConstructors.New(WgHost.Tunnel.Service.PipeName, PipeDirection.In, 1,
                           PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, pipeSecurity, HandleInheritability.None, 0))
                {
                    await pipe.WaitForConnectionAsync(logCts.Token);
                    Log.Trace("Wireguard log pipe connected.");
                    // Reset before Set so a waiter never sees both events signalled from this
                    // session.
                    pipeStopped.Reset();
                    pipeConnected.Set();

                    // leaveOpen is true; the outer using disposes the pipe.
                    using (var reader = new StreamReader(pipe, null, true, -1, true))
                    {
                        string line;
                        // ReadLine returns null when the tunnel side closes the pipe.
                        while ((line = reader.ReadLine()) != null)
                        {
                            ProcessLogLine(line, out bool reconnect);
                            if (reconnect)
                            {
                                Log.Trace("Stopped listening for wireguard log records because of Reconnect");
                                pipeConnected.Reset();
                                pipeStopped.Set();
                                return;
                            }
                        }
                    }
                }
            }
            catch (InvalidOperationException)
            {
                Log.Trace("Stopped listening for wireguard log records by ex.");
                pipeConnected.Reset();
                pipeStopped.Set();
                return;
            }
            catch (Exception ex)
            {
                pipeConnected.Reset();
                pipeStopped.Set();
                Log.Error(ex, "Error while getting wireguard log records.");
                return;
            }

            pipeConnected.Reset();
            pipeStopped.Set();
            Log.Trace("Stopped listening for wireguard log records.");
        }

        private void ProcessLogLine(string line, out bool reconnect)
        {
            // Once set, this stays true until the next listen starts, and is passed to the
            // reconnect callback.
            if (!handshakeReceived && line.Contains("Receiving handshake response from peer"))
            {
                handshakeReceived = true;
            }

            // A retry more than 16 seconds after the previous one starts a new run at 1; retries
            // closer together extend the current run.
            if (line.Contains("Retrying handshake with peer") && line.Contains("we stopped hearing back after 15 seconds"))
            {
                if (DateTime.UtcNow - lastHandshakeFailure > new TimeSpan(0, 0, 16))
                {
                    handshakeFailureCount = 1;
                }
                else
                {
                    handshakeFailureCount++;
                }
                lastHandshakeFailure = DateTime.UtcNow;
                Log.Info(line);
            }

            // A "did not complete" line always adds to the count, so two failures in one run (or
            // one after a recent retry) trigger a reconnect.
            if (line.Contains("Handshake for peer") && line.Contains("did not complete") && line.Contains("retrying"))
            {
                handshakeFailureCount++;
                Log.Info($"Handshake failure detected at {lastHandshakeFailure}, failure count: {handshakeFailureCount}");
                lastHandshakeFailure = DateTime.UtcNow;
                if (handshakeFailureCount > 1)
                {
                    handshakeFailureCount = 0;
                    Log.Info("Forcing reconnect, calling Reconnect();");
                    // The callback runs on another task so the log reader can return at once and
                    // release the pipe without waiting for it.
                    Task.Run(() => RequestReconnect());
                    reconnect = true;
                    return;
                }
            }

            // A failure older than 15 seconds no longer counts toward a reconnect, so isolated
            // failures never add up over time.
            if (handshakeFailureCount >= 1 && DateTime.UtcNow - lastHandshakeFailure > new TimeSpan(0, 0, 15))
            {
                handshakeFailureCount = 0;
            }
            reconnect = false;
        }

        private void RequestReconnect()
        {
            callback.Reconnect(handshakeReceived);
        }
    }
}
