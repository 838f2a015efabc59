using System;
using System.IO;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using TorveNix;

namespace RenvoTix
{
	/// <summary>
	/// Self-signed certificates as PFX (PKCS#12) files: the proxy's "ElvaTo selfsigned.pfx" and
	/// others with a DN and mail address of the user's choice. Keys and certificates are made with
	/// BouncyCastle (Mono has no CertificateRequest).
	/// </summary>
	public class ElvaTo_createCertif
	{
		/// <summary>CN of the proxy's certificate.</summary>
		public static string X500_CN = "ElvaTo selfsigned";
		public const string AllCertsPfx = "AllCertifications_CertStote_My.pfx";

		private Form1 _f1;
		private string _container;
		private string _x500;
		private string _mail;

		/// <param name="container">key container name (the alias of the key in the PFX)</param>
		/// <param name="x500cn">"CN=..., OU=..., O=..., C=..." or a bare CN</param>
		/// <param name="mail">mail address of the subject, or null</param>
		public ElvaTo_createCertif(Form1 f1, string container, string x500cn, string mail)
		{
			_f1 = f1;
			_container = container;
			_x500 = x500cn;
			_mail = mail;
		}

		private void log(string s) { if (_f1 != null && _f1.Log != null) _f1.Log.wLog("[ElvaTo_createCertif]" + s); }

		/// <summary>
		/// Makes an RSA 2048 key and its self-signed certificate (10 years) and writes them to file
		/// with passw. With passw2 the certificate also goes into the LocalMachine "My" store, and
		/// every certificate of that store is written beside file as AllCertsPfx with passw2.
		/// </summary>
		/// <returns>"OK: file" or "NG: reason"</returns>
		public string createPfxFile(string passw, string file, out StringBuilder msgLog, string passw2)
		{
			msgLog = new StringBuilder(256);
			try
			{
				string dn = KjString.isNOZLS(_x500) ? "CN=" + X500_CN : _x500;
				if (!dn.StartsWith("CN=", StringComparison.OrdinalIgnoreCase)) dn = "CN=" + dn;
				if (KjString.notNOZLS(_mail)) dn += ", E=" + _mail;
				msgLog.Append("Subject: " + dn + "\r\n");

				SecureRandom random = new SecureRandom();
				RsaKeyPairGenerator kpg = new RsaKeyPairGenerator();
				kpg.Init(new KeyGenerationParameters(random, 2048));
				AsymmetricCipherKeyPair kp = kpg.GenerateKeyPair();

				X509V3CertificateGenerator gen = new X509V3CertificateGenerator();
				gen.SetSerialNumber(BigInteger.ProbablePrime(120, random));
				gen.SetIssuerDN(new X509Name(dn));
				gen.SetSubjectDN(new X509Name(dn));
				gen.SetNotBefore(DateTime.UtcNow.AddDays(-1));
				gen.SetNotAfter(DateTime.UtcNow.AddYears(10));
				gen.SetPublicKey(kp.Public);
				gen.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(false));
				gen.AddExtension(X509Extensions.KeyUsage, true, new KeyUsage(KeyUsage.DigitalSignature | KeyUsage.KeyEncipherment));
				if (KjString.notNOZLS(_mail))
					gen.AddExtension(X509Extensions.SubjectAlternativeName, false, new GeneralNames(new GeneralName(GeneralName.Rfc822Name, _mail)));
				Org.BouncyCastle.X509.X509Certificate cert = gen.Generate(new Asn1SignatureFactory("SHA256WITHRSA", kp.Private, random));
				msgLog.Append("Serial: " + cert.SerialNumber.ToString(16) + "\r\n");

				string alias = KjString.isNOZLS(_container) ? "ElvaTo" : _container;
				Pkcs12Store store = new Pkcs12StoreBuilder().Build();
				store.SetKeyEntry(alias, new AsymmetricKeyEntry(kp.Private), new X509CertificateEntry[] { new X509CertificateEntry(cert) });
				using (FileStream fs = new FileStream(file, FileMode.Create, FileAccess.Write))
					store.Save(fs, passw.ToCharArray(), random);
				msgLog.Append("Wrote: " + file + "\r\n");
				log(" created " + file + " " + dn);

				if (passw2 != null)
				{
					X509Store my = new X509Store(StoreName.My, StoreLocation.LocalMachine);
					my.Open(OpenFlags.ReadWrite);
					my.Add(new X509Certificate2(File.ReadAllBytes(file), passw, X509KeyStorageFlags.Exportable | X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet));
					Pkcs12Store all = new Pkcs12StoreBuilder().Build();
					X509CertificateParser parser = new X509CertificateParser();
					foreach (X509Certificate2 c in my.Certificates)
					{
						Org.BouncyCastle.X509.X509Certificate bc = parser.ReadCertificate(c.RawData);
						if (bc.Equals(cert)) all.SetKeyEntry(alias, new AsymmetricKeyEntry(kp.Private), new X509CertificateEntry[] { new X509CertificateEntry(cert) });
						else all.SetCertificateEntry(c.Thumbprint, new X509CertificateEntry(bc));
					}
					my.Close();
					string allFile = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(file)), AllCertsPfx);
					using (FileStream fs = new FileStream(allFile, FileMode.Create, FileAccess.Write))
						all.Save(fs, passw2.ToCharArray(), random);
					msgLog.Append("Store LocalMachine\\My: added; wrote " + allFile + "\r\n");
				}
				return KjString.OK_PREFIX + " " + file;
			}
			catch (Exception ex)
			{
				msgLog.Append(ex.ToString());
				return KjString.NG_PREFIX + " " + ex.Message;
			}
		}

		/// <summary>The certificates of a PFX file: rows {name, dump}.</summary>
		/// <returns>null on error, with the reason in msg.</returns>
		public TripleStr dumpPfxfile(string file, string passw, out string msg)
		{
			msg = null;
			try
			{
				X509Certificate2Collection col = new X509Certificate2Collection();
				col.Import(file, passw, X509KeyStorageFlags.Exportable);
				TripleStr ts = new TripleStr(0, 2);
				foreach (X509Certificate2 c in col)
					ts.add_nM(c.GetNameInfo(X509NameType.SimpleName, false), c.ToString(true) + "HasPrivateKey: " + c.HasPrivateKey);
				msg = KjString.OK_PREFIX + " " + col.Count;
				return ts;
			}
			catch (Exception ex)
			{
				msg = KjString.NG_PREFIX + " " + ex.Message;
			}
			return null;
		}
	}
}
