/*
 * Drives the client side of an SSL3/TLS-style handshake once the server answers. It builds the
 * ClientHello, then switchByMessageType sends each incoming server message to a handler. Each
 * handler checks _state for message order, adds the message to the running handshake hashes and
 * stores what later steps need. The randoms, session ID, cipher choice, RSA key and
 * mutual-authentication flag gathered by earlier handlers are read by later ones, so ServerHello
 * and Certificate must precede ServerHelloDone. ServerHelloDone produces the whole client reply
 * flight as one byte array, and the server's ChangeCipherSpec and Finished then close the
 * handshake. Subclasses supply the protocol version, master secret and Finished computation.
 */
using System;
using System.IO;
using System.Collections;
using System.Security.Cryptography;

using TorveNix;
using KjCrypt;
using SecBase;
using SecCert;
using SecShare;

namespace SecOptions
{
/// <summary>
/// [Secure Option]
/// clientのHandshaker。所謂、server helloを受けた後の処理
/// </summary>
public abstract class ClieHandshaker : Handshaker
{
	//ロガーオブジェクト
	private DbgLog _log;
    /// <summary>
    /// The setter also passes the logger to the base class, so both layers write to the same
    /// logger.
    /// </summary>
    public DbgLog Log{ get{return _log;} set{ _log = value; base.Log = value; } }
    //----------------- log -----------------
	private void log(string str)
	{
		// Logging is best effort: with no logger nothing is written, and any exception from the
		// logger is swallowed so logging can never interrupt the handshake.
		if(_log == null) return;
		try {
			_log.wLog("[ClieHandshaker]" + str);
		} catch { };
	}
	private void eLog(string str, System.Exception ex)
	{
        if (_log == null) return;
		try {
            _log.wLog("[!][ClieHandshaker]" + str);
            // The exception detail is written as a second line only when one is given; every call
            // in this class passes null.
            if(ex != null) _log.wLog(" Exception Inf:" + ex.ToString());
		} catch { };
	}

