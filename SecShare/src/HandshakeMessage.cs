/*
 * Holds one handshake message as a type byte plus its body (the fragment), and writes it out with
 * a 4-byte header: the type, then the body length as 3 big-endian bytes. Offset-based read and
 * write helpers let handshake code parse or patch fields inside the body. The poke and copy
 * helpers swallow every exception, so a write out of range is silently dropped. The hello
 * accessors read fixed positions: version at 0–1, then for ServerHello the 4-byte time at 2–5, 28
 * random bytes at 6–33, the session-id length at 34, the id, then the cipher suite.
 */
using System;
using SecBase;

namespace SecShare
{
	public enum HSmessType : byte
	{
		HelloRequest = 0, // defined in rfc2246
		ClientHello = 1,
		ServerHello = 2,
		Certificate = 11,
		ServerKeyExchange = 12,
		CertificateRequest = 13,
		ServerHelloDone = 14,
		CertificateVerify = 15,
		ClientKeyExchange = 16,
		Finished = 20,
		// following values are for internal use
		ShuttingDown = 253,
		ChangeCipherSpec = 254,
		Nothing = 255,
		NoMessage = Nothing
	} // enum HSmessType

	public class HandshakeMessage
	{
		private HSmessType _type;
		private byte[] _fragment;

		public HandshakeMessage(HSmessType type, byte[] bytes)
		{
			_type = type;
			_fragment = bytes;
		} // constructor

		public HSmessType Type
		{
			get
			{
				return _type;
			}
			set
			{
				_type = value;
			}
		} // Type
		
		public byte[] Fragment
		{
			get
			{
				return _fragment;
			}
			set
			{
				_fragment = value;
			}
		} // Fragment

		public int FragmentLength
		{
			get
			{
				// A null fragment counts as length 0 here, while ToBytes would throw on it.
				if (_fragment == null) return 0;
				return _fragment.Length;
			}
		} // FragmentLength

		public void pokeFragment(int offset, byte poke)
		{
			try
			{
				_fragment[offset] = poke;
			}
			catch
			{
			}
		} // pokeFragment

		/// <summary>
		/// Returns a new copy of sz bytes starting at offset, or null when the range falls outside
		/// the fragment, sz is negative or the fragment is null.
		/// </summary>
		public byte[] extractFragment(int offset, int sz)
		{
			try
			{
				byte[] buf = new byte[sz];
				Array.Copy(_fragment, offset, buf, 0, sz);
				return buf;
			}
			catch
			{
			}
			return null;
		} // extractFragment

		public void copyIntoFragment(int offset, byte[] data, int offs, int sz)
		{
			try
			{
				Array.Copy(data, offs, _fragment, offset, sz);
			}
			catch
			{
			}
		} // copyIntoFragment

		public void copyIntoFragment(int offset, byte[] data)
		{
			try
			{
				Array.Copy(data, 0, _fragment, offset, data.Length);
			}
			catch
			{
			}
		} // copyIntoFragment

		public byte[] ToBytes()
		{
			// Example: a 300-byte body gives the header type, 0x00, 0x01, 0x2C, since 300 = 1*256
			// + 44.
			int sz = _fragment.Length;
			byte[] data = new byte[sz + 4];

			data[0] = (byte)_type;
			data[1] = (byte)(sz / 65536);
			data[2] = (byte)((sz % 65536) / 256);
			data[3] = (byte)(sz % 256); 
			Array.Copy(_fragment, 0, data, 4, sz); // copy body data
			return data;
		} // ToBytes

		public byte[] Header
		{
			get
			{
				byte[] data = new byte[4];

				data[0] = (byte)_type;
				// With a null fragment the three length bytes stay 0, so the header announces an
				// empty body.
				if (_fragment != null)
				{
					data[1] = (byte)(_fragment.Length / 65536);
					data[2] = (byte)((_fragment.Length % 65536) / 256);
					data[3] = (byte)(_fragment.Length % 256); 
				}
				return data;
			}
		} // Header

		/// <summary>
		/// Big-endian read with no bounds handling; an offset within 3 bytes of the end throws
		/// IndexOutOfRangeException.
		/// </summary>
		public int read_3byteInt(int offset)
		{
			int result = _fragment[offset] * 65536 + 
				_fragment[offset + 1] * 256 + 
				_fragment[offset + 2];

			return result;
		} // read_3byteInt

		public int read_2byteInt(int offset)
		{
			int result = _fragment[offset] * 256 + _fragment[offset + 1];

			return result;
		} // read_2byteInt

		public void set_2byteInt(int offset, int val)
		{
			// Stores val big-endian; for val in 0..65535, 0x1234 becomes 0x12 then 0x34.
			_fragment[offset] = (byte)(val / 256);
			_fragment[offset + 1] = (byte)(val % 256);
		} // set_2byteInt

		public void set_UInt16(int offset, int val) { set_2byteInt(offset, val); }

		public int read_1byteInt(int offset)
		{
			int result = _fragment[offset];

			return result;
		} // read_1byteInt

		public string messType
		{
			get
			{
				return get_messType(_type);
			}
		} // messType

