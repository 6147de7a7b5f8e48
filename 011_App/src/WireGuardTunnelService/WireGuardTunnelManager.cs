/*
 * Manages WireGuard tunnel services and watches their log output for failed handshakes.
 * InstallTunnelAsync replaces any running log listener, writes the config file and adds the tunnel
 * service through WgHost. The listener owns a named pipe and reads log lines; through
 * monitorHandshakeFailures it hands repeated handshake failures to the reconnect handler on the
 * thread pool. RemoveTunnel cancels the listener, removes the service and treats the tunnel as
 * stopped when either the service stops or its network interface is down. Interfaces are found by
 * a name that starts with the product id and ends with the tunnel name, and services by the name
 * built in tunnelService.
 */
using DorlaTor.Core;
using DorlaTor.Core.Misc;
using DorlaTor.Core.Vpn;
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
using WgHost.Tunnel;

namespace WireGuardTunnelService
{
    public class WireGuardTunnelManager : TunnelManagerBase
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Holds the time of the last matched handshake-failure line; at DateTime.MinValue the
        /// first failure always falls outside the 16-second window.
        /// </summary>
        private DateTime failIdentifyTimer;
        /// <summary>
        /// Failure count shared across the lines the listener reads; reset at each listener start,
        /// after a forced reconnect and after 15 quiet seconds.
        /// </summary>
        private int handShakeFailures;
        /// <summary>
        /// Replaced on each install; its token reaches only WaitForConnectionAsync in ReportWgLogs.
        /// </summary>
        private CancellationTokenSource _wgLogCancellationTokenSource;
        private Task _wgLogTask;
        private readonly object _lockObject = new object();
        private IReconnectHandler _reconnectHandler;

        public WireGuardTunnelManager() : base()
        {
            failIdentifyTimer = DateTime.MinValue;
            _wgLogCancellationTokenSource = new CancellationTokenSource();
            _lockObject = new object();
        }

        public void SetReconnectHandler(IReconnectHandler reconnectHandler)
        {
            _reconnectHandler = reconnectHandler;
        }

        public Task GetListenerTask()
        {
            lock (_lockObject)
            {
                return _wgLogTask;
            }
        }

        public void SetListenerTask(Task value)
        {
            lock (_lockObject)
            {
                _wgLogTask = value;
            }
        }

        public async Task InstallTunnelAsync(string tunnelName, string configFilePath, string wgConfigContent)
        {
            // Cancellation only interrupts a listener that is still waiting for a pipe client; a
            // listener already reading lines ends, and this await returns, only at end of stream,
            // on an error or after a forced reconnect.
            if (GetListenerTask() != null)
            {
                _wgLogCancellationTokenSource.Cancel();
                logger.Trace("Waiting for stop of listening for wireguard log records.");
                await GetListenerTask();
            }

            // A fresh source is needed because a cancelled one stays cancelled and would end the
            // new listener's wait for a client at once.
            _wgLogCancellationTokenSource = new CancellationTokenSource();
            SetListenerTask(Task.Run(RunWgLogListener));

            // If writing throws, the exception propagates and Service.Add is not reached, although
            // the new listener is already running.
            WriteWgConfigToFile(configFilePath, wgConfigContent);
            WgHost.Tunnel.Service.Add(tunnelName, configFilePath, inferConfigNameFromPath: true);
        }

        public bool RemoveTunnel(string tunnelName)
        {
            // Ends a listener that is still waiting for a pipe client before the service is
            // removed.
            _wgLogCancellationTokenSource.Cancel();

            using (var svc = GetService(tunnelName))
            {
                // Yeah.. It's possible that somebody else is also trying to stop or change the tunnel's state or configuration,
                // but we'll let Wireguard handle the complexities of that.
                if (svc.Status != ServiceControllerStatus.Stopped && !ServiceControllerExtensions.KNmrZBJwovt(svc, ServiceControllerStatus.Running, TimeSpan.FromSeconds(120), true))
                {
                    logger.Error("WireguardTunnelService was not Running during the disconnect. Status: " + svc.Status.ToString());
                    return false;
                }

                // Reached only when the service is already Stopped or KNmrZBJwovt returned true
                // for Running with a 120-second span.
                WgHost.Tunnel.Service.Remove(tunnelName, waitForTunnelDown: true);

                bool stopped = false;
                try
                {
                    stopped = ServiceControllerExtensions.KNmrZBJwovt(svc, ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(120), true);
                }
                catch (InvalidOperationException ioe)
                {
                    // An InvalidOperationException from the stop check does not count as failure
                    // if the interface is reported Down; this path returns true without calling
                    // gYJrZZcNIFx.
                    var status = GetInterfaceStatus(tunnelName);
                    if (status != OperationalStatus.Down)
                    {
                        logger.Error($"Failed to stop {tunnelService(tunnelName)}. WG NetworkInterface status: {status}", ioe);
                        return false;
                    }
                    else return true;
                }

                // A stop that is not confirmed still counts as success when the interface is Down,
                // and GetInterfaceStatus reports a missing interface as Down.
                if (!stopped && GetInterfaceStatus(tunnelName) != OperationalStatus.Down)
                {
                    logger.Error(tunnelService(tunnelName) + " failed to stop within the allowed time.");
                    return false;
                }

                ConnectionStateReporter.gYJrZZcNIFx();
                return true;
            }
        }

