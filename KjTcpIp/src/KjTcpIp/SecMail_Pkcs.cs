using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace KjTcpIp
{
	/// <summary>Certificates carried in mails (S/MIME, XMF templates).</summary>
	public static class SecMail_Pkcs
	{
		/// <summary>
		/// The certificate of a base64 DER text; saved (DER) to saveAsFile_path when that is given.
		/// </summary>
		/// <returns>null on error, with the reason in errorCode.</returns>
		public static X509Certificate2 convX509cert_fromBase64(string base64, ref string saveAsFile_path, out string errorCode)
		{
			errorCode = null;
			try
			{
				byte[] der = Convert.FromBase64String(base64.Replace("\r", "").Replace("\n", "").Trim());
				X509Certificate2 cert = new X509Certificate2(der);
				if (saveAsFile_path != null) File.WriteAllBytes(saveAsFile_path, cert.Export(X509ContentType.Cert));
				return cert;
			}
			catch (Exception e)
			{
				errorCode = "NG: " + e.Message;
			}
			return null;
		}
	}
}
