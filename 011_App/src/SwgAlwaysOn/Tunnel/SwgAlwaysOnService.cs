/*
 * Builds the JSON that starts and stops the SwgAlwaysOn service, and adds static routes before
 * starting. SerializeStartRequest and SerializeStopRequest both go through BuildRequest, which
 * nests the result of BuildSwgConfig. That config takes the gateway address from GetSwgCuAddress,
 * along with fresh exports of the user's root certificate, client certificate and private key.
 * BuildPagesJson supplies the warning and block page paths, the storage file and the local UTC
 * offset. StartWithRoutes routes to the same gateway address before handing off to the base start.
 */
using System;
using System.IO;
using NLog;
using DorlaTor.Core;

namespace SwgAlwaysOn.Tunnel
{
    internal class SwgAlwaysOnService : qH1lhVDvXyNfNblG551.MwmSYkD2SFFDSwYR8YA<f5cRxMDnZYFgsYN7TTe.rcRUijDTTNxRBKugbE7>
    {
        private static readonly NLog.Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Computed once, when the type is initialized. The same path is written into the pages
        /// JSON as F9qw5iikV9.
        /// </summary>
        private static readonly string StoragePath = Path.Combine(DorlaTorProcess.GetAppDataDirectory("Temp"), "swg_storage.dat");
        
        private readonly DorlaTor.Core.Configuration.GlobalConfigManager globalConfigManager;
        private readonly V2TAam6gBe1JMi8hP3.UserContext userContext;
        private readonly BZGAM0CDJ7BJTkWexe6.MUTwcjCjq0NDZyibksr routeManager;
        
        /// <summary>
        /// Passed by ref to routeManager.KdiI0rKoboA, so that call can replace the list instance
        /// held here.
        /// </summary>
        private System.Collections.Generic.List<System.Net.IPAddress> staticRouteAddresses;

        /// <summary>
        /// Reads the configured address while holding the lock on QFOD0M2fNG. If GlobalConfig is
        /// null or the address is null, empty or whitespace (for example "  "), the built-in
        /// default host:port is used instead. Both BuildSwgConfig and StartWithRoutes call this
        /// method.
        /// </summary>
        private string GetSwgCuAddress()
        {
            lock (QFOD0M2fNG)
            {
                string swgCuAddress = globalConfigManager.GlobalConfig?.SwgCuAddress;
                if (string.IsNullOrWhiteSpace(swgCuAddress))
                {
                    Logger.Debug("Using default SWG CU address");
                    swgCuAddress = "swg-cu.gateway.example:50051";
                }
                return swgCuAddress;
            }
        }

        protected override string BuildPagesJson()
        {
            // nHIwshSy5G holds the local offset from UTC in whole minutes. For example, UTC+2
            // gives 120 and UTC-3:30 gives -210. The offset is taken at the moment of the call, so
            // it reflects daylight saving time as of that call.
            return Newtonsoft.Json.JsonConvert.SerializeObject(
                new C0E2VL9AWA5aIA13CBc.NiBR4C9w9ZYsXMJVhE5
                {
                    IoX9d6HppI = new P0DTMCwqZO3RQh1VALS.JyYxhgw3wLNaXW2R7nv
                    {
                        bBhwGwFAt4 = DorlaTorProcess.GetAbsolutePath("html\\swg-warn-page.html"),
                        QpNwZlDyJ9 = DorlaTorProcess.GetAbsolutePath("html\\swg-block-page.html"),
                        F9qw5iikV9 = StoragePath,
                        nHIwshSy5G = (int) TimeZoneInfo.Local.GetUtcOffset(DateTime.Now).TotalMinutes
                    }
                },
                Newtonsoft.Json.Formatting.Indented);
        }
        
        /// <summary>
        /// The certificates and private key are exported again on every call, so each start or stop
        /// request carries whatever the user context holds at that moment.
        /// </summary>
        protected virtual Ttt3tNAQ3QXyv2cHJcB.Gh0pItAyhDQQiEmePT5 BuildSwgConfig()
        {
            return new Ttt3tNAQ3QXyv2cHJcB.Gh0pItAyhDQQiEmePT5
            {
                IruA3CuDA0 = GetSwgCuAddress(),
                mJSAoSLXuq = 2000,
                C3lAdUvtOk = userContext.Certificates.ExportRootCertificate(),
                ni8A7TSBg6 = userContext.Certificates.ExportClientCertificate(),
                zRMAij7ZIs = userContext.Certificates.ExportPrivateKey()
            };
        }

        protected virtual VFuKID6vmvMS5rtao3W.nnXxSf6xJhUBnQ4fglE BuildRequest(string a, string b, string e)
        {
            VFuKID6vmvMS5rtao3W.nnXxSf6xJhUBnQ4fglE result = new VFuKID6vmvMS5rtao3W.nnXxSf6xJhUBnQ4fglE();
            // An empty array is used instead of null, so PCQ6WTEmIy always serializes as [].
            result.PCQ6WTEmIy = new string[0];
            result.dE16f0eETk = BuildSwgConfig();
            result.dit6rHoYok = a;
            result.YI16EGubCa = b;
            // The e string is parsed into an untyped JSON object so it is embedded as nested JSON
            // rather than as an escaped string. Malformed JSON throws here, which aborts building
            // the request.
            result.ECq6p29321 = Newtonsoft.Json.JsonConvert.DeserializeAnonymousType(e, (object)null);
            return result;
        }

        protected override string SerializeStartRequest(string a, string b, string e)
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(new jNCEy6P5InetmrMdObA.MS4obLPcSnApcoDcQry
            {
                bNDPC7mU2Z = BuildRequest(a, b, e)
            },
            Newtonsoft.Json.Formatting.Indented);
        }

        protected override string SerializeStopRequest(string a, string b, string e)
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(new s9iUFAArC1n4dfrKyhv.JIhK5dAkvW2XCTFRa1C
            {
                bNDPC7mU2Z = BuildRequest(a, b, e)
            },
            Newtonsoft.Json.Formatting.Indented);
        }

        public override bool StartWithRoutes(string a, string b, string e)
        {
            // If there is no route manager, the service only logs a warning and still starts. If
            // adding routes throws, it returns false and never calls the base start.
            if (routeManager != null)
            {
                try
                {
                    routeManager?.KdiI0rKoboA(GetSwgCuAddress(), ref staticRouteAddresses);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, MGHINSwseWb() + ": Failed to add static routes because of exception");
                    return false;
                }
            }
            else
            {
                Logger.Warn(MGHINSwseWb() + ": Failed to add static routes. This may result in disruption of domains categorization");
            }
            
            return base.StartWithRoutes(a, b, e);
        }
    }
}
