/*
 * Finds an encrypted block in a text (a dashed line followed by "Encryption:", header lines, a
 * Base64 body and a closing dashed line) and decrypts it with Rijndael. The key comes either from
 * key XML read from an http URL or a local file, or from the MD5 hash of a password typed into a
 * dialog. get_encryptedContents must run first, because it sets _pos0, _pos1, _iv, _charset,
 * _decodeKeyUrl and _encry, which every decrypt path reads. The interactive paths decrypt on
 * worker threads and marshal the result to the base form with BeginInvoke. After confirmation, the
 * plaintext is spliced into the text box in place of the block. Key XML fetched over http is kept
 * in a static cache shared by all instances.
 */
using System;
using System.Text;
using System.Windows.Forms;
using KjCrypt;
using KjTcpIp;
using KjFormClassNs;
using TorveNix;
namespace KjMacroExNs
{   /// <summary>
    /// baseFormをメインパネルにしている前提
    /// </summary>
	public class Rijn
	{	private delegate void DLG_decrypt(object dec_mess); // BeginInvokeすれば、自ｽﾚｯﾄﾞのｽｺｰﾌﾟで動作される。
		
	///=====================================================
		/// <summary>
		/// 暗号化されたファイルを復号化する
		/// </summary>
		private Form		_baseForm;
		private DbgLog	_log;
		private TextBox	_txBox;

		/// <summary>
		/// _src is the whole text; _pos0 and _pos1 are the start and exclusive end of the block
		/// within it, and stay -1 until get_encryptedContents finds them.
		/// </summary>
		string			_src;
		string			_charset="UTF-8";
		int				_pos0=-1;
		int				_pos1=-1;
		/// <summary>
		/// Stays null when the block has no IV header, and is then passed to RijndaelUtil as null.
		/// </summary>
		byte[]			_iv;
		byte[]			_encry;
		/// <summary>
		/// Time zone used to read the expire element of the key XML; the constructor overwrites
		/// this default.
		/// </summary>
		string			TZONE="JST";

		/// <summary>
		/// Both are cleared at the start of each decryptByKey call, so they hold only the latest
		/// attempt.
		/// </summary>
		string			_decrypted_str;
		string			_decrypted_error;

		/// <summary>
		/// An http URL or a local path; when non-null, decrypt takes the key-file path instead of
		/// the password dialog.
		/// </summary>
		string			_decodeKeyUrl;
		StringUtil		_cfg;
		ColorPack		_Env;
		ProxySet		_PROXY;
		string			_error;
		System.Threading.Thread	decrypt_th;


		/// <summary>
		/// Static, so every instance shares it; lookups and inserts are wrapped in mLock/mUnlock,
		/// and each entry holds the URL and the XML text.
		/// </summary>
		private static TripleStr _urlCache=new TripleStr(0);


	public Rijn(string src, StringUtil cfg, ColorPack env, ProxySet pxset, string tZone,
		Form baseForm, TextBox txBox, DbgLog log)
	{	_src=src;
		_cfg=cfg;
		_Env=env;
		_PROXY=pxset;
		TZONE=tZone;
		_baseForm=baseForm;
		_txBox=txBox;
		_log=log; 
	}
	///=====================================================
		private void log(string str)
		{	if (_log==null) return;
			_log.wLog("[ElvaTo_decRijn]"+str);
		}
		private void eLog(string str)
		{	if (_log==null) return;
			_log.wLog("[!][ElvaTo_decRijn]"+str);
		}
	///=====================================================

