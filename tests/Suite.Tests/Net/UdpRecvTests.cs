using System;
using System.IO;
using TorveNix;
using Xunit;

namespace Suite.Tests.Net
{
	/// <summary>UDP command channel: B sends to the port A publishes in its ports file.</summary>
	public class UdpRecvTests
	{
		[Fact]
		public void Command_round_trip_between_two_UdpRecv()
		{
			string dir = Path.Combine(Path.GetTempPath(), "udp_" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			var a = new KjUdp.UdpRecv("A", 19600, 50, null);
			var b = new KjUdp.UdpRecv("B", 19700, 50, null);
			Assert.StartsWith("OK", a.portInfoFile_Create(dir));
			int port = KjUdp.UdpRecv.portInfoFile_Read(dir, "A");
			Assert.Equal(a.LocalPort, port);
			Assert.True(b.putMessage("TEST_COMMAND+++1+++", 3, "127.0.0.1", port));
			Assert.True(b.sendMan(4) > 0);
			Assert.Equal(1, a.recvAndDecode());
			StringUtil got = a.getMessage(true, true);
			Assert.Equal("TEST_COMMAND+++1+++", got.getString(2));
			Assert.Equal(b.LocalPort, got.getAsInteger(4, -1));
			Assert.Equal(1, b.recvAndDecode());	// A's automatic reply
			Assert.Equal("REPLY", b.getMessage(true, true).getString(2));
			a.close("test"); b.close("test");
		}
	}
}
