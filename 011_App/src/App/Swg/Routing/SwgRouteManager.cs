/*
 * Supplies the SWG module with its JSON inputs and host routes. Each request joins the caller's
 * id, name and function JSON with a proxy config. That config takes its address from global
 * configuration or a default, and its certificates and key from the certificate manager. The same
 * payload goes into either a proxy envelope or a plain request envelope. The block page JSON names
 * local warn and block pages, a storage file in the app's temp directory, and the local UTC
 * offset. AddStaticRoutes adds host routes for the CU address and then defers to the base.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using App.Config.Proxy;
using App.Swg.Module;
using Newtonsoft.Json;
using NLog;
using DorlaTor.Core;
using DorlaTor.Core.Log;
using DorlaTor.Core.Proto.SpeedTestService;
using DorlaTor.Core.Speed;
using DorlaTor.Core.SwgAlwaysOn;
using static DorlaTor.Core.EventReporter.ReportingEvent;
using static DorlaTor.Core.DorlaTorProcess;

namespace App.Swg.Routing
{
    /// <summary>
    /// SwgAlwaysOn module instance
    /// </summary>
    class SwgRouteManager : SwgModuleBase<SwgModuleWrapper>
    {
        static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        GlobalConfigManager _globalConfigManager;
        IServiceContextEvents _certificateManager;
        STDRouteManager _routeManager; 
        /// <summary>
        /// Starts null and is passed by ref to AddHostRoutes, which may replace it.
        /// </summary>
        List<IPAddress> _swgCuIPs = null;
        /// <summary>
        /// Computed once per process and handed to the module as the block page storage path.
        /// </summary>
        static readonly string _swgDataStoragePath = Path.Combine(GetAppDataDirectory("Temp"), "swg_storage.dat");

        private string SwgCuAddress
        {
            get
            {
                // The global config is read while SyncRoot is held.
                lock (SyncRoot)
                {
                    var cuAddress = _globalConfigManager.GlobalConfig?.SwgCuAddress;

                    // A null GlobalConfig, an empty address and a whitespace-only address all fall
                    // back to the fixed default.
                    if (string.IsNullOrWhiteSpace(cuAddress))
                    {
                        _logger.Debug("Using default SWG CU address");
                        cuAddress = "swg-cu.example:50051";
                    }

                    return cuAddress;
                }
            }
        }

        protected override string GetBlockPageJson()
        {
            // The UTC offset is taken on each call and truncated to whole minutes. For example,
            // UTC+02:00 gives 120, and a daylight saving change shows up on the next call.
            var jsonParams = new BlockPageRequest()
            {
                Parameters = new BlockPageParameters()
                {
                    WarnPagePath = GetAbsolutePath("html\\swg-warn-page.html"),
                    BlockPagePath = GetAbsolutePath("html\\swg-block-page.html"),
                    StoragePath = _swgDataStoragePath,
                    UtcOffsetMinutes = (int)TimeZoneInfo.Local.GetUtcOffset(DateTime.Now).TotalMinutes
                }
            };

            return JsonConvert.SerializeObject(jsonParams, Newtonsoft.Json.Formatting.Indented);
        }

        protected virtual ProxyConfig CreateProxyConfig()
        {
            // The timeout is fixed at 2000, and each call exports the root certificate, client
            // certificate and private key again.
            return new ProxyConfig()
            {
                Address = SwgCuAddress,
                TimeOut = 2000,
                CaCertificate = _certificateManager.Certificates.ExportRootCertificate(),
                ClientCertificate = _certificateManager.Certificates.ExportClientCertificate(),
                ClientPrivateKey = _certificateManager.Certificates.ExportPrivateKey()
            };
        }

        protected virtual NativeFuncInput BuildRequest(string id, string name, string func)
        {
            // Params is func parsed as generic JSON, so it is embedded as JSON structure rather
            // than as a quoted string. Malformed func throws here. Items is always empty.
            return new NativeFuncInput
            {
                Items = new string[0],
                ProxyConfig = CreateProxyConfig(),
                Id = id,
                Name = name,
                Params = JsonConvert.DeserializeAnonymousType<object>(func, null)
            };
        }

        /// <summary>
        /// Builds the same request as GetRequestJson and differs only in the envelope type around
        /// it.
        /// </summary>
        protected override string GetProxyRequestJson(string id, string name, string func)
        {
            var nativeFuncInput = BuildRequest(id, name, func);

            return JsonConvert.SerializeObject(
                new ProxyRequestEnvelope
                {
                    Request = nativeFuncInput
                },
                Formatting.Indented
            );
        }

        protected override string GetRequestJson(string id, string name, string func)
        {
            var nativeFuncInput = BuildRequest(id, name, func);

            return JsonConvert.SerializeObject(
                new RequestEnvelope
                {
                    Request = nativeFuncInput
                },
                Newtonsoft.Json.Formatting.Indented
            );
        }


        public override bool AddStaticRoutes(string id, string name, string func)
        {
            if (_routeManager != null)
            {
                try
                {
                    // If resolving or routing the CU host throws, the method returns false without
                    // calling the base.
                    _routeManager?.AddHostRoutes(SwgCuAddress, ref _swgCuIPs);
                }
                catch (Exception e)
                {
                    _logger.Error(e, $"{this.Name()}: Failed to add static routes because of exception");
                    return false;
                }
            }
            else
            {
                // Without a route manager, the base is still called and its result is returned.
                _logger.Warn($"{this.Name()}: Failed to add static routes. This may result in disruption of domains categorization");
            }

            return base.AddStaticRoutes(id, name, func);
        }
    }
}
