/*
 * Client side of an SSL 3.0 handshake: it derives the master secret through Ssl3_ciphers, builds
 * the client's 36-byte Finished message and checks the server's Finished message. Both Finished
 * paths key MD5 and SHA1 SSL 3.0 MACs with the inherited _masterSecret. They take the transcript
 * hashes from the base class: the local pair plus the label "CLNT" for sending, and the remote
 * pair plus "SRVR" for checking. So _masterSecret and those hash fields must already hold the
 * handshake state when either path runs. Logging goes to an optional DbgLog and never throws.
 */
using System;
using TorveNix;
using KjCrypt;
using SecBase;
using SecCert;
using SecShare;

namespace SecOptions
{
    /// <summary>
    /// Carries a writable Valid flag that a handler can set; the parameterless constructor starts
    /// it as true.
    /// </summary>
    public class VerifyEventArgs
    {
        private bool m_Valid;

        public VerifyEventArgs() : this(true)
        {
        }

        public VerifyEventArgs(bool valid)
        {
            m_Valid = valid;
        }

        public bool Valid
        {
            get
            {
                return m_Valid;
            }
            set
            {
                m_Valid = value;
            }
        }
    }
		
	/// <summary>
	/// SSL 3.0 Protocol 下客戶端之交談流程層(s3_clnt.c)。
	/// </summary>
	/// <preliminary>
	/// 目下並未完整實作SSL 3.0之所有流程，將來可以再加強。
	/// </preliminary>
	/// <seealso cref="SecOptions.ClieHandshaker" />
	/// <revision>
	/// 11/01/2001 Begin building.
	/// </revision>
    public class Ssl3ClieHandshaker : ClieHandshaker
    {
		/// <summary>
		/// 此物件進行偵錯訊息輸出所設的Log，若沒有可為null。
		/// </summary>
		DbgLog _log	= null;
        
		/// <summary>
		/// The setter also passes the log to the base class, so both layers write to the same sink.
		/// The getter returns only this class's copy.
		/// </summary>
		public DbgLog Log
		{
			set
			{	
				this._log = value;
				base.Log = value;
			}
			get
			{	return( this._log);	}
		}
		
		/// <summary>
		/// Does nothing without a log, and swallows any exception from wLog, so logging cannot
		/// break the handshake.
		/// </summary>
		private void log(String str)
		{	if( this._log == null)	return;

			try
			{	this._log.wLog("[Ssl3ClieHandshaker]" + str);
			}
			catch{}
				/* 若Error 或 e 是null 則無訊息產生	*/
		}
	
		private void eLog(String str, System.Exception ex)
		{	if( this._log == null)	return;

			try
			{	this._log.wLog("[!][Ssl3ClieHandshaker]" + str);
				// Exception details go out as a second line only when an exception is given.
				if(ex != null) this._log.wLog(" Exception Inf:" + ex.ToString());
			}
			catch{}
				/* 若Error 或 e 是null 則無訊息產生	*/
		}
        
		public Ssl3ClieHandshaker( DbgLog log, RecLayer recordLayer, SecurityOptions options) : base(log, recordLayer, options)
		{	this._log = log;
			this.log(" Constructed-1.");
		}

		/// <summary>
		/// 建構此Instance, 並設定參數。
		/// </summary>
		/// <param name="handshakeLayer">此Handshaker所依據的Handshaker。</param>
		/// <remarks>
		/// </remarks>
		public Ssl3ClieHandshaker( DbgLog log, Handshaker handshakeLayer) : base(log, handshakeLayer)
		{	this._log = log;
			this.log(" Constructed-2.");
		}

		/// <summary> 傳回此SecLayer可以提供的Secure Protocol的類型。
		/// </summary>
		/// <returns> 傳回此SecLayer可以提供的Secure Protocol的類型。
		/// </returns>
		/// <seealso cref="SecBase.SecuProtoFlags" />
		public override SecuProtoFlags getProtocolFlag()
		{	return( SecuProtoFlags.SSL3Only);
			/* 此Layer可以提供的SecureProtocol	*/
		}

