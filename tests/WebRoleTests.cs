/*
 * Checks WebRole's OnStart and its reaction to a changed setting against the RoleEnvironment and
 * DiagnosticMonitor stubs. Deploy hands in fresh settings through Initialize and builds a role.
 * The tests then read the console and trace text that Output captures, or the value that
 * ApplyConfiguration returns.
 */
using System.Collections.Generic;
using System.Net;
using Microsoft.WindowsAzure.ServiceRuntime;
using Xunit;

namespace Tests
{
    public class WebRoleTests
    {
        private static Dictionary<string, string> Settings(string period, string logLevel) => new Dictionary<string, string>
        {
            { "DiagnosticsConnectionString", "UseDevelopmentStorage=true" },
            { "ScheduledTransferPeriodInSeconds", period },
            { "LogLevel", logLevel },
        };

        private static WebRole.WebRole Deploy(string period, string logLevel)
        {
            RoleEnvironment.Initialize(Settings(period, logLevel), new Dictionary<string, string>(), new Dictionary<string, IPEndPoint>());
            return new WebRole.WebRole();
        }

        /// <summary>
        /// A period of 90 seconds prints as 00:01:30. The test expects the lowercase name warning
        /// to print Undefined, so the level name is expected to match with its case.
        /// </summary>
        [Theory]
        [InlineData("Warning", "logs every 00:01:30 at Warning")]
        [InlineData("warning", "logs every 00:01:30 at Undefined")]
        public void OnStartStartsDiagnosticsWithThePeriodAndAMatchingLogLevel(string logLevel, string expected)
        {
            using (var output = new Output())
            {
                Assert.True(Deploy("90", logLevel).OnStart());
                Assert.Contains("Diagnostics monitor started on UseDevelopmentStorage=true: " + expected, output.ToString());
                Assert.Contains("Diagnostics Started", output.ToString());
            }
        }

        /// <summary>
        /// With an empty period the trace check is an empty string, which any output passes. The
        /// nonnumeric period soon must trace Unable to start Diagnostics. In both cases OnStart
        /// must still return true.
        /// </summary>
        [Theory]
        [InlineData("", "")]
        [InlineData("soon", "Unable to start Diagnostics")]
        public void OnStartWithoutANumericPeriodStartsTheRoleWithoutDiagnostics(string period, string trace)
        {
            using (var output = new Output())
            {
                Assert.True(Deploy(period, "Warning").OnStart());
                Assert.DoesNotContain("Diagnostics monitor started", output.ToString());
                Assert.Contains(trace, output.ToString());
            }
        }

        [Fact]
        public void AChangedSettingRecyclesTheInstance()
        {
            Deploy("90", "Warning").OnStart();
            // Only LogLevel changes, from Warning to Error, and the test expects
            // ApplyConfiguration to report that the instance must be recycled.
            Assert.True(RoleEnvironment.ApplyConfiguration(Settings("90", "Error")));
        }
    }
}
