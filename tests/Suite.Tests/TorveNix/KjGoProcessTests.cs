using TorveNix;
using Xunit;

namespace Suite.Tests.TorveNix
{
    public class KjGoProcessTests
    {
        [Fact]
        public void RunReturnsTheOutputOrAnNgReason()
        {
            Assert.Equal("soa serial\n", KjGoProcess.Run2("/bin/echo", "soa serial", true, null, 5000).Replace("\r", ""));
            Assert.StartsWith(KjString.NG_PREFIX, KjGoProcess.Run2("/bin/sleep", "5", true, null, 300));
            Assert.StartsWith(KjString.NG_PREFIX, KjGoProcess.Run2("/no/such/program", "", true, null, 300));
            Assert.Equal("OK:", KjGoProcess.Run2("/bin/true", "", false, "/tmp", -999));
        }
    }
}
