/*
 * Prints general CLI usage, then help for one component. The command argument picks the agent,
 * network or environment help, and any other or missing name falls back to a list of components.
 */
using System;
using ConsoleOutput;
using DorlaTor.Core;

namespace CommandLine
{
    public class UsageCommandHandler
    {
        /// <summary>
        /// The usage line and a blank line always print first. Component names match
        /// case-insensitively, so "Network" shows the network help, and a null or unknown name gets
        /// the component list.
        /// </summary>
        private void ShowUsage(string component)
        {
            OutputLogger.Instance.Help("Usage: " + DorlaTorProcess.ExeName + " (component) (command) [args]");
            OutputLogger.Instance.Help("");

            if ("agent".Equals(component, System.StringComparison.InvariantCultureIgnoreCase))
            {
                AgentCommands.AgentCommandHandler.ShowHelp();
            }
            else if ("network".Equals(component, System.StringComparison.InvariantCultureIgnoreCase))
            {
                NetworkCommands.NetworkCommand.PrintHelp();
            }
            else if ("environment".Equals(component, System.StringComparison.InvariantCultureIgnoreCase))
            {
                EnvironmentCommands.EnvironmentCommandHandler.ShowHelp();
            }

            else
            {

                OutputLogger.Instance.Help("List of components:");
                OutputLogger.Instance.Help(" - agent   : used to control and support the overall work of the agent");
                OutputLogger.Instance.Help(" - network : used to manage and monitor networks and connections");
                OutputLogger.Instance.Help(" - environment : used to display or change the environment");
                OutputLogger.Instance.Help(" - help    : to get detailed info about different components. Use component name as command");
            }
        }

        /// <summary>
        /// The command text is treated as the component name and the arguments are ignored, so
        /// "help environment" prints the environment help.
        /// </summary>
        public void Execute(string command, string[] arguments)
        {
            ShowUsage(command);
        }
    }
}
