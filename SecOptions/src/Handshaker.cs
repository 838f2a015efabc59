using System;
using System.IO;
using System.Collections.Generic;
using System.Security.Cryptography;

using TorveNix;
using KjCrypt;
using SecBase;
using SecCert;
using SecShare;

namespace SecOptions
{
/// <summary>
/// Keys and MACs made from the key block, for both directions.
/// </summary>
public class CipherPack
{
	public ICryptoTransform Encryptor;
	public ICryptoTransform Decryptor;
	public string BulkCipherName;
	public KeyedHashAlgorithm LocalHasher;
	public KeyedHashAlgorithm RemoteHasher;
}

public class RecLayerLoader
{
	/// <summary>The highest version the flags allow: TLS 1.0 (3.1), else SSL 3.0 (3.0).</summary>
	public static ProtocolVersion GetMaxProtocol(SecuProtoFlags flags)
	{
		if ((flags & SecuProtoFlags.TLS1) != 0) return new ProtocolVersion(3, 1);
		if ((flags & SecuProtoFlags.SSL3) != 0) return new ProtocolVersion(3, 0);
		throw new SslException(ErrorEnum.ProtocolVersion, "No protocol allowed: " + flags);
	}
}

/// <summary>
/// [Secure Option]
/// Handshake state shared by the handshakers: the randoms, the running hashes, the keys; and the
/// loop that cuts handshake records into messages and hands them to switchByMessageType.
/// </summary>
public abstract class Handshaker
{
	private DbgLog _log;
	public DbgLog Log { get { return _log; } set { _log = value; } }
	private void log(string str)
	{
		if (_log == null) return;
		try { _log.wLog("[Handshaker]" + str); } catch { };
	}

	protected HSmessType _state = HSmessType.NoMessage;
	protected bool _isNegotiating;
	protected bool _mutualAuthentication;
	protected SecurityOptions _userOption;
	protected RecLayer _recLayer;
	protected RandomNumberGenerator _RNGcsp = RandomNumberGenerator.Create();
	protected byte[] _clientUTC, _clientRnd, _serverUTC, _serverRnd, _sessionID, _masterSecret;
	protected CipherFlags _encScheme;
	protected CipherFlags m_CompressionMethod;
	protected Certificate m_RemoteCertificate;
	protected RSACryptoServiceProvider _cspRSA;
	protected HashAlgorithm _MD5HashLocal, _SHA1HashLocal, _MD5HashRemote, _SHA1HashRemote;
	protected MD5SHA1_CSP _HashCertSign;
	protected CipherPack _cipherPack;
	protected internal secSocket secSocket;
	private MemoryStream _hsBuffer = new MemoryStream();	// handshake bytes not yet a whole message

	public Handshaker(DbgLog log, RecLayer recordLayer, SecurityOptions options)
	{
		_log = log;
		_recLayer = recordLayer;
		_userOption = options;
		init_cipherParameters();
	}

	/// <summary>Takes over the state of prev (a switch to another version).</summary>
	public Handshaker(DbgLog log, Handshaker prev)
	{
		_log = log;
		_state = prev._state;
		_isNegotiating = prev._isNegotiating;
		_mutualAuthentication = prev._mutualAuthentication;
		_userOption = prev._userOption;
		_recLayer = prev._recLayer;
		_clientUTC = prev._clientUTC; _clientRnd = prev._clientRnd;
		_serverUTC = prev._serverUTC; _serverRnd = prev._serverRnd;
		_sessionID = prev._sessionID; _masterSecret = prev._masterSecret;
		_encScheme = prev._encScheme;
		m_CompressionMethod = prev.m_CompressionMethod;
		m_RemoteCertificate = prev.m_RemoteCertificate;
		_cspRSA = prev._cspRSA;
		_MD5HashLocal = prev._MD5HashLocal; _SHA1HashLocal = prev._SHA1HashLocal;
		_MD5HashRemote = prev._MD5HashRemote; _SHA1HashRemote = prev._SHA1HashRemote;
		_HashCertSign = prev._HashCertSign;
		_cipherPack = prev._cipherPack;
		secSocket = prev.secSocket;
		_hsBuffer = prev._hsBuffer;
	}

