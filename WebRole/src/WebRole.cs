/*
 * Starts Azure diagnostics for a web role when a transfer-period setting is present, and maps a
 * LogLevel setting onto the filter for scheduled log transfer. It then subscribes to role
 * environment changes so that a configuration setting change restarts the instance instead of
 * being applied while it runs. The page class does nothing on load.
 */
using System;
using System.Diagnostics;
using System.Linq;
using Microsoft.WindowsAzure.Diagnostics;
using Microsoft.WindowsAzure.ServiceRuntime;
using Microsoft.WindowsAzure.StorageClient;
using Microsoft.WindowsAzure;

namespace WebRole {
    public class _Default : System.Web.UI.Page {
        protected System.Web.UI.HtmlControls.HtmlForm form1;
        protected void Page_Load(object sender, EventArgs e) {
        }
    }

    public class WebRole : RoleEntryPoint {

        public override bool OnStart() {

            try {

                var scheduledTransferPeriodValue = RoleEnvironment.GetConfigurationSettingValue("ScheduledTransferPeriodInSeconds");
                // An empty or missing value skips diagnostics setup, but the role still starts.
                if (!string.IsNullOrEmpty(scheduledTransferPeriodValue)) {

                    var diagConfig = DiagnosticMonitor.GetDefaultInitialConfiguration();

                    // The setting is read as whole seconds: "60" gives a one-minute transfer
                    // period. A non-numeric value throws and is handled by the catch below.
                    diagConfig.Logs.ScheduledTransferPeriod =
                        TimeSpan.FromSeconds(Int32.Parse(scheduledTransferPeriodValue));

                    var logLevel = RoleEnvironment.GetConfigurationSettingValue("LogLevel");
                    // Matching is exact and case-sensitive. A value that matches none of these
                    // leaves the filter at the default configuration's value.
                    if (logLevel.Equals("Critical")) {
                        diagConfig.Logs.ScheduledTransferLogLevelFilter = LogLevel.Critical;
                    } else if (logLevel.Equals("Error")) {
                        diagConfig.Logs.ScheduledTransferLogLevelFilter = LogLevel.Error;
                    } else if (logLevel.Equals("Information")) {
                        diagConfig.Logs.ScheduledTransferLogLevelFilter = LogLevel.Information;
                    } else if (logLevel.Equals("Undefined")) {
                        diagConfig.Logs.ScheduledTransferLogLevelFilter = LogLevel.Undefined;
                    } else if (logLevel.Equals("Verbose")) {
                        diagConfig.Logs.ScheduledTransferLogLevelFilter = LogLevel.Verbose;
                    } else if (logLevel.Equals("Warning")) {
                        diagConfig.Logs.ScheduledTransferLogLevelFilter = LogLevel.Warning;
                    }

                    DiagnosticMonitor.AllowInsecureRemoteConnections = true;
                    DiagnosticMonitor.Start("DiagnosticsConnectionString", diagConfig);

                    Trace.WriteLine("Diagnostics Started", "Information");

                }

            } catch (Exception exc) {
                // Errors are logged, not rethrown, so the role still starts.
                Trace.TraceError("Unable to start Diagnostics: " + exc.Message);
            }

            // This comes after the try, so the handler is attached even when diagnostics setup
            // failed.
            RoleEnvironment.Changing += RoleEnvironmentChanging;

            return base.OnStart();
            
        }

        /// <summary>
        /// A restart runs OnStart again, which rereads the changed settings. Changes that are not
        /// configuration settings go ahead without a restart.
        /// </summary>
        private void RoleEnvironmentChanging(object sender, RoleEnvironmentChangingEventArgs e) {

            // If a configuration setting is changing
            if (e.Changes.Any(change => change is RoleEnvironmentConfigurationSettingChange)) {
                // Set e.Cancel to true to restart this role instance
                e.Cancel = true;
            }
        }

    }

}
