/*
 * Link: the desktop shortcut that setup.createShortcut adds or removes. Under Mono on Linux it is
 * a freedesktop launcher (<name>.desktop); on Windows an Internet-shortcut style <name>.url file
 * pointing at the executable.
 */
using System;
using System.IO;

namespace twitteryGirls
{
	public static class Link
	{
		public static void Update(Environment.SpecialFolder folder, string exePath, string name, bool install)
		{
			string dir = Environment.GetFolderPath(folder);
			if (string.IsNullOrEmpty(dir)) dir = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
			bool unix = Environment.OSVersion.Platform == PlatformID.Unix;
			string file = Path.Combine(dir, name + (unix ? ".desktop" : ".url"));
			if (!install) {
				if (File.Exists(file)) File.Delete(file);
				return;
			}
			Directory.CreateDirectory(dir);
			if (unix)
				File.WriteAllText(file, "[Desktop Entry]\nType=Application\nName=" + name + "\nExec=env MONO_IOMAP=all mono \"" + exePath + "\"\n");
			else
				File.WriteAllText(file, "[InternetShortcut]\r\nURL=file:///" + exePath.Replace('\\', '/') + "\r\n");
		}
	}
}
