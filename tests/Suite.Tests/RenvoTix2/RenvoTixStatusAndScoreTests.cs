using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using RenvoTix;
using TorveNix;
using Xunit;
using Suite.Tests.RenvoTix;

namespace Suite.Tests.RenvoTix2
{
	/// <summary>What a failed GT request answers, and a score from good mails alone.</summary>
	[Collection("RenvoTix")]
	public class RenvoTixStatusAndScoreTests
	{
		readonly RenvoTixHost _h;
		public RenvoTixStatusAndScoreTests(RenvoTixHost h) { _h = h; }

		static string StatusLine(int port, string request)
		{
			using (TcpClient c = new TcpClient("127.0.0.1", port)) {
				NetworkStream s = c.GetStream();
				byte[] b = Encoding.ASCII.GetBytes(request);
				s.Write(b, 0, b.Length);
				s.ReadTimeout = 20000;
				return new StreamReader(s, Encoding.ASCII).ReadLine();
			}
		}

		/// <summary>The GT file server answers a missing page 404 and a refused folder 403, not 200.</summary>
		[Fact]
		public void Gt_server_answers_missing_404_and_refused_403()
		{
			string root = Path.Combine(_h.Home, "gtServer");
			Directory.CreateDirectory(Path.Combine(root, "public"));
			Directory.CreateDirectory(Path.Combine(root, "locked"));
			File.WriteAllText(Path.Combine(root, "public", "index.html"), "<html>public top</html>");
			File.WriteAllText(Path.Combine(root, "locked", "index.html"), "<html>locked</html>");
			File.WriteAllText(Path.Combine(root, "locked", "allow.info"), "key: lockkey\r\nuser: hana\r\n");
			int port = RenvoTixHost.FreeUdpPort();
			GtServer gt = new GtServer(port, _h.Form);
			try {
				Assert.Equal("HTTP/1.1 200 OK", StatusLine(port, "GET /public/ HTTP/1.0\r\nHost: localhost\r\n\r\n"));
				Assert.Equal("HTTP/1.1 404 Not Found", StatusLine(port, "GET /nowhere/none.txt HTTP/1.0\r\nHost: localhost\r\n\r\n"));
				Assert.Equal("HTTP/1.1 403 Forbidden", StatusLine(port, "GET /locked/ HTTP/1.0\r\nHost: localhost\r\nFrom: 00\r\n\r\n"));
			}
			finally { gt.Close(); }
		}

		/// <summary>With good mails learned and no spam yet, a mail of those words scores as good, not the neutral 0.5.</summary>
		[Fact]
		public void Words_learned_from_good_mails_alone_score_low()
		{
			Form1 f = _h.Form;
			lock (f.Locker) { f.wordDB.Clear(); f.wordDB_nBad = f.wordDB_nGood = 0; }
			string[] good = { "meeting agenda for the project review", "project review and meeting agenda", "agenda of the project meeting review" };
			foreach (string s in good) { new ElvaTo_wordSplit(f, s, ElvaTo_wordSplit.culcMode.Ok).feedBack(f.wordDB); f.wordDB_nGood++; }
			StringUtil inf;
			Assert.True(new ElvaTo_wordSplit(f, "project meeting agenda review", ElvaTo_wordSplit.culcMode.None).culculate(f, out inf) < 0.5);
		}
	}
}