        public OperationalStatus GetInterfaceStatus(string tunnelName)
        {
            // A missing interface is reported as Down; this variant passes 20 retries, while
            // GetInterfaceStatusImmediate passes 0.
            return NetworkInterfaceByTunnelName(tunnelName, logFailedRetries: false, retries: 20)?.OperationalStatus ?? OperationalStatus.Down;
        }
        public OperationalStatus GetInterfaceStatusImmediate(string tunnelName)
        {
            return NetworkInterfaceByTunnelName(tunnelName, logFailedRetries: false, retries: 0)?.OperationalStatus ?? OperationalStatus.Down;
        }

        private async Task ReportWgLogs(VPNConnectionState state)
        {
            logger.Trace("Started listening for wireguard log records.");
            failIdentifyTimer = DateTime.MinValue;
            handShakeFailures = 0;

            try
            {
                // The access rule grants read and write on the pipe to the built-in Users group.
                var pipeSecurity = new PipeSecurity();
                var everyoneSid = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
                pipeSecurity.AddAccessRule(new PipeAccessRule(everyoneSid, PipeAccessRights.ReadWrite, AccessControlType.Allow));

                // Creates one inbound, byte-mode, asynchronous server instance, named by
                // WgHost.Tunnel.Service.PipeName.
                using var logPipe = NamedPipeServerStreamConstructors.New(WgHost.Tunnel.Service.PipeName,
                    PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, pipeSecurity, HandleInheritability.None);

                await logPipe.WaitForConnectionAsync(_wgLogCancellationTokenSource.Token);
                using var reader = new StreamReader(logPipe, leaveOpen: true);
                string line;
                // ReadLine returns null at end of stream, which ends the loop and the listener
                // normally.
                while ((line = reader.ReadLine()) != null)
                {
                    monitorHandshakeFailures(line, out bool forcedReconnect);
                    if (forcedReconnect)
                    {
                        logger.Trace("Stopped listening for wireguard log records because of Reconnect");
                        // Listening ends here; in this class only InstallTunnelAsync starts a new
                        // listener.
                        return;
                    }
                }
            }
            catch (InvalidOperationException)
            {
                logger.Trace("Stopped listening for wireguard log records by ex.");
                return;
            }
            catch (Exception e)
            {
                logger.Error(e, "Error while getting wireguard log records.");
                return;
            }

            logger.Trace("Stopped listening for wireguard log records.");
        }

        /// <summary>
        /// Counts two kinds of log line. A "Retrying handshake" line restarts the count at 1 unless
        /// the previous failure was within 16 seconds, and a "did not complete" line adds one and
        /// forces a reconnect once the count exceeds 1. Example: a retry line at 0 s sets 1, and a
        /// did-not-complete line at 5 s makes 2 and triggers a reconnect. If instead an unrelated
        /// line arrives at 17 s, the count drops to 0, so a did-not-complete line at 20 s only
        /// makes 1.
        /// </summary>
        private void monitorHandshakeFailures(string line, out bool forcedReconnect)
        {
            if (line.Contains("Retrying handshake with peer") && line.Contains("we stopped hearing back after 15 seconds"))
            {
                if (DateTime.UtcNow - failIdentifyTimer > new TimeSpan(0, 0, 16))
                {
                    handShakeFailures = 1;
                }
                else
                {
                    handShakeFailures++;
                }

                failIdentifyTimer = DateTime.UtcNow;
                logger.Info(line);
            }

            if (line.Contains("Handshake for peer") && line.Contains("did not complete") && line.Contains("retrying"))
            {
                handShakeFailures++;
                // The logged time is that of the previous failure, because failIdentifyTimer is
                // updated only after this line.
                logger.Info($"Handshake failure detected at {failIdentifyTimer}, failure count: {handShakeFailures}");
                failIdentifyTimer = DateTime.UtcNow;

                if (handShakeFailures > 1)
                {
                    handShakeFailures = 0;
                    logger.Info("Forcing reconnect, calling Reconnect();");

                    // Runs on the thread pool so the listener returns at once instead of waiting
                    // for the reconnect to finish.
                    Task.Run(() => triggerReconnect());
                    forcedReconnect = true;
                    return;
                }
            }

            // Decay is checked on every line, matched or not, so the count only expires when some
            // line arrives more than 15 seconds after the last failure.
            if (handShakeFailures >= 1 && DateTime.UtcNow - failIdentifyTimer > new TimeSpan(0, 0, 15))
                handShakeFailures = 0;

            forcedReconnect = false;
        }

        private async Task RunWgLogListener()
        {
            await ReportWgLogs(default(VPNConnectionState));
        }

        private void triggerReconnect()
        {
            // Requires SetReconnectHandler to have been called first; otherwise this call throws
            // inside the Task.Run task.
            _reconnectHandler.xPV6kpOqkn0();
        }

