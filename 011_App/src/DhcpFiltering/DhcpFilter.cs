/*
 * Screens incoming DHCP offers and re-injects them through a callback supplied by the caller,
 * removing option 121 (classless static routes) when it is present. FilterOffer runs on the
 * caller's thread. It checks the endpoints and ports, reads the enabled flag under syncRoot,
 * parses the payload and confirms it is an offer, then hands a FilterContext to Task.Run and
 * returns true. In the background, RunAsync either strips option 121 and injects the re-serialized
 * packet, or injects the original payload unchanged. Enable, Disable and IsEnabled share the same
 * lock around the enabled flag.
 */
#nullable disable

using System;
using System.Threading.Tasks;
using Dhcp;
using DnsLogging;
using PacketHandling;

namespace DhcpFiltering
{
    public class DhcpFilter
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetLogger("dhcp");

        /// <summary>
        /// Provider instance lock.
        /// </summary>
        private readonly object syncRoot = new object();

        /// <summary>
        /// Callback to inject new or old modified packets.
        /// </summary>
        private readonly PacketHandler injectionCallback;

        /// <summary>
        /// Whether the DHCP filter is enabled.
        /// </summary>
        private bool enabled;

        /// <summary>
        /// A null callback throws, so every constructed filter holds a callback that is never
        /// replaced.
        /// </summary>
        public DhcpFilter(PacketHandler injectionCallback)
        {
            if (injectionCallback == null)
            {
                logger.Error("injectionCallback parameter is absent");
                throw new ArgumentNullException(nameof(injectionCallback));
            }

            this.injectionCallback = injectionCallback;
        }

        /// <summary>
        /// Callers must hold syncRoot. This returns false without logging when the filter is
        /// already enabled, so a repeated Enable has no effect.
        /// </summary>
        private bool EnableCore()
        {
            if (enabled)
            {
                return false;
            }

            enabled = true;
            logger.Info($"[DhcpFilter] ------------------------------ Enabled ------------------------------");

            return true;
        }

        /// <summary>
        /// Callers must hold syncRoot. This mirrors EnableCore and returns false when the filter is
        /// already disabled.
        /// </summary>
        private bool DisableCore()
        {
            if (!enabled)
            {
                return false;
            }

            enabled = false;
            logger.Info($"[DhcpFilter] ------------------------------ Disabled ------------------------------");

            return true;
        }

        /// <summary>
        /// Enable the filter for processing like formatting or allowing the packet to be sent.
        /// </summary>
        /// <returns>True if success and false if it's already enabled.</returns>
        public bool Enable()
        {
            lock (syncRoot)
            {
                return EnableCore();
            }
        }

        /// <summary>
        /// Disable the filter for formatting or allowing the packet to be sent.
        /// </summary>
        /// <returns>True if success and false if it's already disabled.</returns>
        public bool Disable()
        {
            lock (syncRoot)
            {
                return DisableCore();
            }
        }

        /// <summary>
        /// Returns true only when the packet was accepted for background processing. Injection
        /// happens later on a thread-pool task, so the callback may run after this method has
        /// returned.
        /// </summary>
        public bool FilterOffer(ulong id, System.Net.IPEndPoint local, System.Net.IPEndPoint remote, byte[] payload, byte[] options)
        {
            FilterContext context = new FilterContext
            {
                local = local,
                remote = remote,
                Id = id,
                options = options,
                payload = payload
            };

            if (context.local == null || context.remote == null)
            {
                logger.Trace($"[DhcpFilter] Remote or local parameters are null");
                return false;
            }

            // Only traffic to local port 68 from remote port 67, which is server-to-client DHCP,
            // is considered. Anything else is declined without logging.
            if (context.local.Port != 68 || context.remote.Port != 67)
            {
                return false;
            }

            context.injectionCallback = null;

            // The enabled check and the capture of the callback happen under one lock, so they
            // agree with each other. Parsing and dispatch then run outside the lock.
            lock (syncRoot)
            {
                if (!this.enabled)
                {
                    return false;
                }

                context.injectionCallback = this.injectionCallback;
            }

            if (context.injectionCallback == null)
            {
                logger.Error($"[DhcpFilter] Injection callback is not set");
                return false;
            }

            context.dhcpPacket = null;

            try
            {
                // Parse failures are logged with the flow and the packet is declined. The
                // exception is not rethrown to the caller.
                context.dhcpPacket = DnsPacket.Parse(context.payload);
            }
            catch (Exception ex)
            {
                logger.Warn(ex, $"[DhcpFilter] Failed to parse DhcpPacket: {context.payload}; {DnsFormatter.FormatFlow(context.local, context.remote, true, true)}");
                return false;
            }

            // Messages on the DHCP ports that are not offers are declined with a warning.
            if (!context.dhcpPacket.IsOffer)
            {
                logger.Warn($"[DhcpFilter] Received a non-offer DHCP message: " + $"{DnsFormatter.FormatPacket(context.dhcpPacket)}, {DnsFormatter.FormatFlow(context.local, context.remote, true, true)}");
                return false;
            }

            logger.Info($"[DhcpFilter] Received DHCP offer message: " + $"{DnsFormatter.FormatPacket(context.dhcpPacket)}, {DnsFormatter.FormatFlow(context.local, context.remote, true, true)}");

            // The task is not awaited, so this method returns before the packet is injected.
            Task.Run(context.RunAsync);

            return true;
        }

        /// <summary>
        /// Check if the DHCP filter has been enabled.
        /// </summary>
        public bool IsEnabled
        {
            get
            {
                lock (syncRoot)
                {
                    return this.enabled;
                }
            }
        }

        /// <summary>
        /// Holds the data for one packet, captured by FilterOffer, so that RunAsync can finish in
        /// the background without touching the filter's lock or fields.
        /// </summary>
        private sealed class FilterContext
        {
            public System.Net.IPEndPoint local;
            public System.Net.IPEndPoint remote;
            public DnsPacket dhcpPacket;
            public PacketHandler injectionCallback;
            public ulong Id;
            public byte[] options;
            public byte[] payload;

            /// <summary>
            /// Holds the delegate for RemoveRiskyOption, which is created on first use in RunAsync.
            /// </summary>
            public Action RemoveOptionAction;
            internal async Task RunAsync()
            {
                logger.Info($"[DhcpFilter] Processing: {DnsFormatter.FormatFlow(local, remote, true, true)} {DnsFormatter.FormatPacket(dhcpPacket)}");

                // When option 121 is present, the packet is rewritten. Otherwise the original
                // payload bytes are forwarded untouched.
                if (dhcpPacket.Options.ContainsOption(121))
                {
                    logger.Info($"[DhcpFilter] Found a risky DHCP option (classless static route), removing...");

                    try
                    {
                        await Task.Run((RemoveOptionAction ?? (RemoveOptionAction = new Action(RemoveRiskyOption))));
                    }
                    catch (Exception e)
                    {
                        // After a logged failure, execution still falls through, so the packet is
                        // injected from dhcpPacket in whatever state the removal left it.
                        logger.Error(e, $"Error while erasing DHCP option.");
                    }

                    // ToBytes re-serializes the packet so that the injected bytes reflect the
                    // removal. The options array is passed through as received.
                    injectionCallback(Id, remote, dhcpPacket.ToBytes(), options);
                    return;
                }

                logger.Info($"[DhcpFilter] No risky options found, allowing...");
                injectionCallback(Id, remote, payload, options);
            }

            internal void RemoveRiskyOption()
            {
                dhcpPacket.Options.RemoveOption(121);
            }
        }
    }
}
