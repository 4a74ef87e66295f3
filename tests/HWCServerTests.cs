using System;
using System.IO;
using bellatra.HostedWebCore;
using Xunit;

namespace Tests
{
    public class HWCServerTests
    {
        [Fact]
        public void StartOnTwoFilesThatExistThenStopSucceeds()
        {
            var server = new HWCServer(Path.GetTempFileName(), Path.GetTempFileName());
            server.Start();
            server.Stop();
        }

        [Fact]
        public void StartWithAMissingFileThrows()
        {
            var server = new HWCServer(Path.GetTempFileName(), Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));
            Assert.ThrowsAny<Exception>(() => server.Start());
        }
    }
}