		/// <summary>
		/// Any value not listed, including Nothing and NoMessage, maps to "Nothing".
		/// </summary>
		public static string get_messType(HSmessType type)
		{
			if (type == HSmessType.HelloRequest)
			{
				return "HelloRequest";
			}
			else if (type == HSmessType.ClientHello)
			{
				return "ClientHello";
			}
			else if (type == HSmessType.ServerHello)
			{
				return "ServerHello";
			}
			else if (type == HSmessType.Certificate)
			{
				return "Certificate";
			}
			else if (type == HSmessType.ServerKeyExchange)
			{
				return "ServerKeyExchange";
			}
			else if (type == HSmessType.CertificateRequest)
			{
				return "CertificateRequest";
			}
			else if (type == HSmessType.ServerHelloDone)
			{
				return "ServerHelloDone";
			}
			else if (type == HSmessType.CertificateVerify)
			{
				return "CertificateVerify";
			}
			else if (type == HSmessType.ClientKeyExchange)
			{
				return "ClientKeyExchange";
			}
			else if (type == HSmessType.Finished)
			{
				return "Finished";
			}
			else if (type == HSmessType.ShuttingDown)
			{
				return "ShuttingDown";
			}
			else if (type == HSmessType.ChangeCipherSpec)
			{
				return "ChangeCipherSpec";
			}
			else
			{
				return "Nothing";
			}
		} // get_messType

		/// <summary>
		/// Reads the 3-byte length that follows the type byte at offset. It returns -1 when the
		/// header bytes are out of range or when the buffer does not yet hold the header plus the
		/// whole body. Example: at offset 0, length bytes 00 00 10 need a buffer of at least 20
		/// bytes.
		/// </summary>
		public static int get_bodySize(byte[] buffer, int offset)
		{
			try
			{
				int result = buffer[offset + 1] * 65536 +
					buffer[offset + 2] * 256 +
					buffer[offset + 3];

				if (buffer.Length < offset + 4 + result)		
				{                                              
					return -1;
				}
				return result;
			}
			catch
			{
			}
			return -1;
		} // get_bodySize

		// Only server_hello method
		public byte[] gmtUnixTime
		{ get {
			if (_type == HSmessType.ServerHello)
			{
				// Six bytes cover the two version bytes plus the four time bytes.
				if (_fragment == null || _fragment.Length < 6)
				{
					return null;
				}
				byte[] result = new byte[4];
				Array.Copy(_fragment, 2, result, 0, 4);
				return result;
			}
			else
			{
				return null;
			}
		} } // get_gmtUnixTime

		public byte[] randomBytes
		{ get {
			if (_type == HSmessType.ServerHello)
			{
				if (_fragment == null || _fragment.Length < 34)
				{
					return null;
				}
				byte[] result = new byte[28];
				Array.Copy(_fragment, 6, result, 0, 28);
				return result;
			}
			else
			{
				return null;
			}
		} } // get_randomBytes

		public byte[] sessionID
		{ get {
			if (_type == HSmessType.ServerHello)
			{
				if (_fragment == null || _fragment.Length < 35)
				{
					return null;
				}
				// The session-id length byte sits at 34. A length over 32, or an id not wholly
				// present, gives null; length 0 gives an empty array.
				int sz = _fragment[34];
				if (sz > 32 || _fragment.Length < 35 + sz)
				{
					return null;
				}
				byte[] result = new byte[sz];
				if (sz > 0)
					Array.Copy(_fragment, 35, result, 0, sz);
				return result;
			}
			else
			{
				return null;
			}
		} } // get_sessionID

		public CipherFlags cipherType
		{ get {
			if (_type == HSmessType.ServerHello)
			{
				if (_fragment == null || _fragment.Length < 35)
				{
					// (CipherFlags)(-1) is the error marker. The checks below make sure the 2
					// cipher-suite bytes after the session id exist before getCipherType reads at
					// 35 + sess_len.
					return unchecked((CipherFlags)(-1)); // error
				}
				int sess_len = _fragment[34];
				if (_fragment.Length < 35 + sess_len + 2)
				{
					return unchecked((CipherFlags)(-1)); // error
				}

				return SslAlgoType.getCipherType(_fragment, 35 + sess_len);
			}
			else
			{
				return unchecked((CipherFlags)(-1)); // error
			}
		} } // get_cipherType

		public byte verMajor
		{
			get
			{
				if (_type == HSmessType.ServerHello)
				{
					// Both hello types start with the version pair, so they read the same bytes;
					// other types, or bodies under 2 bytes, give 0.
					if (_fragment.Length < 2) return 0;
					return _fragment[0];
				}
				else if (_type == HSmessType.ClientHello)
				{
					if (_fragment.Length < 2) return 0;
					return _fragment[0];
				}
				return 0;
			}
		}

		public byte verMinor
		{
			get
			{
				if (_type == HSmessType.ServerHello)
				{
					if (_fragment.Length < 2) return 0;
					return _fragment[1];
				}
				else if (_type == HSmessType.ClientHello)
				{
					if (_fragment.Length < 2) return 0;
					return _fragment[1];
				}
				return 0;
			}
		}

		public CipherFlags compressionType
		{ get {
			// Always the null method; the fragment is not read.
			return CipherFlags.NullCompressionMethod;
		} } // get_compressionType

	} /* class HandshakeMessage */

} /* namespace SecShare */
