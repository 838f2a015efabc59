namespace RenvoTix
{
	public class EnumMailViewApp
	{
		/// <summary>
		/// Link kinds collected from a page ("f3.antiLink.collectFlags"): the bits beside the image
		/// (0x01-0x10) and movie (0x100-0x800) bits of ElvaTo_antiLinkThread, so the default 255
		/// collects them all.
		/// </summary>
		public enum CollectFlags
		{
			cgiHtml = 0x20,
			phpHtml = 0x40,
			htmlHtml = 0x80,
		}
	}
}
