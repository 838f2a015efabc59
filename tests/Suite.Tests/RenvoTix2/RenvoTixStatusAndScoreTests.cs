using System;
using System.IO;
using RenvoTix;
using TorveNix;
using Xunit;
using Suite.Tests.RenvoTix;

namespace Suite.Tests.RenvoTix2
{
	/// <summary>Jobs D27 and H59: what a failed GT request answers, and a score from good mails alone.</summary>
	[Collection("RenvoTix")]
	public class RenvoTixStatusAndScoreTests
	{
		readonly RenvoTixHost _h;
		public RenvoTixStatusAndScoreTests(RenvoTixHost h) { _h = h; }

		/// <summary>Job D27: with good mails learned and no spam yet, a mail of those words scores as good, not the neutral 0.5.</summary>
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
