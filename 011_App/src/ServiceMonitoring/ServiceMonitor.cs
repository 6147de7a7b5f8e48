/*
 * Tracks which UI client process is connected to this service, and restarts the whole agent when
 * the installed .NET desktop runtime changes under it. Each IPC client connection goes through
 * OnClientConnected, which checks that the process is the UI executable and updates uiProcessId.
 * It also sets the event that WaitClientConnected blocks on. Construction starts a background loop
 * that polls the registry for the running runtime version. If that version disappears, the loop
 * waits until no update is running and the VPN is disconnected, then calls RestartAgent. Dispose
 * cancels that loop.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using NLog;
using DorlaTor.Core;
using DorlaTor.Core.Extensions;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.NamedPipesIpc;
using DorlaTor.Core.Updater;
using DorlaTor.Core.Ipc.Model;
using System.Linq;
using Microsoft.Win32;
using DorlaTor.Core.Vpn;
using ClientProcess;
using VpnService;

namespace ServiceMonitoring
{
    public class ServiceMonitor : IServiceMonitorSvc, IClientProcessMonitor, IDisposable
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Matches "(S" followed by a digit; AreSleepStatesAvailable accepts only when the first
        /// such match is exactly "(S0".
        /// </summary>
        private static readonly Regex RegSleepCheck = new Regex(@"\(S\d", RegexOptions.Compiled);
        private static readonly string Powercfg = Path.Combine(Environment.SystemDirectory, "powercfg.exe");
        /// <summary>
        /// Evaluated once, when the type is initialized, by running powercfg.
        /// </summary>
        private static readonly bool IsS0S2SleepAvailable = AreSleepStatesAvailable();

        readonly IIpcServer _ipcServer;
        readonly IVpnServiceHost _vpnServiceProvider;
        readonly CancellationTokenSource _cts = new CancellationTokenSource();

        /// <summary>
        /// Set only by the version monitor; volatile so IsRestartPending sees it from other
        /// threads.
        /// </summary>
        private volatile bool _isDotNetVersionChanged;
        private int _currentProcessId;
        protected int uiProcessId = -1;
        /// <summary>
        /// Earlier UI pids that were replaced by a different, unknown pid; a later reconnect from
        /// one of them counts as a real UI change.
        /// </summary>
        private List<int> _knownUiPids = new List<int>();
        private ManualResetEventSlim _clientConnectedEvent = new ManualResetEventSlim(false);

        public event EventHandler UiProcessChanged;

        public static bool AreSleepStatesAvailable()
        {
            ProcessExecutionDetails details = default;
            return ProcessExtensions.TryExecute(Powercfg, new[] { "/AVAILABLESLEEPSTATES" }, ref details, null, false, true, null, true, int.MaxValue, 1, false)
                   && RegSleepCheck.Match(details.Output).Value == "(S0";
        }

        public static bool IsS0SchemeActive()
        {
            ProcessExecutionDetails details = default;
            return ProcessExtensions.TryExecute(Powercfg, new[] { "/GETACTIVESCHEME" }, ref details, null, false, true, null, true, int.MaxValue, 1, false)
                   && details.Output.Contains("S0");
        }

        public bool IsRestartPending => _isDotNetVersionChanged;

        public ServiceMonitor(IIpcServer ipcServer, IServerCallInvoker callInvoker, IVpnServiceHost vpnServiceHost)
        {
            _ipcServer = ipcServer;
            _vpnServiceProvider = vpnServiceHost;
            ipcServer.OnClientConnected += OnClientConnected;
            _currentProcessId = Process.GetCurrentProcess().Id;
            // The IPC connection handler is attached before this instance is registered as the
            // call handler and before monitoring starts.
            callInvoker.RegisterCallHandler(typeof(IServiceMonitorSvc), this);
            StartMonitoring();
        }

        /// <summary>
        /// Returns true only if a client connects within 30 seconds and uiProcessId is then the
        /// same pid as before the wait, so a reconnect from the same UI succeeds and a switch to
        /// another UI fails.
        /// </summary>
        public bool WaitClientConnected(CancellationToken cancellationToken = default)
        {
            var prevPid = uiProcessId;
            // Reset after capturing prevPid, so only a connection signalled from here on ends the
            // wait.
            _clientConnectedEvent.Reset();
            var result = _clientConnectedEvent.Wait(30000, cancellationToken);
            Log.Info($"{nameof(WaitClientConnected)}: result = {result} prevPid = {prevPid} currentPid = {uiProcessId}");
            return result && prevPid == uiProcessId;
        }

        private void OnClientConnected(object sender, ClientConnectedEventArgs e)
        {
            var pid = e.ClientPid;

            try
            {
                // Connections from any process that is not the UI executable are ignored; a pid
                // that no longer exists throws and is logged.
                if (Process.GetProcessById(pid).ProcessName != DorlaTorProcess.UiExeName)
                    return;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return;
            }

            // Trace: current 100, pid 200 connects and is not in _knownUiPids, so 100 is stored,
            // uiProcessId becomes 200 and no event fires; if 100 connects again, it is found and
            // removed, and UiProcessChanged is raised.
            var uiChanged = uiProcessId != -1 && uiProcessId != pid;

            if (uiChanged)
            {
                if (_knownUiPids.Contains(pid))
                {
                    _knownUiPids.Remove(pid);
                }
                else
                {
                    uiChanged = false;

                    if (uiProcessId != -1 && !_knownUiPids.Contains(uiProcessId))
                        _knownUiPids.Add(uiProcessId);
                }
            }

            if (uiChanged)
            {
                try
                {
                    // Logs the SID of the UI being replaced; failures here are ignored because
                    // this is only a trace.
                    var sid = Win32ProcessExtensions.OwnerSidStr(Process.GetProcessById(uiProcessId));
                    Log.Trace("Current UI sid: " + sid);
                }
                catch
                {
                }
            }

            // The pid is taken over even when uiChanged was cleared above.
            if (uiProcessId != pid)
                uiProcessId = pid;

            _clientConnectedEvent.Set();

            if (uiChanged)
                Event.RaiseEvent(this, UiProcessChanged, null);
        }

        public bool IsUiRunning()
        {
            return uiProcessId >= 0;
        }

        public bool IsUiProcessAlive()
        {
            try
            {
                return Process.GetProcessesByName(DorlaTorProcess.UiExeName).Length != 0;
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "IsUiProcessAlive query failed");
                return false;
            }
        }

        /// <summary>
        /// False if no UI has connected yet; true if the last UI pid has exited or no longer
        /// resolves to a process, because GetProcessById throwing falls through to the final
        /// return.
        /// </summary>
        public bool ClientWasRunningAndStopped()
        {
            if (uiProcessId < 0)
                return false;

            try
            {
                return Process.GetProcessById(uiProcessId).HasExited;
            }
            catch (Exception)
            {
            }

            return true;
        }

        protected virtual void StartMonitoring()
        {
            Task.Run(() => MonitorDotNetVersionAsync(_cts.Token));
        }

        /// <summary>
        /// Terminates this process instead of returning normally; the returned task is already
        /// complete when the caller gets it.
        /// </summary>
        public virtual Task RestartAgent()
        {
            var UiExePath = Utils.GetUiExePath();
            // The UI is relaunched in the user's session only if killing it succeeded.
            if (ProcessExtensions.KillProcess(Path.GetFileNameWithoutExtension(UiExePath)))
                ProcessExtensions.StartProcessAsCurrentUser(UiExePath, AppStartReasonCmdArg.Compose(AppStartReasons.RestartServ), DorlaTorProcess.ExeDir, true);

            Task.Factory.StartNew(() =>
            {
                try
                {
                    // Starts the dump tool for this process and gives it up to 30 seconds before
                    // FailFast ends the process.
                    using var p = Process.Start(new ProcessStartInfo(DorlaTorProcess.DumpCreatorExePath, $"-p {Environment.ProcessId}") { UseShellExecute = false, CreateNoWindow = true });
                    p?.WaitForExit(30000);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Failed to invoke DumpCreator before FailFast");
                }

                Environment.FailFast("Restarting agent", new Exception("Restarting agent"));
            });

            // Separately disposes the IPC server after two seconds.
            Task.Factory.StartNew(async () =>
            {
                await Task.Delay(2000);
                _ipcServer.Dispose();
            });

            return Task.CompletedTask;
        }

        protected async Task MonitorDotNetVersionAsync(CancellationToken token)
        {
            var currentVersion = Environment.Version.ToString();

            // bool? result: true means installed, false means absent, null means the registry
            // could not be read. Monitoring starts only on a definite true.
            if (IsDesktopRuntimeInstalled(currentVersion) is not true)
            {
                Log.Warn($"Cannot start .NET version monitoring. Unable to detect currently installed version {currentVersion}");
                return;
            }

            Log.Warn($".NET version monitoring started. Initial version: {currentVersion}");

            try
            {
                while (true)
                {
                    await Task.Delay(VersionCheckIntervalMs, token);

                    // A registry error (null) counts like true, so only a definite false triggers
                    // the restart path.
                    if (IsDesktopRuntimeInstalled(currentVersion) is not false)
                        continue;

                    _isDotNetVersionChanged = true;

                    await HandleVersionChangeAsync(currentVersion, token);

                    // The loop ends after one version change; later changes are not watched.
                    break;
                }
            }
            catch (OperationCanceledException) { }
        }

        /// <summary>
        /// A running updater cancels the restart. Otherwise it restarts at once if the VPN is
        /// disconnected, or polls every VersionCheckIntervalMs until it becomes disconnected.
        /// </summary>
        protected async Task HandleVersionChangeAsync(string oldVersion, CancellationToken token)
        {
            if (IsUpdaterRunning())
            {
                Log.Warn($".NET version changed (was {oldVersion}); update in progress - skipping restart");
                return;
            }

            var state = GetVpnConnectionState();

            if (state == VPNConnectionState.Disconnected)
            {
                Log.Warn($".NET version changed (was {oldVersion}), VPN is disconnected - restarting now");
                _ = RestartAgent();
                return;
            }

            Log.Warn($".NET version changed (was {oldVersion}), VPN state is {state} - deferring restart until VPN disconnects");

            while (true)
            {
                await Task.Delay(VersionCheckIntervalMs, token);

                if (IsUpdaterRunning())
                {
                    Log.Warn($".NET version changed (was {oldVersion}); update started - skipping restart");
                    return;
                }

                var vpnState = GetVpnConnectionState();

                if (vpnState != VPNConnectionState.Disconnected)
                    continue;

                Log.Warn(".NET version changed restart: VPN is now disconnected - restarting");
                _ = RestartAgent();
                break;
            }
        }

        protected virtual bool IsUpdaterRunning()
        {
            return DorlaTorProcess.IsUpdaterRunning();
        }

        /// <summary>
        /// Any exception from the VPN host is treated as Disconnected, which lets a pending restart
        /// go ahead.
        /// </summary>
        private VPNConnectionState GetVpnConnectionState()
        {
            try
            {
                return _vpnServiceProvider.CurrentConnectionState;
            }
            catch
            {
                return VPNConnectionState.Disconnected;
            }
        }

        protected virtual int VersionCheckIntervalMs => 5000;

        protected virtual bool? IsDesktopRuntimeInstalled(string version)
        {
            try
            {
                // Reads the 32-bit view of HKLM.
                using var localMacine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                var keyName = DesktopRuntimeKeys.Resolve(RuntimeInformation.ProcessArchitecture);

                // A missing key throws here and is reported as null below.
                using var versionsKey = localMacine.OpenSubKey(keyName) ?? throw new Exception("Cannot open key " + keyName);

                // Installed versions are stored as value names under the key, so this is an exact
                // match against Environment.Version text.
                return versionsKey.GetValueNames().Contains(version);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Cannot get desktop runtime version");
                return null;
            }
        }

        /// <summary>
        /// Cancelling the token ends the version loop, or the deferred restart wait, through the
        /// caught OperationCanceledException.
        /// </summary>
        public void Dispose()
        {
            try
            {
                _cts.Cancel();
            }
            catch
            {
            }
        }
    }
}
