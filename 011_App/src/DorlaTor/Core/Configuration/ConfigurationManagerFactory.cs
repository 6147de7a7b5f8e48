using ConfigManagerApi;
using ConfigManagerApi.Constants;
using NLog;
using System.IO;

namespace DorlaTor.Core.Configuration
{
    /// <summary>
    /// Builds the <see cref="ConfigurationManager"/> on the native engine shipped beside the
    /// executable, working in the service's data directory. Engine events are logged and reported.
    /// </summary>
    public static class ConfigurationManagerFactory
    {
        private const string LibraryFileName = "config-manager.dll";
        private static readonly NLog.Logger Log = LogManager.GetLogger("ConfigurationManager");

        public static ConfigurationManager Create(DorlaTor.Core.EventReporter.IEventReporter eventReporter)
        {
            var api = new ConfigManagerAPI(
                DorlaTorProcess.ProductName,
                Path.Combine(DorlaTorProcess.ExeDir ?? string.Empty, LibraryFileName),
                null,
                Log,
                (evt, detail) =>
                {
                    Log.Info($"Configuration Manager event {evt}: {detail}");
                    eventReporter?.ReportEvent(DorlaTor.Core.EventReporter.ReportingEvent.BuildSystemEvent($"config_manager|{evt}"));
                });
            return new ConfigurationManager(api, DorlaTorProcess.GetSvcAppDataDirectory(), eventReporter);
        }
    }
}
