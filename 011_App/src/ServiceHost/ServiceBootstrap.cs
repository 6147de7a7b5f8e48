using System;
using Topshelf;
using Topshelf.Runtime;
using DorlaTor.Core;
using NLog.Config;
using System.IO;
using System.Xml;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;
using System.Threading;
using System.ServiceProcess;
using NLog;
using System.DirectoryServices.AccountManagement;
using Topshelf.HostConfigurators;

namespace ServiceHost
{
	/// <summary>
	/// Entry point and helpers for the service host: self install or uninstall through child
	/// processes of the same exe, embedded assembly loading and NLog setup.
	/// </summary>
	static class ServiceBootstrap
	{
		/// <summary>
		/// Tries the local machine first, then domain, then application directory, and returns the
		/// first match. A context that cannot be reached throws, and that only moves on to the next
		/// one. Returns null when no context knows the user.
		/// </summary>
		static UserPrincipal FindUserPrincipal(string username)
		{
			foreach (ContextType contextType in new[]
			{
				ContextType.Machine,
				ContextType.Domain,
				ContextType.ApplicationDirectory
			})
			{
				try
				{
					var userPrincipal = UserPrincipal.FindByIdentity(
						new PrincipalContext(contextType),
						username);

					if (userPrincipal != null)
					{
						return userPrincipal;
					}
				}
				catch
				{
				}
			}

			return null;
		}

		static void Main(string[] args)
		{
			// Runs before argument handling, so every mode, including install and stop, goes
			// through it.
			AppStartup.Q74qaaJm6m();

			// These verbs are handled here and return before Topshelf runs. Any other first
			// argument, such as "install" or "start", falls through to HostFactory.Run.
			if (args.Length > 0)
			{
				if ("installAndStart".Equals(args[0], StringComparison.OrdinalIgnoreCase))
				{
					InstallAndStart(args);
					return;
				}

				if ("stopAndUninstall".Equals(args[0], StringComparison.OrdinalIgnoreCase))
				{
					StopAndUninstall(args);
					return;
				}

				if ("stop".Equals(args[0], StringComparison.OrdinalIgnoreCase))
				{
					ServiceStopper.IJVGNlgExw(args.Contains("-clearProfile"));
					return;
				}
			}

			// The resolver must be in place before Topshelf or NLog types from bundled assemblies
			// are first needed.
			LoadEmbeddedAssemblies();

			LoggingConfiguration config = ConfigureLogging();
			string serviceName = ServiceNameProvider.HobGMtuUKh();

			LogManager.GetLogger("header").Info("This will write a nice header into the log file - the actual layout is in NLog.config");

			// normal runs...
			HostFactory.Run(x =>
			{
				// Registers "-l:" so Topshelf accepts it instead of failing on an unknown option.
				// The value is ignored.
				x.AddCommandLineDefinition("l", s =>
				{
				});

				x.UseNLog(new NLog.LogFactory(config));
				
				var logger = LogManager.GetCurrentClassLogger();

				logger.Info($"Assembly.Version is {typeof(ServiceBootstrap).Assembly.GetName().Version}");

				logger.Info(
					"Assembly.FullName is " + typeof(ServiceBootstrap).Assembly.FullName);

				logger.Debug("Product name = " + DorlaTorProcess.ProductName);
				logger.Debug("Exe name = " + DorlaTorProcess.ExeName);
				logger.Debug("Exe path = " + DorlaTorProcess.ExePath);
				logger.Debug("Exe dir  = " + DorlaTorProcess.ExeDir);

				x.Service<WindowsService>(s =>
				{
					s.ConstructUsing(name => new WindowsService());
					s.WhenStarted(svc => { svc.AMrjYQXmqX(); });
					s.WhenStopped(svc => { svc.JgOjBZEuJT(); });
					s.WhenPowerEvent((svc, control, arg3) => svc.OnPowerEvent(control, arg3));
					s.WhenSessionChanged((svc, arg4) => svc.OnSessionChanged(arg4));
					s.WhenShutdown((svc, hostControl) => svc.OnShutdown(hostControl));
				});

				x.StartAutomatically();
				x.RunAsLocalSystem();

				x.SetDescription(serviceName);
				x.SetDisplayName(serviceName);
				x.SetServiceName(serviceName);
				// When this is false, the service does not accept stop requests from the service
				// manager.
				x.SetCanStop(BuildTimeFlags.AllowToStopService);
				x.EnablePowerEventsHandling();
				// Each of the three failure actions restarts the service with no delay.
				x.EnableServiceRecovery(r => { r.RestartService(0); /* set value to 0 for immediate restart */ r.RestartService(0); r.RestartService(0); });
				x.EnableSessionChanged();
				x.EnableShutdown();
			});
		}

		/// <summary>
		/// Loads every manifest resource ending in ".dll" up front and answers AssemblyResolve from
		/// that set. Resources that fail to load are skipped. The lookup key is the simple name
		/// plus ".dll", so it only matches resources named exactly that, with no namespace prefix.
		/// If the name or version does not match, the resolver returns null.
		/// </summary>
		static void LoadEmbeddedAssemblies()
		{
			var assemblies = new Dictionary<string, Assembly>();
			var a = Assembly.GetExecutingAssembly();
			var assemblyNames = a.GetManifestResourceNames().Where(n => n.EndsWith(".dll"));

			foreach (var assemblyName in assemblyNames)
			{
				using (var stream = a.GetManifestResourceStream(assemblyName))
				{
					if (stream == null)
						continue;
					var data = new byte[stream.Length];

					// A single Read call is assumed to fill the whole buffer.
					stream.Read(data, 0, data.Length);

					try
					{
						assemblies.Add(assemblyName, Assembly.Load(data));
					}
					catch (Exception)
					{
					}
				}
			}

			AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
			{
				var name = new AssemblyName(args.Name);
				var resourceName = $"{name.Name}.dll";

				if (assemblies.ContainsKey(resourceName)) return assemblies[resourceName];

				return null;
			};
		}

