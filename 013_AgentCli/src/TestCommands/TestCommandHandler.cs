/*
 * Handles the internal "test" component, using the IPC client that the caller passes in. The only
 * command it recognizes is breakpipe, matched case-insensitively, which must have no further
 * arguments. It tells the client to break its named-pipe connection, then reports done. If
 * arguments are given, it prints an error and the test help. Any other command gets an error that
 * points to the help component.
 */
using System;
using System.Threading.Tasks;
using NLog;
using DorlaTor.Core;
using ConsoleOutput;
using ProfileServices;

namespace TestCommands
{
    /// <summary>
    /// Handle internal test commands
    /// </summary>
    public class TestCommandHandler
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public DorlaTorIpcClient Client { get; }

        public static void ShowTestHelp()
        {
            OutputLogger.Instance.Help("List of commands for test:");
            OutputLogger.Instance.Help(" - breakpipe : breaks named pipes ipc to test reconnect");
            OutputLogger.Instance.Help("");
            OutputLogger.Instance.Help($"Examples:");
            OutputLogger.Instance.Help($"{DorlaTorProcess.ExeName} test breakpipe");
        }
        public TestCommandHandler(DorlaTorIpcClient client)
        {
            Client = client;
        }

        public async Task RunTestAsync(string command, string[] commandArgs)
        {
            if ("breakpipe".Equals(command, StringComparison.InvariantCultureIgnoreCase))
            {
                // Extra arguments cause an error rather than being ignored.
                if (commandArgs.Length != 0)
                {
                    Logger.Error("Wrong breakpipe args");
                    OutputLogger.Instance.WriteError("Wrong breakpipe args");
                    ShowTestHelp();
                }
                else
                {
                    // Awaited before reporting, so "done" is written only if BreakPipeAsync
                    // completes without throwing.
                    await Client.BreakPipeAsync();
                    OutputLogger.Instance.Title(" done.");
                    OutputLogger.Instance.Result("done");
                }
            }
            else
            {
                Logger.Error($"Invalid test command: {command}");
                OutputLogger.Instance.WriteError($"Invalid test command: {command}");
                OutputLogger.Instance.Help($"Please run {DorlaTorProcess.ProductName} help test");
            }
        }

    }
}
