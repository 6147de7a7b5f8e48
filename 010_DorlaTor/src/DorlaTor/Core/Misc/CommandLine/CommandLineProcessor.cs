using System;
using System.Collections.Generic;
using System.Linq;
using NLog;

namespace DorlaTor.Core.Misc.CommandLine
{
    /// <summary>
    /// Dispatches a program's verbs ("installAndStart", "stop", ...): the first argument names the
    /// verb, compared without regard to case, and its handler receives all the arguments.
    /// </summary>
    public class CommandLineProcessor
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private readonly List<Tuple<string, CommandLineHandler>> commands;

        public CommandLineProcessor(IEnumerable<Tuple<string, CommandLineHandler>> commands)
        {
            this.commands = commands.ToList();
        }

        /// <summary>
        /// False when no argument names a verb, so the caller goes on (a service program then
        /// runs as the service); otherwise the handler's result.
        /// </summary>
        public bool ProcessCommands(string[] args)
        {
            if (args == null || args.Length == 0)
            {
                return false;
            }

            var command = commands.FirstOrDefault(c => string.Equals(c.Item1, args[0], StringComparison.OrdinalIgnoreCase));
            if (command == null)
            {
                Logger.Debug($"No command matches '{args[0]}'");
                return false;
            }

            Logger.Info($"Running command '{command.Item1}'");
            return command.Item2(args);
        }
    }
}
