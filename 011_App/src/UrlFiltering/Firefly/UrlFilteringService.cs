/*
 * Prepares the Firefly URL filtering module. It builds the module's config and its start and stop
 * request JSON, adds static routes for the hosts the module must reach, and passes this object to
 * the module's event interface. The policy string, passed as e, drives most of this. BuildRequest
 * embeds e as parsed JSON and hands it to BuildFireflyConfig, whose ParsePolicy pulls out three
 * service URLs. StartWithRoutes passes the same string to AddStaticRoutes, which reaches
 * ParsePolicy again through GetDomainHosts. Any URL missing from the policy falls back to
 * DefaultAddresses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using NLog;
using DorlaTor.Core;
using DorlaTor.Core.Extensions;

namespace UrlFiltering.Firefly
{
    internal class UrlFilteringService : qH1lhVDvXyNfNblG551.MwmSYkD2SFFDSwYR8YA<YY3C88DDI14NEaWHAbP.krr4JODj6AsIOrQjAdM>, GC9xhQp9YwC0lT4kx6a.jE8Tr6ph2l0Gw44FcnB
    {
        private static readonly NLog.Logger Logger = LogManager.GetCurrentClassLogger();
        private static readonly string ExternalSetting = vHML7jhMA5YMYouATsg.KLK5Sjhr55jxmyc2B7b.mLFhE7Qv5o;
        private static readonly string FireflyLibraryName = "firefly.dll";
        /// <summary>
        /// FireflyLibraryPath is the library folder plus the DLL name, and BuildConfigJson writes
        /// it into the config. FireflyLibraryFolder is Path.Combine called with a single argument,
        /// so it equals the folder path itself.
        /// </summary>
        private static readonly string FireflyLibraryPath = Path.Combine(DorlaTorProcess.GetFireflyLibraryFolder(), FireflyLibraryName);
        private static readonly string FireflyLibraryFolder = Path.Combine(DorlaTorProcess.GetFireflyLibraryFolder());
        private static readonly string CaptivePortalHost = "cp-external.gateway.example";
        private static readonly string CaptivePortalUrl = "http://" + CaptivePortalHost;
        private static readonly string SwgHost = "swg.gateway.example";
        /// <summary>
        /// This is a single shared instance that ParsePolicy can return directly. Anything that
        /// modifies the returned object therefore changes the defaults for every later call.
        /// </summary>
        private static readonly YXNUGEhZ8Ker0JCZ63U.NTT9uEhi75X1tDjstXw DefaultAddresses = new YXNUGEhZ8Ker0JCZ63U.NTT9uEhi75X1tDjstXw
        {
            WcShm08Tx6 = "https://" + SwgHost + "/URLFforGUI/urlf/1.1",
            xPZhnbuZCF = "https://" + SwgHost + "/URLF/urlf/1.0",
            fh49IJcfor = "https://" + SwgHost + "/URLFforGUI/categories/1.0",
        };
        private static readonly string UpgradeUrl = "http://upgrade.bitdefender.com/av64bit";
        
        private readonly string logOption;
        private readonly BZGAM0CDJ7BJTkWexe6.MUTwcjCjq0NDZyibksr routeManager;

        /// <summary>
        /// The same list reference is passed by ref to routeManager.KdiI0rKoboA for each host in
        /// AddStaticRoutes.
        /// </summary>
        private System.Collections.Generic.List<System.Net.IPAddress> staticRouteAddresses;

        protected override string BuildConfigJson()
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(
                new FireflyConfiguration.FireflyRoot
                {
                    Firefly = new FireflyLibrary.FireflyOptions
                    {
                        LibraryPath = FireflyLibraryPath
                    }
                },
                Newtonsoft.Json.Formatting.Indented);
        }

        /// <summary>
        /// The argument a is the policy JSON. Logging takes logOption and the logs directory, paths
        /// take the work directory and the library folder, and the three service URLs come from
        /// ParsePolicy(a).
        /// </summary>
        protected virtual fpFchJ91PBZjiTHaDdh.pjaUy49a1NdhlEOapLB BuildFireflyConfig(string a)
        {
            return new fpFchJ91PBZjiTHaDdh.pjaUy49a1NdhlEOapLB
            {
                IVv9MpsSks = new AB1GDfhWWA3VtsGhNeU.RvxVWih8GcBRLIFEG3M
                {
                    R5HhDopJmd = logOption,
                    E51h9OTRMO = DorlaTorProcess.GetFireflyLogsDirectory()
                },
                EZj9V3hq6J = new viWtvVhA1IFDEmsGN5x.q1CmYshwWREVptTM7aY
                {
                    mM2hsC3BQE = DorlaTorProcess.GetFireflyWorkDirectory(),
                    LiMhGVTSNO = FireflyLibraryFolder
                },
                QX09yPLaDN = ParsePolicy(a)
            };
        }

        /// <summary>
        /// The argument a is not used here. The policy e is parsed twice: once here as untyped
        /// JSON, and once inside BuildFireflyConfig. Malformed e throws in DeserializeAnonymousType
        /// before ParsePolicy's catch can supply defaults, so building the request fails.
        /// </summary>
        protected virtual Co8FZVPvZZ7HIdBE4yr.Q9pkBfPxyS1WodFB1Ta BuildRequest(string a, string b, string e)
        {
            return new Co8FZVPvZZ7HIdBE4yr.Q9pkBfPxyS1WodFB1Ta
            {
                rlvPYh9CQd = b,
                by1PMJwpqr = Newtonsoft.Json.JsonConvert.DeserializeAnonymousType(e, (object)null),
                mOOPVtiEns = BuildFireflyConfig(e)
            };
        }

        protected override string SerializeStartRequest(string a, string b, string e)
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(new oaNsvE418CSO5DtdRC6.Hni4fv4ao8kbId8bRmw
            {
                G2c4kFHheU = BuildRequest(a, b, e)
            },
                Newtonsoft.Json.Formatting.Indented);
        }

        /// <summary>
        /// The stop request uses UrlFilteringRequest, which adds no members, so it serializes with
        /// the same properties as the start request.
        /// </summary>
        protected override string SerializeStopRequest(string a, string b, string e)
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(
                new UrlFiltering.Requests.UrlFilteringRequest
                {
                    G2c4kFHheU = BuildRequest(a, b, e)
                },
                Newtonsoft.Json.Formatting.Indented);
        }

        /// <summary>
        /// Never returns null. For example, a policy that sets only xPZhnbuZCF keeps that value and
        /// takes the other two URLs from DefaultAddresses, while missing, "null" or malformed
        /// policy JSON yields DefaultAddresses itself.
        /// </summary>
        protected YXNUGEhZ8Ker0JCZ63U.NTT9uEhi75X1tDjstXw ParsePolicy(string a)
        {
            YXNUGEhZ8Ker0JCZ63U.NTT9uEhi75X1tDjstXw result = null;

            try
            {
                // If the text is empty or the JSON literal null, deserialization returns null. The
                // ?. chain also gives null when UWWoW3TAvK or Jc7oNKcp5s is missing.
                result = (Newtonsoft.Json.JsonConvert.DeserializeObject
                <XWfaFZoYHbEsokHB7SF.bHdvrao0UbVcZ4v9n1H>(a))?.UWWoW3TAvK?.Jc7oNKcp5s;
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed, and result stays null, so the defaults
                // below take over.
                Logger.Warn(ex, MGHINSwseWb() + ": failed to parse supplied policy, will use default addresses");
            }

            if (result == null)
            {
                result = DefaultAddresses;
            }

            // Each empty URL is filled separately, so a partial policy keeps the entries it does
            // set. When result is DefaultAddresses, these assignments copy each value onto itself.
            if (string.IsNullOrEmpty(result.WcShm08Tx6))
            {
                result.WcShm08Tx6 = DefaultAddresses.WcShm08Tx6;
            }

            if (string.IsNullOrEmpty(result.xPZhnbuZCF))
            {
                result.xPZhnbuZCF = DefaultAddresses.xPZhnbuZCF;
            }

            if (string.IsNullOrEmpty(result.fh49IJcfor))
            {
                result.fh49IJcfor = DefaultAddresses.fh49IJcfor;
            }

            return result;
        }

        /// <summary>
        /// Each call returns a new one-item list, so the list a caller receives can't affect later
        /// calls.
        /// </summary>
        protected IEnumerable<string> GetUpgradeUrls()
        {
            return new System.Collections.Generic.List<string> { UpgradeUrl };
        }

        protected IEnumerable<string> GetCaptivePortalUrls()
        {
            return new System.Collections.Generic.List<string> { CaptivePortalUrl };
        }

        /// <summary>
        /// Gathers five URLs: the three from the policy, the upgrade URL and the captive portal
        /// URL. It then reduces them to distinct host names. With the default policy, the three
        /// service URLs share one host, so this yields three hosts.
        /// </summary>
        protected IEnumerable<string> GetDomainHosts(string a)
        {
            var urlsList = new System.Collections.Generic.List<string>();
            var hostsList = new System.Collections.Generic.List<string>();
            
            var urlList = ParsePolicy(a);
            if (urlList == null)
            {
                Logger.Error(MGHINSwseWb() + ": UrlFiltering configuration is absent, cannot retrieve the domain names");
            }
            else
            {
                urlsList.Add(urlList.WcShm08Tx6);
                urlsList.Add(urlList.xPZhnbuZCF);
                urlsList.Add(urlList.fh49IJcfor);
            }
            
            urlsList.AddRange(GetUpgradeUrls());
            urlsList.AddRange(GetCaptivePortalUrls());

            foreach (var url in urlsList)
            {
                try
                {
                    // A URL that isn't absolute throws UriFormatException; it is logged and
                    // skipped, and the remaining URLs are still processed. The entries are never
                    // null, because ParsePolicy fills every empty value.
                    var uri = new Uri(url);
                    var host = uri.Host;
                    hostsList.Add(host);
                }
                catch (UriFormatException e)
                {
                    Logger.Error($"{MGHINSwseWb()}: Invalid URL '{url}' - {e.Message}");
                }
            }

            // Duplicates are compared case-insensitively, and the first spelling seen is kept.
            // Distinct is deferred, so duplicates are removed only when the caller enumerates the
            // result.
            var uniqueHosts = hostsList.Distinct(StringComparer.OrdinalIgnoreCase);

            return uniqueHosts;
        }

        /// <summary>
        /// There is no try block inside the loop. An exception for one host stops the loop, leaving
        /// the later hosts without routes, and is caught by StartWithRoutes.
        /// </summary>
        protected void AddStaticRoutes(string a)
        {
            foreach (var domain in GetDomainHosts(a))
            {
                routeManager.KdiI0rKoboA(domain, ref staticRouteAddresses);
            }
            
        }

        /// <summary>
        /// If adding routes throws, this returns false without starting the base service. Routes
        /// already added for earlier hosts are not removed here.
        /// </summary>
        public override bool StartWithRoutes(string a, string b, string e)
        {
            try
            {
                AddStaticRoutes(e);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, MGHINSwseWb() + ": Failed to add static routes because of exception");
                return false;
            }

            return base.StartWithRoutes(a, b, e);
        }

        /// <summary>
        /// The event arrives as a marshaled ANSI string.
        /// </summary>
        public void NotifyEvent(
            [In] [MarshalAs(UnmanagedType.LPStr)] string a)
        {
            try
            {
                // Parsing is done only to validate the string as JSON; the result is discarded.
                Newtonsoft.Json.JsonConvert.DeserializeAnonymousType(a, (object)null);
            }
            catch
            {
                // On any parse failure, the event is neither logged nor reported, and the caller
                // gets a COMException carrying the HRESULT from
                // mxFJt2pglEOsHngIFf6.V41hN9pFPyxW3oO4qPn.oyYLILZ25I().
                throw new System.Runtime.InteropServices.COMException("Parsing failed", mxFJt2pglEOsHngIFf6.V41hN9pFPyxW3oO4qPn.oyYLILZ25I());
            }

            Logger.Info(MGHINSwseWb() + ": Event received: " + a);
            // The raw event string, not the parsed value, is what gets reported.
            pTmDYqO5oM.iTqnJY5p8O(DorlaTor.Core.EventReporter.ReportingEvent.BuildFireflyEvent(a));
        }

        /// <summary>
        /// Mirrors RegisterForFireflyEvents step for step, but calls lFHINo0ttPp on the events
        /// interface instead.
        /// </summary>
        private void UnregisterFromFireflyEvents(bBiTXipb5J9Hk2rjUJV.ixkwlDpMdOFYYhfNFCW a)
        {
            if (a == null) 
            {
                throw new ArgumentNullException("fireflyModule");
            }
                
            BYjtrXpqA8mXK6AGMbK.QX0krap37kp6HX9nknJ b = null;
            try
            {
                // If this call throws a COMException, the exception is swallowed and b stays null,
                // so the method returns after a warning. Any other exception is logged and
                // rethrown.
                b = DorlaTor.Core.Extensions.COMHelper.QueryInterface<BYjtrXpqA8mXK6AGMbK.QX0krap37kp6HX9nknJ>(a);
            }
            catch (System.Runtime.InteropServices.COMException)
            {
            }
            catch (System.Exception ex2)
            {
                Logger.Error(ex2, MGHINSwseWb() + ": Unexpected exception in COMHelper.QueryInterface");
                throw;
            }
                
            if (b == null)
            {
                Logger.Warn(MGHINSwseWb() + ": COMHelper.QueryInterface<ISwgEventsManager>(fireflyModule) returned null");
                return;
            }
                
            try
            {
                b.lFHINo0ttPp(this);
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                // The COM error code is logged before rethrowing, so the caller still sees the
                // original exception.
                Logger.Error($"{MGHINSwseWb()}: eventsManager.unregisterFromEvents failed with status: {ex.ErrorCode}");
                throw;
            }
            catch (System.Exception ex)
            {
                Logger.Error(ex, MGHINSwseWb() + ": Unexpected exception in eventsManager.unregisterFromEvents");
                throw;
            }
        }

        /// <summary>
        /// Passes this object, which implements jE8Tr6ph2l0Gw44FcnB, to vVPIN6nrJkO. A module that
        /// doesn't expose the interface only produces a warning.
        /// </summary>
        public void RegisterForFireflyEvents(bBiTXipb5J9Hk2rjUJV.ixkwlDpMdOFYYhfNFCW a)
        {
            if (a == null) 
            {
                throw new ArgumentNullException("fireflyModule");
            }
            
            BYjtrXpqA8mXK6AGMbK.QX0krap37kp6HX9nknJ b = null;
            try
            {
                b = COMHelper.QueryInterface<BYjtrXpqA8mXK6AGMbK.QX0krap37kp6HX9nknJ>(a);
            }
            catch (System.Runtime.InteropServices.COMException)
            {
            }
            catch (System.Exception ex2)
            {
                Logger.Error(ex2, MGHINSwseWb() + ": Unexpected exception in COMHelper.QueryInterface");
                throw;
            }
                
            if (b == null)
            {
                Logger.Warn(MGHINSwseWb() + ": COMHelper.QueryInterface<ISwgEventsManager>(fireflyModule) returned null");
                return;
            }
                
            try
            {
                b.vVPIN6nrJkO(this);
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                Logger.Error($"{MGHINSwseWb()}: eventsManager.registerForEvents failed with status: {ex.ErrorCode}");
                throw;
            }
            catch (System.Exception ex)
            {
                Logger.Error(ex, MGHINSwseWb() + ": Unexpected exception in eventsManager.registerForEvents");
                throw;
            }
        }
    }
}