		/// <summary>
		/// Reading Status throws InvalidOperationException when no service of that name is
		/// installed.
		/// </summary>
		static bool ServiceExists(string service)
		{
			var sc = new ServiceController(service);

			try
			{
				Console.WriteLine(sc.Status);
			}
			catch (InvalidOperationException)
			{
				// Service doesn't exist...
				return false;
			}

			return true;
		}

		/// <summary>
		/// Removes any existing install, waits up to about 120 seconds for it to disappear, then
		/// repeats install and start until the service exists. If install keeps failing, this loop
		/// never ends.
		/// </summary>
		static void InstallAndStart(string[] args)
		{
			//stop and uninstall
			StopAndUninstall(args);

			//wait for it to stop...
			var i = 0;

			while (ServiceExists(ServiceNameProvider.HobGMtuUKh()))
			{
				Thread.Sleep(1000);
				i++;

				if (i > 120)
					break;
			}

			//install and start
			//replace installAndStart with install
			while (!ServiceExists(ServiceNameProvider.HobGMtuUKh()))
			{
				// Changes the caller's array, so later uses of args see "install".
				args[0] = "install";

				using (var p = Process.Start(CreateStartInfo(global::DorlaTor.Core.DorlaTorProcess.ExePath, string.Join(" ", args))))
				{
					p.WaitForExit(30_000);
				}

				//service name arg?
				var serviceNameArgument = GetServiceNameArgument(args) ?? $"-servicename:{ServiceNameProvider.HobGMtuUKh()}";

				using (var p = Process.Start(CreateStartInfo(global::DorlaTor.Core.DorlaTorProcess.ExePath, $"start{(serviceNameArgument == null ? "" : " " + serviceNameArgument)}")))
				{
					p.WaitForExit(5000);
				}
			}
		}

		/// <summary>
		/// Each step runs the exe as a separate process and gives up waiting after 10 seconds.
		/// Uninstall runs even if stop did not finish.
		/// </summary>
		static void StopAndUninstall(string[] args)
		{
			var serviceNameArgument = GetServiceNameArgument(args);

			using (var p = Process.Start(CreateStartInfo(global::DorlaTor.Core.DorlaTorProcess.ExePath, $"stop{(serviceNameArgument == null ? "" : " " + serviceNameArgument)}")))
			{
				p.WaitForExit(10_000);
			}

			using (var p = Process.Start(CreateStartInfo(global::DorlaTor.Core.DorlaTorProcess.ExePath, $"uninstall{(serviceNameArgument == null ? "" : " " + serviceNameArgument)}")))
			{
				p.WaitForExit(10_000);
			}

			ServiceInstaller.VNtMXm5f76();
		}

		static string GetServiceNameArgument(string[] args)
		{
			return args.FirstOrDefault(arg => arg.StartsWith("-servicename:", StringComparison.OrdinalIgnoreCase));
		}

		static ProcessStartInfo CreateStartInfo(string filename, string args)
		{
			return new ProcessStartInfo(filename, args)
			{
				UseShellExecute = true,
				CreateNoWindow = true,
				WindowStyle = ProcessWindowStyle.Hidden
			};
		}

		static LoggingConfiguration ConfigureLogging()
		{
			GlobalDiagnosticsContext.Set("logDir", DorlaTorProcess.GetLogsDirectory());

			GlobalDiagnosticsContext.Set("assemblyVersion", Assembly.GetEntryAssembly().GetName().Version);

			// A Service.NLog.config next to the exe overrides the embedded one. Single throws
			// unless exactly one resource name ends in "NLog.config".
			var localFile = Path.Combine(DorlaTorProcess.ExeDir, "Service.NLog.config");

			Stream stream;

			if (File.Exists(localFile))
			{
				stream = File.OpenRead(localFile);
			}
			else
			{
				var resourceName = Assembly.GetExecutingAssembly()
					.GetManifestResourceNames()
					.Single(n => n.EndsWith("NLog.config"));

				stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName);
			}

			using (stream)
			{
				using (var reader = XmlReader.Create(stream))
				{
					var config = new XmlLoggingConfiguration(reader, null);

					if (!Environment.UserInteractive)
					{
						//remove the console log output for non-interactive mode, since we have no console visible
						foreach (var lr in config.LoggingRules.Where(lr => lr.Targets != null &&
							lr.Targets.Any(IsConsoleTarget)).ToList())
						{
							config.LoggingRules.Remove(lr);
						}
					}

					LogManager.Configuration = config;

					return LogManager.Configuration;
				}
			}
		}

		/// <summary>
		/// Unwraps nested wrapper targets, for example an async wrapper around a console target, so
		/// the innermost target is checked.
		/// </summary>
		static bool IsConsoleTarget(NLog.Targets.Target target)
		{
			if (target is null)
			{
				return false;
			}

			var compareTarget = target;

			var wrapper = target as NLog.Targets.Wrappers.WrapperTargetBase;

			while (!(wrapper is null))
			{
				compareTarget = wrapper.WrappedTarget;
				wrapper = compareTarget as NLog.Targets.Wrappers.WrapperTargetBase;
			}

			return compareTarget is NLog.Targets.ConsoleTarget || compareTarget is NLog.Targets.ColoredConsoleTarget;
		}
	}
}