		public bool get_encryptedContents()
		{	string me="[get_encryptedContents]";
			// Returns false when either marker is missing or anything throws, such as invalid
			// Base64; returns true once _encry is decoded.
			try
			{
				string sgl;

				// 開始位置の取得
				//++++++++++
				// "-----\r\nEncryption:"のはず

					string pos0s="---\r\nEncryption:";
					_pos0=_src.IndexOf(pos0s);
					if (_pos0<0) return false;
					while (_pos0>0 && _src[_pos0-1]=='-') _pos0--;


					string posEnd="---\r\n";
					// The closing marker is searched only after the start marker; _pos1 then moves
					// past it, so the closing line is inside the block.
					_pos1=_src.IndexOf(posEnd, _pos0+pos0s.Length);
					if (_pos1<0) return false;
					_pos1+=posEnd.Length;
					
					KjString kjS =new KjString(_src.Substring(_pos0, _pos1-_pos0));
					log(me+" kjs="+kjS.String);

				//++++++++++

				StringUtil ss=null;
				kjS.splitBy_CRLFcode(ref ss);

				// Header lines are popped until KjString.isNOZLS is true for one; lines matching
				// no header, such as the opening dashed line, are skipped.
				while (true)
				{	sgl=ss.getTop(true); // ":"を含む行
					if (KjString.isNOZLS(sgl)) break;
					
					// The value after ":" is trimmed of spaces, tabs and ideographic spaces; an
					// empty value leaves _iv unchanged.
					if (KjString.StartsWith_igC(sgl, 0, "IV:"))
					{
						KjString kjS3=new KjString(sgl);
						if (kjS3.Divide(":", null))
						{	kjS3.useLatter();
							kjS3.Trim(null, ' ', '\t', '　');
							
							log(me+" IV=\""+kjS3.String+"\"");
							
							if (!kjS3.NOZLS)
								_iv=Convert.FromBase64String(kjS3.String);
						}
						continue;
					}
					
					if (KjString.StartsWith_igC(sgl, 0, "Content-Type:"))
					{	KjString knS2=new KjString(sgl);
						SSSutil eleE= knS2.get_elementValue(true, false);
						_charset=eleE.getV1_nMssC("charset", "UTF-8");
						log(me+" _charset=\""+_charset+"\"");
						continue;
					}
					
					if (KjString.StartsWith_igC(sgl, 0, "Key:"))
					{	KjString kjS3=new KjString(sgl);
						
						if (kjS3.Divide(":", null))
						{	kjS3.useLatter();
							kjS3.Trim(null, ' ', '\t', '　');
							
							log(me+" dKey=\""+kjS3.String+"\"");

							// Only an http URL, or a value whose second character is ':' as in
							// "C:\k.xml", is kept; any other Key value is ignored, so the password
							// dialog is used.
							if (kjS3.StartsWith("http://") ||
								kjS3.get_Item(1)==':' ) // Drive設定
							{
								_decodeKeyUrl=kjS3.String;
							}
						}
						continue;
					}
				}
				if (_iv==null) {log(me+" _iv is null, use default IV");}
				
				// Removes the closing dashed line so that only the Base64 body lines are joined.
				ss.deleteALL_if("---", StringUtil.cmpMode.startsWith); // 終りの行
				sgl=ss.get_connectedValue(null);
				log(me+" b64="+sgl);

				// Convert.FromBase64String throws on bad input, which the catch turns into false.
				_encry=Convert.FromBase64String(sgl);

				if (_encry==null)
				{	log(me+" b64 decode error");
					return false;
				}
				return true;
			}
			catch (Exception ex)
			{	eLog(me+ex.ToString());
			}
			return false;
		}


