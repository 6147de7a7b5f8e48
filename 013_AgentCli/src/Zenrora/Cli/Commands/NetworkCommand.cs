/*
 * Runs the "network" subcommands of the CLI: list, connect, disconnect and status. Each is handled
 * by asking the injected ServiceClient for data or actions and then printing the outcome through
 * ConsoleWriter.Instance. Most branches write output twice, once as human-readable text and once
 * as named entries through Value or Result. The command word is matched case-insensitively, and
 * the first matching branch returns. Any other word prints an error and a pointer to the help
 * command.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Threading.Tasks;
using Zenrora.Cli.Ipc;
using Zenrora.Cli.Utils;
using DorlaTor.Core;
using DorlaTor.Core.Extensions;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.Vpn;

namespace Zenrora.Cli.Commands
{
    public class NetworkCommand
    {
        /// <summary>
        /// Set once by the constructor and used by every branch through the Client property.
        /// </summary>
        private readonly ServiceClient _client;

        public ServiceClient Client
        {
            get { return _client; }
        }

        /// <summary>
        /// Also called by the connect branch when no argument is given, so the usage text appears
        /// right after the error.
        /// </summary>
        public static void PrintHelp()
        {
            ConsoleWriter.Instance.Help("List of commands for network:");

            ConsoleWriter.Instance.Help(" - list       : prints list of all available networks");
            ConsoleWriter.Instance.Help(
                " - connect    : connect to specified network name. Or pass it's id using --networkId");
            ConsoleWriter.Instance.Help(" - disconnect : disconnects from currently connected network");
            ConsoleWriter.Instance.Help(" - status     : shows current network connection status");
            ConsoleWriter.Instance.Help("");

            ConsoleWriter.Instance.Help("Examples:");
            ConsoleWriter.Instance.Help(DorlaTorProcess.ExeName + " network list");
            ConsoleWriter.Instance.Help(DorlaTorProcess.ExeName + " network list --detailed");
            ConsoleWriter.Instance.Help(DorlaTorProcess.ExeName + " network list --json");
            ConsoleWriter.Instance.Help(DorlaTorProcess.ExeName + " network connect Staging-New");
            ConsoleWriter.Instance.Help(DorlaTorProcess.ExeName + " network connect --networkId VhXyiVUwUZ");
            ConsoleWriter.Instance.Help(DorlaTorProcess.ExeName + " network disconnect");
        }
        public NetworkCommand(ServiceClient client)
        {
            _client = client;
        }

        /// <summary>
        /// commandArgs must not be null for list or connect, because FirstOrDefault and Length
        /// would throw on null.
        /// </summary>
        public async Task ExecuteAsync(string command, string[] commandArgs)
        {
            if ("list".Equals(command, StringComparison.InvariantCultureIgnoreCase))
            {
                var networks = await Client.GetNetworksAsync();

                // Splits the networks on IsPrivate, so each network falls into one of the two
                // arrays, and private networks are printed first.
                var privateNetworks = networks.Networks
                                              .Where(x => x!.IsPrivate)
                                              .ToArray();
                var publicNetworks = networks.Networks
                                             .Where(x => !x!.IsPrivate)
                                             .ToArray();

                // The flag is honoured only as the first argument and matches case-sensitively.
                // For example, "network list --json --detailed" prints no property lines.
                var detailed = "--detailed".Equals(commandArgs.FirstOrDefault());

                // Runs the two groups in turn. Reference comparison against the two arrays picks
                // each group's heading and the key of its Value entry.
                foreach (var currentNetworks in new[] { privateNetworks, publicNetworks })
                {
                    // A new list is made for each group, so PrivateNetworks and PublicNetworks
                    // carry only their own items.
                    var list = new List<object>();
                    if (currentNetworks == privateNetworks)
                        ConsoleWriter.Instance.WriteLine("Private Networks");

                    if (currentNetworks == publicNetworks)
                        ConsoleWriter.Instance.WriteLine("Public Networks");

                    foreach (var network in currentNetworks)
                    {
                        ConsoleWriter.Instance.WriteLine("\t" + network.Id + "\t" + network.Name);

                        var item = new ExpandoObject();
                        // Reflects over the runtime type's public properties, so properties added
                        // to the network type appear here without any change to this code.
                        var networkInfo = network.GetType().GetProperties();
                        foreach (var info in networkInfo)
                        {
                            var value = info.GetValue(network);

                            // Skips values whose ToString is just the type name, such as a
                            // List<string> printing
                            // "System.Collections.Generic.List`1[System.String]". Null values are
                            // skipped too, because both sides are then null.
                            if (value?.ToString() == value?.GetType().ToString())
                                continue;

                            if (detailed)
                                ConsoleWriter.Instance.WriteLine("\t\t" + info.Name + " = " + value?.ToString());

                            // The value is stored as a string. If a name is already present,
                            // TryAdd leaves the first value in place.
                            item.TryAdd(info.Name, value?.ToString());
                        }

                        list.Add(item);

                        ConsoleWriter.Instance.WriteLine("");
                    }

                    if (currentNetworks == privateNetworks)
                        ConsoleWriter.Instance.Value("PrivateNetworks", list);

                    if (currentNetworks == publicNetworks)
                        ConsoleWriter.Instance.Value("PublicNetworks", list);
                }

                return;
            }

            if ("connect".Equals(command, StringComparison.InvariantCultureIgnoreCase))
            {
                string? networkName = null;
                // Only the first two arguments are read. Unlike the other comparisons in this
                // method, "--networkId" is matched with the current culture.
                string networkId = null;
                if (commandArgs.Length == 0)
                {
                    ConsoleWriter.Instance.Error("Define network name or id!");
                    PrintHelp();
                    return;
                }

                if ("--networkId".Equals(commandArgs[0], StringComparison.CurrentCultureIgnoreCase)
                      && commandArgs.Length > 1)
                {
                    networkId = commandArgs[1];
                }
                else
                {
                    // A lone "--networkId" with no id after it ends up here and is then searched
                    // for as a network name.
                    networkName = commandArgs[0];
                }

                if (!string.IsNullOrEmpty(networkName))
                {
                    var networks = await Client.GetNetworksAsync();

                    // Name matching is exact and case-sensitive, and the first network with that
                    // name wins.
                    var network = networks.Networks.FirstOrDefault(u => u.Name.Equals(networkName));

                    if (network == null)
                    {
                        ConsoleWriter.Instance.Error("Network " + networkName + " is not found!");
                        // Returns before the connection state is touched, so an unknown name
                        // leaves any current connection in place.
                        return;
                    }

                    networkId = network.Id;
                }

                // An active, connecting or authenticating session is torn down before the new
                // connect is attempted.
                var connectionInfo = await Client.GetConnectionInfoAsync();

                if (connectionInfo.ConnectionState.IsAnyOf(
                                                           VPNConnectionState.Connected,
                                                           VPNConnectionState.Connecting,
                                                           VPNConnectionState.Authenticating))
                {
                    // No newline is written here, so "Connecting... " continues on the same
                    // console line.
                    ConsoleWriter.Instance.Write("Disconnecting... ");
                    await Client.DisconnectAsync();
                }

                // An empty id, such as "--networkId" followed by "", still disconnects but
                // connects nowhere and prints no "done".
                if (!string.IsNullOrEmpty(networkId))
                {
                    ConsoleWriter.Instance.Write("Connecting... ");
                    await Client.ConnectAsync(networkId);

                    // Written only after ConnectAsync has completed.
                    ConsoleWriter.Instance.WriteLine(" done.");
                    ConsoleWriter.Instance.Result("done");
                }

                return;
            }

            if ("disconnect".Equals(command, StringComparison.InvariantCultureIgnoreCase))
            {
                // Disconnects without checking the current state first.
                ConsoleWriter.Instance.Write("Disconnecting... ");
                await Client.DisconnectAsync();

                ConsoleWriter.Instance.WriteLine(" done.");
                ConsoleWriter.Instance.Result("done");

                return;
            }

            if ("status".Equals(command, StringComparison.InvariantCultureIgnoreCase))
            {
                var connectionInfo = await Client.GetConnectionInfoAsync();

                var availableNetworks = await Client.GetNetworksAsync();
                // network stays null when the id matches no listed network, and its fields then
                // print blank.
                var network = availableNetworks.Networks
                                               .FirstOrDefault(x => x.Id.Equals(connectionInfo.NetworkId));

                var loginState = await Client.GetLoginStateAsync();
                var userProfile = await Client.GetUserProfileAsync();

                // Hours are the floor of TotalHours, and minutes are the minutes component. For
                // example, a duration of 1 day 2 h 5 min gives TotalHours 26.08, printed as "26 h
                // 5 min".
                ConsoleWriter.Instance.WriteLine($@"General
User Name:        {loginState.UserName}
Tenant Id:        {loginState.TenantId}
Network:          {network?.Name}
Status:           {connectionInfo.ConnectionState}
IP Address:       {connectionInfo.PrivateIp}
Always-On         {userProfile.AlwaysOnEnabled}
Private DNS       {network?.PrivateDNSEnabled}
DNS Filtering     {network?.DnsFilteringEnabled}
Split-Tunneling   {network?.SplitTunnelingEnabled}
Connection Time:  {Math.Floor(connectionInfo.Duration.TotalHours)} h {connectionInfo.Duration.Minutes} min");

                // Mirrors the text block as named values, with Status written as the enum's name.
                ConsoleWriter.Instance.Value("UserName", loginState.UserName);
                ConsoleWriter.Instance.Value("TenantId", loginState.TenantId);
                ConsoleWriter.Instance.Value("Network", network?.Name);
                ConsoleWriter.Instance.Value("Status", connectionInfo.ConnectionState.ToString());
                ConsoleWriter.Instance.Value("IPAddress", connectionInfo.PrivateIp);
                // Like the text block above, an unset AlwaysOnEnabled is written as a null value.
                ConsoleWriter.Instance.Value("AlwaysOn", userProfile.AlwaysOnEnabled);
                ConsoleWriter.Instance.Value("PrivateDns", network?.PrivateDNSEnabled);
                ConsoleWriter.Instance.Value("DnsFiltering", network?.DnsFilteringEnabled);
                ConsoleWriter.Instance.Value("SplitTunneling", network?.SplitTunnelingEnabled);
                // Whole elapsed minutes, floored. For example, 26 h 5 min 30 s gives 1565.
                ConsoleWriter.Instance.Value("ConnectionTime", (long)Math.Floor(connectionInfo.Duration.TotalMinutes));

                return;
            }

            // Reached for any unmatched command word, including null.
            ConsoleWriter.Instance.Error("Invalid network command: " + command);
            ConsoleWriter.Instance.Help("Please run " + DorlaTorProcess.ProductName + " help network");
        }
    }
}
