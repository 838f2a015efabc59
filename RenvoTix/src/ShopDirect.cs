using System;

namespace RenvoTix
{
	/// <summary>
	/// The maker's own web site (LORROFEN): lists and macros from there are updated only for
	/// registered users (Update_*).
	/// </summary>
	public static class ShopDirect
	{
		public static bool isOfficialWebsite(string url)
		{
			Uri u;
			if (!Uri.TryCreate(url, UriKind.Absolute, out u)) return false;
			return u.Host.IndexOf("lorrofen", StringComparison.OrdinalIgnoreCase) >= 0;
		}
	}
}
