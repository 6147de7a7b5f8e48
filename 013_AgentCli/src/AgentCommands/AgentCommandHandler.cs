/*
 * Runs the agent subcommands of the command-line tool (auth, logout, status, config, update)
 * through an IPC client and reports each outcome two ways: text through OutputLogger and entries
 * through NLog. ExecuteAsync picks a branch by a case-insensitive match on the command name, then
 * awaits one or more client calls. The only shared state is the client passed to the constructor,
 * which config also hands to a new ProfileSettingsSync on each call. Most branches end with a
 * Result or Capture call, so a caller can read a machine-readable outcome next to the text.
 * Argument errors show ShowHelp instead and record no Result.
 */
#nullable disable
using System;
using System.Linq;
using System.Threading.Tasks;
using ConsoleOutput;
using NLog;
using ProfileSync;
using DorlaTor.Core;
using DorlaTor.Core.Ipc.Service;
using ProfileServices;

namespace AgentCommands
{
  public class AgentCommandHandler
  {
    /// <summary>
    /// Set once in the constructor and used by every command; this class never creates or disposes
    /// it.
    /// </summary>
    private readonly DorlaTorIpcClient _client;
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    public DorlaTorIpcClient Client => this._client;

    /// <summary>
    /// Static, so help can be shown without an instance; the argument-error paths below also call
    /// it. Examples use ExeName so they match the running executable.
    /// </summary>
    public static void ShowHelp()
    {
      OutputLogger.Instance.Help("List of commands for agent:");
      OutputLogger.Instance.Help(" - status  : prints agent status");
      OutputLogger.Instance.Help(" - auth    : authenticates agent using provided token");
      OutputLogger.Instance.Help(" - logout  : logout current user and clear token");
      OutputLogger.Instance.Help(" - config  : configure agent");
      OutputLogger.Instance.Help(" - update  : update agent");
      OutputLogger.Instance.Help("");
      OutputLogger.Instance.Help("Examples:");
      OutputLogger.Instance.Help($"{DorlaTorProcess.ExeName} agent status");
      OutputLogger.Instance.Help($"{DorlaTorProcess.ExeName} agent auth");
      OutputLogger.Instance.Help($"{DorlaTorProcess.ExeName} agent auth --tenant windows --email user@company.example [--apiKey your-api-key]");
      OutputLogger.Instance.Help($"{DorlaTorProcess.ExeName} agent auth --tenant windows --token 12387687614");
      OutputLogger.Instance.Help($"{DorlaTorProcess.ExeName} agent logout");
      OutputLogger.Instance.Help($"{DorlaTorProcess.ExeName} agent config list");
      OutputLogger.Instance.Help($"{DorlaTorProcess.ExeName} agent config set AutomaticUpdates true");
    }

    public AgentCommandHandler(DorlaTorIpcClient n)
    {
      this._client = n;
    }