		/// <summary> 產生Master secret。
		/// </summary>
		/// <param name="preMS">
		/// premaster secret， 直接傳入byte buffer中。
		/// 若為null、長度不對 則回傳null。
		/// </param>
		/// <param name="cRandom">Client Hello Packet之Client Random。</param>
		/// <param name="sRandom">Server Hello Packet之Server Random。</param>
		/// <returns> Master secret。</returns>
		override protected byte[] generateMasterSecret( byte[] preMS, byte[] cRandom, byte[] sRandom)
		{	String logHead = "[generateMasterSecret]";
			log( logHead + KjString.str_Enter);

			// A null result means Ssl3_ciphers refused the inputs. The caller gets null with no
			// exception.
			byte[] MS = Ssl3_ciphers.generateMasterSecret( preMS, cRandom, sRandom);
			if(MS == null)
			{	eLog( logHead + " End, (MS is null)", null);
				return( null);
			}
			log( logHead + " End, MS "+ MS.Length + "bytes");
			return( MS);
		}

		/// <summary> 產生Finished Message。
		/// </summary>
		/// <returns> Finished Message。</returns>
		/// <seealso cref="SecShare.HandshakeMessage" />
		override protected HandshakeMessage getFinishedMessage()
		{	HandshakeMessage FinMess;

			// The 36 bytes hold the 16-byte MD5 digest at offset 0, followed by the 20-byte SHA1
			// digest at offset 16.
			FinMess = new HandshakeMessage( HSmessType.Finished, new byte[36]);
				/* 設Finished Messaage	*/

			Ssl3Mac_CSP	hashMD5  = new Ssl3Mac_CSP( HashType.MD5 , this._MD5HashLocal , this._masterSecret);
			Ssl3Mac_CSP	hashSHA1 = new Ssl3Mac_CSP( HashType.SHA1, this._SHA1HashLocal, this._masterSecret);

			// The sender label ties the MAC to the client's direction. The server's Finished is
			// checked with "SRVR" instead, so the two messages differ even over the same
			// transcript.
			byte[]	Sender = new byte[]{ (byte)'C', (byte)'L', (byte)'N', (byte)'T'};
			hashMD5.TransformFinalBlock(  Sender, 0, 4);
			hashSHA1.TransformFinalBlock( Sender, 0, 4);

			FinMess.copyIntoFragment( 0, hashMD5.Hash , 0, 16);
			FinMess.copyIntoFragment(16, hashSHA1.Hash, 0, 20);

			// The MAC objects are released once both digests are copied into the fragment.
			hashMD5.Clear();
			hashSHA1.Clear();

			return( FinMess);
		}
        
		/// <summary> 驗證Finished Message
		/// </summary>
		/// <param name="peerFinished">對方傳來的Finished Message。</param>
		/// <returns> 若通過驗證則為true，否則為false。</returns>
		/// <seealso cref="SecShare.HandshakeMessage" />
		override protected Boolean ms_Finished_verify( byte[] peerFinished)
		{	String logHead = "[ms_Finished_verify]";
			log( logHead + KjString.str_Enter);

			// Null input or a length other than 36 is rejected before any hashing.
			if(peerFinished == null)
				return(false);
			if(peerFinished.Length != 36)
				return(false);

			int i;

			byte[]	locFinish = new byte[36];
			// The remote hash pair is used here, so the expected value matches what the server
			// computed when it sent its Finished.
			Ssl3Mac_CSP	hashMD5 = new Ssl3Mac_CSP(HashType.MD5,  this._MD5HashRemote , this._masterSecret);
			Ssl3Mac_CSP	hashSHA1= new Ssl3Mac_CSP(HashType.SHA1, this._SHA1HashRemote, this._masterSecret);

			hashMD5.TransformFinalBlock(  new byte[]{(byte)'S', (byte)'R', (byte)'V', (byte)'R'}, 0, 4);
			hashSHA1.TransformFinalBlock( new byte[]{(byte)'S', (byte)'R', (byte)'V', (byte)'R'}, 0, 4);

			System.Array.Copy( hashMD5. Hash, 0, locFinish, 0, 16);
			System.Array.Copy( hashSHA1.Hash, 0, locFinish,16, 20);
			hashMD5 .Clear();
			hashSHA1.Clear();

			// Comparison stops at the first differing byte and returns false.
			for( i=0; i < locFinish.Length; i ++)
				if(locFinish[i] != peerFinished[i])
					return(false);

			log( logHead + " End (verity OK)");
			return( true);
		}
        
		/// <summary> 傳回此Controller實際實作的Protocol版本。
		/// </summary>
		public override ProtocolVersion getVersion()
		{	return( new ProtocolVersion((byte)3, (byte)0));
		}
	}
}