		/// <summary>
		/// Returns the key XML, or a text starting with "NG:", which getKeyFromXml treats as an
		/// error; it checks the cache first, then a local file, then an http download.
		/// </summary>
		private string get_keyXml()
		{
			string me="[get_keyXml]";
			if (_decodeKeyUrl==null)
				return "NG: No Key";

			object[] objS=null;
			_urlCache.mLock();
			// The lock is held only for the lookup; an index other than NullIndex is a hit, and
			// objS[1] is the stored XML.
			int index=_urlCache.getIndexAndMembers_byTypeA(_decodeKeyUrl, ref objS);
			_urlCache.mUnlock();
			if (index!=_urlCache.NullIndex)
			{	string keyR=objS[1] as string;
				if (KjString.notNOZLS(keyR))
				{	log(me+" Detected in _urlCache");
					return keyR;
				}
			}


			// Local files are re-read on every call, because registInCache never stores non-http
			// entries.
			if (!_decodeKeyUrl.StartsWith("http://"))
			{
				if (!KjFile.Exists(_decodeKeyUrl, true))
					return "NG: No file";

				KjLog kL=new KjLog(_decodeKeyUrl, false);
				string bufR=null;
				string dummy=null;
				int fileSize=-1;
				kL.readFileContents(ref bufR, ref dummy, ref fileSize);
				if (bufR==null)
					return "NG: Empty file";
				return bufR;
			}


			//-----------------------
			
			HttpAccess http=null;
			string urlL=_decodeKeyUrl;
			string srvrL;
			int    srvPortL;
			bool   isProxyFlgL;

			// Each pass fetches one URL; a relocation replaces urlL and loops again, and after 8
			// passes the last response is used as it is.
			for (int count=0; count<8; count++)
			{
				if (KjString.isNOZLS(urlL))
				{	eLog(me+" httpUrl NOZLS!");
					return "NG: Bad URL";
				}
				http=new HttpAccess(null, urlL, null, false, _Env.WorkDir);
				http.log=_log;
				http.minimumWaitMsec=2000;

				// The proxy is resolved on each pass, because a relocation may point to another
				// host.
				_PROXY.getServer(urlL, out srvrL, out srvPortL, out isProxyFlgL); 

				if (!http.init_getHeader(srvrL, srvPortL, _PROXY.AbsoluteURI, false))
				{	string error="NG: init_header()";
					eLog(me+error);
					return error;
				}

				if (!http.getWebPage(20, count, isProxyFlgL))
				{	string error="NG: getWebPage() 20[sec] Timeout";
					eLog(me+error);
					return error;
				}

				string re_url;
				if ((re_url=http.isRelocated(3)) != null)
				{	urlL=re_url;
					continue;
				}
				break;
			}

			string ret=http.PageTextBody;
			if (KjString.isNOZLS(ret)) return "NG: Empty page";
			return ret;
		}

		/// <summary>
		/// Turns key XML into key bytes; on failure it returns null and leaves the reason in
		/// _error.
		/// </summary>
		private byte[] getKeyFromXml(string xml_str)
		{	string me="[getKeyFromXml]";
			log(me+" Enter");

			if (xml_str==null)
			{	_error="NG: Key is empty";
				return null;
			}
			if (xml_str.StartsWith("NG:"))
			{	_error=xml_str;
				return null;
			}

			string fromTmp;
			KjString kjs=new KjString(xml_str);
			fromTmp=kjs.Xml_getElement("expire", null);
			if (fromTmp!=null)
			{
				long tick0, tick1;
				int[] ary=KjTime.convTime_fromStr_toYMDHMS(fromTmp, TZONE, out tick0, out tick1);

				// The key is refused from the moment the current time reaches tick0.
				if (KjTime.Now >= tick0)
				{
					fromTmp=KjTime.convToStr_YmdhmsArray(ary);
					fromTmp="NG: Expired "+fromTmp;
					_error=fromTmp;
					log(me+fromTmp);
					return null;
				}
			}

			KjString kjKey=new KjString(kjs.Xml_getElement("key", null));
			byte[] key=kjKey.fromBase64String();
			if (key==null)
			{	_error="NG: B64 decode error";
				return null;
			}

			return key;
		}

		/// <summary>
		/// Sets _decodeKeyUrl for later calls as well; the XML is cached only when it gave a key.
		/// </summary>
		public byte[] getKeyFromUri(string xml_uri, string tZone)
		{	_decodeKeyUrl=xml_uri;
			string xml_str=get_keyXml();
			
			byte[] key=getKeyFromXml(xml_str);

			if (key!=null)
				registInCache(xml_uri, xml_str);

			return key;
		}

