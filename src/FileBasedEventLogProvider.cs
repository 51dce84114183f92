/*
 * Builds one event logger at construction from a config file beside the entry executable, then
 * forwards each traced event to it.
 */
using Obrotro.Fma.Sdk.Utilities;
using Obrotro.Fma.Sdk.Utilities.Logging;
using System.Configuration;
using System.IO;
using System.Reflection;

namespace Obrotro.Cds.CdsController
{
    class FileBasedEventLogProvider
    {
        private readonly FmaEventLogger _eventLogger;

        public FileBasedEventLogProvider()
        {
            // The config must sit in the same directory as the entry assembly.
            string configfilename = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + @"\eventlogging.config";
            ExeConfigurationFileMap configFileMap = new ExeConfigurationFileMap { ExeConfigFilename = configfilename };
            Configuration config = ConfigurationManager.OpenMappedExeConfiguration(configFileMap, ConfigurationUserLevel.None);

            // The service name passed to the logger depends on whether this process runs as the
            // high availability service.
            var serviceName = LhcUtils.IsHaService
                ? "Obrotro High Availability Service"
                : "Obrotro Broker Service";

            _eventLogger = new FmaEventLogger("BrokerEventsLog", serviceName, config);
        }

        public void TraceEvent(LogEventArgs eventArgs)
        {
            _eventLogger.TraceEvent(eventArgs);
        }
    }
}
