/*
 * Runs a firewall feature that hands URL filtering to a library loaded from a fixed path. Policy
 * JSON is parsed for three service URLs, and any missing URL is taken from built-in defaults on
 * one host. Those URLs feed both the tenant request JSON and the static routes added for their
 * hosts. ApplyRoutes adds those routes before it defers to the base feature. The add and removal
 * requests share one payload builder and differ only in their outer wrapper type.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Newtonsoft.Json;
using NLog;
using DorlaTor.Core;
using FirewallFeatures;
using FireflyConfiguration;
using FireflySettingsModel;
using FireflyLibraryModel;
using FireflyRequestModel;
using CaptivePortalModel;
using FireflyDataModel;
using FireflyRemovalModel;
using FireflyPayloadModel;
using UrlFilteringModel;
using UrlFilteringPolicyModel;
using FireflyDefaults;
using Routing;

namespace FireflyUrlFiltering
{
    class FireflyUrlFilter : FirewallFeatureBase<FireflyFeatureConfig>
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        private static readonly string ModuleName = FireflyConstants.ModuleName;
        private static readonly string FireflyLibraryName = "firefly.dll";
        /// <summary>
        /// Computed once at type initialization, so a change to the library folder after that point
        /// is not seen.
        /// </summary>
        private static readonly string FireflyLibraryPath = Path.Combine(DorlaTorProcess.GetFireflyLibraryFolder(), FireflyLibraryName);
        private static readonly string SwgHost = "swg.gateway.example";
        /// <summary>
        /// Set in the static constructor and shared by every instance; all three defaults use
        /// SwgHost.
        /// </summary>
        private static readonly UrlFilteringAddresses DefaultAddresses;

        static FireflyUrlFilter()
        {
            DefaultAddresses = new UrlFilteringAddresses
            {
                GuiUrlFilteringUrl = "https://" + SwgHost + "/URLFforGUI/urlf/1.1",
                UrlFilteringUrl = "https://" + SwgHost + "/URLF/urlf/1.0",
                CategoriesUrl = "https://" + SwgHost + "/URLFforGUI/categories/1.0",
            };
        }

        private readonly string webClient;
        private readonly RouteManager routeManager;
        /// <summary>
        /// Passed by ref to the route manager, so the addresses it records build up across every
        /// host routed through this instance.
        /// </summary>
        private List<IPAddress> routedAddresses;

        /// <summary>
        /// The settings request carries only the library path.
        /// </summary>
        protected override string BuildSettingsJson()
        {
            return JsonConvert.SerializeObject(new FireflySettingsRequest
            {
                Settings = new FireflyLibrarySettings
                {
                    LibraryPath = FireflyLibraryPath,
                }
            }, Formatting.Indented);
        }

        /// <summary>
        /// Joins the captive portal settings with the addresses that ParsePolicy resolves, so
        /// defaults are filled in here too.
        /// </summary>
        protected virtual FireflyRequestContext BuildRequestContext(string policy)
            => new FireflyRequestContext
            {
                CaptivePortal = new CaptivePortalSettings()
                {
                    WebClient = webClient,
                    LogsDirectory = DorlaTorProcess.GetFireflyLogsDirectory()
                },
                UrlFiltering = ParsePolicy(policy)
            };

        /// <summary>
        /// The policy is parsed twice: once as an untyped object that embeds the raw policy, and
        /// once through ParsePolicy. Unlike ParsePolicy, this first parse is not guarded, so
        /// invalid JSON throws to the caller.
        /// </summary>
        protected virtual FireflyData CreatePayload(string identifier, string tenantId, string policy)
            => new FireflyData
            {
                TenantId = tenantId,
                Firefly = JsonConvert.DeserializeAnonymousType<object>(policy, null),
                UrlFilteringData = BuildRequestContext(policy)
            };

        protected override string SerializeFireflyRequest(string identifier, string tenantId, string policy)
        {
            return JsonConvert.SerializeObject(new FireflyPayload
            {
                Firefly = CreatePayload(identifier, tenantId, policy)
            }, Formatting.Indented);
        }

        /// <summary>
        /// Builds the same payload as SerializeFireflyRequest; only the FireflyRemovalPayload
        /// wrapper differs.
        /// </summary>
        protected override string SerializeRequestPayload(string identifier, string tenantId, string policy)
        {
            return JsonConvert.SerializeObject(new FireflyRemovalPayload
            {
                Firefly = CreatePayload(identifier, tenantId, policy)
            }, Formatting.Indented);
        }

        /// <summary>
        /// Never returns null. A parse exception, or a null at any level of the null-conditional
        /// chain, falls back to DefaultAddresses. The returned object may be that shared instance,
        /// so changing it would carry over to later calls. For example, if a policy sets only
        /// UrlFilteringUrl, that URL is kept and the GUI and categories URLs come from the
        /// defaults.
        /// </summary>
        protected UrlFilteringAddresses ParsePolicy(string policy)
        {
            UrlFilteringAddresses result = null;
            try
            {
                result = JsonConvert.DeserializeObject<UrlFilteringPolicy>(policy)?.EnabledDomainRules?.UrlFiltering?.StaticAddresses;
            }
            catch(Exception ex)
            {
                Log.Warn(ex, GetFeatureName() + ": failed to parse supplied policy, will use default addresses");
            }

            if(result == null)
            {
                result = DefaultAddresses;
            }

            if(string.IsNullOrEmpty(result.GuiUrlFilteringUrl))
            {
                result.GuiUrlFilteringUrl = DefaultAddresses.GuiUrlFilteringUrl;
            }

            if (string.IsNullOrEmpty(result.UrlFilteringUrl))
            {
                result.UrlFilteringUrl = DefaultAddresses.UrlFilteringUrl;
            }

            if(string.IsNullOrEmpty(result.CategoriesUrl))
            {
                result.CategoriesUrl = DefaultAddresses.CategoriesUrl;
            }

            return result;
        }

        protected IEnumerable<string> GetDomainNames(string policy)
        {
            IEnumerable<string> staticRoutes = new List<string>();
            var urlf = ParsePolicy(policy);
            if (urlf == null)
            {
                Log.Error(GetFeatureName() +  ": UrlFiltering configuration is absent, cannot retrieve the domain names");
            } else
            {
                // Reduces the URLs to hosts, compared case-insensitively. The three defaults
                // collapse to the single host swg.gateway.example. The query is lazy, so a URL
                // that Uri rejects throws only when AddStaticRoutes enumerates it.
                staticRoutes = new List<string>{ urlf.GuiUrlFilteringUrl, urlf.UrlFilteringUrl, urlf.CategoriesUrl }.Select(url => new Uri(url).Host).Distinct(StringComparer.OrdinalIgnoreCase);
            }

            return staticRoutes;
        }

        protected void AddStaticRoutes(string policy)
        {
            foreach(var staticRoute in GetDomainNames(policy))
            {
                // Adds one route per distinct host; a throw here stops the hosts that remain.
                routeManager.AddStaticRoute(staticRoute, ref routedAddresses);
            }
        }

        /// <summary>
        /// Static routes come first. If adding them throws, false is returned and the base routes
        /// are never applied.
        /// </summary>
        public override bool ApplyRoutes(string identifier, string tenantId, string policy)
        {
            try
            {
                AddStaticRoutes(policy);
            } catch(Exception ex)
            {
                Log.Error(ex, GetFeatureName() + ": Failed to add static routes because of exception");
                return false;
            }

            return base.ApplyRoutes(identifier, tenantId, policy);
        }
    }
}