    /// <summary>
    /// Only auth and config read commandArgs. An unknown command is reported rather than thrown.
    /// </summary>
    public async Task ExecuteAsync(string command, string[] commandArgs)
    {
      if ("auth".Equals(command, StringComparison.InvariantCultureIgnoreCase))
      {
        // Write leaves the line open, so the later " success!", " failed." or " error!" finishes
        // it on the same line.
        OutputLogger.Instance.Write("Authenticating...");
        AgentCommandHandler.Logger.Info("Authenticating...");
        LoginState loginState = await this._client.GetLoginStateAsync();
        bool succeeded;
        // Any status other than the enum's default value blocks a new login. The current state is
        // printed and the outcome is reported as failed.
        if (loginState.Status != default(LoginStatus))
        {
          OutputLogger.Instance.WriteLine($"Cannot perform command, current state is {loginState.Status}");
          succeeded = false;
        }
        else if (commandArgs.Length == 0)
        {
          // With no arguments at all, AutoLoginAsync is tried with null.
          succeeded = await this._client.AutoLoginAsync(null);
        }
        else
        {
          string tenant = null;
          string email = null;
          string apiKey = null;
          string token = null;
          // Stopping one short of the end guarantees that every matched flag has a following
          // value, and ++index skips that value so it is not read as a flag. A trailing flag with
          // no value and any unknown token are ignored, and a repeated flag keeps its last value.
          // Example: ["--tenant","windows","--token"] sets only tenant.
          for (int index = 0; index < commandArgs.Length - 1; ++index)
          {
            if ("--tenant".Equals(commandArgs[index], StringComparison.InvariantCultureIgnoreCase))
              tenant = commandArgs[++index];
            else if ("--email".Equals(commandArgs[index], StringComparison.InvariantCultureIgnoreCase))
              email = commandArgs[++index];
            else if ("--apiKey".Equals(commandArgs[index], StringComparison.InvariantCultureIgnoreCase))
              apiKey = commandArgs[++index];
            else if ("--token".Equals(commandArgs[index], StringComparison.InvariantCultureIgnoreCase))
              token = commandArgs[++index];
          }
          // A token takes precedence: email and apiKey are then ignored, and only tenant is also
          // required.
          if (!string.IsNullOrEmpty(token))
          {
            if (string.IsNullOrEmpty(tenant))
            {
              AgentCommandHandler.Logger.Error("Tenant is empty");
              OutputLogger.Instance.WriteLine(" error!");
              OutputLogger.Instance.WriteError("Please specify tenant!");
              AgentCommandHandler.ShowHelp();
              // Returns before the summary lines, so no Result is recorded for this case.
              return;
            }
            succeeded = await this._client.LoginWithTokenAsync(token, tenant);
          }
          else
          {
            // Without a token, both tenant and email are needed; apiKey may stay null.
            if (string.IsNullOrEmpty(tenant) || string.IsNullOrEmpty(email))
            {
              AgentCommandHandler.Logger.Error("Tenant or email is empty");
              OutputLogger.Instance.WriteLine(" error!");
              OutputLogger.Instance.WriteError("Please specify tenant and email!");
              AgentCommandHandler.ShowHelp();
              return;
            }
            succeeded = await this._client.ImplicitLoginAsync(tenant, email, apiKey);
          }
        }
        AgentCommandHandler.Logger.Info(succeeded ? "Auth succeed" : "Auth failed");
        OutputLogger.Instance.WriteLine(succeeded ? " success!" : " failed.");
        OutputLogger.Instance.Result(succeeded ? "success" : "failed");
      }
      else if ("logout".Equals(command, StringComparison.InvariantCultureIgnoreCase))
      {
        OutputLogger.Instance.Write("Logging out...");
        AgentCommandHandler.Logger.Info("Start logging out");
        await this._client.LogoutAsync();
        AgentCommandHandler.Logger.Info("Log out done");
        OutputLogger.Instance.WriteLine(" done.");
        OutputLogger.Instance.Result("done");
      }
      else if ("status".Equals(command, StringComparison.InvariantCultureIgnoreCase))
      {
        LoginState loginState = await this._client.GetLoginStateAsync();
        string swgState = loginState.SwgEnabled ? "On" : "Off";
        // No check result gives Inactive, true gives Healthy and false gives At Risk.
        string postureState = !loginState.DpcCheckSucceeded.HasValue ? "Inactive" : (loginState.DpcCheckSucceeded.Value ? "Healthy" : "At Risk");
        // A second IPC round trip; only the Ip of the returned GeoIpInfo is used.
        string ip = (await this._client.GetPublicIpAsync()).GeoIpInfo.Ip;
        // Same test as in auth. When status is the default, the four protection fields interpolate
        // null, which prints as empty text, and null is passed to Capture.
        bool active = loginState.Status != default(LoginStatus);
        string statusText = $"General\nUser Name:                {loginState.UserName}\nTenant Id:                {loginState.TenantId}\nStatus:                   {loginState.Status} {loginState.ProgressMessage}\nPublic IP:                {ip}\nDevice Posture Check:     {(active ? postureState : null)}\nSecure Web Gateway:       {(active ? swgState : null)}\nWeb Filtering State:      {(active ? loginState.WF_State : null)}\nMalware Protection State: {(active ? loginState.MP_State : null)}";
        OutputLogger.Instance.WriteLine(statusText);
        AgentCommandHandler.Logger.Info(statusText);
        OutputLogger.Instance.Capture("UserName", loginState.UserName);
        OutputLogger.Instance.Capture("TenantId", loginState.TenantId);
        OutputLogger.Instance.Capture("Status", loginState.Status.ToString());
        OutputLogger.Instance.Capture("PublicIP", ip);
        OutputLogger.Instance.Capture("DPC", active ? postureState : null);
        OutputLogger.Instance.Capture("SWG", active ? swgState : null);
        OutputLogger.Instance.Capture("WF_State", active ? loginState.WF_State : null);
        OutputLogger.Instance.Capture("MWP_State", active ? loginState.MP_State : null);
        // ProgressMessage always appears in the text but is captured only when non-empty.
        if (!string.IsNullOrEmpty(loginState.ProgressMessage))
          OutputLogger.Instance.Capture("ProgressMessage", loginState.ProgressMessage);
      }
      else if ("config".Equals(command, StringComparison.InvariantCultureIgnoreCase))
      {
        // list needs exactly one argument and set exactly three (set, name, value). Any other
        // count falls to the error branch; for example, "config set AutomaticUpdates" has only
        // two.
        if (commandArgs.Length == 1 && "list".Equals(commandArgs.First(), StringComparison.InvariantCultureIgnoreCase))
        {
          // Each branch builds its own ProfileSettingsSync over the shared client.
          await new ProfileSettingsSync(this._client).LoadProfileAsync();
        }
        else if (commandArgs.Length == 3 && "set".Equals(commandArgs.First(), StringComparison.InvariantCultureIgnoreCase))
        {
          // A false result is reported as an admin-enforced setting. On success nothing is printed
          // here.
          if (!await new ProfileSettingsSync(this._client).TrySetSettingAsync(commandArgs[1], commandArgs[2]))
          {
            OutputLogger.Instance.WriteLine("Failed. Setting is enforced by admin");
            OutputLogger.Instance.Result("Failed. Setting is enforced by admin");
          }
        }
        else
        {
          AgentCommandHandler.Logger.Error("invalid config arguments");
          OutputLogger.Instance.WriteError("invalid config arguments");
          AgentCommandHandler.ShowHelp();
        }
      }
      else if ("update".Equals(command, StringComparison.InvariantCultureIgnoreCase))
      {
        OutputLogger.Instance.Write("Downloading and starting installer...");
        AgentCommandHandler.Logger.Info("Downloading and starting installer...");
        // Same open-line-then-finish pattern as auth, with a single success flag driving log, text
        // and Result.
        bool updateSucceeded = await this._client.DownloadAndUpdateAsync();
        AgentCommandHandler.Logger.Info(updateSucceeded ? "Update success!" : "Update failed.");
        OutputLogger.Instance.WriteLine(updateSucceeded ? " success!" : " failed.");
        OutputLogger.Instance.Result(updateSucceeded ? "success" : "failed");
      }
      else
      {
        // A null command matches none of the Equals calls above and ends here too; concatenation
        // prints it as empty text.
        AgentCommandHandler.Logger.Error("Invalid agent command: " + command);
        OutputLogger.Instance.WriteError("Invalid agent command: " + command);
        OutputLogger.Instance.Help("Please run " + DorlaTorProcess.ProductName + " help agent");
      }
    }
  }
}
