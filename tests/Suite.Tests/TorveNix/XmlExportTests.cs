using System.Data;
using System.IO;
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

        [Fact]
        public void FailedWriteLeavesAWellFormedFile()
        {
            var xdoc = new XmlDataDocument();
            xdoc.LoadXml("<list><rec>x</rec></list>");
            xdoc.DocumentElement.FirstChild.InnerText = "a\uD800b";
            using (var t = new TorveNixTestDir())
            {
                Assert.False(NodeCreator.writeXmlFile(t.Dir + "\\out.xml", xdoc, "list", "rec", "UTF-8"));
                new XmlDocument().Load(Path.Combine(t.Dir.Replace('\\', '/'), "out.xml"));
            }
        }

        [Fact]
        public void ExportedTableReadsBackWithItsText()
        {
            var ds = new DataSet("mailList");
            DataTable tb = ds.Tables.Add("mail");
            tb.Columns.Add("subject", typeof(string));
            tb.Rows.Add("Q&A <1>");
            using (var t = new TorveNixTestDir())
            {
                Assert.True(new KjDataSet(ds).writeXmlFile(0, t.Dir + "\\list.xml", "UTF-8"));
                var back = new DataSet();
                back.ReadXml(Path.Combine(t.Dir.Replace('\\', '/'), "list.xml"));
                Assert.Equal("Q&A <1>", back.Tables["mail"].Rows[0]["subject"]);
            }
        }
    }
}
