/*
 * Prints usage text for the command line: a general usage line, then either the help of the
 * component named by the command, or a list of all components when the name matches none of them.
 */
using System;
using DorlaTor.Core;

namespace AgentCli
{
    public class ComponentRouter
    {
        /// <summary>
        /// Every call ends in usage output; args are never read, and the command only picks which
        /// help is printed.
        /// </summary>
        public void RouteCommand(string command, string[] args)
        {
            PrintUsage(command);
        }

        private void PrintUsage(string command)
        {
            ConsoleHost.ConsoleInterface.Instance.Help("Usage: " + DorlaTorProcess.ExeName + " (component) (command) [args]");
            ConsoleHost.ConsoleInterface.Instance.Help("");
            // Names are matched without regard to case, so "Agent" and "AGENT" print the same
            // help; null or any other word falls through to the component list.
            if ("agent".Equals(command, StringComparison.InvariantCultureIgnoreCase))
            {   
                AgentComponent.CliAgentCommands.Help();
            }
            else if ("network".Equals(command, StringComparison.InvariantCultureIgnoreCase))
            {
                NetworkComponent.CliNetworkCommands.Help();
            }
            else if ("environment".Equals(command, StringComparison.InvariantCultureIgnoreCase))
            {
                AgentEnvironment.EnvironmentCommand.PrintHelp();
            }
            else
            {
                ConsoleHost.ConsoleInterface.Instance.Help("List of components:");
                ConsoleHost.ConsoleInterface.Instance.Help(
                    " - agent   : used to control and support the overall work of the agent");
                ConsoleHost.ConsoleInterface.Instance.Help(
                    " - network : used to manage and monitor networks and connections");
                ConsoleHost.ConsoleInterface.Instance.Help(
                    " - environment : used to display or change the environment");
                ConsoleHost.ConsoleInterface.Instance.Help(
                    " - help    : to get detailed info about different components. Use component name as command");
            }
        }
    }
}
