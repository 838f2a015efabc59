using System;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using SecCert;

namespace KjCrypt
{
	public enum HashType
	{
		MD5,
		SHA1
	}

	/// <summary>
	/// MD5 and SHA-1 of the same data, side by side (36 bytes), as RSA handshake signatures use.
	/// In SSL 3.0 (ssl3) a MasterKey set before the final block wraps both with the SSL 3.0 pads.
	/// </summary>
	public class MD5SHA1_CSP : HashAlgorithm
	{
		private HashAlgorithm _md5 = MD5.Create();
		private HashAlgorithm _sha1 = SHA1.Create();
		private bool _ssl3;
		public byte[] MasterKey;

		public MD5SHA1_CSP() : this(false)
		{
		}

		public MD5SHA1_CSP(bool ssl3)
		{
			_ssl3 = ssl3;
			HashSizeValue = 36 * 8;
		}

		public override void Initialize()
		{
			_md5.Initialize();
			_sha1.Initialize();
		}

		protected override void HashCore(byte[] array, int ibStart, int cbSize)
		{
			if (array == null || cbSize == 0) return;
			_md5.TransformBlock(array, ibStart, cbSize, null, 0);
			_sha1.TransformBlock(array, ibStart, cbSize, null, 0);
		}

		protected override byte[] HashFinal()
		{
			byte[] m, s;
			if (_ssl3 && MasterKey != null)
			{
				m = new Ssl3Mac_CSP(HashType.MD5, _md5, MasterKey).ComputeHash(new byte[0]);
				s = new Ssl3Mac_CSP(HashType.SHA1, _sha1, MasterKey).ComputeHash(new byte[0]);
			}
			else
			{
				_md5.TransformFinalBlock(new byte[0], 0, 0);
				_sha1.TransformFinalBlock(new byte[0], 0, 0);
				m = _md5.Hash;
				s = _sha1.Hash;
			}
			byte[] r = new byte[36];
			Array.Copy(m, 0, r, 0, 16);
			Array.Copy(s, 0, r, 16, 20);
			return r;
		}

		/// <summary>
		/// true when signature is hash signed (PKCS#1 type 1, no DigestInfo) by the key in cert.
		/// </summary>
		public bool verifySignature(CertifInfo cert, byte[] signature, byte[] hash)
		{
			if (cert == null || cert.PublicKey.Modulus == null || signature == null || hash == null) return false;
			byte[] em = RawRsa.modPow(signature, cert.PublicKey.Exponent, cert.PublicKey.Modulus);
			int k = cert.PublicKey.Modulus.Length;
			if (em.Length != k || k < hash.Length + 11 || em[0] != 0 || em[1] != 1) return false;
			int sep = k - hash.Length - 1;
			for (int i = 2; i < sep; i++) if (em[i] != 0xFF) return false;
			if (em[sep] != 0) return false;
			for (int i = 0; i < hash.Length; i++) if (em[sep + 1 + i] != hash[i]) return false;
			return true;
		}

		/// <summary>
		/// Signs hash (PKCS#1 type 1, no DigestInfo) with the private key of the certificate at
		/// certHandle; null and errorInf when there is none.
		/// </summary>
		public byte[] createSignature(IntPtr certHandle, byte[] hash, out string errorInf)
		{
			errorInf = null;
			try
			{
				X509Certificate2 c = new X509Certificate2(certHandle);
				RSA key = c.PrivateKey as RSA;
				if (key == null)
				{
					errorInf = "NG: no RSA private key";
					return null;
				}
				RSAParameters p = key.ExportParameters(true);
				int k = p.Modulus.Length;
				byte[] em = new byte[k];
				em[1] = 1;
				for (int i = 2; i < k - hash.Length - 1; i++) em[i] = 0xFF;
				Array.Copy(hash, 0, em, k - hash.Length, hash.Length);
				return RawRsa.modPow(em, p.D, p.Modulus);
			}
			catch (Exception ex)
			{
				errorInf = "NG: " + ex.Message;
			}
			return null;
		}
	} /* class MD5SHA1_CSP */

	/// <summary>Big-endian RSA primitive m^e mod n, padded to the modulus length.</summary>
	internal class RawRsa
	{
		public static byte[] modPow(byte[] data, byte[] exp, byte[] mod)
		{
			BigInteger r = BigInteger.ModPow(toBig(data), toBig(exp), toBig(mod));
			byte[] le = r.ToByteArray();
			byte[] be = new byte[mod.Length];
			for (int i = 0; i < le.Length && i < be.Length; i++) be[be.Length - 1 - i] = le[i];
			return be;
		}

		private static BigInteger toBig(byte[] be)
		{
			byte[] le = new byte[be.Length + 1];
			for (int i = 0; i < be.Length; i++) le[i] = be[be.Length - 1 - i];
			return new BigInteger(le);
		}
	} /* class RawRsa */

	/// <summary>
	/// SSL 3.0 Finished hash over a running handshake hash:
	/// H(master + pad2 + H(messages + data + master + pad1)), data being the sender ("CLNT").
	/// </summary>
	public class Ssl3Mac_CSP : HashAlgorithm
	{
		private HashType _type;
		private HashAlgorithm _running;
		private byte[] _master;

		public Ssl3Mac_CSP(HashType type, HashAlgorithm running, byte[] master)
		{
			_type = type;
			_running = running;
			_master = master;
			HashSizeValue = type == HashType.MD5 ? 128 : 160;
		}

