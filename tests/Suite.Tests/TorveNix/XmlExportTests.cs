using System.Xml;
using TorveNix;
using Xunit;

namespace Suite.Tests.TorveNix
{
    public class XmlExportTests
    {
        [Fact]
        public void AppendedNodeKeepsTheOriginalText()
        {
            var nc = new NodeCreator("list", "rec");
            nc.append_EC("t", "Q&A <1> &lt;");
            var doc = new XmlDocument();
            doc.LoadXml("<list/>");
            Assert.Equal(0, nc.appendMyNodeInto(doc, false));
            Assert.Equal("Q&A <1> &lt;", doc.DocumentElement["rec"]["t"].InnerText);
        }
    }
}
