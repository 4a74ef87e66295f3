/*
 * Tests WorkerRole against the ServiceRuntime stub, deployed as the role host would deploy it.
 * xUnit builds a new instance of the class for each test, so each test gets its own roleRoot, and
 * Dispose deletes that folder afterwards. Deploy copies the test build output into approot,
 * creates the local storage folders, and sets RoleRoot and the settings. Each test then drives
 * OnStart, Run on a background thread, or OnStop, and checks the captured trace or the files
 * written under the role root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using bellatra.HostedWebCore;
using Microsoft.WindowsAzure.ServiceRuntime;
using Xunit;

namespace Tests
{
    public class WorkerRoleTests : IDisposable
    {
        private const string ScriptLine = "PHP worker role script ran at";

        private readonly string roleRoot = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        private string Config => Path.Combine(roleRoot, "Config");

        /// <summary>
        /// Deploys the worker role's build output as the role host does: approot, local storage,
        /// RoleRoot and the settings.
        /// </summary>
        private WorkerRole.WorkerRole Deploy(params string[] settings)
        {
            // The files keep their paths below this folder when they are copied into approot.
            string output = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/');
            foreach (string file in Directory.GetFiles(output, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(roleRoot, "approot") + file.Substring(output.Length);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            // Each of the four local resources is a folder under roleRoot, and Config is the
            // folder the generated configuration files are read from.
            var resources = new[] { "Config", "DiagnosticStore", "iisCompressionCache", "aspNetTemp" }.ToDictionary(name => name, name => Directory.CreateDirectory(Path.Combine(roleRoot, name)).FullName);
            // The arguments come as name and value pairs that add to or replace these defaults.
            // For example, Deploy("Duration", "0:0:1", "StartupScript", "slow.php") adds Duration
            // and replaces startup.php. An odd count throws at settings[i + 1].
            var values = new Dictionary<string, string> { { "DiagnosticsConnectionString", "UseDevelopmentStorage=true" }, { "StartupScript", "startup.php" } };
            for (int i = 0; i < settings.Length; i += 2)
            {
                values[settings[i]] = settings[i + 1];
            }
            // RoleRoot is set before Initialize, as the role host does.
            Environment.SetEnvironmentVariable("RoleRoot", roleRoot);
            RoleEnvironment.Initialize(values, resources, new Dictionary<string, IPEndPoint> { { "HttpIn", new IPEndPoint(IPAddress.Loopback, 8081) } });
            return new WorkerRole.WorkerRole();
        }

        public void Dispose()
        {
            Directory.Delete(roleRoot, true);
        }

        /// <summary>
        /// Run does not return on its own, so it gets a background thread that does not keep the
        /// test process alive.
        /// </summary>
        private static void StartRun(WorkerRole.WorkerRole role)
        {
            new Thread(role.Run) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Each Duration form, including an empty one, must still lead to the script's line being
        /// traced within Output's 20 second wait.
        /// </summary>
        [Theory]
        [InlineData("1:0:0")]
        [InlineData("")]
        [InlineData("30")]
        public void RunExecutesTheStartupScriptAndTracesItsOutput(string duration)
        {
            using (var output = new Output())
            {
                StartRun(Deploy("Duration", duration));
                Assert.True(output.WaitFor(ScriptLine));
            }
        }

        [Fact]
        public void AScriptThatExitsNonZeroTracesThatPHPHasFailed()
        {
            var role = Deploy("Duration", "", "StartupScript", "fail.php");
            // The script writes oops to standard error and exits with code 3. The test expects the
            // failure to be traced along with the error text prefixed by Error.
            File.WriteAllText(Path.Combine(roleRoot, "approot", "fail.php"), "<?php fwrite(STDERR, 'oops'); exit(3);");
            using (var output = new Output())
            {
                StartRun(role);
                Assert.True(output.WaitFor("PHP has failed"));
                Assert.Contains("Error: oops", output.ToString());
            }
        }

        [Fact]
        public void ARunThatOutlastsTheIntervalIsTracedWhole()
        {
            // The interval is one second but the script sleeps for two. The check on start
            // followed by start fails if a second run's start is traced between this run's start
            // and end.
            var role = Deploy("Duration", "0:0:1", "StartupScript", "slow.php");
            File.WriteAllText(Path.Combine(roleRoot, "approot", "slow.php"), @"<?php echo ""start\n""; sleep(2); echo ""end\n"";");
            using (var output = new Output())
            {
                StartRun(role);
                Assert.True(output.WaitFor("end"));
                Assert.DoesNotMatch(@"start\s+start", output.ToString());
            }
            ((IDisposable)typeof(WorkerRole.WorkerRole).GetField("timer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(role)).Dispose();
        }

        [Fact]
        public void OnStartWithHostedCoreFillsTheConfigurationAndRunsHostableWebCoreUntilOnStop()
        {
            // These settings turn hosted core on and give the PHP logs container and the
            // machineKey element that the generated files must contain.
            var role = Deploy("UseHostedCore", "true", "PHPLogsContainerName", "phplogs", "machineKeyElement", "<machineKey validation=\"SHA1\" />");
            using (var output = new Output())
            {
                Assert.True(role.OnStart());
                // This is the directory data source that the Diagnostics stub prints, with a 30
                // second transfer period.
                Assert.Contains(@"php\logs to container phplogs every 00:00:30", output.ToString());
            }
            string appHost = Path.Combine(Config, "applicationHost.config"), webConfig = Path.Combine(Config, "web.config");
            foreach (string file in new[] { appHost, webConfig, Path.Combine(roleRoot, "approot", "php", "phpNew.ini") })
            {
                // No placeholder of the form {word} may be left in the two generated configuration
                // files or in phpNew.ini.
                Assert.DoesNotMatch(@"\{[A-Za-z]+\}", File.ReadAllText(file));
            }
            Assert.Contains("127.0.0.1:8081", File.ReadAllText(appHost));
            Assert.Contains("<machineKey validation=\"SHA1\" />", File.ReadAllText(webConfig));
            // While the role's core is active, the test expects a second activation to fail. After
            // OnStop, it expects shutdown to fail, since nothing is left active.
            Assert.ThrowsAny<Exception>(() => new HWCServer(appHost, webConfig).Start());
            role.OnStop();
            Assert.ThrowsAny<Exception>(() => new HWCServer(appHost, webConfig).Stop());
        }

        [Theory]
        [InlineData(null)]
        [InlineData("false")]
        [InlineData("true")]
        public void OnStartWithoutHostedCoreOrItsSettingsStartsWithoutHostingAndRecyclesOnAChangedSetting(string useHostedCore)
        {
            // Null leaves UseHostedCore out of the settings entirely.
            var role = useHostedCore == null ? Deploy() : Deploy("UseHostedCore", useHostedCore);
            Assert.True(role.OnStart());
            Assert.False(File.Exists(Path.Combine(Config, "applicationHost.config")));
            // The new settings drop UseHostedCore and change StartupScript, and the test expects a
            // recycle in each case.
            Assert.True(RoleEnvironment.ApplyConfiguration(new Dictionary<string, string> { { "DiagnosticsConnectionString", "UseDevelopmentStorage=true" }, { "StartupScript", "other.php" } }));
        }
    }
}
