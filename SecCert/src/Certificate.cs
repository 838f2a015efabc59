using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using TorveNix;

namespace SecCert
{
	/// <summary>Where the private key of a loaded PFX is kept.</summary>
	public enum KeysetLocation
	{
		USER_KEYSET,
		MACHINE_KEYSET
	}

	/// <summary>
	/// An X.509 certificate (over X509Certificate2), with its private key when it came from a PFX.
	/// </summary>
	public class Certificate
	{
		private X509Certificate2 _cert;

		public Certificate(X509Certificate2 cert)
		{
			if (cert == null) throw new ArgumentNullException();
			_cert = cert;
		}

		/// <summary>From the DER bytes of a Certificate handshake message.</summary>
		public Certificate(byte[] der) : this(new X509Certificate2(der))
		{
		}

		public X509Certificate2 X509 { get { return _cert; } }

		/// <summary>
		/// Loads a PFX (PKCS#12) with its private key. err is "OK:" or "NG:" and the reason.
		/// </summary>
		public static Certificate createFromPfxFile(DbgLog log, out string err, string file, string passw, bool exportable, KeysetLocation location)
		{
			X509KeyStorageFlags flags = location == KeysetLocation.MACHINE_KEYSET ? X509KeyStorageFlags.MachineKeySet : X509KeyStorageFlags.UserKeySet;
			if (exportable) flags |= X509KeyStorageFlags.Exportable;
			try
			{
				X509Certificate2 c = new X509Certificate2(file, passw, flags);
				if (!c.HasPrivateKey)
				{
					err = KjString.NG_PREFIX + " no private key in \"" + file + "\"";
					return null;
				}
				err = KjString.OK_PREFIX;
				return new Certificate(c);
			}
			catch (Exception ex)
			{
				err = KjString.NG_PREFIX + " \"" + file + "\" " + ex.Message;
				if (log != null) log.wLog("[!][Certificate][createFromPfxFile]" + err);
			}
			return null;
		}

		/// <summary>Bits of the RSA public key; 0 when it is not RSA.</summary>
		public int GetPublicKeyLength()
		{
			RSACryptoServiceProvider rsa = publicKey_RSA;
			if (rsa == null) return 0;
			int bits = rsa.KeySize;
			rsa.Clear();
			return bits;
		}

		public CertifInfo CertInfo
		{
			get { return new CertifInfo(_cert); }
		}

		/// <summary>A fresh provider holding the public key (callers Clear() it); null when it is not RSA.</summary>
		public RSACryptoServiceProvider publicKey_RSA
		{
			get
			{
				RSA key = _cert.PublicKey.Key as RSA;
				if (key == null) return null;
				RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
				rsa.ImportParameters(key.ExportParameters(false));
				return rsa;
			}
		}

		public IntPtr Handle { get { return _cert.Handle; } }

		/// <summary>DER encoding, as sent in a Certificate message.</summary>
		public byte[] ToBuffer()
		{
			return _cert.RawData;
		}

		public override string ToString()
		{
			return _cert.Subject;
		}
	} /* class Certificate */

	/// <summary>The parts of a certificate a signature check needs.</summary>
	public class CertifInfo
	{
		public X509Certificate2 Cert;
		public RSAParameters PublicKey;

		public CertifInfo(X509Certificate2 cert)
		{
			Cert = cert;
			RSA key = cert.PublicKey.Key as RSA;
			if (key != null) PublicKey = key.ExportParameters(false);
		}
	} /* class CertifInfo */

	/// <summary>
	/// The certificates a server sent, checked with X509Chain (no revocation lookups).
	/// </summary>
	public class CertChain
	{
		private X509Chain _chain = new X509Chain();
		private Certificate _leaf;

		public CertChain(Certificate leaf, Certificate[] others)
		{
			_leaf = leaf;
			_chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
			if (others != null)
			{
				foreach (Certificate c in others) _chain.ChainPolicy.ExtraStore.Add(c.X509);
			}
		}

		public X509Chain Chain { get { return _chain; } }
		public Certificate Leaf { get { return _leaf; } }

		/// <summary>
		/// null when the chain reaches a trusted root and the leaf is issued for serverName
		/// (null: name not checked); else what is wrong.
		/// </summary>
		public string verify(string serverName)
		{
			string err = null;
			try
			{
				if (!_chain.Build(_leaf.X509))
				{
					err = "";
					foreach (X509ChainStatus st in _chain.ChainStatus) err += st.Status + " ";
					err = "chain: " + err.Trim();
				}
			}
			catch (Exception ex)
			{
				err = "chain: " + ex.Message;
			}
			if (err == null && serverName != null && !matchName(serverName))
			{
				err = "name: \"" + serverName + "\" is not " + _leaf.X509.GetNameInfo(X509NameType.DnsName, false);
			}
			return err;
		}

		private bool matchName(string host)
		{
			List<string> names = new List<string>();
			foreach (X509Extension ext in _leaf.X509.Extensions)
			{
				if (ext.Oid.Value != "2.5.29.17") continue;	// subjectAltName
				foreach (string part in ext.Format(false).Split(','))
				{
					int i = part.IndexOfAny(new char[] { '=', ':' });
					if (i > 0) names.Add(part.Substring(i + 1).Trim());
				}
			}
			names.Add(_leaf.X509.GetNameInfo(X509NameType.SimpleName, false));
			foreach (string n in names)
			{
				if (string.Equals(n, host, StringComparison.OrdinalIgnoreCase)) return true;
				if (n.StartsWith("*.", StringComparison.Ordinal) && host.IndexOf('.') > 0 &&
					string.Equals(n.Substring(2), host.Substring(host.IndexOf('.') + 1), StringComparison.OrdinalIgnoreCase)) return true;
			}
			return false;
		}
	} /* class CertChain */

	/// <summary>A distinguished name from a CertificateRequest (DER in native memory).</summary>
	public class DistinguishedName
	{
		private X500DistinguishedName _name;

		public DistinguishedName(IntPtr buffer, int length)
		{
			byte[] der = new byte[length];
			Marshal.Copy(buffer, der, 0, length);
			_name = new X500DistinguishedName(der);
		}

		public X500DistinguishedName Name { get { return _name; } }

		public override string ToString()
		{
			return _name.Name;
		}
	} /* class DistinguishedName */

	public class DistinguishedNameList : List<DistinguishedName>
	{
	} /* class DistinguishedNameList */

} /* namespace SecCert */