		public static int padLength(HashType type) { return type == HashType.MD5 ? 48 : 40; }

		public static byte[] pad(HashType type, byte b)
		{
			byte[] p = new byte[padLength(type)];
			for (int i = 0; i < p.Length; i++) p[i] = b;
			return p;
		}

		public static HashAlgorithm create(HashType type)
		{
			return type == HashType.MD5 ? (HashAlgorithm)MD5.Create() : SHA1.Create();
		}

		public override void Initialize()
		{
		}

		protected override void HashCore(byte[] array, int ibStart, int cbSize)
		{
			_running.TransformBlock(array, ibStart, cbSize, null, 0);
		}

		protected override byte[] HashFinal()
		{
			_running.TransformBlock(_master, 0, _master.Length, null, 0);
			byte[] p1 = pad(_type, 0x36);
			_running.TransformFinalBlock(p1, 0, p1.Length);
			HashAlgorithm outer = create(_type);
			byte[] p2 = pad(_type, 0x5C);
			outer.TransformBlock(_master, 0, _master.Length, null, 0);
			outer.TransformBlock(p2, 0, p2.Length, null, 0);
			outer.TransformFinalBlock(_running.Hash, 0, _running.Hash.Length);
			return outer.Hash;
		}
	} /* class Ssl3Mac_CSP */

	/// <summary>
	/// SSL 3.0 record MAC: H(secret + pad2 + H(secret + pad1 + data)).
	/// </summary>
	public class Ssl3RecordMac : KeyedHashAlgorithm
	{
		private HashType _type;
		private HashAlgorithm _inner;

		public Ssl3RecordMac(HashType type, byte[] secret)
		{
			_type = type;
			KeyValue = (byte[])secret.Clone();
			HashSizeValue = type == HashType.MD5 ? 128 : 160;
			Initialize();
		}

		public override void Initialize()
		{
			_inner = Ssl3Mac_CSP.create(_type);
			byte[] p1 = Ssl3Mac_CSP.pad(_type, 0x36);
			_inner.TransformBlock(KeyValue, 0, KeyValue.Length, null, 0);
			_inner.TransformBlock(p1, 0, p1.Length, null, 0);
		}

		protected override void HashCore(byte[] array, int ibStart, int cbSize)
		{
			_inner.TransformBlock(array, ibStart, cbSize, null, 0);
		}

		protected override byte[] HashFinal()
		{
			_inner.TransformFinalBlock(new byte[0], 0, 0);
			HashAlgorithm outer = Ssl3Mac_CSP.create(_type);
			byte[] p2 = Ssl3Mac_CSP.pad(_type, 0x5C);
			outer.TransformBlock(KeyValue, 0, KeyValue.Length, null, 0);
			outer.TransformBlock(p2, 0, p2.Length, null, 0);
			outer.TransformFinalBlock(_inner.Hash, 0, _inner.Hash.Length);
			byte[] r = outer.Hash;
			Initialize();
			return r;
		}
	} /* class Ssl3RecordMac */

	/// <summary>SSL 3.0 master secret and key block (draft 302, 6.1 and 6.2.2).</summary>
	public class Ssl3_ciphers
	{
		public static byte[] generateMasterSecret(byte[] preMS, byte[] cRandom, byte[] sRandom)
		{
			if (preMS == null || preMS.Length != 48 || cRandom == null || sRandom == null) return null;
			return expand(preMS, cRandom, sRandom, 48);
		}

		public static byte[] generateKeyBlock(byte[] master, byte[] cRandom, byte[] sRandom, int length)
		{
			return expand(master, sRandom, cRandom, length);
		}

		// MD5(secret + SHA1("A" + secret + r1 + r2)) + MD5(secret + SHA1("BB" + ...)) + ...
		private static byte[] expand(byte[] secret, byte[] r1, byte[] r2, int length)
		{
			byte[] result = new byte[length];
			MD5 md5 = MD5.Create();
			SHA1 sha1 = SHA1.Create();
			for (int i = 0, pos = 0; pos < length; i++, pos += 16)
			{
				byte[] salt = new byte[i + 1];
				for (int j = 0; j <= i; j++) salt[j] = (byte)('A' + i);
				sha1.Initialize();
				sha1.TransformBlock(salt, 0, salt.Length, null, 0);
				sha1.TransformBlock(secret, 0, secret.Length, null, 0);
				sha1.TransformBlock(r1, 0, r1.Length, null, 0);
				sha1.TransformFinalBlock(r2, 0, r2.Length);
				md5.Initialize();
				md5.TransformBlock(secret, 0, secret.Length, null, 0);
				md5.TransformFinalBlock(sha1.Hash, 0, 20);
				Array.Copy(md5.Hash, 0, result, pos, Math.Min(16, length - pos));
			}
			return result;
		}
	} /* class Ssl3_ciphers */

	/// <summary>RSA encryption with PKCS#1 v1.5 padding (the ClientKeyExchange).</summary>
	public class cspRSAwrapper
	{
		private RSACryptoServiceProvider _rsa;

		public cspRSAwrapper(RSACryptoServiceProvider rsa)
		{
			_rsa = rsa;
		}

		public byte[] encrypt(byte[] data)
		{
			return _rsa.Encrypt(data, false);
		}
	} /* class cspRSAwrapper */

} /* namespace KjCrypt */
