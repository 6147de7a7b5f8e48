/*
 * Runs one tunnel as a process started with four arguments led by "/service": it sets up NLog,
 * then runs TunnelController.Run on the config path in args[1] until it returns. While the tunnel
 * runs, a background task polls a ring log file every 300 ms and forwards new entries to NLog and,
 * if it connected, to an outbound named pipe. A watcher thread waits for the process whose id is
 * args[2] to exit. In every case it then clears the presence mark for the tunnel named args[3].
 * When Run returns, the watcher is interrupted and the poller is cancelled and awaited before the
 * pipe writer is disposed.
 */
using NLog;
using NLog.Targets.Wrappers;
using DorlaTor.Core;
using DorlaTor.Core.Misc;
using DorlaTor.Core.Security;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using tornevio;

namespace TunnelService
{
    internal class ServiceProgram
    {
        /// <summary>
        /// Shared with the polling loop; stays null when the pipe connection fails, so the ?. calls
        /// skip pipe output.
        /// </summary>
        private static StreamWriter builtin_printer_writer;
        private static NamedPipeClientStream vpninfo_pipe;

        /// <summary>
        /// ReadSince advances the cursor through ref. Cancellation is checked only after a read and
        /// flush, so entries written before Cancel still get one final pass.
        /// </summary>
        private static void controlThreadEntryPoint(RingLogger ringlogger, NLog.Logger logger, CancellationToken token)
        {
            uint cursor = RingLogger.UnsetIndex;
            while(true)
            {
                var msgs = ringlogger.ReadSince(ref cursor);
                foreach(var msg in msgs)
                {
                    logger.Info(msg);
                    // Caught per message so a broken pipe still leaves every entry logged through
                    // NLog.
                    try
                    {
                        builtin_printer_writer?.WriteLine(msg);
                    }
                    catch (Exception e)
                    {
                        logger.Warn(e, "failure writing to pipe");
                    }
                }
                try
                { 
                    // Flush only after a poll that returned entries.
                    if (msgs.Any())
                        builtin_printer_writer?.Flush();
                }
                catch (Exception e)
                {
                    logger.Warn(e, "log flush failure");
                }
                if (token.IsCancellationRequested)
                    break;
                Thread.Sleep(300);
            }
        }
        /// <summary>
        /// On .NET Framework this attribute lets the handler see corrupted-state exceptions; it
        /// only logs and does not stop the process from terminating.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        private static void UnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject need not be an Exception, in which case exp is null.
            var exp = e.ExceptionObject as Exception;
            NLog.LogManager.GetCurrentClassLogger().Error(exp);
        }
        private static NLog.Config.LoggingConfiguration loadLogConfig()
        {
            // These values become available to layouts in the loaded config through the global
            // diagnostics context.
            NLog.GlobalDiagnosticsContext.Set("logDir", DorlaTorProcess.GetLogsDirectory());
            NLog.GlobalDiagnosticsContext.Set("assemblyVersion", Assembly.GetEntryAssembly().GetName().Version);

            var localConfigPath = Path.Combine(DorlaTorProcess.ExeDir, "WgHost.NLog.config");

            Stream configStream;
            // A config file beside the executable takes precedence over the embedded resource.
            if (File.Exists(localConfigPath))
            {
                configStream = File.OpenRead(localConfigPath);
            }
            else
            {
                // Single throws unless exactly one resource name ends with "NLog.config".
                string nLogResourceName = Assembly.GetExecutingAssembly().GetManifestResourceNames().Single(n => n.EndsWith("NLog.config"));
                configStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(nLogResourceName);
            }

            var builderArr = NLog.LogManager.Setup().AddTaskId();
            using (configStream)
            using (XmlReader reader = XmlReader.Create(configStream))
            {
                var loadedConfig = new NLog.Config.XmlLoggingConfiguration(reader, null, builderArr.LogFactory);
                // Outside an interactive session, rules that write to a console target, directly
                // or through wrappers, are removed.
                if (!Environment.UserInteractive)
                {
                    // ToList copies the matches so the rule collection can be modified while
                    // looping.
                    foreach (var lr in loadedConfig.LoggingRules.Where(lr => lr.Targets != null && lr.Targets.Any(t => isConsoleTarget(t))).ToList())
                    {
                        loadedConfig.LoggingRules.Remove(lr);
                    }
                }
                builderArr.LoadConfiguration(loadedConfig);
            }
            return NLog.LogManager.Configuration;
        }
        private static bool isConsoleTarget(NLog.Targets.Target t)
        {
            if (t == null)
            {
                return false;
            }
            var overarchTarget = t;
            // Unwraps nested wrappers, such as an async wrapper around a console target, to reach
            // the innermost target.
            while (overarchTarget is WrapperTargetBase twrap)
            {
                overarchTarget = twrap.WrappedTarget;
            }
            return (overarchTarget as NLog.Targets.ConsoleTarget != null || overarchTarget as NLog.Targets.ColoredConsoleTarget != null);
        }

