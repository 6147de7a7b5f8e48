/*
 * Holds the user configuration, application paths and event log given to connection states. Each
 * getter returns the object exactly as it was passed to the constructor, with no null checks.
 */
namespace Dependencies
{
	using DorlaTor.Core.SwgAlwaysOn;

	public class ServiceDependencies
	{
		private readonly UserConfigManager userConfig;

		private readonly AppPathProvider appPaths;

		private readonly EventLog eventReporter;

		public ServiceDependencies(UserConfigManager context, AppPathProvider serviceConfig, EventLog reportingSystem)
		{
			userConfig = context;
			appPaths = serviceConfig;
			eventReporter = reportingSystem;
		}

		public UserConfigManager GetUserConfig()
		{
			return userConfig;
		}

		public AppPathProvider GetAppPaths()
		{
			return appPaths;
		}

		public EventLog GetEventReporter()
		{
			return eventReporter;
		}
	}
}
