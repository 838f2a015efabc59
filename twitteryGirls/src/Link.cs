/*
 * Link: the desktop shortcut that setup.createShortcut adds or removes. Under Mono on Linux it is
 * a freedesktop launcher (<name>.desktop): an .exe runs under mono, any other file (a help page) is
 * opened by the desktop's xdg-open, its path with '/'; on Windows an Internet-shortcut style
 * <name>.url file pointing at the file.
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
				File.WriteAllText(file, "[Desktop Entry]\nType=Application\nName=" + name + "\nExec=" + (exePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? "env MONO_IOMAP=all mono \"" + exePath : "xdg-open \"" + exePath.Replace('\\', '/')) + "\"\n");
			else
				File.WriteAllText(file, "[InternetShortcut]\r\nURL=file:///" + exePath.Replace('\\', '/') + "\r\n");
		}
	}
}
