using System.Collections.Specialized;
using System.IO;
using bellatra.HostedWebCore;
using Xunit;

namespace Tests
{
    public class WorkerConfigTests
    {
        private static readonly NameValueCollection Parameters = new NameValueCollection { { "address", "127.0.0.1" }, { "port", "80" } };

        [Fact]
        public void SubstituteParametersReplacesEveryKnownPlaceholderAndKeepsTheOthers()
        {
            // {port} appears twice and both are filled, while {approot} has no parameter and stays
            // as written.
            Assert.Equal("127.0.0.1:80 80 {approot}", WorkerConfig.SubstituteParameters(Parameters, "{address}:{port} {port} {approot}"));
        }

        [Fact]
        public void WriteConfigFileOverwritesTheOutputWithTheFilledTemplate()
        {
            string template = Path.GetTempFileName();
            string config = Path.GetTempFileName();
            File.WriteAllText(template, "<binding bindingInformation=\"{address}:{port}:\" />");
            // The output file starts longer than the filled template, so the equality check fails
            // unless the old text is fully replaced rather than partly overwritten.
            File.WriteAllText(config, "an older and longer configuration");
            WorkerConfig.WriteConfigFile(Parameters, template, config);
            Assert.Equal("<binding bindingInformation=\"127.0.0.1:80:\" />", File.ReadAllText(config));
        }
    }
}
