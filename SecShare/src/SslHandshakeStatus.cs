using SecBase;

namespace SecShare
{
	/// <summary>
	/// Result of one handshake step, with the bytes to send back, if any.
	/// </summary>
	public class SslHandshakeStatus
	{
		public SslStatus Status;
		public byte[] Message;
		public string exceptionInfo; // stack trace if handshake fails

		public SslHandshakeStatus(SslStatus status, byte[] message)
		{
			Status = status;
			Message = message;
			exceptionInfo = null;
		} // constructor

		public SslHandshakeStatus(SslStatus status)
		{
			Status = status;
			Message = null;
			exceptionInfo = null;
		} // constructor

		/// <summary>
		/// With no arguments the status defaults to bytesTobetransferred and carries no message.
		/// </summary>
		public SslHandshakeStatus()
		{
			Status = SslStatus.bytesTobetransferred;
			Message = null;
			exceptionInfo = null;
		} // constructor

	} /* class SslHandshakeStatus */

	public enum HandshakeHashes
	{
		Local,
		Remote,
		LocalRemote,
		All,
		// names the handshakers use: every hash, all but the CertificateVerify one, the remote ones only
		ALL = All,
		NO_CERTSIGN = LocalRemote,
		NO_MD5SHA = Remote
	} // HandshakeHashes
} // Namespace
