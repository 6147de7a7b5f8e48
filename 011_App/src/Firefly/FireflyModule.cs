/*
 * Hosts the Firefly security engine as a COM module inside the engine base class. It builds the
 * JSON parameter strings the base sends at init, start and refresh, and it receives engine events
 * back through ReceiveEvent. Before each start, it resolves the host names of two fixed URLs into
 * a shared address list, logging failures without passing them on. Callback registration and
 * removal both go through WithManager, which queries a manager interface on the module and runs an
 * action on it. Each manager is handled in its own try block, so one failure does not stop the
 * other. The static constructor fixes paths and URLs once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using NLog;
using Newtonsoft.Json;
using DorlaTor.Core.Extensions;
using DorlaTor.Core;
using Logging;
using Requests;
using IpRouteManagement;
using FireflyModuleRef = FireflyModules.IOperationHostExtended;

namespace Firefly
{
    internal partial class FireflyService : SwgEngineBase<SwgModuleWrapper>, IFireflyHost
    {
        private static readonly NLog.Logger Log;

        private static readonly string ComClassName;

        private static readonly string LibraryFileName;

        private static readonly string LibraryPath;

        private static readonly string LibraryFolder;

        private static readonly string CloudHost;

        private static readonly string CloudUrl;

        private static readonly string AvUpdateUrl;

        /// <summary>
        /// Supplies the Level value written into every Firefly log configuration that this class
        /// builds.
        /// </summary>
        private readonly string logLevel;

        private readonly NetworkRouteCache ipRouteManager;

        /// <summary>
        /// Accumulates addresses across calls. It is passed by ref to ResolveAddresses, so that
        /// call can extend or replace the list.
        /// </summary>
        private List<System.Net.IPAddress> routedAddresses;

        /// <summary>
        /// This handle is given to the UI event manager when it registers, in place of the service
        /// itself.
        /// </summary>
        private ManagerHandle managerHandle;

        /// <summary>
        /// The init payload names only the library path. Indented formatting changes the layout of
        /// the JSON but not its content.
        /// </summary>
        protected override string BuildInitParams()
        {
            return JsonConvert.SerializeObject(new FireflySection
            {
                Firefly = new FireflyOptions
                {
                    LibraryPath = LibraryPath
                }
            }, Formatting.Indented);
        }

        /// <summary>
        /// Points the engine at the process's Firefly log and work directories and at
        /// LibraryFolder, with the log level taken from logLevel.
        /// </summary>
        protected virtual LogConfig BuildFireflyConfig(string rules)
        {
            return new LogConfig
            {
                Log = new LogSettings2
                {
                    Level = logLevel,
                    DirectoryPath = DorlaTorProcess.GetFireflyLogsDirectory()
                },
                Global = new DirectoryPaths
                {
                    WorkDirectoryPath = DorlaTorProcess.GetFireflyWorkDirectory(),
                    LibsDirectoryPath = LibraryFolder
                }
            };
        }

        /// <summary>
        /// Rules arrive as a JSON string and are parsed into an object tree, so they serialize back
        /// as nested JSON rather than as an escaped string. If the rules are malformed, the parse
        /// throws and the whole build is aborted.
        /// </summary>
        protected virtual TenantRequest BuildTenantRequest(string id, string tenantId, string rules)
        {
            return new TenantRequest
            {
                TenantId = tenantId,
                Rules = JsonConvert.DeserializeAnonymousType<object>(rules, null),
                FireflyConfiguration = BuildFireflyConfig(rules)
            };
        }

        /// <summary>
        /// Builds the same tenant payload as BuildRefreshParams and differs only in the envelope type
        /// around it.
        /// </summary>
        protected override string BuildStartParams(string id, string tenantId, string rules)
        {
            return JsonConvert.SerializeObject(new FireflyPolicy
            {
                Firefly = BuildTenantRequest(id, tenantId, rules)
            }, Formatting.Indented);
        }

        /// <summary>
        /// Builds the same tenant payload as BuildStartParams, wrapped in the update envelope.
        /// </summary>
        protected override string BuildRefreshParams(string id, string tenantId, string rules)
        {
            return JsonConvert.SerializeObject(new FireflyPolicy
            {
                Firefly = BuildTenantRequest(id, tenantId, rules)
            }, Formatting.Indented);
        }

        protected IEnumerable<string> GetCloudUrls()
        {
            return new List<string>
            {
                AvUpdateUrl
            };
        }

        protected IEnumerable<string> GetAvUpdateUrls()
        {
            return new List<string>
            {
                CloudUrl
            };
        }

        /// <summary>
        /// Merges the URLs from both lists, keeps only the host name of each, and drops duplicates
        /// while ignoring case. A URL that cannot be parsed is logged and skipped, so the result
        /// can be shorter than the URL count. For example, two valid URLs on distinct hosts yield
        /// two names, and two hosts differing only in case yield one.
        /// </summary>
        protected IEnumerable<string> GetRouteHosts(string rules)
        {
            List<string> urls = new List<string>();
            List<string> hosts = new List<string>();
            urls.AddRange(GetCloudUrls());
            urls.AddRange(GetAvUpdateUrls());
            foreach (string url in urls)
            {
                try
                {
                    string host = new Uri(url).Host;
                    hosts.Add(host);
                }
                catch (UriFormatException exception)
                {
                    Log.Error($"{GetEngineName()}: Invalid URL '{url}' - {exception.Message}");
                }
            }
            return hosts.Distinct(StringComparer.OrdinalIgnoreCase);
        }

        protected void AddStaticRoutes(string rules)
        {
            // Every host resolves into the same routedAddresses list, so later calls see what
            // earlier hosts added.
            foreach (string host in GetRouteHosts(rules))
            {
                ipRouteManager.ResolveAddresses(host, ref routedAddresses);
            }
        }

        public override bool start(string id, string tenantId, string rules)
        {
            // Route setup is best effort. Any exception is logged and swallowed so that the engine
            // start below still runs.
            try
            {
                AddStaticRoutes(rules);
            }
            catch (Exception exception)
            {
                Log.Error(exception, GetEngineName() + ": Failed to add static routes because of exception");
            }
            return base.start(id, tenantId, rules);
        }

        /// <summary>
        /// Returns true whatever the configuration update does, unless that call throws.
        /// </summary>
        public override bool IsConfigurationValid(string id)
        {
            securityEngine.CancelProcess(id);
            return true;
        }

        public void ReceiveEvent([In][MarshalAs(UnmanagedType.LPStr)] string eventJson)
        {
            // The event is parsed only to validate it; the parsed value is thrown away, and the
            // raw string is what gets logged and reported. Any parse failure becomes a
            // COMException carrying SWG_E_PARSING_FAILED, so the native caller receives an
            // HRESULT.
            try
            {
                JsonConvert.DeserializeAnonymousType<object>(eventJson, null);
            }
            catch
            {
                throw new COMException("Parsing failed", SwgHResults.SWG_E_PARSING_FAILED);
            }
            Log.Info(GetEngineName() + ": Event received: " + eventJson);
            ReportEvent(DorlaTor.Core.EventReporter.ReportingEvent.BuildFireflyEvent(eventJson));
        }

        /// <summary>
        /// Registration failures are logged for each manager and not thrown, so a module lacking
        /// one interface still gets the other callback. A null module is rejected inside
        /// WithManager, within the try block, so that case is also logged and swallowed here.
        /// </summary>
        private void RegisterCallbacks(FireflyModuleRef fireflyModule)
        {
            try
            {
                WithManager<IEventManager>(fireflyModule, RegisterEvents);
            }
            catch (Exception exception)
            {
                Log.Error(exception, GetEngineName() + ": Failed to register events callback");
            }
            try
            {
                WithManager<IUiEventManager>(fireflyModule, RegisterUiEvents);
            }
            catch (Exception exception)
            {
                Log.Error(exception, GetEngineName() + ": Failed to register UI events callback");
            }
        }

        private void UnregisterCallbacks(FireflyModuleRef fireflyModule)
        {
            // Unlike in RegisterCallbacks, a null module throws straight to the caller here,
            // because this check sits outside the try blocks.
            ArgumentNullException.ThrowIfNull(fireflyModule, "fireflyModule");
            try
            {
                WithManager<IEventManager>(fireflyModule, manager => manager.UnregisterEventCallback());
            }
            catch (Exception exception)
            {
                Log.Error(exception, GetEngineName() + ": Failed to unregister from events");
            }
            try
            {
                WithManager<IUiEventManager>(fireflyModule, manager => manager.UnregisterEventCallback());
            }
            catch (Exception exception)
            {
                Log.Error(exception, GetEngineName() + ": Failed to unregister from UI events");
            }
        }

        /// <summary>
        /// Asks the COM object for TManager. COM failures are logged as warnings and other
        /// exceptions as errors, and both are rethrown unchanged for the caller to handle.
        /// </summary>
        private TManager QueryManager<TManager>(FireflyModuleRef fireflyModule) where TManager : IEventManager
        {
            ArgumentNullException.ThrowIfNull(fireflyModule, "fireflyModule");
            try
            {
                return COMHelper.QueryInterface<TManager>(fireflyModule);
            }
            catch (COMException comException)
            {
                Log.Warn(comException, $"{GetEngineName()}: Unsupported events manager type: {typeof(TManager).Name}. hResult = {comException.ErrorCode}");
                throw;
            }
            catch (Exception exception)
            {
                Log.Error(exception, GetEngineName() + ": Unexpected exception in COMHelper.QueryInterface");
                throw;
            }
        }

        /// <summary>
        /// Query failures are already logged in QueryManager and pass through here without being
        /// logged again. Only errors from the action itself are logged in this method, and then
        /// rethrown. The TManager constraint means IUiEventManager derives from IEventManager,
        /// because RegisterCallbacks passes it as TManager.
        /// </summary>
        private void WithManager<TManager>(FireflyModuleRef fireflyModule, Action<TManager> parameterAction) where TManager : IEventManager
        {
            ArgumentNullException.ThrowIfNull(fireflyModule, "fireflyModule");
            ArgumentNullException.ThrowIfNull(parameterAction, "parameterAction");
            TManager manager = QueryManager<TManager>(fireflyModule);
            try
            {
                parameterAction(manager);
            }
            catch (COMException comException)
            {
                Log.Error(comException, $"{GetEngineName()}: Failed to perform action with type {typeof(TManager).Name}. hResult = {comException.ErrorCode}");
                throw;
            }
            catch (Exception exception)
            {
                Log.Error(exception, GetEngineName() + ": Failed to perform action with type " + typeof(TManager).Name);
                throw;
            }
        }

        static FireflyService()
        {
            Log = LogManager.GetCurrentClassLogger();
            ComClassName = ComConstants.GoVR1cxmf3;
            LibraryFileName = "firefly.dll";
            LibraryPath = Path.Combine(DorlaTorProcess.GetFireflyLibraryFolder(), LibraryFileName);
            // Path.Combine with a single element returns that folder unchanged, so LibraryFolder
            // equals the library folder and LibraryPath is that folder joined with "firefly.dll".
            LibraryFolder = Path.Combine(new string[1] { DorlaTorProcess.GetFireflyLibraryFolder() });
            CloudHost = "cp-external.example";
            // CloudUrl is built from CloudHost with an http scheme, so changing CloudHost also
            // changes the cloud URL and the route host derived from it.
            CloudUrl = "http://" + CloudHost;
            AvUpdateUrl = "http://upgrade.bitdefender.com/av64bit";
        }

        private void RegisterEvents(IEventManager manager)
        {
            // Passes this service itself to the event manager as the callback target.
            manager.RegisterEventCallback(this);
        }

        private void RegisterUiEvents(IUiEventManager manager)
        {
            // The UI manager receives managerHandle rather than the service.
            manager.RegisterEventCallback(managerHandle);
        }
    }
}
