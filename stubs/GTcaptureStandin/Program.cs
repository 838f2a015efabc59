/*
 * Stand-in for GTcapture, the USB-camera program (a device; not in the tree) that RenvoTix asks
 * for pictures over the UDP command channel (RenvoTix_udp: wakeup, capture, quit).
 * Usage: GTcaptureStandin <port> <picture folder> [<RenvoTix port>]
 * "wakeup+++x+++" is answered "@wakeup"; "capture+++reqId+++devId+++macro+++" draws a picture
 * (the time and device number on a plain background) into the folder as <reqId>.png and answers
 * "@capture+++reqId+++devId+++<picture>+++<macro>+++" (RenvoTix runs the macro when it exists);
 * "quit+++x+++" ends it.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using KjUdp;
using TorveNix;

namespace GTcaptureStandin
{
	static class Program
	{
		static int Main(string[] args)
		{
			int port = int.Parse(args[0]);
			string dir = args[1];
			int viewPort = args.Length > 2 ? int.Parse(args[2]) : 9100;
			Directory.CreateDirectory(dir);
			UdpRecv udp = new UdpRecv("CAPT", port, 1, null);
			bool quit = false;
			new Thread(() => { while (!quit && udp.recvAndDecode() >= 0) { } }) { IsBackground = true }.Start();
			Console.WriteLine("GTcapture stand-in on 127.0.0.1:" + port);
			while (!quit) {
				udp.sendMan(4);
				Thread.Sleep(100);
				StringUtil m = udp.getMessage(true, true);
				string msg = m == null ? null : m.getString(2);
				if (msg == null) continue;
				string[] a = msg.Split(new[] { "+++" }, StringSplitOptions.None);
				if (a[0] == "wakeup") udp.putMessage("@wakeup+++GTcapture+++", 3, "127.0.0.1", viewPort);
				else if (a[0] == "quit") quit = true;
				else if (a[0] == "capture" && a.Length > 3) {
					string pic = Path.Combine(dir, a[1] + ".png");
					using (Bitmap b = new Bitmap(320, 240))
					using (Graphics g = Graphics.FromImage(b)) {
						g.Clear(Color.SteelBlue);
						g.DrawString("dev " + a[2] + "  " + DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"), SystemFonts.DefaultFont, Brushes.White, 10, 110);
						b.Save(pic, ImageFormat.Png);
					}
					udp.putMessage("@capture+++" + a[1] + "+++" + a[2] + "+++" + pic + "+++" + a[3] + "+++", 4, "127.0.0.1", viewPort);
				}
			}
			udp.close("quit");
			return 0;
		}
	}
}