        /// <summary>
        /// Returns true only when the service reaches Running and its network interface is found;
        /// exitEvent is checked between steps and makes it return false.
        /// </summary>
        public bool WaitForTunnelStart(string tunnelName, Func<bool> exitEvent)
        {
            using (var svc = GetService(tunnelName))
            {
                while (!exitEvent())
                {
                    // Each round passes a 30-second span to KNmrZBJwovt; rounds repeat only while
                    // the service reports StartPending.
                    var status = ServiceControllerExtensions.KNmrZBJwovt(svc, ServiceControllerStatus.Running, TimeSpan.FromSeconds(30), false);
                    if (status)
                    {
                        int retries = 30;
                        NetworkInterface ni = null;
                        // The pre-decrement gives 29 attempts, with a 1-second sleep after each
                        // miss, and each FindNetworkInterface call passes its own 20 retries.
                        while (--retries > 0)
                        {
                            if (exitEvent())
                                return false;

                            ni = FindNetworkInterface(tunnelName);
                            if (ni != null)
                                break;

                            Thread.Sleep(1000);
                        }

                        status = ni != null;
                    }
                    if (exitEvent())
                        return false;

                    if (status)
                        return true;

                    ServiceControllerStatus svcStatus;
                    try
                    {
                        svcStatus = svc.Status;
                    }
                    catch (InvalidOperationException)
                    {
                        // The specified service does not exist as an installed service.
                        svcStatus = ServiceControllerStatus.Stopped;
                    }

                    // StartPending starts another round; any other status, including that of a
                    // missing service, ends with false.
                    if (svcStatus == ServiceControllerStatus.StartPending)
                        logger.Info(tunnelService(tunnelName) + " is still starting...");
                    else
                    {
                        logger.Error(tunnelService(tunnelName) + " failed to start within the allowed time. Status: " + svcStatus.ToString());
                        return false;
                    }
                }

                return false;
            }
        }

        public NetworkInterface FindNetworkInterface(string tunnelName)
        {
            return NetworkInterfaceByTunnelName(tunnelName, logFailedRetries: true, retries: 20);
        }

        private NetworkInterface NetworkInterfaceByTunnelName(string tunnelName, bool logFailedRetries, int retries)
        {
            // Matches case-insensitively on a name that starts with the product id and ends with
            // the tunnel name, and takes the first match; when logFailedRetries is false the
            // message callback returns null.
            var ni = DorlaTor.Core.NetworkInterfaceHelper.GetInterface(allNics =>
                    allNics.FirstOrDefault(ni => ni.Name.StartsWith(DorlaTorProcess.ProductId, StringComparison.OrdinalIgnoreCase)
                        && ni.Name.EndsWith(tunnelName, StringComparison.OrdinalIgnoreCase)),
                    retries => logFailedRetries ? $"All {retries} retries failed while trying to find network interface by tunnel {tunnelName}" : null, retries);

            // Warns on every miss, whatever logFailedRetries says.
            if (ni == null)
                logger.Warn("Failed to find network interface by tunnel " + tunnelName);

            return ni;
        }

        public bool TunnelServiceExists(string tunnelName)
        {
            return GetService(tunnelName, verifyExists: true) != null;
        }

        /// <summary>
        /// Reading Status throws InvalidOperationException for a service that is not installed,
        /// which is how verifyExists detects absence. Without that check the controller is returned
        /// unchecked, and RemoveTunnel and WaitForTunnelStart dispose it through using.
        /// </summary>
        private ServiceController GetService(string tunnelName, bool verifyExists = false)
        {
            var svc = new ServiceController(tunnelService(tunnelName));
            if (verifyExists)
            {
                try
                {
                    Console.WriteLine(svc.Status);
                }
                catch (InvalidOperationException)
                {
                    return null;
                }
            }
            return svc;
        }

        private static void WriteWgConfigToFile(string configFilePath, string wgConfigContent)
        {
            logger.Info("Writing new wireguard config to " + configFilePath);

            try
            {
                // Written as ASCII; any error is logged and rethrown to InstallTunnelAsync.
                FileHelper.WriteAllText(configFilePath, wgConfigContent, Encoding.ASCII);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Error writing to file " + configFilePath + ": " + ex.Message);
                throw;
            }
        }

        private static string tunnelService(string tunnelName)
        {
            // Example: the tunnel name wg0 gives the service name WireGuardTunnel$wg0.
            return $"WireGuardTunnel${tunnelName}";
        }

        /// <summary>
        /// Reads only the first peer; default(DateTime) is returned for a missing adapter, no peers
        /// or an error, so callers cannot tell these cases apart.
        /// </summary>
        public DateTime GetLastHandshake(string tunnelName)
        {
            try
            {
                var adapter = WgHost.Tunnel.Service.GetAdapter(tunnelName);
                if (adapter == null)
                {
                    logger.Info($"Wg adapter {tunnelName} not found");
                    return default(DateTime);
                }

                var peerConfig = adapter.GetConfiguration().Peers.FirstOrDefault();
                return peerConfig?.LastHandshake ?? default(DateTime);
            }
            catch (Exception e)
            {
                logger.Error(e, $"Wg adapter {tunnelName} not opened");
                return default(DateTime);
            }
        }
    }
}