	public ClieHandshaker(DbgLog log, RecLayer recordLayer, SecurityOptions options) : base(log, recordLayer, options)
    {
		// This class keeps its own private reference to the logger, separate from the one held by
		// the base class.
		_log = log;
		this.log(" Constructed-1.");
	}//コンストラクタ1

public ClieHandshaker(DbgLog log, Handshaker handshakeLayer) : base(log, handshakeLayer)
    {
		_log = log;
		this.log(" Constructed-2.");
	}//コンストラクタ2

//******************** 以下、メッセージ毎の Event handler ********************

/// <summary>
/// メッセージの種類を見て適切なハンドラ関数へ振り分ける。
/// </summary>
/// <param name="message">メッセージそのもの</param>
/// <returns>状態</returns>
protected override SslHandshakeStatus switchByMessageType(HandshakeMessage message)
{
    // Adding the message type to the prefix lets each log line show which message was being
    // handled.
    string METHOD_NAME = "[switchByMessageType][" + message.messType + "]";
    //相手がサーバであることを踏まえて処理を記述する。
	log(METHOD_NAME + " Enter.");
	// The result starts as failure, so any type not matched below ends in the exception after the
	// switch.
	SslHandshakeStatus result = new SslHandshakeStatus(SecBase.SslStatus.SSL_FAILURE, null);
	switch(message.Type)
	{
	case HSmessType.ServerHello:		//サーバからのhello
        result = ms_ServerHello(message);
		break;
	case HSmessType.Certificate:	//相手から証明書が降って来たのかな？
        result = ms_Certificate(message, true);
		break;
	case HSmessType.ServerKeyExchange:	//相手から、鍵が降って来たのかな？
        result = ms_ServerKeyExchange(message);
		break;
	case HSmessType.CertificateRequest: //positver(?)にcertificateを要求
        result = ms_CertificateRequest(message);
		break;
	case HSmessType.ServerHelloDone: 		//Server Hello は終ったよ
        result = ms_ServerHelloDone(message);
		break;
	case HSmessType.Finished:
        result = ms_Finished(message);
		break;
	case HSmessType.HelloRequest: //hello request
        result = ms_HelloRequest(message);
		break;
    // This case leaves result as SSL_FAILURE, so a ClientHello here also reaches the throw below.
    case HSmessType.ClientHello:  //SSL2.0状態でhelloRequestを受けたらこれんくる。
        break;
	}//end switch
	// Handlers report problems through the status object rather than by throwing. Here every
	// failure becomes one SslException with ERR_PROTOCOL, and the handler's exceptionInfo only
	// goes to the log.
	if(result.Status == SecBase.SslStatus.SSL_FAILURE)
	{
		eLog(METHOD_NAME + " Throw Excep! " + result.exceptionInfo, null);
		throw new SslException(ErrorEnum.ERR_PROTOCOL, "? HSmessType");
	}
	log(METHOD_NAME + " End.");
	return result;
}//switchByMessageType


//*************************** 以下、メッセージ生成 Actions ************************

/// <summary>
/// [メッセージ生成] Hello
/// </summary>
/// <returns>メッセージ全体のbyte配列</returns>
protected override byte[] getClientHello()
{
    log("[getClientHello] Enter.");
	// A ClientHello may start a fresh handshake or follow a completed one (renegotiation), but it
	// is refused mid-handshake.
	if(_state != HSmessType.NoMessage && _state != HSmessType.Finished)
        throw new SslException(ErrorEnum.ERR_PROTOCOL, "ClientHello message must be the first message or must be preceded by a Finished message.");
	// The flag is cleared again in ms_Finished. ms_HelloRequest and GetRenegotiateBytes read it so
	// that no second hello starts while one is in progress.
	_isNegotiating = true;
	_state = HSmessType.ClientHello;
	byte[] cipherBytes = CipherSuites.GetCipherAlgorithmBytes(_userOption.AllowedAlgorithms);
	byte[] algorithmCompressionMethods = AlgorCompress.getAlgorCompressBytes(_userOption.AllowedAlgorithms);
	// Body layout: 2 version bytes, 4 time bytes, 28 random bytes, a 1-byte session ID length, a
	// 2-byte cipher list length, the cipher list, a 1-byte compression count and the compression
	// list, so the fixed part is 38 bytes. With 4 cipher bytes and 1 compression byte the body is
	// 43 bytes.
	byte[] msgbody = new byte[38 + cipherBytes.Length + algorithmCompressionMethods.Length];
	HandshakeMessage message = new HandshakeMessage(HSmessType.ClientHello, null);
	// Advertises the highest protocol the options allow; get_preMS_encrypted puts the same version
	// at the front of the pre-master secret.
	ProtocolVersion version = RecLayerLoader.GetMaxProtocol(_userOption.Protocol);
	msgbody[0] = version.major;
	msgbody[1] = version.minor;
    // The time and random bytes are kept in fields because ms_ServerKeyExchange feeds them into
    // the signature check.
    _clientUTC = KjTime.getUnixTime();    //現在のGMT-UNIX-timeの
	_clientRnd = new byte[28];
	_RNGcsp.GetBytes(_clientRnd);
	Array.Copy(_clientUTC, 0, msgbody, 2, 4);
	Array.Copy(_clientRnd, 0, msgbody, 6, 28);
	// A zero session ID length requests no session resumption.
	msgbody[34] = 0;
    KjByte.set_UInt16(msgbody, 35, cipherBytes.Length);
	Array.Copy(cipherBytes, 0, msgbody, 37, cipherBytes.Length);
	msgbody[37 + cipherBytes.Length] = (byte)algorithmCompressionMethods.Length;
	Array.Copy(algorithmCompressionMethods, 0, msgbody, 38 + cipherBytes.Length, algorithmCompressionMethods.Length);
	message.Fragment = msgbody;
	byte[] HMbytes = message.ToBytes();
	// The full encoded message, header included, is added to every handshake hash before sending,
	// because the hashes must see messages in the order they cross the wire.
	updateHashes(HMbytes, HandshakeHashes.ALL);
	//暗号化してバイト配列返す処理
	byte[] msgall = _recLayer.encryptBytes(HMbytes, 0, HMbytes.Length, ContentType.Handshake);
	log("[getClientHello] End.");
	return msgall;
}//getClientHello

/// <summary>
/// [Message処理] Hello (サーバから来た)
/// </summary>
/// <param name="message"></param>
/// <returns></returns>
protected SslHandshakeStatus ms_ServerHello(HandshakeMessage message)
{
    string METHOD_NAME = "[ms_ServerHello]";
	log(METHOD_NAME + KjString.str_Enter);
	SslHandshakeStatus result = null;
	string errorInf;
	// ServerHello is accepted only when the last state was this client's own ClientHello or a
	// HelloRequest.
	if(_state != HSmessType.ClientHello && _state != HSmessType.HelloRequest)
	{
		errorInf = METHOD_NAME + "Message順序異常";
		eLog(errorInf, null);
		result = new SslHandshakeStatus( SecBase.SslStatus.SSL_FAILURE, null ); //DESTROY
		result.exceptionInfo = errorInf;
		return result;
	}
	// The hashes are updated before the version check, but a version mismatch still returns
	// failure, which switchByMessageType turns into an exception.
	UpdateHashes(message, HandshakeHashes.ALL);
	// chkVersion needs an exact match with the subclass's getVersion(). For example, a TLS1 client
	// expecting 3.1 rejects a server that answers 3.0.
	if( !chkVersion(message) )
	{
		errorInf = METHOD_NAME + " protocolVersion UNMATCH.";
		eLog(errorInf, null);
		result = new SslHandshakeStatus(SecBase.SslStatus.SSL_FAILURE, null); //DESTROY
		result.exceptionInfo = errorInf;
		return result;
	}
	try
	{
		this._serverUTC = message.gmtUnixTime;
		this._serverRnd = message.randomBytes;
		this._sessionID = message.sessionID;
		// A missing session ID is treated as a malformed ServerHello.
		if(_sessionID == null)
		{
			errorInf = METHOD_NAME + " BAD_PARAM: get_sessionID()";
			eLog(errorInf, null);
			result = new SslHandshakeStatus(SecBase.SslStatus.SSL_FAILURE, null);
			result.exceptionInfo = errorInf;
			return result;
		}
		this._encScheme = message.cipherType;
		// A cipherType of -1 means the server picked a suite that could not be identified.
		if((int)_encScheme == -1/*ERR*/)
		{
			errorInf = METHOD_NAME + " ? get_cipherAlgorithmType()";
			eLog(errorInf, null);
			result = new SslHandshakeStatus(SecBase.SslStatus.SSL_FAILURE, null); //DESTROY
			result.exceptionInfo = errorInf;
			return result;
		}
		this.m_CompressionMethod = message.compressionType;
	}
	catch(Exception excep)
	{
		// Any exception while reading the fields becomes a failure status. exceptionInfo is left
		// unset here, so the detail appears only in this log line.
		errorInf = METHOD_NAME + " Excep! " + excep.ToString();
		eLog(errorInf, null);
		result = new SslHandshakeStatus(SecBase.SslStatus.SSL_FAILURE, null); //DESTROY
		return result;
	}//end try-catch
	log("[ms_ServerHello] End.");
	return new SslHandshakeStatus(SecBase.SslStatus.SSL_CONTINUE, null);
}//ms_ServerHello

/// <summary>
/// 来るバージョンがsecSocketと合っているかを調べる
/// </summary>
/// <param name="mess">調べるmessage</param>
/// <returns>結果</returns>
private bool chkVersion(HandshakeMessage mess)
{
	// Both major and minor bytes must equal the version this handshaker implements.
	ProtocolVersion original = getVersion();
	if(mess.verMajor != original.major) return false;
	if(mess.verMinor != original.minor) return false;
	return true;
}

/// <summary>
/// (Export ON) ServerKeyExchange message
/// </summary>
/// <param name="message">本件Message</param>
/// <returns>結果</returns>
protected SslHandshakeStatus ms_ServerKeyExchange(HandshakeMessage message)
{
	string METHOD_NAME = "[ms_ServerKeyExchange]";
	SslHandshakeStatus result = null;
	// ServerKeyExchange is accepted only directly after the server Certificate.
	if(_state != HSmessType.Certificate)
	{
		result = new SslHandshakeStatus( SecBase.SslStatus.SSL_FAILURE, null ); //DESTROY
		result.exceptionInfo = METHOD_NAME + " メッセージ順序異常";
		return result;
	}
	CipherDefinition cipherDef = CipherSuites.get_cipherDefinition(_encScheme);
	if(cipherDef == null)
	{
		result = new SslHandshakeStatus( SecBase.SslStatus.SSL_FAILURE, null ); //DESTROY
		result.exceptionInfo = METHOD_NAME + " _encScheme未サポート";
		return result;
	}
	// Unlike the order checks, these policy checks throw SslException directly instead of
	// returning a failure status.
	if(!cipherDef.Exportable)
	{
		throw new SslException(ErrorEnum.SP_EXPORT_REGULATION, "The ServerKeyExchange message should not be sent for non-exportable ciphers.");
	}
	// The message is accepted only when the server certificate's public key is longer than 512
	// bits.
	if(m_RemoteCertificate.GetPublicKeyLength() <= 512)
	{
		throw new SslException(ErrorEnum.SP_EXPORT_REGULATION, "The ServerKeyExchange message should not be sent because the server certificate public key is of exportable length.");
	}
	// The message is hashed only after all policy checks have passed.
	UpdateHashes(message, HandshakeHashes.ALL);
	RSAParameters param = new RSAParameters();
	// Fragment layout: a 2-byte modulus length, the modulus, a 2-byte exponent length, the
	// exponent, then the signature block. A 64-byte modulus and 3-byte exponent leave offset at
	// 2+64+2+3 = 71, the start of the signature.
	int length = message.read_2byteInt(0);
	param.Modulus = message.extractFragment(2, length);
	int offset = length + 2;
	length = message.read_2byteInt(offset);
	param.Exponent = message.extractFragment(offset + 2, length);
	offset = offset + length + 2;
	//export Onならmodulusとexponentの先頭が０詰めされるので。。
	param.Modulus = RemoveLeadingZeros(param.Modulus);
	param.Exponent = RemoveLeadingZeros(param.Exponent);
	// This temporary key takes the place of the certificate key in get_preMS_encrypted, which
	// clears it after one use.
	_cspRSA = new System.Security.Cryptography.RSACryptoServiceProvider();
	_cspRSA.ImportParameters(param);
	// The signed data is client time, client random, server time, server random and then the key
	// parameters, run through the combined MD5/SHA-1 hash.
	MD5SHA1_CSP sig = new MD5SHA1_CSP();
	sig.TransformBlock(_clientUTC, 0, _clientUTC.Length, _clientUTC, 0);
	sig.TransformBlock(_clientRnd, 0, _clientRnd.Length, _clientRnd, 0);
	sig.TransformBlock(_serverUTC, 0, _serverUTC.Length, _serverUTC, 0);
	sig.TransformBlock(_serverRnd, 0, _serverRnd.Length, _serverRnd, 0);
	// The final block covers only the key parameters up to offset, so the signature bytes are
	// excluded from the hash.
	sig.TransformFinalBlock(message.Fragment, 0, offset);	//final
	byte[] signature = null;
	if(!verifySignature(sig, message, offset, out signature))
	{
		throw new SslException(ErrorEnum.SP_EXPORT_REGULATION, "The data was not signed by the server certificate.");
	}
	// The hash object is cleared only on success; a failed check has already thrown.
	sig.Clear();
	return new SslHandshakeStatus(SecBase.SslStatus.SSL_CONTINUE, null);
}//end ms_ServerKeyExchange

/// <summary>
/// Reads a 2-byte signature length at offset, extracts that many bytes and checks them against the
/// finished hash using the remote certificate.
/// </summary>
private bool verifySignature(MD5SHA1_CSP ms, HandshakeMessage message, int offset, out byte[] signature)
{
	log("[verifySignature] Enter.  offset=" + offset);
	int signatureLength = message.read_2byteInt(offset);
	signature = message.extractFragment(offset + 2, signatureLength);
	CertifInfo cert = this.m_RemoteCertificate.CertInfo;
	log("[verifySignature] End.");
	return ms.verifySignature(cert, signature, ms.Hash);
}//end verifySignature
/// <summary>
/// Counts leading zero bytes and returns the same array when there are none, otherwise a shorter
/// copy. {0,0,5,7} becomes {5,7}; an all-zero input gives an empty array.
/// </summary>
private byte[] RemoveLeadingZeros(byte[] input)
{
	int index = 0;
	int i;
	for (i = 0; i < input.Length; i++)
	{
		if (input[i] != 0)
		{
			break;
		}
		index++;
	}
	if (index == 0)
	{
		return input;
	}
	byte[] output = new byte[input.Length - index];
	Array.Copy(input, index, output, 0, output.Length);
	return output;
}//end removeLeadingZeros

/// <summary>
/// (optional) Certificate Request
/// </summary>
/// <param name="message">本件メッセージ</param>
/// <returns>結果</returns>
protected SslHandshakeStatus ms_CertificateRequest(HandshakeMessage message)
{
    string METHOD_NAME = "[ms_CertificateRequest]";
	SslHandshakeStatus result = null;
	string errorInf;
	//失敗を判定する
	log(METHOD_NAME + " Enter.");
	// After ServerKeyExchange, the export conditions are checked again. After Certificate, the
	// request is accepted directly. Any other prior state fails.
	if(_state == HSmessType.ServerKeyExchange)
	{
		CipherDefinition cipherDef = CipherSuites.get_cipherDefinition(_encScheme);
		if(cipherDef == null)
		{
			result = new SslHandshakeStatus( SecBase.SslStatus.SSL_FAILURE, null ); //DESTROY
			result.exceptionInfo = METHOD_NAME + " 未サポート_encScheme";
			return result;
		}
		if(m_RemoteCertificate.GetPublicKeyLength() <= 512 || !cipherDef.Exportable)
		{
			errorInf = "NG: pubKey長さ＜＝512 -or- Cipherが輸出不可型";
			eLog(METHOD_NAME + errorInf, null);
			result = new SslHandshakeStatus(SslStatus.SSL_FAILURE, null);	//DESRTOY
			result.exceptionInfo = METHOD_NAME + errorInf;
			return result;
		}
	}
	else if(_state != HSmessType.Certificate)
	{
		errorInf = "NG: メッセージ順序異常";
		eLog(METHOD_NAME + errorInf, null);
		result = new SslHandshakeStatus(SslStatus.SSL_FAILURE, null);		//DESTROY
		result.exceptionInfo = METHOD_NAME + errorInf;
		return result;
	}
	UpdateHashes(message, HandshakeHashes.ALL);
	bool supportsRsaCerts = false;
	// The fragment starts with a 1-byte count of certificate types followed by those type bytes;
	// type 1 is the rsa_sign certificate type.
	int certificateCount = message.read_1byteInt(0);
	byte[] types = message.extractFragment(1, certificateCount);
	for (int i = 0; i < types.Length; i++)
	{
		if (types[i] == 1)
		{
			supportsRsaCerts = true;
			break;
		}
	}
	// The user handler is consulted only when a handler is set and the server accepts RSA
	// certificates.
	if(_userOption.RequestHandler != null)
	{
		//Distinguished Name(発行者名)送ると証明書で応える場合
		if (supportsRsaCerts)
		{
			//Distinguished Name(発行者名)解析開始
			Queue nameQueue = new Queue();
			DistinguishedNameList nameList = new DistinguishedNameList();
			//スタートをどこにするか決める
			int nameStart = message.read_1byteInt(0) + 3;
			// Each name is prefixed with its 2-byte length; the loop steps 2 + length bytes until
			// the end of the fragment.
			while(nameStart < message.FragmentLength)
			{
				int nameLength = message.read_2byteInt(nameStart);
				byte[] name = message.extractFragment(nameStart + 2, nameLength);
				nameQueue.Enqueue(name);
				nameStart += nameLength + 2;
			}
			while (nameQueue.Count > 0)
			{
				// Names are converted in the order they were received, each copied into a
				// DistinguishedName by ProcessName.
				nameList.Add(ProcessName((byte[])nameQueue.Dequeue()));
			}
			//ここまでDistinguished Name解析終り
			RequestEventArgs rea = new RequestEventArgs();
			try
			{
				// The handler may put a certificate into rea. It replaces the configured
				// certificate only when non-null; otherwise the existing one stays.
				_userOption.RequestHandler(this.secSocket, nameList, rea);
				if(rea.Certificate != null)
					_userOption.Certificate = rea.Certificate;
			}
			catch(Exception excep)
			{
				errorInf = "NG: Excep! _userOption.RequestHandler(), " + excep.ToString();
				eLog(METHOD_NAME + errorInf, null);
				result = new SslHandshakeStatus(SslStatus.SSL_FAILURE, null);		//DESTROY
				result.exceptionInfo = METHOD_NAME + errorInf;
				return result;
			}//end try-catch
		}//end if supportsRsaCerts
	}//end if RequestHandler
	//holds no adequate certificate
	if (!supportsRsaCerts)
	{
		// Without RSA support the client certificate is dropped, so GetCertificateBytes later
		// sends an empty certificate list.
		_userOption.Certificate = null;
		log(METHOD_NAME + " supportsRsaCerts=false (do not send client certificate)");
	}
	// This is set even with no certificate. ServerHelloDone then always sends a Certificate
	// message after any CertificateRequest, but CertificateVerify only when a certificate exists.
	_mutualAuthentication = true;
	return new SslHandshakeStatus(SslStatus.SSL_CONTINUE, null);
}//end ms_CertificateRequest

/// <summary>
/// Pins the buffer so its address stays fixed while DistinguishedName reads through the pointer;
/// the finally frees the handle even if the constructor throws.
/// </summary>
private DistinguishedName ProcessName(byte[] buffer)
{
	//Distinguished Name(発行者名)のメモリーハンドル取得
	System.Runtime.InteropServices.GCHandle nameHandle = System.Runtime.InteropServices.GCHandle.Alloc(buffer, System.Runtime.InteropServices.GCHandleType.Pinned);
	try
	{
		return new DistinguishedName(nameHandle.AddrOfPinnedObject(), buffer.Length);
	}
	finally
	{
		nameHandle.Free();	//Distinguished Name(発行者名)のメモリーハンドル解放
	}
}//end ProcessName

/// <summary>
/// ServerHelloDone
/// </summary>
/// <param name="msg">本件メッセージ</param>
/// <returns>結果</returns>
protected SslHandshakeStatus ms_ServerHelloDone(HandshakeMessage msg)
{
	string METHOD_NAME = "[ms_ServerHelloDone]";
	SslHandshakeStatus result = null;
	string errorInf;
	log(METHOD_NAME + " Enter.");
	//******************** messageチェック ********************
	if(_state != HSmessType.Certificate &&
		   _state != HSmessType.ServerKeyExchange &&
		   _state != HSmessType.CertificateRequest)
	{
		// ServerHelloDone must follow Certificate, ServerKeyExchange or CertificateRequest;
		// directly after ServerHello it fails.
		errorInf = METHOD_NAME + " Message順序異常";
		eLog(errorInf, null);
		result = new SslHandshakeStatus(SslStatus.SSL_FAILURE, null);		//DESTROY
		result.exceptionInfo = errorInf;
		return result;
	}
	//******************** parameterチェック ********************
	if(msg.FragmentLength != 0)
	{
		// A ServerHelloDone carries no body, so any fragment bytes are rejected.
		errorInf = METHOD_NAME + " ServerHelloDone, FragmentLength!=0";
		eLog(errorInf, null);
		result = new SslHandshakeStatus(SslStatus.SSL_FAILURE, null);		//DESTROY
		result.exceptionInfo = errorInf;
		return result;
	}
	UpdateHashes(msg, HandshakeHashes.ALL);
	//******************** ここまで来たら特に失敗することは無いはず ********************
	//正常時に返却するバイナリ情報
	MemoryStream retBytes = new MemoryStream();
	//------- (optional) 相手からのrequestで、且つ証明書がある場合 -------
	if( _mutualAuthentication )
	{
		// Every reply message is written into retBytes in wire order: Certificate,
		// ClientKeyExchange, optional CertificateVerify, ChangeCipherSpec, Finished. Each is
		// hashed after it is written.
		log(METHOD_NAME + " MutualAuthentication MODE. Let's send Certificate. (optional)");
		//******************** Certif送信 ********************
        HandshakeMessage message = new HandshakeMessage(HSmessType.Certificate, GetCertificateBytes(_userOption.Certificate));
		if(!_recLayer.writeEncryptedHM( retBytes, message ))
        {
        	errorInf = " writeEncryptedHM() return false.";
        	eLog(METHOD_NAME + errorInf, null);
			// A write failure here throws, whereas the later write failures return a failure
			// status.
			throw new SslException(ErrorEnum.ERR_UNKNOW, errorInf);
        }
		UpdateHashes(message, HandshakeHashes.ALL);
        message = null;
	}
	//******************** Key Exchange 処理 ********************
	byte[] prms;
	// ek is the encrypted pre-master secret and prms the plain one. prms is needed by
	// create_CipherPack and is cleared on every path after that.
	byte[] ek = get_preMS_encrypted(out prms);
	if (ek == null)
	{
		KjByte.clearAndFree(ref prms);
		errorInf = METHOD_NAME + " get_preMS_encrypted() return null.";
		eLog(errorInf, null);
		result = new SslHandshakeStatus( SecBase.SslStatus.SSL_FAILURE, null );	//DESTROY
		result.exceptionInfo = errorInf;
		return result;
	}
	HandshakeMessage write_hm = new HandshakeMessage(HSmessType.ClientKeyExchange, null);
    // SSL3 sends the encrypted bytes as they are; TLS1 prefixes a 2-byte length. A 128-byte ek
    // becomes a 130-byte fragment starting 0x00 0x80.
    if(getProtocolFlag() == SecBase.SecuProtoFlags.SSL3)
		write_hm.Fragment = ek;
	else //TLS1
	{
		byte[] ekex = new byte[ek.Length + 2];	//+2 for TLS1例の冗長情報
		Array.Copy(ek, 0, ekex, 2, ek.Length);
		write_hm.Fragment = ekex;
		write_hm.set_UInt16(0, ek.Length);
	}
	ek = null;
	//******************** 証明書拡張状態処理 ********************
	if (!create_CipherPack(prms))
	{
		KjByte.clearAndFree(ref prms);
		errorInf = METHOD_NAME + " create_CipherPack() return false.";
		eLog(errorInf, null);
        result = new SslHandshakeStatus(SecBase.SslStatus.SSL_FAILURE, null);		//DESTROY
        result.exceptionInfo = errorInf;
		return result;
    }
	// The plain pre-master secret is wiped once the cipher pack has been derived from it.
	KjByte.clearAndFree(ref prms);
	//******************** MS送信 ********************
	log(METHOD_NAME + " send ClientKeyExchange (send enc-preMS)");
	if(!_recLayer.writeEncryptedHM( retBytes, write_hm ))
    {
    	errorInf = METHOD_NAME + " writeEncryptedHM() return false.";
    	eLog(errorInf, null);
		result = new SslHandshakeStatus(SslStatus.SSL_FAILURE, null); //DESTROY
		result.exceptionInfo = errorInf;
		return result;
    }
	// ClientKeyExchange is hashed before CertificateVerify is built, so the signature covers it.
	UpdateHashes(write_hm, HandshakeHashes.ALL);
	//------- (optional) 相手からのrequestで、且つ証明書がある場合 -------
	byte[] finished;
	byte[] signature_raw;
	if( _mutualAuthentication && _userOption.Certificate != null)
	{
		log(METHOD_NAME + " create CertificateVerify message. (optional)");
		//******************** CertificateVerify 生成 ********************
		//_HashCertSignの初期化が終っていないようなので
        _HashCertSign.MasterKey = _masterSecret;
        _HashCertSign.TransformFinalBlock(null, 0, 0);
        //生成
        signature_raw = createSignature(out errorInf);
        if(signature_raw == null)
        {
        	result = new SslHandshakeStatus(SslStatus.SSL_FAILURE, null); //DESTROY
        	result.exceptionInfo = errorInf;
			return result;
        }
        //データ形式確認
        finished = new byte[signature_raw.Length + 2];
        Array.Copy(signature_raw, 0, finished, 2, signature_raw.Length);
		write_hm.Type = HSmessType.CertificateVerify;
		write_hm.Fragment = finished;
        write_hm.set_UInt16(0, signature_raw.Length);
		log(METHOD_NAME + " send CertificateVerify message. (optional)");
		//******************** CertificateVerify 送信 ********************
        if(!_recLayer.writeEncryptedHM(retBytes, write_hm))
        {
        	errorInf = METHOD_NAME + " writeEncryptedHM() return false.";
        	eLog(errorInf, null);
			result = new SslHandshakeStatus(SslStatus.SSL_FAILURE, null); //DESTROY
			result.exceptionInfo = errorInf;
			return result;
        }
		// CertificateVerify is hashed with NO_CERTSIGN instead of ALL.
		UpdateHashes(write_hm, HandshakeHashes.NO_CERTSIGN);
	}//end if _mutualAuthentication
	//------- Message送信 -------
	//******************** CCS(ChangeCipherSpecMessage) 送信 ********************
	log(METHOD_NAME + " send ChangeCipherSpecMessage.");
	// ChangeCipherSpec is written under the old local state. setStateLocal runs only afterwards,
	// so the Finished that follows is protected with the new keys.
	_recLayer.writeEncryptedCCSM(retBytes);
	//******************** ここまで来たら以降失敗しないはず ********************
	log(METHOD_NAME + " Let's call changeStateLocal()...");
	_recLayer.setStateLocal(_cipherPack.Encryptor, _cipherPack.BulkCipherName, _cipherPack.LocalHasher);
	//以下到達したとみなしてupdateしちゃう
	HandshakeMessage finMS = getFinishedMessage();
	UpdateHashes(finMS, HandshakeHashes.NO_MD5SHA);//SSLはupdateする、isPlain=true,
	//******************** Finish 送信 ********************
	log(METHOD_NAME + " send FinishedMessage.");
	if(!_recLayer.writeEncryptedHM(retBytes, finMS))
	{
		errorInf = METHOD_NAME + " writeEncryptedHM() return false.";
		eLog(errorInf, null);
		result = new SslHandshakeStatus(SslStatus.SSL_FAILURE, null);	//DESTROY
		result.exceptionInfo = errorInf;
		return result;
	}
	//FinishedMessageが暗号化される場合は、S3Reading.ReadErrorを避けるため、空のアプリケーションデータを送信
	if(this._cipherPack.Encryptor.OutputBlockSize != 1 && ((_userOption.Flags & SocketFlags.RECEIVE_W_FINISHED) == 0))
	{
		// This is added only when the encryptor's output block size is not 1 and the
		// RECEIVE_W_FINISHED flag is clear.
		byte[] empData = _recLayer.encryptBytes(new byte[0], 0, 0, ContentType.ApplicationData);
		retBytes.Write(empData, 0, empData.Length);
	}
	// The whole flight goes back as one array in the SSL_COMPLETE status so the caller can send it
	// at once.
	finished = retBytes.ToArray();
	retBytes.Close();
	log(METHOD_NAME + " End.");
	return new SslHandshakeStatus(SecBase.SslStatus.SSL_COMPLETE, finished);	//IMPORTANT
}//end ms_ServerHelloDone

private byte[] get_preMS_encrypted(out byte[] preMS)
{
	// When no ServerKeyExchange supplied a key, the RSA key from the server certificate is used.
	if(_cspRSA == null) 	//もし ServerKeyExchange が来なかったら
	{
		_cspRSA = m_RemoteCertificate.publicKey_RSA;
	}
	if(_cspRSA == null)
	{
		preMS = null;
		eLog("[get_preMS_encrypted] _cspRSA cannot created.", null);
		return null;
	}
	cspRSAwrapper cspRSAA = new cspRSAwrapper(_cspRSA);
	// 48 random bytes, the first two overwritten with the highest version from the options, as in
	// the ClientHello, not the negotiated one. A TLS1 maximum gives 3 and 1.
	preMS = new byte[48];
	//preMS clientが作る鍵 = client hello message の protocol_version
	_RNGcsp.GetBytes(preMS);
	ProtocolVersion verMax = RecLayerLoader.GetMaxProtocol(this._userOption.Protocol);
	preMS[0] = verMax.major;
	preMS[1] = verMax.minor;
	byte[] encrypedPreMS = cspRSAA.encrypt(preMS);
	// Clearing and nulling the key means a later handshake falls back to the certificate key
	// unless a new ServerKeyExchange arrives.
	_cspRSA.Clear();		//IMPORTANT!!!
	_cspRSA = null;
	return encrypedPreMS;
}//end get_preMS_encrypted

private byte[] createSignature(out string errorInf)
{
	// This needs a non-null client certificate; the caller only gets here when
	// _userOption.Certificate is set.
	IntPtr handle = this._userOption.Certificate.Handle;
	errorInf = null;
	byte[] ret = this._HashCertSign.createSignature(handle, this._HashCertSign.Hash, out errorInf);
	return ret;
}//end createSignature

/// <summary>
/// 送信メッセージ用の証明書バイト列を作る
/// </summary>
/// <param name="certificate">Certificateオブジェクト</param>
/// <returns></returns>
protected byte[] GetCertificateBytes(Certificate certificate)
{
	log("[GetCertificateBytes] Enter.");
	// Three zero bytes encode a certificate list of total length 0.
	if( certificate == null )
	{
		//証明書が無い場合は空の証明書リストを送る
		byte[] msg3 = new byte[3];
		return msg3;
	}
	byte[] certContent = certificate.ToBuffer();
	// Layout: a 3-byte list length (certificate length + 3), a 3-byte certificate length, then the
	// certificate. An 800-byte certificate gives 806 bytes with the values 803 and 800.
	byte[] result = new byte[6 + certContent.Length];
	int c3_val = certContent.Length + 3;
	KjByte.set_UInt24(result, 0, c3_val);
	KjByte.set_UInt24(result, 3, certContent.Length);
	Array.Copy(certContent, 0, result, 6, certContent.Length);
	log("[GetCertificateBytes] End.");
	return result;
}//end GetCertificateBytes

/// <summary>
/// (SSL3) Finished
/// </summary>
/// <param name="message">本件メッセージ</param>
/// <returns>結果</returns>
protected SslHandshakeStatus ms_Finished(HandshakeMessage message)
{
	string METHOD_NAME = "[ms_Finished]";
	SslHandshakeStatus result = null;
	string errorInf;
	log(METHOD_NAME + " Enter.");
	// Finished is accepted only right after the server's ChangeCipherSpec has switched the read
	// side.
	if(_state != HSmessType.ChangeCipherSpec)
	{
		errorInf = METHOD_NAME + " prev is NOT CCSmessage";
		eLog(errorInf, null);
		result = new SslHandshakeStatus(SslStatus.SSL_FAILURE, null);	//DESTROY
		result.exceptionInfo = errorInf;
		return result;
	}
	if(!ms_Finished_verify(message.Fragment))
	{
		errorInf = METHOD_NAME + " ms_Finished_verify() false";
		eLog(errorInf, null);
		result = new SslHandshakeStatus(SslStatus.SSL_FAILURE, null);	//DESTROY
		result.exceptionInfo = errorInf;
		return result;
	}
	// Negotiation ends here, and cipher parameters are reset before HANDSHAKE_OVER is returned.
	_isNegotiating = false;
	init_cipherParameters();	//心機一転のため
	log(METHOD_NAME + " End.");
	return new SslHandshakeStatus(SslStatus.SSL_HANDSHAKE_OVER, null);//IMPORTANT
}//end ms_Finished

/// <summary>
/// (SSL3) HelloRequest -> GetReclientHello
/// </summary>
/// <param name="message">本件メッセージ</param>
/// <returns>成否</returns>
protected SslHandshakeStatus ms_HelloRequest(HandshakeMessage message)
{
	// _isNegotiating==trueの場合は
	if (this.IsNegotiating())
	{
		// A HelloRequest during negotiation is ignored. Otherwise a new ClientHello is returned as
		// COMPLETE data so the caller sends it.
		return new SslHandshakeStatus(SslStatus.SSL_CONTINUE, null);
	}
	// _isNegotiating==falseの場合はClientHelloを送信する
	return new SslHandshakeStatus(SslStatus.SSL_COMPLETE, getClientHello());
}//end ms_HelloRequest

/// <summary>
/// (SSL3) ChangeCipherSpec Message(ServerHelloDone以前にくる) (subHM)
/// </summary>
/// <param name="msg">本件メッセージ</param>
/// <returns>成否</returns>
protected override SslHandshakeStatus messageChangeCipherSpec(RecMessage msg)
{
	//メッセージ長がおかしかったら
	if( !msg.isLength(1) )
		throw new SslException(ErrorEnum.ERR_UNKNOW, "At messageChangeCipherSpec() length?");
	
	// ChangeCipherSpec is accepted only after ServerHelloDone. It switches the read side to the
	// negotiated decryptor, so the server Finished that follows is decrypted with the new keys.
	if(_state == HSmessType.ServerHelloDone)
	{
		_recLayer.setStateRemote(_cipherPack.Decryptor, _cipherPack.BulkCipherName, _cipherPack.RemoteHasher);
		return new SslHandshakeStatus(SslStatus.SSL_CONTINUE, null);	//IMPORTANT
	}
	else
		throw new SslException(ErrorEnum.ERR_PROTOCOL, "prev is NOT ServerHelloDone");
}//end messageChangeCipherSpec

#region Handshake load - get hello

/// <summary>
/// リネゴシエートへ進む
/// </summary>
/// <returns></returns>
protected override byte[] GetRenegotiateBytes()
{
    // Returns null while a handshake is in progress, so no second ClientHello is started.
    if (IsNegotiating()) return null;
    return getClientHello();
}//GetRenegotiateBytes

#endregion

/// <summary>
/// client用のオブジェクトなので、SSL2Helloがあったら。。
/// </summary>
/// <param name="hello">binary</param>
/// <returns>結果</returns>
public override SslHandshakeStatus ProcessSsl2Hello(byte[] hello)
{
	// Always throws, since a client never accepts an SSL2 client hello.
	throw new SslException(ErrorEnum.ERR_HELLO, "This is a client socket; it cannot accept a client hello messages");
}//end ProcessSsl2Hello

}//end ClieHandshaker

}//end namespace
