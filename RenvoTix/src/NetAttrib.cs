using RalleNex;

namespace RenvoTix
{
	/// <summary>
	/// Values of NetInfo.Attrib for the black and allow lists (those of RalleNex.IpRangeDB).
	/// </summary>
	public static class NetAttrib
	{
		public const int Allow = IpRangeDB.ATTRIB_ALLOWED;
		public const int BlackList = IpRangeDB.ATTRIB_BLACK;
	}
}
