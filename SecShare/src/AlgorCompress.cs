/*
 * Supports only the null compression method: Compress and Decompress hand back the input array
 * itself, and the static helpers map the wire byte 0 to and from
 * CipherFlags.NullCompressionMethod.
 */
using System.Net.Security;
using SecBase;

namespace SecShare
{
	public abstract class AlgorCompress
	{
		public AlgorCompress() { }

		public byte[] Compress(byte[] data)
		{
			return data;
		}

		public byte[] Decompress(byte[] data) { return data; }

		public static CipherFlags getAlgorCompress(byte[] algos, CipherFlags allowed)
		{
			// Scans the peer's offered methods for byte 0; an empty list, or one without 0, ends
			// in a HandshakeFailure SslException.
			for (int i = 0; i < algos.Length; ++i)
			{
				if (algos[i] == 0)
				{
					return CipherFlags.NullCompressionMethod;
				}
			}

			throw new SslException(ErrorEnum.HandshakeFailure,
				"No compression method matches " +
				"the available compression methods.");
		} // getAlgorCompress

		public static byte getAlgorithmByte(CipherFlags algorithm)
		{
			CipherFlags dummy = algorithm;
			switch (dummy)
			{
				case CipherFlags.NullCompressionMethod:
					return 0;
				default:
					return 0; // Default value is 'Null'.
			}
		} // getAlgorithmByte

		public static CipherFlags getAlgorCompressType(byte[] buffer, int offset)
		{
			CipherFlags result;
			// The result is always the null method, but indexing still throws when offset lies
			// outside the buffer.
			byte compr = buffer[offset];
			result = CipherFlags.NullCompressionMethod;
			return result;
		} // getAlgorCompressType

		public static byte[] getAlgorCompressBytes(CipherFlags algorithm)
		{
			byte[] result = new byte[1];
			return result;
		} // getAlgorCompressBytes

	} /* abstract class AlgorCompress */

} /* namespace SecShare */