	protected abstract SslHandshakeStatus switchByMessageType(HandshakeMessage message);
	protected abstract byte[] getClientHello();
	protected abstract SslHandshakeStatus messageChangeCipherSpec(RecMessage message);
	protected abstract byte[] GetRenegotiateBytes();
	public abstract SslHandshakeStatus ProcessSsl2Hello(byte[] hello);
	public abstract SecuProtoFlags getProtocolFlag();
	public abstract ProtocolVersion getVersion();
	protected abstract byte[] generateMasterSecret(byte[] premaster, byte[] clientRandom, byte[] serverRandom);
	protected abstract HandshakeMessage getFinishedMessage();
	protected abstract bool ms_Finished_verify(byte[] peerFinished);

	public bool IsNegotiating() { return _isNegotiating; }

	/// <summary>The records that open (or reopen) the handshake; null while one is running.</summary>
	public byte[] GetHelloBytes()
	{
		return GetRenegotiateBytes();
	}

	/// <summary>
	/// One record from the peer (already decrypted). Handshake messages are reassembled and
	/// handled one by one; _state becomes the type of each one handled. A fatal alert throws.
	/// </summary>
	public SslHandshakeStatus ProcessRecord(RecMessage record)
	{
		MemoryStream toSend = new MemoryStream();
		SslHandshakeStatus result = new SslHandshakeStatus(SslStatus.SSL_CONTINUE, null);
		switch (record.contentType)
		{
		case ContentType.handshake:
			_hsBuffer.Write(record.byteData, 0, record.byteData.Length);
			byte[] buf = _hsBuffer.ToArray();
			int pos = 0;
			int size;
			while (buf.Length - pos >= 4 && (size = HandshakeMessage.get_bodySize(buf, pos)) >= 0)
			{
				byte[] body = new byte[size];
				Array.Copy(buf, pos + 4, body, 0, size);
				HandshakeMessage message = new HandshakeMessage((HSmessType)buf[pos], body);
				pos += 4 + size;
				log("[ProcessRecord] " + message.messType + " " + size + " bytes");
				result = switchByMessageType(message);
				_state = message.Type;
				if (result.Message != null) toSend.Write(result.Message, 0, result.Message.Length);
				if (result.Status == SslStatus.SSL_HANDSHAKE_OVER) break;
			}
			_hsBuffer = new MemoryStream();
			_hsBuffer.Write(buf, pos, buf.Length - pos);
			break;
		case ContentType.change_cipher_spec:
			result = messageChangeCipherSpec(record);
			_state = HSmessType.ChangeCipherSpec;
			break;
		case ContentType.alert:
			if (record.byteData.Length < 2) throw new SslException(ErrorEnum.DecodeError, "short alert");
			if (record.alertLevel == AlertLevel.Fatal || record.alertDescription == ErrorEnum.CloseNotify)
				throw new SslException(record.alertDescription, "alert from peer: " + record.alertLevel + " " + record.alertDescription);
			log("[ProcessRecord] warning alert " + record.alertDescription);
			break;
		default:
			throw new SslException(ErrorEnum.UnexpectedMessage, "record " + record.get_conTypeStr + " during the handshake");
		}
		if (toSend.Length > 0) result.Message = toSend.ToArray();
		return result;
	}

	protected void UpdateHashes(HandshakeMessage message, HandshakeHashes which)
	{
		updateHashes(message.ToBytes(), which);
	}

	protected void updateHashes(byte[] data, HandshakeHashes which)
	{
		if (which == HandshakeHashes.All || which == HandshakeHashes.LocalRemote || which == HandshakeHashes.Local)
		{
			_MD5HashLocal.TransformBlock(data, 0, data.Length, null, 0);
			_SHA1HashLocal.TransformBlock(data, 0, data.Length, null, 0);
		}
		if (which == HandshakeHashes.All || which == HandshakeHashes.LocalRemote || which == HandshakeHashes.Remote)
		{
			_MD5HashRemote.TransformBlock(data, 0, data.Length, null, 0);
			_SHA1HashRemote.TransformBlock(data, 0, data.Length, null, 0);
		}
		if (which == HandshakeHashes.All)
		{
			_HashCertSign.TransformBlock(data, 0, data.Length, null, 0);
		}
	}

	/// <summary>Fresh running hashes for the next handshake.</summary>
	protected void init_cipherParameters()
	{
		_MD5HashLocal = MD5.Create();
		_SHA1HashLocal = SHA1.Create();
		_MD5HashRemote = MD5.Create();
		_SHA1HashRemote = SHA1.Create();
		_HashCertSign = new MD5SHA1_CSP(getProtocolFlag() == SecuProtoFlags.SSL3);
		_mutualAuthentication = false;
	}