        static void Main(string[] args)
        {
            // A nonzero result is logged only later, once logging is configured.
            int dllresult = DllSearchOrderHardening.Apply();
            AppDomain.CurrentDomain.UnhandledException += UnhandledExceptionHandler;
            var logConfig = loadLogConfig();
            NLog.LogManager.GetLogger("starts.header").Info("");
            var logger = NLog.LogManager.GetCurrentClassLogger();
            if (dllresult != 0)
            {
                logger.Error($"DllSearchOrderHardening: failed with error code {dllresult}");
            }
            // Expected arguments: "/service", config path, process id to watch, tunnel name.
            if (args.Length == 4 && args[0] == "/service")
            {
                // The finally block clears the presence mark whether the watched process exits,
                // the thread is interrupted or the id is bad.
                var thInterrupter = new Thread(() =>
                {
                    try
                    {
                        var parentProc = Process.GetProcessById(int.Parse(args[2]));
                        logger.Info("Waiting service for exit");
                        parentProc.WaitForExit();
                        logger.Info("Service exited, cleaning up...");
                    }
                    catch (ThreadInterruptedException)
                    {
                        logger.Error("Thread interrupted while waiting service to exit");
                    }
                    catch (Exception e)
                    {
                        logger.Error(e);
                    }
                    finally
                    {
                        TunnelController.MarkTunnelAsPresent(args[3], false);
                    }
                });
                try
                {
                    // The ring log file sits beside the config; any old file is deleted first, and
                    // a failed delete is ignored.
                    var logPath = Path.Combine(Path.GetDirectoryName(args[1]), "log.bin");
                    try
                    {
                        File.Delete(logPath);
                    }
                    catch {}
                    try
                    {
                        // Connect waits at most 1000 ms; on failure, logging continues through
                        // NLog only.
                        vpninfo_pipe = new NamedPipeClientStream(".", TunnelController.GetPipeName(), PipeDirection.Out);
                        vpninfo_pipe.Connect(1000);
                        builtin_printer_writer = new StreamWriter(vpninfo_pipe);
                    }
                    catch (Exception exp)
                    {
                        logger.Error(exp, $"Error when initializing {TunnelController.GetPipeName()}");
                    }
                    var ringlogger = new RingLogger(logPath, "GUI");
                    var cts = new CancellationTokenSource();
                    var controlTask = Task.Run(()=> { controlThreadEntryPoint(ringlogger, logger, cts.Token); });
                    thInterrupter.Start();
                    logger.Info($"Starting WireGuard tunnel service for '{args[3]}' (config: {args[1]})");
                    // Blocks for the life of the tunnel.
                    TunnelController.Run(args[1]);
                    // Interrupting the watcher makes its wait throw ThreadInterruptedException, so
                    // its finally still clears the presence mark.
                    thInterrupter.Interrupt();
                    cts.Cancel();
                    // Waiting lets the last drain finish before the writer is disposed below.
                    controlTask.Wait();
                }
                catch (Exception ex)
                {
                    thInterrupter.Interrupt();
                    logger.Error(ex);
                }
                finally
                {
                    // The writer is disposed before the pipe it wraps.
                    builtin_printer_writer?.Dispose();
                    vpninfo_pipe?.Dispose();
                }
            }
            else
            {
                logger.Error("invalid args: {0}", string.Join(' ', args));
            }

        }
    }
}
