using System;
using System.Security.Cryptography;
using SecBase;

namespace SecShare
{
	/// <summary>
	/// One cipher suite: its wire code, bulk cipher and the sizes the key block is cut into.
	/// </summary>
	public class CipherDefinition
	{
		public CipherFlags Flag;
		public int Code;				// 2-byte suite number on the wire
		public string BulkCipherName;
		public int KeySize;				// bytes of the bulk key
		public int IVSize;				// bytes of the CBC IV
		public int HashSize;			// bytes of the MAC secret (SHA-1: 20)
		public bool Exportable;

		public CipherDefinition(CipherFlags flag, int code, string name, int keySize, int ivSize, int hashSize, bool exportable)
		{
			Flag = flag;
			Code = code;
			BulkCipherName = name;
			KeySize = keySize;
			IVSize = ivSize;
			HashSize = hashSize;
			Exportable = exportable;
		}

		/// <summary>
		/// AES in CBC without padding: the record layer pads by hand, and one transform per
		/// direction keeps the IV chained from record to record.
		/// </summary>
		public ICryptoTransform createTransform(byte[] key, byte[] iv, bool encrypt)
		{
			RijndaelManaged alg = new RijndaelManaged();
			alg.BlockSize = IVSize * 8;
			alg.Mode = CipherMode.CBC;
			alg.Padding = PaddingMode.None;
			return encrypt ? alg.CreateEncryptor(key, iv) : alg.CreateDecryptor(key, iv);
		}
	} /* class CipherDefinition */

	/// <summary>
	/// The suites this stack speaks, in the order the client offers them.
	/// </summary>
	public class CipherSuites
	{
		private static readonly CipherDefinition[] _defs = new CipherDefinition[] {
			new CipherDefinition(CipherFlags.Ssa3_GroA_Rsa_aes128sha, 0x002F, "AES128-CBC", 16, 16, 20, false),
			new CipherDefinition(CipherFlags.Ssa3_GroA_Rsa_aes256sha, 0x0035, "AES256-CBC", 32, 16, 20, false),
			new CipherDefinition(CipherFlags.Ssa3_GroA_DSS_aes256sha, 0x0038, "AES256-CBC", 32, 16, 20, false),
		};

		public static byte[] GetCipherAlgorithmBytes(CipherFlags allowed)
		{
			byte[] buf = new byte[_defs.Length * 2];
			int n = 0;
			foreach (CipherDefinition d in _defs)
			{
				if ((allowed & d.Flag) == 0) continue;
				buf[n++] = (byte)(d.Code >> 8);
				buf[n++] = (byte)d.Code;
			}
			byte[] result = new byte[n];
			Array.Copy(buf, result, n);
			return result;
		} // GetCipherAlgorithmBytes

		/// <summary>null when the suite is not one of ours.</summary>
		public static CipherDefinition get_cipherDefinition(CipherFlags flag)
		{
			foreach (CipherDefinition d in _defs)
			{
				if (d.Flag == flag) return d;
			}
			return null;
		}

		public static CipherDefinition get_cipherDefinition(int code)
		{
			foreach (CipherDefinition d in _defs)
			{
				if (d.Code == code) return d;
			}
			return null;
		}
	} /* class CipherSuites */

	public class SslAlgoType
	{
		/// <summary>The suite named by the 2 bytes at offset; -1 when it is not one of ours.</summary>
		public static CipherFlags getCipherType(byte[] buffer, int offset)
		{
			CipherDefinition d = CipherSuites.get_cipherDefinition(buffer[offset] * 256 + buffer[offset + 1]);
			if (d == null) return unchecked((CipherFlags)(-1));
			return d.Flag;
		}
	} /* class SslAlgoType */

} /* namespace SecShare */