		/// <summary>
		/// Returns true even when the URL is already cached; an existing entry is left as it is.
		/// </summary>
		private bool registInCache(string xml_url, string xml_str)
		{	if (xml_url==null) return false;
			if (!xml_url.StartsWith("http://")) return false;
			
			object[] objS=null;
			_urlCache.mLock();
			int index=_urlCache.getIndexAndMembers_byTypeA(xml_url, ref objS);

			if (index==_urlCache.NullIndex)
			{	index=_urlCache.add_nM(new string[]{xml_url, xml_str});
				log("[registInCache] Regist in _urlCache idx="+index+" URL="+xml_url);
			}
			_urlCache.mUnlock();
			return true;
		}

		/// <summary>
		/// Synchronous path with no dialogs: key XML is used when the block or urlMode supplies a
		/// location, and otherwise the MD5 hash of key_str in UTF-8 serves as the key.
		/// </summary>
		public string decrypt_auto(string key_str, bool urlMode, string tZone, out string error)
		{	string me="[decrypt_auto]";
			byte[] key=null;
			try
			{	log(me+KjString.str_Enter+" urlMode="+urlMode);
				error=null;
				if (_decodeKeyUrl==null)
				{	if (urlMode)
						{_decodeKeyUrl=key_str;} 
				}
				if (_decodeKeyUrl!=null)
				{	string xml_str=get_keyXml();
					key=getKeyFromXml(xml_str);
					
					if (key==null)
					{	error=_error;
						return null;
					}

					if (!decryptByKey(key, false))
					{	error=_decrypted_error;
						return null;
					}
					// Caches only after a successful decryption, so XML whose key fails is never
					// served from the cache.
					registInCache(_decodeKeyUrl, xml_str);
					return _decrypted_str;
				}

				string md5str="x2";
				byte[] md5=EncDec.get_MD5hash(key_str, "UTF-8", ref md5str);
				log(me+" key hash computed");

				if (!decryptByKey(md5, false))
				{	error=_decrypted_error;
					eLog(me+" End, error="+error);
					return null;
				}
				log(me+" End, decrypted length="+_decrypted_str.Length);
				return _decrypted_str;
			}
			catch (Exception ex)
			{	error=ex.ToString();
				eLog(me+" End, error="+error);
			}
			return null;
		}

		/// <summary>
		/// Returns true once a thread is started or the dialog has closed, not when decryption
		/// succeeds.
		/// </summary>
		public bool decrypt()
		{	string me="[decrypt]";

			if (_decodeKeyUrl!=null)
			{
				try
				{	decrypt_th=new System.Threading.Thread(new System.Threading.ThreadStart(decrypy_th));
					decrypt_th.IsBackground=true;
					decrypt_th.Start();
					return true;
				}
				catch
				{}
				return false;
			}

			try
			{
				if (_encry==null) return false;

				KjInputForm dlg=new KjInputForm(_baseForm.Left+10, _baseForm.Top+10, 
					"パスワードまたはパスフレーズ", "Input passward or passphrase", _Env);
				StringUtil useL1=new StringUtil(null, 0);
				useL1.put("");
				useL1.put("Input the passward or passphrase here");
				dlg.set_selectList(1, ref useL1, "Passward", false);

				dlg.set_browseMode(2, 'f', null);

				
				StringUtil useL2=new StringUtil(null, 0);
				StringUtil cfgL=_Env.Reg.getValues("partialEncrypt.URI");
				if (cfgL!=null) useL2.moveFrom(cfgL, ":TAIL:");
				useL2.put("");
				useL2.put(@"C:\Documents and Settings\～ (キーファイルの指定も可能: You can use the local keyfile)");
				useL2.put("http://～ (サーバ上のキーも指定可能: You can use the key on the server)");
				
				dlg.set_selectList(2, ref useL2, "Key file", false);
				dlg.set_checkBox1("キーファイルを使用(Use Key file)", false, 18, null);

				dlg.Obligatory=3;
				KjInputForm.InputEndEventHandler ev=new KjInputForm.InputEndEventHandler(decryptEv);
				dlg.addEv_OnInputEnd(ev);
				dlg.ShowDialog(_baseForm);
				return true;
			}
			catch (Exception ex)
			{	eLog(me+ex.ToString());
			}
			return false;
		}

