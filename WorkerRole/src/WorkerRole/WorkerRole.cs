/*
 * Runs a PHP script with php.exe, once or repeatedly on a timer, and traces what it prints, while
 * optionally hosting a web core alongside it. OnStart reads UseHostedCore; when true it prepares
 * PHP directories and php.ini, adds diagnostics sources, and fills a parameter collection from
 * local resources and the HttpIn endpoint. WorkerConfig then turns the applicationHost.config and
 * web.config templates in approot into files in the Config local resource, and an HWCServer is
 * started on those files. Run parses the Duration setting, schedules Execute, then loops forever
 * tracing a heartbeat. ExecutePHP gathers the child process's lines through two event handlers
 * into the shared StringWriter buffers and empties them after each run.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.IO;
using System.Threading;
using Microsoft.WindowsAzure;
using Microsoft.WindowsAzure.Diagnostics;
using Microsoft.WindowsAzure.ServiceRuntime;
using Microsoft.WindowsAzure.StorageClient;
using System.Diagnostics;
using System.Text;

using bellatra.HostedWebCore;

namespace WorkerRole
{
    public class WorkerRole : RoleEntryPoint
    {
        private string instanceId = string.Empty;

        /// <summary>
        /// The name of the Service Endpoint defined for this role.
        /// </summary>
        private const string ElectionServiceEndpoint = "MasterElectionService";

        /// <summary>
        /// How frequently to query for a new master.
        /// </summary>
        private const int QueryIntervalInSeconds = 10;

        /// <summary>
        /// Max number of retries before giving up on an election master.
        /// </summary>
        private const int RetryLimit = 6;

        /// <summary>
        /// Collects standard output lines from p_OutputDataReceived, serves as the lock object for
        /// Execute, and is emptied by ExecutePHP after each zero exit code.
        /// </summary>
        private StringWriter output = new StringWriter();
        /// <summary>
        /// Collects standard error lines; ExecutePHP traces and clears it after every finished
        /// process, whatever its exit code.
        /// </summary>
        private StringWriter error = new StringWriter();

        /// <summary>
        /// Set only on the hosted path of OnStart; it stays null otherwise, which OnStop checks.
        /// </summary>
        private HWCServer hwcServer;
        private DiagnosticMonitor diagnosticMonitor;

        private RoleInstance ThisInstance { get; set; }
        /// <summary>
        /// Holding the timer in a field keeps it reachable; a System.Threading.Timer that nothing
        /// references can be collected and stop firing.
        /// </summary>
        private Timer timer = null;

        public override void Run()
        {
            Trace.WriteLine("WorkerRole entry point called", "Information");

            Trace.WriteLine("WorkerRole entry point called", "Information");

            string strTimeDuration = string.Empty;
            try
            {
                // Duration is read as hours:minutes:seconds, so "0:5:30" gives a period of five
                // minutes thirty seconds, with the first run at once because the due time is zero.
                strTimeDuration = RoleEnvironment.GetConfigurationSettingValue("Duration");
                strTimeDuration = strTimeDuration.Trim();
                if (strTimeDuration != null && strTimeDuration.Length > 0)
                {
                    string[] strTimeDurations = strTimeDuration.Split(new char[] { ':' });
                    // Fewer than three parts or a non-numeric part throws here, which lands in the
                    // catch below.
                    TimeSpan timeSpan = new TimeSpan(Convert.ToInt32(strTimeDurations[0]), Convert.ToInt32(strTimeDurations[1]), Convert.ToInt32(strTimeDurations[2]));
                    timer = new System.Threading.Timer(Execute, null, TimeSpan.Zero, timeSpan);
                }
                else
                {
                    Execute(null);
                }
            }
            catch (Exception ex)
            {
                // Any failure reading or parsing Duration falls back to one synchronous run of the
                // script.
                Execute(null);
                Trace.WriteLine(ex.Message, "Error");
            }


           
            Trace.WriteLine("Working", "Information");
            // Returning from Run ends the role instance, so this loop keeps it alive and traces a
            // heartbeat every ten seconds.
            while (true)
            {
                Thread.Sleep(10000);
                Trace.WriteLine("Working", "Information");
            }
        }

        public override bool OnStart()
        {
            bool useHostedCore = false;
            DiagnosticMonitorConfiguration config = DiagnosticMonitor.GetDefaultInitialConfiguration();
            var approot = Environment.GetEnvironmentVariable("RoleRoot") + @"\approot";
            var configroot = RoleEnvironment.GetLocalResource("Config").RootPath;

            // Raises the number of concurrent outgoing HTTP connections allowed per host to 12.
            ServicePointManager.DefaultConnectionLimit = 12;

            DiagnosticMonitor.Start("DiagnosticsConnectionString");

            // For information about handling configuration changes
            // see the MSDN topic at http://go.microsoft.com/fwlink/?LinkId=166357.
            RoleEnvironment.Changing += CSWRoleEnvironmentChanging;

            try
            {
                // A missing or non-boolean setting, or a failing PHP setup, throws, and the catch
                // turns hosting off, so the role still runs the script.
                useHostedCore = Convert.ToBoolean(RoleEnvironment.GetConfigurationSettingValue("UseHostedCore"));
                if (useHostedCore)
                {
                    SetupPHPRuntime(approot);

                    // XPath query that collects Application event log entries whose provider is
                    // HostableWebCore.
                    config.WindowsEventLog.DataSources.Add("Application!*[System[Provider[@Name='HostableWebCore']]]");

                    DirectoryConfiguration logDirectory = new DirectoryConfiguration();
                    // The PHP logs folder is uploaded to the blob container named by this setting.
                    logDirectory.Container = RoleEnvironment.GetConfigurationSettingValue("PHPLogsContainerName");
                    logDirectory.Path = approot + @"\php\logs";
                    config.Directories.DataSources.Add(logDirectory);

                    // Directory contents and trace logs are both transferred every 30 seconds, and
                    // the Verbose filter lets messages of every level through.
                    TimeSpan transferPeriod = TimeSpan.FromSeconds(30.0);
                    config.Directories.ScheduledTransferPeriod = transferPeriod;
                    config.Logs.ScheduledTransferPeriod = transferPeriod;
                    config.Logs.ScheduledTransferLogLevelFilter = LogLevel.Verbose;
                }
            }
            catch { useHostedCore = false; }

            // Without hosting, OnStart returns here, so no config files, server, storage setting
            // publisher or Stopping handler are set up; Run still executes the script.
            if (!useHostedCore)
            {
                return base.OnStart();
            }

            diagnosticMonitor = DiagnosticMonitor.Start("DiagnosticsConnectionString", config);
            RoleEnvironment.Changing += RoleEnvironmentChanging;

            // Calculate dynamic parameters for configuring IIS via applicationhost.config.
            // Then write out the final configuration based on templates in approot
            // and the runtime directory.
            NameValueCollection parameters = new NameValueCollection();
            var diagroot = RoleEnvironment.GetLocalResource("DiagnosticStore").RootPath;
            // Each key fills the matching "{key}" placeholder in the templates, so a key and its
            // placeholder must be spelled the same.
            parameters["LogFilesDirectory"] = Path.Combine(diagroot, "LogFiles");
            parameters["FailedReqLogFilesDirectory"] = Path.Combine(diagroot, "FailedReqLogFiles");
            parameters["iisCompressionCacheDirectory"] = RoleEnvironment.GetLocalResource("iisCompressionCache").RootPath;
            parameters["approot"] = approot;
            var inEndpoint = RoleEnvironment.CurrentRoleInstance.InstanceEndpoints["HttpIn"].IPEndpoint;
            parameters["address"] = inEndpoint.Address.ToString();
            parameters["port"] = inEndpoint.Port.ToString();
            parameters["aspNetTempDirectory"] = RoleEnvironment.GetLocalResource("aspNetTemp").RootPath;
            // A fresh GUID in braces on each start gives the pool a new name every time the
            // instance starts.
            parameters["applicationPoolName"] = "{" + Guid.NewGuid().ToString() + "}";
            parameters["machineKeyElement"] = RoleEnvironment.GetConfigurationSettingValue("machineKeyElement");
            // The templates in approot are only read; the substituted copies go to the Config
            // resource, so a restart starts again from the unchanged templates.
            WorkerConfig.WriteConfigFile(parameters, Path.Combine(approot, "applicationHost.config"), Path.Combine(configroot, "applicationHost.config"));
            WorkerConfig.WriteConfigFile(parameters, Path.Combine(approot, "web.config"), Path.Combine(configroot, "web.config"));
            // Start HWC.
            if (useHostedCore)
            {
                // The server is given the generated files, so both WriteConfigFile calls must come
                // before it.
                this.hwcServer = new HWCServer(
                    Path.Combine(configroot, "applicationHost.config"),
                    Path.Combine(configroot, "web.config"));
                this.hwcServer.Start();
            }

            // Forward config callback to settings
            CloudStorageAccount.SetConfigurationSettingPublisher((configName, configSetter) =>
            {
                // Hands the current value to the storage client; the handler below then watches
                // for later changes of the same setting, and each call of the publisher adds one
                // more such handler.
                configSetter(RoleEnvironment.GetConfigurationSettingValue(configName));

                RoleEnvironment.Changed += (sender, arg) =>
                    {
                        // A recycle is requested only when this setting is among the changes and
                        // the setter reports that it could not apply the new value.
                        if (arg.Changes.OfType<RoleEnvironmentConfigurationSettingChange>().Any(change => (change.ConfigurationSettingName == configName)) && !configSetter(RoleEnvironment.GetConfigurationSettingValue(configName)))
                        {
                            RoleEnvironment.RequestRecycle();
                        }
                    };
            });

            ThisInstance = RoleEnvironment.CurrentRoleInstance;

            RoleEnvironment.Stopping += RoleEnvironment_Stopping;
            return base.OnStart();
        }

        void SetupPHPRuntime(string approot)
        {
            // CreateDirectory does nothing when the folder already exists, so repeated starts are
            // harmless.
            Directory.CreateDirectory(approot + @"\php\sessions");
            Directory.CreateDirectory(approot + @"\php\logs");

            // Replace session.save_path in php.ini with actual sessions directory (needs full path).
            NameValueCollection parameters = new NameValueCollection();
            parameters["approot"] = approot;
            // php.ini is the template with {approot} placeholders; the substituted result is
            // written beside it as phpNew.ini.
            WorkerConfig.WriteConfigFile(parameters, approot + @"\php\php.ini", approot + @"\php\phpNew.ini");
        }

        public override void OnStop()
        {
            if (this.diagnosticMonitor != null)
                this.diagnosticMonitor.Shutdown();
            if (this.hwcServer != null)
                this.hwcServer.Stop();
            base.OnStop();
        }

        /// <summary>
        /// Event handler for RoleEnvironment.Changing event.
        /// </summary>
        private void RoleEnvironmentChanging(object sender, RoleEnvironmentChangingEventArgs e)
        {
            // Cancelling a Changing event makes the instance restart to take up the new settings;
            // changes that touch no setting are let through.
            if (e.Changes.Any(change => change is RoleEnvironmentConfigurationSettingChange))
            {
                e.Cancel = true;
            }
        }

        void RoleEnvironment_Stopping(object sender, RoleEnvironmentStoppingEventArgs e)
        {
            Trace.TraceWarning("workerrole shutdown happened");
        }

        void Execute(object obj)
        {
            // Runs share the output buffers, so a timer run that comes during another is skipped.
            if (!Monitor.TryEnter(output))
                return;
            try
            {
                string retStr = ExecutePHP();
                Trace.WriteLine(retStr);
            }
            finally
            {
                // Released in finally so an exception from ExecutePHP cannot leave the lock held.
                Monitor.Exit(output);
            }
        }

        string ExecutePHP()
        {
            try
            {
                using Process p = new Process();
                string roleRoot = Environment.GetEnvironmentVariable("RoleRoot");
                // The script path comes from StartupScript relative to approot, so "run.php"
                // becomes RoleRoot\approot\run.php and is passed as the single argument.
                ProcessStartInfo pStartInfo = new ProcessStartInfo(roleRoot + @"\approot\php\php.exe", roleRoot + @"\approot\" + RoleEnvironment.GetConfigurationSettingValue("StartupScript"));
                pStartInfo.RedirectStandardOutput = true;
                pStartInfo.RedirectStandardError = true;
                // Redirecting the streams needs UseShellExecute off.
                pStartInfo.UseShellExecute = false;
                pStartInfo.CreateNoWindow = true;
                p.StartInfo = pStartInfo;
                p.OutputDataReceived += new DataReceivedEventHandler(p_OutputDataReceived);
                p.ErrorDataReceived += new DataReceivedEventHandler(p_ErrorDataReceived);
                p.Start();


                // Start async capturing
                p.BeginOutputReadLine();
                // Both streams are read line by line into the handlers below; the parameterless
                // WaitForExit that follows also waits for these redirected streams to end, so the
                // buffers are complete afterwards.
                p.BeginErrorReadLine();

                //Wait for completion
                p.WaitForExit();

                // Trace and clear what the script wrote to its error stream.
                Trace.Write(error.ToString());
                // Cleared before the exit code is checked, so the error text of a failed run is
                // not traced again on the next one.
                error.GetStringBuilder().Clear();

                // A nonzero exit goes to the catch, which returns null; the output buffer is not
                // emptied on that path, so its lines come back with the next successful run.
                if (p.ExitCode != 0)
                {
                    throw new Exception("PHP has failed");
                }

                StringBuilder stringBuilder = output.GetStringBuilder();
                string ret = stringBuilder.ToString();

                // Empties the buffer in place so the next run starts with no text.
                stringBuilder.Remove(0, stringBuilder.Length);

                return ret;
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.Message, "Error");
                // Execute passes this null straight to Trace.WriteLine.
                return null;
            }

        }

       
        void p_ErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            // Data is null when the stream ends; that marker is skipped, and every other line is
            // stored with an "Error: " prefix.
            if (e.Data != null)
                error.WriteLine("Error: " + e.Data);
        }

        void p_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (e.Data != null)
                output.WriteLine( e.Data);
        }

        /// <summary>
        /// Event handler for RoleEnvironment.Changing event.
        /// </summary>
        private void CSWRoleEnvironmentChanging(object sender, RoleEnvironmentChangingEventArgs e)
        {
            // Registered before UseHostedCore is read, so setting changes restart the instance
            // whether or not hosting is on.
            if (e.Changes.Any(change => change is RoleEnvironmentConfigurationSettingChange))
            {
                e.Cancel = true;
            }
        }

     
    }
}
