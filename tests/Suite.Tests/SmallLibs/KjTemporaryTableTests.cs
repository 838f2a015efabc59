using System.Threading;
using KjTemporaryTableNs;
using Xunit;

namespace Suite.Tests.SmallLibs
{
    public class KjTemporaryTableTests
    {
        [Fact]
        public void ValuesLiveUntilTheirLifetimeEnds()
        {
            var tt = new KjTemporaryTable();
            Assert.True(tt.set("short", "a,b", 300));
            Assert.True(tt.set("forever", "x", 0));
            Assert.True(tt.set("over", "old", 0));
            Assert.True(tt.set("over", "new", 0));
            Assert.False(tt.set(null, "x", 0));

            Assert.Equal("a,b", tt.get("short"));
            Assert.Equal("new", tt.get("over"));
            Assert.Null(tt.get("unknown"));

            Thread.Sleep(600);
            Assert.Null(tt.get("short"));
            Assert.Equal("x", tt.get("forever"));
        }
    }
}