		/// <summary>
		/// Worker for the key-URL path; errors are reported through a message box, not a return
		/// value.
		/// </summary>
		private void decrypy_th()
		{
			try
			{
				string xml_str=get_keyXml();
				byte[] key=getKeyFromXml(xml_str);
				
				if (key==null)
				{	KjMessageBox.execBy_DLG(_baseForm, _Env, "Error: Bad Key", "!指定されているキーは、使用できません。\r\n"+_decodeKeyUrl+"\r\n"+_error, PopupMessage.DispMode.MOD_WAITinGUI);
					return;
				}
				if (!decryptByKey(key, true))
					return;
				registInCache(_decodeKeyUrl, xml_str);
			}
			catch (Exception ex)
			{	eLog("[decrypy_th]"+ex.ToString());
				KjMessageBox.execBy_DLG(_baseForm, _Env, "Error: Bad Key", "!"+_decodeKeyUrl+"\r\n"+ex.Message, PopupMessage.DispMode.MOD_WAITinGUI);
			}
		}

		private void decryptEv(object s, InputEndEventArgs ev)
		{
			// An empty password sends the dialog result to the key-file path; otherwise the
			// password is hashed. Both run on Threader threads.
			if (!ev.result) return;

			if (KjString.isNOZLS(ev.Select1))
			{	Threader th=new Threader(new Threader.X(decryptEv_getThread), new object[]{ev});
				th.go();
				return;
			}

			Threader th2=new Threader(new Threader.X(decryptEv_th), new object[]{ev});
			th2.go();
		}

		/// <summary>
		/// Hashes the typed password with MD5; with popup set, decryptByKey reports errors itself
		/// and schedules the result dialog.
		/// </summary>
		private void decryptEv_th(object[] prms)
		{	string me="[decryptEv_th]";
			
			try
			{
				InputEndEventArgs ev=prms[0] as InputEndEventArgs;

				string md5str=null;
				byte[] md5=EncDec.get_MD5hash(ev.Select1, "UTF-8", ref md5str);
				log(me+" key hash computed");

				decryptByKey(md5, true);
				System.Threading.Thread.CurrentThread.Abort();
			}
			catch
			{}
		}
		/// <summary>
		/// Select2 must be an http URL or an existing file; otherwise the "password too short"
		/// message is shown.
		/// </summary>
		private void decryptEv_getThread(object[] prms)
		{
			try
			{	InputEndEventArgs ev=prms[0] as InputEndEventArgs;

				if (KjString.notNOZLS(ev.Select2))
				{	if (ev.Select2.StartsWith("http://") ||
						KjFile.Exists(ev.Select2, false))
					{	_decodeKeyUrl=ev.Select2;
						string xml_str=get_keyXml();
						byte[] key=getKeyFromXml(xml_str);
						if (key==null)
						{	KjMessageBox.execBy_DLG(_baseForm, _Env, "Error: Bad file", "!正しくないキーファイルです。\r\n"+ev.Select2,
								PopupMessage.DispMode.MOD_WAITinGUI);
							return;
						}
						if (decryptByKey(key, true))
						{	registInCache(_decodeKeyUrl, xml_str);
						}
						return;
					}
				}
				KjMessageBox.execBy_DLG(_baseForm, _Env, "passward is too short", "パスワードが短すぎます",
					PopupMessage.DispMode.MOD_WAITinGUI);
			}
			catch{}
			System.Threading.Thread.CurrentThread.Abort();
		}


