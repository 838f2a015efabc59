using System;

using SecBase;
using SecCert;
using SecShare;

namespace SecOptions
{
	/// <summary>Called with the server certificate; e.Valid decides whether the connection goes on.</summary>
	public delegate void CertVerifyEventHandler(secSocket socket, Certificate remote, CertChain chain, VerifyEventArgs e);

	/// <summary>Called when the server asks for a client certificate; set e.Certificate to send one.</summary>
	public delegate void RequestEventHandler(secSocket socket, DistinguishedNameList acceptable, RequestEventArgs e);

	public class RequestEventArgs
	{
		public Certificate Certificate;
	}

	/// <summary>
	/// What a secSocket negotiates: protocols, suites, which end it is, how the peer certificate
	/// is checked, and its own certificate (a server's comes from a PFX).
	/// </summary>
	public class SecurityOptions
	{
		public SecuProtoFlags Protocol;
		public CipherFlags AllowedAlgorithms = CipherFlags.Ssa3_GroA_Rsa_aes128sha | CipherFlags.Ssa3_GroA_Rsa_aes256sha | CipherFlags.NullCompressionMethod;
		public ConnectionEnd Entity = ConnectionEnd.Client;
		public CredVerifyMode VerifyMode = CredVerifyMode.Auto;
		public CertVerifyEventHandler Verifier;
		public RequestEventHandler RequestHandler;
		public string CommonName;
		public Certificate Certificate;
		public SocketFlags Flags;

		public SecurityOptions(SecuProtoFlags protocol)
		{
			Protocol = protocol;
		}
	}
}