	/// <summary>
	/// Master secret from the pre-master secret, then the key block cut into MAC secrets, keys
	/// and IVs (client write first), for the suite in _encScheme.
	/// </summary>
	protected bool create_CipherPack(byte[] preMS)
	{
		CipherDefinition def = CipherSuites.get_cipherDefinition(_encScheme);
		if (def == null || preMS == null) return false;
		byte[] cRandom = Tls1_ciphers.concat(_clientUTC, _clientRnd);
		byte[] sRandom = Tls1_ciphers.concat(_serverUTC, _serverRnd);
		_masterSecret = generateMasterSecret(preMS, cRandom, sRandom);
		if (_masterSecret == null) return false;
		bool ssl3 = getProtocolFlag() == SecuProtoFlags.SSL3;
		int len = 2 * (def.HashSize + def.KeySize + def.IVSize);
		byte[] kb = ssl3 ? Ssl3_ciphers.generateKeyBlock(_masterSecret, cRandom, sRandom, len)
						 : Tls1_ciphers.generateKeyBlock(_log, _masterSecret, cRandom, sRandom, len);
		int p = 0;
		byte[] clientMac = cut(kb, ref p, def.HashSize), serverMac = cut(kb, ref p, def.HashSize);
		byte[] clientKey = cut(kb, ref p, def.KeySize), serverKey = cut(kb, ref p, def.KeySize);
		byte[] clientIV = cut(kb, ref p, def.IVSize), serverIV = cut(kb, ref p, def.IVSize);
		_cipherPack = new CipherPack();
		_cipherPack.BulkCipherName = def.BulkCipherName;
		_cipherPack.Encryptor = def.createTransform(clientKey, clientIV, true);
		_cipherPack.Decryptor = def.createTransform(serverKey, serverIV, false);
		_cipherPack.LocalHasher = ssl3 ? (KeyedHashAlgorithm)new Ssl3RecordMac(HashType.SHA1, clientMac) : new HMACSHA1(clientMac);
		_cipherPack.RemoteHasher = ssl3 ? (KeyedHashAlgorithm)new Ssl3RecordMac(HashType.SHA1, serverMac) : new HMACSHA1(serverMac);
		Array.Clear(kb, 0, kb.Length);
		return true;
	}

	private static byte[] cut(byte[] src, ref int pos, int len)
	{
		byte[] r = new byte[len];
		Array.Copy(src, pos, r, 0, len);
		pos += len;
		return r;
	}

	/// <summary>
	/// The peer's Certificate message: the chain is read, and checked as the VerifyMode asks
	/// (the Verifier gets the last word where it is asked). A rejected chain throws.
	/// </summary>
	protected SslHandshakeStatus ms_Certificate(HandshakeMessage message, bool client)
	{
		string METHOD_NAME = "[ms_Certificate]";
		if (_state != HSmessType.ServerHello)
		{
			SslHandshakeStatus result = new SslHandshakeStatus(SslStatus.SSL_FAILURE, null);
			result.exceptionInfo = METHOD_NAME + " Message順序異常";
			return result;
		}
		UpdateHashes(message, HandshakeHashes.ALL);
		List<Certificate> certs = new List<Certificate>();
		int total = message.read_3byteInt(0);
		int pos = 3;
		while (pos < 3 + total && pos + 3 <= message.FragmentLength)
		{
			int len = message.read_3byteInt(pos);
			certs.Add(new Certificate(message.extractFragment(pos + 3, len)));
			pos += 3 + len;
		}
		if (certs.Count == 0)
			throw new SslException(ErrorEnum.BadCertificate, "The peer sent no certificate.");
		m_RemoteCertificate = certs[0];
		certs.RemoveAt(0);
		if (_userOption.VerifyMode == CredVerifyMode.noNeed)
			return new SslHandshakeStatus(SslStatus.SSL_CONTINUE, null);
		CertChain chain = new CertChain(m_RemoteCertificate, certs.ToArray());
		string err = chain.verify(_userOption.CommonName);
		bool valid = err == null;
		log(METHOD_NAME + " " + m_RemoteCertificate + " " + (valid ? "verified" : err));
		if ((!valid || _userOption.VerifyMode == CredVerifyMode.Manual) && _userOption.Verifier != null)
		{
			VerifyEventArgs e = new VerifyEventArgs(valid);
			_userOption.Verifier(secSocket, m_RemoteCertificate, chain, e);
			valid = e.Valid;
		}
		if (!valid)
			throw new SslException(ErrorEnum.BadCertificate, "The server certificate was rejected: " + (err ?? "by the verifier"));
		return new SslHandshakeStatus(SslStatus.SSL_CONTINUE, null);
	}

} /* class Handshaker */

} /* namespace SecOptions */
