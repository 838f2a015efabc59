using SecBase;

namespace SecShare
{
	/// <summary>
	/// Alert levels as sent in byte 0 of an alert record.
	/// </summary>
	public enum AlertLevel : byte
	{
		Warning = 1,
		Fatal = 2,
	} // enum AlertLevel

	/// <summary>
	/// Alert descriptions as sent in byte 1 of an alert record; trailing comments give each value
	/// in hex.
	/// </summary>
	public enum ErrorEnum : byte
	{
		CloseNotify = 0,				// exactly 0
		UnexpectedMessage = 10,			// exactly 10
		BadRecordMac = 20,				// 14
		DecryptionFailed = 21,			// 15
		RecordOverflow = 22,			// 16
		DecompressionFailure = 30,		// 1e
		HandshakeFailure = 40,			// 28
		BadCertificate = 42,			// 2a
		UnsupportedCertificate = 43,	// 2b
		CertificateRevoked = 44,		// 2c
		CertificateExpired = 45,		// 2d
		CertificateUnknown = 46,		// 2e
		IllegalParameter = 47,			// 2f
		UnknownCa = 48,					// 30
		AccessDenied = 49,				// 31
		DecodeError = 50,				// 32
		DecryptError = 51,				// 33
		ExportRestriction = 60,			// 3c
		ProtocolVersion = 70,			// 46
		InsufficientSecurity = 71,		// 47
		InternalError = 80,				// 50
		UserCanceled = 90,				// 5a
		NoRenegotiation = 100,			// 64
		// following is error code for certificate verification
		VerifyNG = 128,
		// names the handshakers use for the codes above
		ERR_PROTOCOL = UnexpectedMessage,
		ERR_HELLO = HandshakeFailure,
		SP_EXPORT_REGULATION = ExportRestriction,
		ERR_UNKNOW = InternalError
	} // enum ErrorEnum

} /* namespace SecShare */
