/*
 * Handles the network subcommands of a command-line agent by matching a command word to list,
 * connect, disconnect or status and carrying each out through the IPC client given at
 * construction. Each branch writes readable text and also hands named values to the shared
 * OutputLogger's Capture or Result, so one run yields both console lines and structured output.
 * Connect turns a name into an id from the fetched network list, disconnects a pending or live
 * connection, then connects and waits. Status merges connection info, network list, login state
 * and user profile into one report.
 */
using NLog;
using ConsoleOutput;
using ProfileServices;
using DorlaTor.Core;
using DorlaTor.Core.Extensions;
using DorlaTor.Core.Ipc.Service;
using DorlaTor.Core.Vpn;
using DorlaTor.Core.WebApiInterface;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace NetworkCommands
{
	public class NetworkCommand
	{
		private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
		private readonly DorlaTorIpcClient client;

		public DorlaTorIpcClient Client { get { return client; } }

    public static void PrintHelp()
    {
      OutputLogger.Instance.Help("List of commands for network:");
      OutputLogger.Instance.Help(" - list       : prints list of all available networks");
      OutputLogger.Instance.Help(" - connect    : connect to specified network name. Or pass it's id using --networkId");
      OutputLogger.Instance.Help(" - disconnect : disconnects from currently connected network");
      OutputLogger.Instance.Help(" - status     : shows current network connection status");
      OutputLogger.Instance.Help("");
      OutputLogger.Instance.Help("Examples:");
      OutputLogger.Instance.Help($"{DorlaTorProcess.ExeName} network list");
      OutputLogger.Instance.Help($"{DorlaTorProcess.ExeName} network list --detailed");
      OutputLogger.Instance.Help($"{DorlaTorProcess.ExeName} network list --json");
      OutputLogger.Instance.Help($"{DorlaTorProcess.ExeName} network connect Staging-New");
      OutputLogger.Instance.Help($"{DorlaTorProcess.ExeName} network connect --networkId VhXyiVUwUZ");
      OutputLogger.Instance.Help($"{DorlaTorProcess.ExeName} network disconnect");
    }

    public NetworkCommand(DorlaTorIpcClient client)
		{
			this.client = client;
		}

    /// <summary>
    /// Renames three connection-state names to the wording users see; for example "Connecting"
    /// becomes "Initializing", while any other text such as "Connected" is returned unchanged. The
    /// comparison is ordinal and case-sensitive, and a null text throws.
    /// </summary>
    public static string MapConnectionState(string text)
    {
      if(text.Equals("Disconnected"))
      {
        return "Stopped";
      }
      else if (text.Equals("Connecting"))
      {
        return "Initializing";
      }
      else if (text.Equals("Disconnecting"))
      {
        return "Stopping";
      }
      return text;
    }

    /// <summary>
    /// network list
    /// network connect Id/Name
    /// network disconnect
    /// </summary>
    public async Task ExecuteAsync(string command, string[] commandArgs)
    {
      // Command words match case-insensitively; a word matching none of the four falls through to
      // the error branch at the end.
      if ("list".Equals(command, System.StringComparison.InvariantCultureIgnoreCase))
      {
        var networks = await Client.GetVpnNetworksAsync();

        var privateNetworks = networks.Networks.Where(x => x.IsPrivate == true).ToArray();
        var publicNetworks = networks.Networks.Where(x => x.IsPrivate == false).ToArray();

        // Only the first argument is checked, and case-sensitively, so "--detailed" given second
        // or in other casing has no effect.
        bool hasDetailed = "--detailed".Equals(commandArgs.FirstOrDefault());

        // The arrays are told apart by reference to pick the heading and capture key; both come
        // from separate ToArray calls, so they stay distinct even when both are empty.
        foreach (Location[] NetworkArray in new[] { privateNetworks, publicNetworks })
        {
          // A fresh list per group keeps private and public networks in separate captures.
          List<object> jsonList = new();

          if (NetworkArray == privateNetworks)
          {
            OutputLogger.Instance.InfoLine("Private Networks");
          }
          if (NetworkArray == publicNetworks)
          {
            OutputLogger.Instance.InfoLine("Public Networks");
          }

          foreach (Location network in NetworkArray)
          {
            OutputLogger.Instance.InfoLine($"\t{network.Id}\t{network.Name}");

            var json = new ExpandoObject();
            // Every public instance property of the network is read through reflection, so
            // properties added to the network type show up here without changes.
            foreach (PropertyInfo val in network.GetType().GetProperties())
            {
              var propVal = val.GetValue(network);
              var stringVal = propVal?.ToString();
              // A value is skipped when its text equals its type name, which is what the default
              // ToString returns, and when it is null, since both sides are then null. A string
              // "Foo" differs from "System.String" and is kept.
              if (stringVal != propVal?.GetType()?.ToString()) // hide null or empty object values
              {
                if (hasDetailed)
                {
                  OutputLogger.Instance.InfoLine($"\t\t{val.Name} = {stringVal}");
                }
                // Values are stored as their text; TryAdd through the dictionary view ignores a
                // repeated name instead of throwing.
                json.TryAdd(val.Name, stringVal);
              }
            }
            jsonList.Add(json);
            OutputLogger.Instance.InfoLine("");
          }

          if (NetworkArray == privateNetworks)
          {
            OutputLogger.Instance.Capture("PrivateNetworks", jsonList);
          }
          if (NetworkArray == publicNetworks)
          {
            OutputLogger.Instance.Capture("PublicNetworks", jsonList);
          }
        }
      }
      
      else if ("connect".Equals(command, System.StringComparison.InvariantCultureIgnoreCase))
      {
        string networkName = null;
        string networkId = null;

        if (commandArgs.Length == 0)
        {
          Logger.Error("Network name or id not defined");
          OutputLogger.Instance.WriteError("Define network name or id!");
          PrintHelp();
          return;
        }

        // The flag counts only as the first argument and only with a value after it; "--networkId"
        // alone is taken as a network name and then reported as not found.
        if ("--networkId".Equals(commandArgs[0], System.StringComparison.CurrentCultureIgnoreCase) && commandArgs.Length > 1)
        {
          networkId = commandArgs[1];
        }
        else
        {
          networkName = commandArgs[0];
        }

        if (!string.IsNullOrEmpty(networkName))
        {
          var networks = await Client.GetVpnNetworksAsync();
          // Names match exactly and case-sensitively, and with duplicate names the first listed
          // network wins.
          var network = networks.Networks.FirstOrDefault(x => x.Name.Equals(networkName));

          if (network == null)
          {
            Logger.Error($"Network {networkName} is not found!");
            OutputLogger.Instance.WriteError($"Network {networkName} is not found!");
            return;
          }
          networkId = network.Id;
        }

        var status = await Client.GetConnectionInfoAsync();
        // An existing or half-made connection is closed first, so connect always starts from a
        // disconnected state.
        if(status.ConnectionState.IsAnyOf(VPNConnectionState.InProgress, VPNConnectionState.Connecting, VPNConnectionState.Connected))
        {
          Logger.Info("Disconnecting... ");
          OutputLogger.Instance.Write("Disconnecting... ");
          await Client.DisconnectAndWaitAsync();
        }

        // If the id is empty, for example "--networkId" followed by an empty value, the disconnect
        // above still happens but no connection is started and nothing more is printed.
        if(!string.IsNullOrEmpty(networkId))
        {
          Logger.Info("Connecting...");
          OutputLogger.Instance.Write("Connecting... ");

          await Client.ConnectAndWaitForVpnAsync(networkId);

          Logger.Info("Connected");
          OutputLogger.Instance.InfoLine(" done.");
          // Result carries the outcome for structured output, next to the console text above.
          OutputLogger.Instance.Result("done");
        }
      }
      
      else if ("disconnect".Equals(command, System.StringComparison.InvariantCultureIgnoreCase))
      {
        Logger.Info("Disconnecting...");
        OutputLogger.Instance.Write("Disconnecting... ");
        await Client.DisconnectAndWaitAsync();
        Logger.Info("Disconnect done");
        OutputLogger.Instance.InfoLine(" done.");
        OutputLogger.Instance.Result("done");
      }
      
      else if ("status".Equals(command, System.StringComparison.InvariantCultureIgnoreCase))
      {
        var vpnConnection = await Client.GetConnectionInfoAsync();
        var networks = await Client.GetVpnNetworksAsync();
        // Location is null when the connected id is not in the list, for instance while
        // disconnected; the null-conditional reads below then leave those fields blank.
        var location = networks.Networks.FirstOrDefault(x => x.Id.Equals(vpnConnection.NetworkId));
        var loginState = await Client.GetLoginStateAsync();
        var userProfile = await Client.GetUserProfileAsync();

        // The verbatim string keeps each line's leading spaces. Connection time joins whole total
        // hours with the minutes component: a duration of 1 day 2 h 5 min gives 26 h 5 min.
        string connectionStatusString = $@"General
                User Name:        {loginState.UserName}
                Tenant Id:        {loginState.TenantId}
                Network:          {location?.Name}
                Status:           {MapConnectionState(vpnConnection.ConnectionState.ToString())}
                IP Address:       {vpnConnection.PrivateIp}
                Always-On         {userProfile.AlwaysOnEnabled}
                Private DNS       {location?.PrivateDNSEnabled}
                DNS Filtering     {location?.DnsFilteringEnabled}
                Split-Tunneling   {location?.SplitTunnelingEnabled}
                Connection Time:  {Math.Floor(vpnConnection.Duration.TotalHours)} h {vpnConnection.Duration.Minutes} min";

        Logger.Info(connectionStatusString);
        OutputLogger.Instance.InfoLine(connectionStatusString);

        OutputLogger.Instance.Capture("UserName", loginState.UserName);
        OutputLogger.Instance.Capture("TenantId", loginState.TenantId);
        OutputLogger.Instance.Capture("Network", location?.Name);
        // The captured status uses the same mapping as the printed report, so both show identical
        // wording.
        OutputLogger.Instance.Capture("Status", MapConnectionState(vpnConnection.ConnectionState.ToString()));
        OutputLogger.Instance.Capture("IPAddress", vpnConnection.PrivateIp);
        // An unset AlwaysOnEnabled is captured as a null value.
        OutputLogger.Instance.Capture("AlwaysOn", userProfile.AlwaysOnEnabled?.Value);
        OutputLogger.Instance.Capture("PrivateDns", location?.PrivateDNSEnabled);
        OutputLogger.Instance.Capture("DnsFiltering", location?.DnsFilteringEnabled);
        OutputLogger.Instance.Capture("SplitTunneling", location?.SplitTunnelingEnabled);
        // Captured as whole minutes rather than hours and minutes: 26 h 5 min becomes 1565.
        OutputLogger.Instance.Capture("ConnectionTime", (long)Math.Floor(vpnConnection.Duration.TotalMinutes));
      }

      else
      {
        // Unknown commands are logged and pointed to the help command rather than thrown.
        Logger.Error("Invalid network command: " + command);
        OutputLogger.Instance.WriteError($"Invalid network command: {command}");
        OutputLogger.Instance.Help($"Please run {DorlaTorProcess.ProductName} help network");
      }
    }
  }
}