		/// <summary>
		/// Accepts any key bytes despite the parameter name; on success _decrypted_str holds the
		/// text, decoded with the header's charset.
		/// </summary>
		private bool decryptByKey(byte[] md5, bool popup)
		{	string me="[decryptByKey]";

			_decrypted_str=null;
			_decrypted_error=null;
			try
			{		
				if (md5==null || md5.Length<1)
				{	_decrypted_error="MD5 hashが計算できません。";
					eLog(me+_decrypted_error);
					if (popup)
						KjMessageBox.execBy_DLG(_baseForm, _Env, "Error: Cannot get MD5 hash", "!"+_decrypted_error, PopupMessage.DispMode.MOD_WAITinGUI);
					return false;
				}

				RijndaelUtil cryp=new RijndaelUtil(md5, _iv);
				if (!cryp.EncDec)
				{	_decrypted_error="Rijndael使用不可\r\n"+cryp.ErrorString;
					eLog(me+_decrypted_error);
					if (popup)
						KjMessageBox.execBy_DLG(_baseForm, _Env, "Error: Rijndael is NOT available", "!"+_decrypted_error, PopupMessage.DispMode.MOD_WAITinGUI);
					return false;
				}

				byte[] decripted=cryp.decrypt(_encry);
				
				if (decripted==null) 
				{	_decrypted_error="解読できません。パスワードが違うのかもしれません。\r\n"+cryp.ErrorString;
					eLog(me+_decrypted_error);
					if (popup)
						KjMessageBox.execBy_DLG(_baseForm, _Env, "Error: Cannot decrypt", "!"+_decrypted_error, PopupMessage.DispMode.MOD_WAITinGUI);
					return false;
				}

				Encoding enc=TextEnc.getEncoding(_charset);
				_decrypted_str=enc.GetString(decripted);

				// The result dialog is shown from a separate thread so that this worker can
				// return.
				if (popup)
				{	Threader th=new Threader(new Threader.X(decryptTh), new object[]{_decrypted_str});
					th.go();
				}
				return true;
			}
			catch (Exception ex)
			{	_decrypted_error="Exception: "+ex.ToString();
				eLog(me+_decrypted_error);
			}
			return false;
		}

		/// <summary>
		/// Waits 100 ms, then uses BeginInvoke so the clipboard copy and the dialog run on the base
		/// form's thread.
		/// </summary>
		private void decryptTh(object[] prms)
		{	
			try
			{
				System.Threading.Thread.Sleep(100);
				object[] objS=new object[]{prms[0]};
				_baseForm.BeginInvoke(new DLG_decrypt(dlg_decrypt), objS);
			}
			catch{}
			System.Threading.Thread.CurrentThread.Abort();
		}

		private void dlg_decrypt(object dec_mess)
		{	string me="[dlg_decrypt]";

			try
			{
				string str=dec_mess as string;
				// The text is copied before the confirmation dialog, so it reaches the clipboard
				// even if the user answers No.
				copyToClipboard(str);

				KjMessageBox dlg=new KjMessageBox(_baseForm.Left+10, _baseForm.Top+10, 
					_Env, "YesNo", "Decrypted", "?パスワードが正しい場合、正しく復号化されています。\r\nこの内容はクリップボードにコピーされています。",
					"Decrypted As:", str, "正しく複号化されていますか?");
				dlg.wideHeight();
				dlg.wideWidth(200);
	
				KjMessageBox.MessageConfEventHandler ev=new KjMessageBox.MessageConfEventHandler(decryptYesNoEv);
				dlg.addEv_OnMessageConf(ev);
				dlg.ShowDialog(_baseForm);
			}
			catch (Exception ex)
			{	eLog(me+ex.ToString());
			}
		}

		private void copyToClipboard(string str)
		{
			try
			{	Clipboard.SetDataObject(str, true);
				_Env.playWaveCopy();
			}
			catch
			{}
		}

		/// <summary>
		/// On Yes, rebuilds the text from _src. With _pos0=2 and _pos1=40, it keeps the first two
		/// characters, inserts the plaintext and appends _src from index 40, replacing the whole
		/// block with its dashed lines.
		/// </summary>
		private void decryptYesNoEv(object sender, MessageConfEventArgs e)
		{
			if (!e.isYes) return;

			string head="";
			if (_pos0!=0)
				head=_src.Substring(0, _pos0);
			
			string tail=_src.Substring(_pos1);

			if (_txBox!=null)
				_txBox.Text=head+_decrypted_str+tail;
		}
	}
}
