using SecBase;

namespace SecShare
{
	/// <summary>
	/// Reads the 5-byte record header: content type, major, minor, big-endian length.
	/// </summary>
	public class TLSPlaintext
	{
		public static ContentType get_contentType(byte[] bytes, int offset)
		{
			return (ContentType)bytes[offset];
		}

		public static ProtocolVersion get_protVersion(byte[] bytes, int offset)
		{
			return new ProtocolVersion(bytes[offset + 1], bytes[offset + 2]);
		}

		public static int getLength(byte[] bytes, int offset)
		{
			return bytes[offset + 3] * 256 + bytes[offset + 4];
		}
	} /* class TLSPlaintext */

	public enum DataType
	{
		ApplicationData,
		HandshakeData
	} // enum DataType

	/// <summary>
	/// Options of a secure socket. RECEIVE_W_FINISHED: no empty application record is sent
	/// after the client's Finished.
	/// </summary>
	[System.Flags]
	public enum SocketFlags
	{
		None = 0,
		RECEIVE_W_FINISHED = 1
	} // enum SocketFlags

} /* namespace SecShare */
