using System;
using System.Security.Cryptography;
using System.Text;
using TorveNix;

namespace SecShare
{
	/// <summary>
	/// TLS 1.0 PRF (RFC 2246 5): P_MD5 over the first half of the secret XOR P_SHA1 over the
	/// second half, with label + seed. Successive GetBytes calls continue the same stream.
	/// </summary>
	public class PRF_deriveBytes : DeriveBytes
	{
		private DbgLog _log;
		private byte[] _secret;
		private byte[] _seed;			// label + seed
		private int _taken;

		public PRF_deriveBytes(DbgLog log, byte[] secret, string label, byte[] seed)
		{
			_log = log;
			_secret = secret;
			byte[] l = Encoding.ASCII.GetBytes(label);
			_seed = new byte[l.Length + seed.Length];
			Array.Copy(l, 0, _seed, 0, l.Length);
			Array.Copy(seed, 0, _seed, l.Length, seed.Length);
		}

		public override byte[] GetBytes(int cb)
		{
			int half = (_secret.Length + 1) / 2;
			byte[] s1 = new byte[half];
			byte[] s2 = new byte[half];
			Array.Copy(_secret, 0, s1, 0, half);
			Array.Copy(_secret, _secret.Length - half, s2, 0, half);
			byte[] md5 = pHash(new HMACMD5(s1), _taken + cb);
			byte[] sha = pHash(new HMACSHA1(s2), _taken + cb);
			byte[] result = new byte[cb];
			for (int i = 0; i < cb; i++)
			{
				result[i] = (byte)(md5[_taken + i] ^ sha[_taken + i]);
			}
			_taken += cb;
			return result;
		}

		public override void Reset()
		{
			_taken = 0;
		}

		// P_hash(secret, seed) = HMAC(A(1) + seed) + HMAC(A(2) + seed) + ..., A(i) = HMAC(A(i-1))
		private byte[] pHash(HMAC hmac, int len)
		{
			byte[] result = new byte[len];
			byte[] a = _seed;
			int pos = 0;
			while (pos < len)
			{
				a = hmac.ComputeHash(a);
				byte[] input = new byte[a.Length + _seed.Length];
				Array.Copy(a, 0, input, 0, a.Length);
				Array.Copy(_seed, 0, input, a.Length, _seed.Length);
				byte[] block = hmac.ComputeHash(input);
				int n = Math.Min(block.Length, len - pos);
				Array.Copy(block, 0, result, pos, n);
				pos += n;
			}
			hmac.Clear();
			return result;
		}

		protected override void Dispose(bool disposing)
		{
			if (_secret != null) Array.Clear(_secret, 0, 0);
			base.Dispose(disposing);
		}
	} /* class PRF_deriveBytes */

	/// <summary>
	/// TLS 1.0 master secret and key block (RFC 2246 6.3, 8.1).
	/// </summary>
	public class Tls1_ciphers
	{
		public static byte[] generateMasterSecret(DbgLog log, byte[] premaster, byte[] clientRandom, byte[] serverRandom)
		{
			if (premaster == null || clientRandom == null || serverRandom == null) return null;
			PRF_deriveBytes prf = new PRF_deriveBytes(log, premaster, "master secret", concat(clientRandom, serverRandom));
			byte[] result = prf.GetBytes(48);
			prf.Dispose();
			return result;
		}

		public static byte[] generateKeyBlock(DbgLog log, byte[] master, byte[] clientRandom, byte[] serverRandom, int length)
		{
			PRF_deriveBytes prf = new PRF_deriveBytes(log, master, "key expansion", concat(serverRandom, clientRandom));
			byte[] result = prf.GetBytes(length);
			prf.Dispose();
			return result;
		}

		public static byte[] concat(byte[] a, byte[] b)
		{
			byte[] r = new byte[a.Length + b.Length];
			Array.Copy(a, 0, r, 0, a.Length);
			Array.Copy(b, 0, r, a.Length, b.Length);
			return r;
		}
	} /* class Tls1_ciphers */

} /* namespace SecShare */
