/*
 * Specializes the client handshake for TLS 1.0. It fixes the version at 3.1 and hands master
 * secret derivation to Tls1_ciphers. The 12-byte Finished values come from the PRF over the
 * concatenated MD5 and SHA-1 handshake hashes, labelled "client finished" for the outgoing message
 * and "server finished" for checking the server's.
 */
using System;
using System.Security.Cryptography;

using TorveNix;
using SecBase;
using SecShare;

namespace SecOptions
{
/// <summary>
/// [Secure Option]
/// 暗号方式TLS_version1.0を用いたClient
/// </summary>
public class Tls1ClieHandshaker : ClieHandshaker
{
	//ロガーオブジェクト
	private DbgLog _log;
    /// <summary>
    /// The setter also passes the logger to the base class so every layer logs to the same place.
    /// </summary>
    public DbgLog Log{ get{return _log;} set{ _log = value; base.Log = value; } }
    //----------------- log -----------------
	private void log(string str)
	{
		if(_log == null) return;
		try {
			_log.wLog("[Tls1ClieHandshaker]" + str);
		} catch { };
	}
	private void eLog(string str, System.Exception ex)
	{
        if (_log == null) return;
		try {
            _log.wLog("[!][Tls1ClieHandshaker]" + str);
            if(ex != null) _log.wLog(" Exception Inf:" + ex.ToString());
		} catch { };
	}

    public Tls1ClieHandshaker(DbgLog log, RecLayer recordLayer, SecurityOptions options)
        : base(log, recordLayer, options)
    {
		_log = log;
		this.log(" Constructed-1.");
	}//コンストラクタ1

    public Tls1ClieHandshaker(DbgLog log, Handshaker handshakeLayer) : base(log, handshakeLayer)
    {
		_log = log;
		this.log(" Constructed-2.");
	}//コンストラクタ2

//******************** HandshakeConsts ********************
public override SecuProtoFlags getProtocolFlag(){ return SecuProtoFlags.TLS1; }

/// <summary>
/// [概要] MasterSecret を生成する
/// [詳細] RFC2246 8.1/3 secionep.33
/// </summary>
/// <param name="premaster" type="byte[]">pre MasterSecret</param>
/// <param name="clientRandom" type="byte[]">cRandom</param>
/// <param name="serverRandom" type="byte[]">sRandom</param>
/// <returns type="byte[]">MasterSecret</returns>
protected override byte[] generateMasterSecret(byte[] premaster, byte[] clientRandom, byte[] serverRandom)
{
    log("[generateMasterSecret] Enter.");

    byte[] result = Tls1_ciphers.generateMasterSecret(_log,
                                                      premaster, clientRandom, serverRandom);
    // A null master secret is logged and passed on to the caller unchanged.
    if (result == null)
    {
        eLog("[generateMasterSecret] End.  (MS is null)", null);
        return null;
    }

    log("[generateMasterSecret] End.  MS " + result.Length + "bytes.");

    return result;
}//end generateMasterSecret

/// <summary>
/// 再送する{Finished}メッセージを作成する
/// </summary>
/// <returns></returns>
protected override HandshakeMessage getFinishedMessage()
{
    log("[GetFinishedMessage] Enter.");

    HandshakeMessage message = new HandshakeMessage(HSmessType.Finished, null);
    // Finalizing with an empty block makes the Hash digests readable; it must run after the last
    // message counted into Finished.
    _MD5HashLocal.TransformFinalBlock(new byte[0], 0, 0);
    _SHA1HashLocal.TransformFinalBlock(new byte[0], 0, 0);
    // The PRF seed is the 16-byte MD5 digest followed by the 20-byte SHA-1 digest, 36 bytes in
    // all.
    byte[] mdsha1 = new byte[16 + 20];
    Array.Copy(_MD5HashLocal.Hash,  0, mdsha1,  0, 16);
    Array.Copy(_SHA1HashLocal.Hash, 0, mdsha1, 16, 20);
    PRF_deriveBytes prf = new PRF_deriveBytes(_log, 
                                              this._masterSecret, "client finished", mdsha1);
    message.Fragment = prf.GetBytes(12);
    prf.Dispose();

    log("[GetFinishedMessage] End.");

    return message;
}//GetFinishedMessage

/// <summary>
/// [Message処理] Finished (TLS1)
/// </summary>
/// <param name="peerFinished">本件メッセージ</param>
/// <returns>成否</returns>
protected override bool ms_Finished_verify(byte[] peerFinished)
{
    log("[ms_Finished_verify] Enter.");

    if(peerFinished == null) return false;
	// Requiring exactly 12 bytes matches the PRF output length and keeps the comparison loop's
	// index within both arrays.
	if(peerFinished.Length != 12) return false;
    int i;
	byte[] mdsha1 = new byte[16 + 20];
	//・{ハッシュ}は、hRemote の今現在までの結果が基
	_MD5HashRemote.TransformFinalBlock(new byte[0], 0, 0);
	_SHA1HashRemote.TransformFinalBlock(new byte[0], 0, 0);
	Array.Copy(_MD5HashRemote.Hash,  0, mdsha1,  0, 16);
	Array.Copy(_SHA1HashRemote.Hash, 0, mdsha1, 16, 20);
    PRF_deriveBytes prf = new PRF_deriveBytes(_log, 
                                              _masterSecret, "server finished", mdsha1);
    byte[] subject_received =  prf.GetBytes(12);
    prf.Dispose();

	// Compares byte by byte and rejects at the first mismatch.
	for(i = 0; i < subject_received.Length; i++)
	{
		if(subject_received[i] != peerFinished[i])
            return false;
	}

    log("[ms_Finished_verify] End. (verity OK)");

	return true;	//verified OK.
}//ms_Finished_verify

public override ProtocolVersion getVersion()
{
	// 3.1 is the TLS 1.0 wire version; chkVersion requires the server to answer with exactly this.
	return new ProtocolVersion(3, 1);
}//end getVersion

}//end Tls1ClieHandshaker

}//end namespace
