// Stands in for the Azure SDK 1.x namespace Microsoft.WindowsAzure.Diagnostics, which no registry
// serves. The diagnostics agent and its storage account are not rebuilt: Start prints what the
// agent would collect, and Shutdown says that it stopped.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.WindowsAzure.ServiceRuntime;

namespace Microsoft.WindowsAzure.Diagnostics
{
    public enum LogLevel { Undefined, Critical, Error, Warning, Information, Verbose }

    public class DiagnosticMonitor
    {
        public static bool AllowInsecureRemoteConnections { get; set; }

        public static DiagnosticMonitorConfiguration GetDefaultInitialConfiguration() => new DiagnosticMonitorConfiguration();

        public static DiagnosticMonitor Start(string diagnosticsStorageAccountConfigurationSettingName) =>
            Start(diagnosticsStorageAccountConfigurationSettingName, GetDefaultInitialConfiguration());

        /// <summary>
        /// Only prints the storage setting's value and the configured transfers. No agent starts
        /// and nothing is ever transferred, whereas the SDK's Start launches the diagnostics agent.
        /// </summary>
        public static DiagnosticMonitor Start(string diagnosticsStorageAccountConfigurationSettingName, DiagnosticMonitorConfiguration initialConfiguration)
        {
            var config = initialConfiguration;
            var sources = config.Directories.DataSources
                .Select(d => "directory " + d.Path + " to container " + d.Container + " every " + config.Directories.ScheduledTransferPeriod)
                .Concat(config.WindowsEventLog.DataSources.Select(s => "event log " + s));
            Console.WriteLine("Diagnostics monitor started on {0}: logs every {1} at {2}{3}",
                RoleEnvironment.GetConfigurationSettingValue(diagnosticsStorageAccountConfigurationSettingName),
                config.Logs.ScheduledTransferPeriod, config.Logs.ScheduledTransferLogLevelFilter,
                string.Concat(sources.Select(s => "; " + s)));
            return new DiagnosticMonitor();
        }

        /// <summary>
        /// Only prints a line, since there is no agent to stop.
        /// </summary>
        public void Shutdown() => Console.WriteLine("Diagnostics monitor shut down");
    }

    public class DiagnosticMonitorConfiguration
    {
        public BasicLogsBufferConfiguration Logs { get; } = new BasicLogsBufferConfiguration();
        public DirectoriesBufferConfiguration Directories { get; } = new DirectoriesBufferConfiguration();
        public WindowsEventLogsBufferConfiguration WindowsEventLog { get; } = new WindowsEventLogsBufferConfiguration();
    }

    public class BasicLogsBufferConfiguration
    {
        public TimeSpan ScheduledTransferPeriod { get; set; }
        public LogLevel ScheduledTransferLogLevelFilter { get; set; }
    }

    public class DirectoriesBufferConfiguration
    {
        public IList<DirectoryConfiguration> DataSources { get; } = new List<DirectoryConfiguration>();
        public TimeSpan ScheduledTransferPeriod { get; set; }
    }

    public class WindowsEventLogsBufferConfiguration
    {
        public IList<string> DataSources { get; } = new List<string>();
    }

    public class DirectoryConfiguration
    {
        public string Container { get; set; }
        public string Path { get; set; }
    }
}
