/*
 * Builds mail-list XML files for POP3 and IMAP4 accounts on a background worker and answers each
 * request over UDP with the resulting file name or a failure cause. request() hands requests to
 * _cmd.put_wM, and Thread_exec, started by the constructor, reads entries back from the same _cmd
 * with getTop_wM. It dispatches on the protocol field to convToXML (POP3) or convToXML_imap4
 * (IMAP4) and sends an "@mailList" reply. Both paths rebuild a list from a working ".use" file
 * merged with side files (.deleted, .flags, .apd, .reFwd and others). One IMAP4 session is kept in
 * _imap4 across requests, guarded by _imap4_locker, and the worker drops it once its PastSec
 * reaches 3600.
 */
using System;
using System.Text;
using System.IO;
using System.Threading;

using System.Security;

using TorveNix;
using KjUdp;
using KjTcpIp;

namespace BelvaVel
{
	/// <summary>
	/// メールリスト作成関数
	/// </summary>
	public class ElvaTo_MLS
	{
		#region === Definitions ===
		
		// POP3.　@mailList用
		private SSSutil _cmd;
		
		/// <summary>
		/// Worker thread running Thread_exec. It is a background thread, so it does not keep the
		/// process alive, and it is started once in the constructor.
		/// </summary>
		private Thread trd1;
		private DbgLog _log;
		private UdpRecv _UDP;
		/// <summary>
		/// Source of the last-access value appended to every OK reply. It stays null until
		/// set_LastAccessInstance is called, and OK replies dereference it directly, so it must be
		/// set before the first successful list is returned.
		/// </summary>
		LSutil _LastAccess;
		ElvaTo _ElvaTo;

		// IMAP4
		private Imap4 _imap4;
		/// <summary>
		/// Lock object for _imap4, taken by the idle check in Thread_exec, LetsLoginImap4,
		/// LetsDisposeImap4 and the IMAP4 server calls. _imap4_ticks records KjTime.Now when a
		/// session is created or reused, and -1 when login fails.
		/// </summary>
		string _imap4_locker = "Imap4";
		// Storing Ticks when created imap4
		private long _imap4_ticks = -1;

		#endregion === Definitions ===
		
		
		/// <summary>
		/// コンストラクタ
		/// </summary>
		/// <param name="mainCls">GTmailクラスのインスタンス</param>
		public ElvaTo_MLS(ElvaTo mainCls)
		{
			// The log, the UDP sender used for replies and, later in get_pop3Dir, the
			// configuration all come from the main ElvaTo instance. _LastAccess is supplied
			// separately.
			_ElvaTo = mainCls;
			this._log = mainCls.Log;
			this._cmd = new SSSutil();
			this._UDP = mainCls.UDPr;
			this._LastAccess = null;

			try{
				// The worker starts at the end of construction. thread_trd1_valid is a field
				// initializer, so it is already true when Thread_exec first checks it. A failure
				// to start is only logged, leaving the object without a worker.
				trd1 = new Thread(new ThreadStart(this.Thread_exec));
				trd1.IsBackground = true;
				trd1.Start();
			}catch(Exception ex){
				eLog("[ElvaTo_MLS] Thread_exec() start failed!", ex);
			}
		}// コンストラクタ

		/// <summary>ログ関数</summary>
		/// <param name="mess">ログに保存する文字列</param>
		private void log(string mess){
			// Both log helpers do nothing when the main instance supplied no log.
			if(_log == null){ return; }
			_log.wLog("[MLS]" + mess);
		}
		
		/// <summary>エラーログ関数</summary>
		/// <param name="str">ログにそえるおまけ情報文</param>
		/// <param name="ex">例外情報があれば</param>
		private void eLog(string str, Exception ex){
			if(_log == null){ return; }
			_log.wLog("[!][MLS]"+str);
			if(ex != null){ _log.wLog(" Exception Inf:"+ ex.ToString() ); }
		}
		
		/// <summary>クラスLSutilのインスタンスを使用可能にする</summary>
		/// <param name="lasacc">LSutilクラスのインスタンス</param>
		public void set_LastAccessInstance(LSutil lasacc){
			this._LastAccess = lasacc;
		}
		
		#region ----- Thread Functions -----

		/// <summary>
		/// Loop flag for Thread_exec. Once cleared, the loop finishes its current pass, including
		/// the 150 ms sleep, and then exits.
		/// </summary>
		private bool thread_trd1_valid = true;

		/// <summary>スレッドを強制終了させる</summary>
		public void stop_Threads(){
			thread_trd1_valid = false;
		}

		/// <summary>メール一覧作成スレッド</summary>
		private void Thread_exec(){
			// Each pass handles at most one queued request, then checks the IMAP4 idle limit, then
			// sleeps 150 ms. Exceptions inside a pass are logged and the loop continues; only an
			// exception outside the inner try ends the loop.
			log("[MLS] Enter Loop...");
			try{
			while(thread_trd1_valid){
				try{
				// A negative stat or a null entry means nothing is processed this pass. xdr[3]
				// picks the protocol, xdr[0] holds the '+++'-separated request text, xdr[1] the
				// reply host and xdr[2] the reply port as text.
				int stat = -1, lport;
				string[] xdr = _cmd.getTop_wM(true, ref stat);
				// This while acts as an if: every branch ends in break, so at most one entry is
				// handled before the idle check and sleep.
				while(xdr != null){
					if(stat < 0){ break; }
					
					if(xdr[3] != null && xdr[3].Equals("pop3")){
						// "pop3"フィールドがあれば

						StringUtil recvArg = new StringUtil();
						// Item 1 of the split request is the tag passed as key_str to the POP3
						// path. The reply goes back to xdr[1] at the parsed port.
						recvArg.split_byString(xdr[0], "+++", false, null);
						lport = -1;
						KjString.convToInteger32(xdr[2], ref lport);
						string[] md = convToXML(recvArg.get_Item(1), xdr[1], lport );
						
						// convToXML signals success with exactly "OK" (not "OK:") and puts the XML
						// file name in md[1]. Otherwise md[0] is "NG" and md[1] a cause that is
						// echoed in the reply.
						if(md[0].Equals("OK")){
							// The OK reply has these fields, each followed by '+++': @mailList,
							// OK, the tag, the list file name, and the last-access value for the
							// tag, with -1 passed as the default.
							_UDP.putMessage(
								"@mailList+++OK+++" + recvArg.getString(1) 
								+ "+++" +  md[1] + "+++" 
								+ _LastAccess.getLong_byString_nM(recvArg.getString(1), -1) + "+++"
								, 4, xdr[1], lport);
						}else{
							_UDP.putMessage(
								"@mailList+++" + md[0] + "+++" + recvArg.getString(1)
								+ "+++(Cause:" + md[1] + ")+++"
								, 4, xdr[1], lport );
						}
						
					}else if(xdr[3] != null && xdr[3].Equals("imap4")){
						// "imap4"フィールドがあれば

						StringUtil recvArg = new StringUtil();
						recvArg.split_byString(xdr[0], "+++", false, null);
						lport = -1;
						KjString.convToInteger32(xdr[2], ref lport);
						// For IMAP4, item 1 of the request is the account id and item 2 the
						// mailbox name in UTF-8.
						string[] md = convToXML_imap4(recvArg.get_Item(1), recvArg.get_Item(2));
						
						// The IMAP4 path signals success with an "OK:" prefix, which also covers
						// the fallbacks that return a copy of an older list. The NG reply carries
						// both result strings.
						if(md[0].StartsWith("OK:")){
							_UDP.putMessage(
								"@mailList+++OK+++" + recvArg.getString(1) 
								+ "+++" +  md[1] + "+++" 
								+ _LastAccess.getLong_byString_nM(recvArg.getString(1), -1) + "+++"
								, 4, xdr[1], lport);
						}else{
							_UDP.putMessage(
								"@mailList+++NG+++"
								+ recvArg.get_Item(1)
								+ "+++(Cause:" + md[0]  + "/" + md[1]
								+ ")+++"
								, 4, xdr[1], lport );
						}
						
					}else{
						break;
					}
					break;
				}// サービスリクエスト処理
				
				// 通信が一定時間 (1時間) 行われていなければ、確保したSSLを解放
				lock(_imap4_locker){
					// Another while used as an if. When the kept session's PastSec reaches 3600
					// (60*60), it is logged out with a 5000 timeout and disposed, so the next
					// IMAP4 request logs in again through LetsLoginImap4.
					while(_imap4 != null){
						if(_imap4.PastSec < 60*60) break;
						
						_imap4.logout(5000, true);
						_imap4.Dispose();
						_imap4 = null;
						
						break;
					}
				}
				}catch(Exception ex){ eLog("[MLS][Thread_exec] Exception in request!", ex); }
				Thread.Sleep(150);
			}// サービス永遠ループ
			}catch(Exception ex){ eLog("[MLS][Thread_exec] Exception!!", ex); }
			log("[MLS] Exit Loop...");
		}// Thread_exec()  Creating mailList Thread
		
		/// <summary>通信要求を受け付ける</summary>
		/// <param name="svr">相手先ホスト名 (POP3サーバ名 or MailBoxId)</param>
		/// <param name="rcvData">UDP等の情報 (rcvData.get_Item(4)には、trd4ticksとは無関係な数値を入れてください)</param>
		/// <param name="trd4ticks">前回処理ティック値(-1:最初, 0:初期値)</param>
		/// <returns>behind requests number</returns>
		public int request(string svr, StringUtil rcvData, long trd4ticks){
			// trd4ticks is the tick value of the previous processing pass; -1 and 0 skip the
			// check. If that pass is more than 180 seconds old, a warning is logged three times
			// and a type-3 "caution" message is sent to host item 3 of rcvData at the port in item
			// 4 (0 when unreadable).
			if(trd4ticks > 0){
				long target_diff = KjTime.getDiff_tik2sec(trd4ticks);
				if(target_diff > 180){
					eLog("[request] CAUTION!! POP3 STOPPED "+ target_diff +"[sec] !!", null);
					eLog("[request] CAUTION!! POP3 STOPPED "+ target_diff +"[sec] !!", null);
					eLog("[request] CAUTION!! POP3 STOPPED "+ target_diff +"[sec] !!", null);
					_UDP.putMessage("caution+++POP3 STOP+++"+ target_diff +"+++"
						, 3
						, rcvData.getString(3)
						, rcvData.getAsInteger(4, 0));
				}
			}
			// The request is queued whether or not the warning was sent. Items 2, 3 and 4 of
			// rcvData and the server name go to put_wM, whose return value is passed back
			// unchanged.
			return _cmd.put_wM(rcvData.get_Item(2), rcvData.get_Item(3), rcvData.get_Item(4), svr);
		}// request()

		#endregion ----- Thread Functions -----

//////////////////////////////////////////////////////////////////////////////////////////////////////
//	ここから		POP3関数群
//////////////////////////////////////////////////////////////////////////////////////////////////////
		
		/// <summary>メール作業ファイルが存在するディレクトリを探す</summary>
		/// <param name="key_str">タグ名</param>
		/// <returns>メール作業ファイルが存在するディレクトリ</returns>
		private string get_pop3Dir(string key_str){
			// Resolves the tag's working directory by looking up the tag plus ".dir" in a location
			// file, so tag "abc" looks up "abc.dir". A null result means the tag is undefined and
			// makes _convToXML fail with "config failure (1)".
			string fname = null;
			
			log("[get_pop3Dir] key_str=\"" + key_str + "\" ");
			
			fname = _ElvaTo.Config.getValue_ssC("pop3.access.file");
			if(fname == null){
				// Without "pop3.access.file", the path falls back to ELVATO_HOME (default "C:")
				// plus \ctrl\pop3_dir.txt.
				fname = _ElvaTo.Config.getValue_ssC("ELVATO_HOME", "C:");
				fname += "\\ctrl\\pop3_dir.txt";
			}
			
			string ans = KjLog.getValue_oneWord(fname, key_str + ".dir");

			return ans;
		}// get_pop3Dir()
		
		/// <summary>POP3サーバからメールリストを取得する</summary>
		/// <param name="key_str">タグ名</param>
		/// <param name="host">サーバ</param>
		/// <param name="port">ポート番号</param>
		/// <returns>メール一覧XMLファイル名</returns>
		private string[] convToXML(string key_str, string host, int port)
		{
			// Turns any exception from _convToXML into the same two-element result as other
			// failures ("NG" and the exception text), so the worker always has a reply to send.
			try{
				return _convToXML(key_str, host, port);
			}catch(Exception ex){
				eLog("[convToXML]", ex);
				string[] rr = new string[2];
				rr[0] = "NG";
				rr[1] = ex.ToString();
				return rr;
			}
		}// convToXML()		
		
		private string[] _convToXML(string key_str, string host, int port)
		{
			// rr holds "NG" and a short cause until every step succeeds, then "OK" and the created
			// file name. The steps are: find the tag's pop3.cfg, read its "pop3.mailList" base
			// name, load "<base>.use", read the side files, and write a new list in the work
			// directory.
			string logHead = "[_convToXML]["+ key_str +"]";
			log(logHead +" host=\""+ host +":"+ port +"\" ");
			string[] rr = new string[2];
			rr[0] = "NG";	rr[1] = "misc";
			int i, j;
			string mpath;
			
			// pop3設定ファイルの場所を取得
			string pop3_Dir = get_pop3Dir(key_str);
			if(pop3_Dir == null){
				eLog(logHead +" No definition for \""+ key_str +".dir\" in pop3 file! " , null);
				rr[1] = "config failure (1)";
				return rr;
			}
			string fnameCfg = pop3_Dir +"\\pop3.cfg";
			log(logHead +" fnameCfg \""+ fnameCfg +"\" ");			
			
			// 使用するメールリストファイルを取得
			string mailList = KjLog.getValue_oneWord(fnameCfg, "pop3.mailList");
			// The null check comes after convert_Keywords, so the expanded value names the .use,
			// .notFound and .stop files below.
			mailList = KjLog.convert_Keywords(mailList);
			log(logHead +" \"pop3.mailList\" definition: \""+ mailList +"\" ");
			if(mailList == null){
				rr[1] = "config failure (2)";
				return rr;
			}
			string fname_use = mailList + ".use" ;//最低限の定義
			string fname_nf = mailList + ".notFound" ;//残存メール一覧
			string fname_stop = mailList + ".stop" ; //書き換え禁止メール一覧
			
			// 使用するメールリストファイルの存在を確認
			log(logHead +" checking usefile. \""+ fname_use +"\" ");
			// A missing .use gives "No file"; an existing file whose info cannot be read gives
			// "config failure (3)".
			if(! KjFile.Exists(fname_use, false)){
				log(logHead +" usefile is Not exists. \""+ fname_use +"\" ");
				rr[1] = "No file";
				return rr;
			}
			string[] args = KjFile.get_fInfStrings(fname_use);
			if(args == null){
				log(logHead +" usefile is Not exists. \""+ fname_use +"\" ");
				rr[1] = "config failure (3)";
				return rr;
			}
			log(logHead +" detect usefile. \""+ fname_use +"\" ");
		
			// 使用するメールリストファイルを読み込む
			byte[] xmlBD = null;
			int ucnt = -1;
			byte[] xCrLf = {0x0D, 0x0A};
			log(logHead +" Read usefile \""+ fname_use +"\"...");
			KjLog loF = new KjLog(fname_use, false) ;
			// The .use content is read into xmlBD, and ucnt is the length that block parsing uses
			// below. The reader is closed and its mutex released before any side file is opened.
			loF.readBinData(-1, ref xmlBD, out ucnt, 30000);
			loF.Close(); loF.UnsetMutex(); loF = null;
			log(logHead +" Red usefile \""+ fname_use +"\"");

			// 【POP3の転記サポート】 戻してほしいメールと、消してほしいメールリストを得る
			System.Threading.Thread.Sleep(20);
			// renew_stopFile prunes the .stop list of paths that no longer exist. fname_stop is
			// then reused for each side file name in turn.
			renew_stopFile(fname_stop);	
			fname_stop = mailList +".reFwd";
			// Side files are read as unique, case-insensitive lists: .reFwd (two columns, indexes
			// passed to mailFlags.updateXml_reFwd), .yonda (sources whose NEW! mark is cleared),
			// .deleted (sources left out), .flags (two columns, flag marker) and .apd.
			StringUtil reFwd = (new KjLog(fname_stop, false))
				.readFile_flags(KjLog.rMode.trim | KjLog.rMode.twoColumns | KjLog.rMode.unique | KjLog.rMode.ignCase, 20000);
			fname_stop = mailList +".yonda";
			StringUtil yN = (new KjLog(fname_stop, false))
				.readFile_flags(KjLog.rMode.wMutex | KjLog.rMode.trim | KjLog.rMode.unique | KjLog.rMode.ignCase, 20000);
			fname_stop = mailList +".deleted";
			StringUtil delF = (new KjLog(fname_stop, false))
				.readFile_flags(KjLog.rMode.wMutex | KjLog.rMode.trim | KjLog.rMode.unique | KjLog.rMode.ignCase, 20000);
			// An empty .deleted list becomes null, so later code treats it as no filter.
			if(delF != null){
				if((j = delF.Length) > 0) log(logHead +" delF contains "+ j +" mails. file="+ fname_stop);
				else delF = null;
			}
			fname_stop = mailList +".flags";
			StringUtil flgF = (new KjLog(fname_stop, false)).readFile_flags( 
				  KjLog.rMode.wMutex | KjLog.rMode.unique
				| KjLog.rMode.twoColumns | KjLog.rMode.ignCase, 20000);

			// 「保留保存フォルダへ移動中のメール」一覧を読み出す
			fname_stop = mailList +".apd";
			StringUtil apF = (new KjLog(fname_stop, false)).readFile_flags(
				KjLog.rMode.wMutex | KjLog.rMode.unique | KjLog.rMode.ignCase, 20000);
			
			// 出力先は
			KjLog notF = new KjLog(fname_nf, true);
			notF.writeText_open("utf-8", false, "\r\n", true);
			
			// The new list goes to a "mailList" xml file in the work directory, and its name
			// becomes rr[1]. The root element opened here is closed only after all mail blocks are
			// written.
			KjLog kjlg = new KjLog(ElvaTo.WorkDir, "mailList", 0, "xml");
			kjlg.writeText_open("utf-8", true, "\r\n", false);
			kjlg.writeText_XmlHeader();
			kjlg.writeXml_sTag("mailList", null);
			
			// Sycn with "apF"
			if(apF != null){
				// .apd entries are written first, in file order, each taken from the front of apF
				// until getTop returns null. Each entry's flag is aligned with .flags, and entries
				// whose source is in .deleted are left out.
				j = apF.Length;	// 未処理残存数
				log(logHead +" apdF exists. Length="+ j);
				
				while(true){
					mpath = apF.getTop(true);
					if(mpath == null) break;
					
					KjString kjD = new KjString( mpath );
					
					string fw = kjD.Xml_getElement_wConv("source", "");
					fw = fw.ToLower();
					
					// While used as an if. A .flags index of 0 clears a set flag, and any other
					// found index sets "*" when no flag is present. An entry not in .flags keeps
					// its flag.
					while(flgF != null){
						int k = flgF.getIndex( fw );
						if(k == flgF.NullIndex){ break; }
						mpath = kjD.Xml_getElement("flag", "");
						if(k == 0){ if(mpath.Length <= 0){ break; }
							else { kjD.setXml("flag", ""); }
						}else{ if(mpath.Length >= 1){ break; }
							else { kjD.setXml("flag", "*"); }
						}
						break;
					}// while
					
					if(delF == null){
						kjlg.writeText_one( kjD.String );
						log(logHead +" apdF write: \""+ kjD.String +"\" (delF is null)");
					}else{
						if(delF.getIndex(fw) != delF.NullIndex){
							log(logHead+" source exists in delF, Not append this, \""+ kjD.String +"\"" );
						}else{
							kjlg.writeText_one( kjD.String );
							log(logHead+" apdF wrote: \""+ kjD.String +"\"");
						}
					}
				}// while
			}
			StringUtil wstStr = new StringUtil();
			
			string enc = "utf-8";
			System.Text.Encoding denc = TextEnc.getEncoding(ref enc);
			int updat = 0, scnt = 0;
			int lvp = 0;
			// get_XmlDataBlockByte returns one <mail> block at a time from position lvp and
			// advances it, returning null at the end, which ends the loop. Each block is decoded
			// as UTF-8, updated from the side files, and kept unless .deleted lists its source.
			while(true){
				bool blanked = false;
				
				byte[] Bdt = KjByte.get_XmlDataBlockByte( xmlBD, ucnt, "mail", ref lvp );//※※既存の .apdの要素を消してはいけない
				if(Bdt == null){ blanked = false; }
				else{
					blanked = true;
					KjString kjD = new KjString(denc.GetString(Bdt));
					
					string fw = kjD.Xml_getElement_wConv("source", "");
					fw = fw.ToLower();
					
					while(reFwd != null){
						int f = reFwd.getIndex(fw);
						if(f == reFwd.NullIndex){ break; }
						mailFlags.updateXml_reFwd(kjD, f);
						break;
					}
					
					while(yN != null){
						// 転記完了メール (yonda)
						if(yN.getIndex(fw) == yN.NullIndex){ break; }
						// A source listed in .yonda clears mark1 only when it is exactly "NEW!";
						// other values are left alone.
						if(kjD.Xml_getElement("mark1", "").Equals("NEW!")){
							kjD.setXml("mark1", "");
							break;
						}
						break;
					}// while
					while(flgF != null){
						// ★既読フラッグ (flags)
						int f = flgF.getIndex(fw);
						if(f == flgF.NullIndex){ break; }
						// Same rule as for .apd entries, but applied without checking the current
						// value: index 0 empties the flag, and any other index sets "*".
						if(f == 0){ kjD.setXml("flag", "");	break; }
						kjD.setXml("flag", "*");
						break;
					}// while
				
					// Kept blocks are collected in wstStr rather than written at once, so they can
					// be written out in reverse order afterwards.
					if(delF != null){
						// 削除済みメール (deleted)
						if(delF.getIndex(fw) == delF.NullIndex){
							wstStr.put( kjD +"" );
						}else{
							log(logHead+" delF(Deleted) matched: "+ fw );
						}
					}else{
						wstStr.put( kjD +"" );
					}
					kjD = null; scnt++;
					// Progress is reported every 400 blocks, kept or dropped. scnt counts blocks
					// and updat the reports sent, so the second report carries 800. Each report
					// goes to the requesting host and port with type 1 and is followed by a 100 ms
					// pause.
					if(scnt == 400){
						scnt =0; updat++;
						_UDP.putMessage("@mailList+++GOING+++" + key_str +"+++"+ (updat * 400) +"+++"
							, 1, host, port );
						log(logHead +" 400毎カウント (\"@mailList\"送信)." );
						System.Threading.Thread.Sleep(100);
					}
				}// main 処理 (読み出したデータを配信レベルをEncodingした上で処理する)
				if(! blanked){ break; }
				System.Threading.Thread.Sleep(0);
			}// while
			
			
			j = wstStr.Length;
			if(j > 0){
				// Blocks are written from last collected to first, after the .apd entries. For
				// .use blocks A, B, C, the file holds C, B, A.
				for(i = j-1; i >= 0; i--){
					kjlg.writeText_one( wstStr.getString(i) );
				}
			}
			kjlg.writeXml_eTag("mailList");
			kjlg.Close(); notF.Close();
			
			rr[0] = "OK";	rr[1] = kjlg.FileName;
			log(logHead +" created file is \""+ rr[1] +"\" ");
			return rr;
		}// _convToXML()		
		
		/// <summary>【POP3の転記サポート】 戻してほしいメールと、消してほしいメールリストを更新</summary>
		/// <param name="stop_list">停止ファイル名</param>
		private StringUtil renew_stopFile(string stop_list){
			// The .stop list is read with double-quote handling, under its mutex, in DummyIfEmpty
			// mode. Its unique members are kept, and entries naming files that no longer exist are
			// removed.
			log("[renew_stopFile] reading \""+ stop_list +"\" ");
			
			KjLog stF = new KjLog(stop_list, false);
			StringUtil ans = stF.readFile_flags( 
				KjLog.rMode.doubleQuot | KjLog.rMode.wMutex | KjLog.rMode.DummyIfEmpty , 0);
			stF.Close();
			
			StringUtil stLm = ans.collectUniqueMembers_wM();
			int j = stLm.Length, i;
			for(i=0; i<j; i++){
				if(! KjFile.Exists(stLm.getString(i), false)){
					// ファイルが存在しなければ、そのエントリは削除
					log("[renew_stopFile] No file \""+ stLm.getString(i)
						+"\" ");
					KjFile.Delete(stLm.get_Item(i));
					// After deleting at index i, the loop index and count step back so the item that
					// moves into slot i is checked next.
					stLm.delete(i); i--; j--;
				}
			}
			
			j = stLm.Length;

			// Example: a list of three paths where the second is gone is rewritten with the other
			// two. A list whose paths are all missing removes the .stop file itself.
			if(j < 1){
				log("[renew_stopFile] Void list, Delete the file. \""+ stop_list +"\" ");
				KjFile.Delete(stop_list);	// エントリが無くなったら、＜来て欲しいメールリスト＞ファイル自体を消す。
				return stLm;
			}
			
			// ／＜来て欲しいメールリスト＞ファイルを、現在の要素数で書き換える
			log("[renew_stopFile] ReWrite \".stop\" file. \""+ stop_list +"\" ");
			stF.writeText_open("UTF-8", true, "\r\n", true);
			stF.writeStringUtil(stLm);
		  stF.Close();
		  
		  return stLm;
		}// renew_stopFile()
	
		
		//---------------------------------------------------------------------------
		//
		//		ここまで		POP3関数群
		//
		//---------------------------------------------------------------------------


		//---------------------------------------------------------------------------
		//
		//		ここから		IMAP4 関数群
		//
		//---------------------------------------------------------------------------
		
		/// <summary>1) イメージを確保, 2) "OP"実行中</summary>
		/// <param name="cfg">アカウント情報</param>
		/// <param name="dir">Imap4fileディレクトリ</param>
		/// <returns>「とりあえずこのクラスを使ってください」と判断したら、true</returns>
		private bool LetsLoginImap4(StringUtil cfg, string dir){
			// The shared session is reused only when its ServerId equals the id computed from cfg
			// and both configurations carry an equal "MD5-Hash". A missing hash on either side, a
			// changed hash or another server id all lead to logout and disposal, followed by a
			// fresh loginImap4.
			string logH = "[LetsLoginImap4]";
			log(logH + KjString.str_Enter);
			string erm;
			Imap4util f4u;
			try{
			
				f4u = new Imap4util(ElvaTo.WorkDir);
				lock(_imap4_locker){
				while(_imap4 != null){
					erm = f4u.get_ServerId(cfg);
					// While used as an if. Each break falls through to the logout below, and only
					// the matching-hash case returns early.
					while(_imap4.ServerId.Equals(erm)){
						string hnew = cfg.getValue_ssC("MD5-Hash");
						if(hnew == null) break;
						
						string hold = _imap4.Cfg.getValue_ssC("MD5-Hash");
						if(hold == null) break;
						
						if(! hnew.Equals(hold)){
							log(logH +" config changed, ServerId="+ erm);
							break;	// configが変更していたら、instanceを破棄して、break
						}
	
						log(logH +" Ok, current instance is right. Hash="
							+ hold
							+" ServerId="+ erm);
						_imap4_ticks = KjTime.Now;
						return true;
					}
					log(logH +" Other instance. "+ erm +", "+ _imap4.ServerId);
					_imap4.logout(5000, true);
					_imap4.Dispose();
					_imap4 = null;
					Thread.Sleep(0);
					break;
				}// "別のimap" CHECK
				
				// 既存のイメージが無い、相手先と違っていたら、 ==================
				_imap4 = f4u.loginImap4(cfg, dir, out erm);
				// On login failure, the error text is logged, _imap4 stays null and _imap4_ticks
				// is reset to -1.
				if(_imap4 == null){
					eLog(logH +" NG, _imap create error! "+ erm, null);
					_imap4_ticks = -1;
					return false;
				}
				_imap4.debug_SSL = ElvaTo.DebugSecureSoc;
				log(logH +" Ok, NEW instance is created, debug="+ _imap4.debug_SSL);
				_imap4_ticks = KjTime.Now;
				return true;
				
				}// lock scope
				
			}catch(Exception ex){
				eLog(logH, ex);
				_imap4 = null;
				_imap4_ticks = -1;
			}
			return false;
		}// LetsLoginImap4()
		
		/// <summary>
		/// Logs out (5000 timeout) and disposes the shared session under _imap4_locker. It does
		/// nothing when there is no session, and exceptions are only logged.
		/// </summary>
		private void LetsDisposeImap4(){
			try{
			lock(_imap4_locker){
			if(_imap4 == null) return;
			_imap4.logout(5000, true);
			_imap4.Dispose();
			_imap4 = null;
			}// _imap4 NULL予防 lock
			}catch(Exception ex){
				eLog("[LetsDisposeImap4] excep!", ex);
			}
		}// LetsDisposeImap4()
		
		
		/// <summary>IMAP4サーバからメールリストを取得する</summary>
		/// <param name="serv_ID">アカウント名</param>
		/// <param name="mailBox_u8">Utf8 mailbox name</param>
		/// <returns>メール一覧XMLファイル名</returns>
		private string[] convToXML_imap4(string serv_ID, string mailBox_u8)
		{
			// md[0] is a status beginning "OK:" or "NG:", and on success md[1] is the list file
			// name. The order is: resolve the account, read UIDVALIDITY from the status file, lock
			// the mailbox's .use file, log in, fetch flags, then update a work copy of the list.
			string[] md = new string[2];
			string erm;
			string mailBox, TagInf = null;
			Imap4util ip4u = new Imap4util(ElvaTo.WorkDir);
			ip4u.Log = this._log;
			// When KjString.isNOZLS(mailBox_u8) holds, INBOX is used. Other names are converted to
			// modified UTF-7 for the server, while mailBox_u8 stays UTF-8 for local file names.
			if(KjString.isNOZLS(mailBox_u8)){
				mailBox_u8 = "INBOX"; TagInf = "INBOX";
			}else{
				ModUtf7 cnvU7 = new ModUtf7();
				TagInf = cnvU7.Utf8ToModUtf7(mailBox_u8);
			}
			string logH = "[convToXML_imap4]["+ serv_ID +"]["+ mailBox_u8 +"]";
			log(logH + KjString.str_Enter);
			md[0] = "NG: (nop)";  md[1] = "";

			// configファイルをアカウント名で走査
			string imaDir;
			// get_serverConf also returns the account's IMAP4 file directory in imaDir. An unknown
			// account gives "NG: Bad serv_ID".
			StringUtil oneAcc = _ElvaTo.get_serverConf(serv_ID, out imaDir);
			if(oneAcc == null){
				md[0] = "NG: Bad serv_ID, " + serv_ID;
				return md;
			}

			// ------- IMAP4証明書(validity)取得 ----------------------------------- 大事
			LSutil mBox_stat = ip4u.readStatusFile(oneAcc, imaDir, mailBox_u8);
			// validity is -1 when the status file has no "uidvalidity". It is passed by reference
			// to getFlags and then on to updateListFile_imap4.
			long validity = mBox_stat.getLong_byString_nM("uidvalidity", -1);
			if(validity < 0){
				log(logH +" StatusFileの UID-validity は無効");
			}else{
				log(logH +" validity="+ validity);
			}
			
			// ------- 作業ファイルの存在確認 --------------------------------------
			string fwk = ip4u.get_dotUseFilename(mailBox_u8, ".use", oneAcc, imaDir);
			// isExists_wMutex takes fwk by reference and returns the .use file's mutex, or null.
			// Null is treated as a missing file, and a full new list is built with
			// convToXML_imap4_branNew; otherwise the mutex is freed on each return path below.
			System.Threading.Mutex useF_mt = KjFile.isExists_wMutex(ref fwk, 30000);
			
			if(useF_mt == null){
				eLog(logH +" file \""+ fwk +"\" is NOT found.", null);
				return this.convToXML_imap4_branNew(serv_ID, mailBox_u8, oneAcc, imaDir);
			}
			
			// ------- IMAP4などでログインする ------------------------------------
			if(! this.LetsLoginImap4(oneAcc, imaDir) ){
				// IMAP4接続失敗時は、旧ファイルを転記する
				KjLog mailLstN = new KjLog(ElvaTo.WorkDir, "imap4_loginError_mailList", 0, "xml");
				mailLstN.setTrunc(true);
				KjFile.copyFileAtoB(fwk, mailLstN.FileName, true);
				KjLog.FreeMutex(useF_mt);
				md[0] = "OK: server CANNOT connect";  md[1] = mailLstN.FileName;
				return md;
			}
			int timeOut = 5000;
			LSutil imp4flag;
			
			// ------ 変更された状態を取得 ------------------------------- 正念場
			// 															[out]mBox_stat	[out]imp4flag
			lock(_imap4_locker){
				erm = _imap4.getFlags(TagInf, ref timeOut, ref validity,
					out imp4flag, out mBox_stat);
			}
			if(erm.StartsWith("NG:")){
				eLog(logH + " _imap4.getFlags() returned " + erm, null);
				KjLog.FreeMutex(useF_mt);
				
				// LIST & GetFlags 動作中にエラーが発生した場合新規に取得しなおす
				LetsDisposeImap4();
				md = convToXML_imap4_branNew(serv_ID, mailBox_u8, oneAcc, imaDir);
				if(md[0].StartsWith("OK:")){ return md; }

				// それでもダメだった時には、旧ファイル転記
				KjLog mailLstN = new KjLog(ElvaTo.WorkDir, "imap4_accessError_mailList", 0, "xml");
				mailLstN.setTrunc(true);
				KjFile.copyFileAtoB(fwk, mailLstN.FileName, true);
				KjLog.FreeMutex(useF_mt);
				md[0] = "OK: Bad Server Reply";  md[1] = mailLstN.FileName;
				return md;
			}

			// ---------------- 以下 "OK" サーバからのレスポンスが来ていた時のみ、現処理系を続行
			// -------------------	[out]mBox_stat		[out]imp4flag
			KjLog mailLstF = new KjLog(ElvaTo.WorkDir, "imap4_mailList", 0, "xml");
			mailLstF.setTrunc(true);
			KjFile.copyFileAtoB(fwk, mailLstF.FileName, true);
			bool isChanged = updateListFile_imap4(
				imaDir, oneAcc, mailLstF.FileName, imp4flag, mailBox_u8, validity);
			
			if(isChanged){
				KjFile.copyFileAtoB(mailLstF.FileName, fwk, true);
			}
			
			KjLog.FreeMutex(useF_mt); // target file was temporary locked for copy source
			md[0] = "OK: Sync with "+ fwk;
			md[1] = mailLstF.FileName;
			return md;
		}// convToXML_imap4()
		
		/// <summary>メール一覧ファイルの更新 ＜未保存メール一覧＞ファイルの処理で適する</summary>
		/// <param name="imapDir">Imap4fileディレクトリ</param>
		/// <remarks>[アルゴリズム]
		/// 1. 読み込み(".use")、書き出し(".upd") を準備
		/// 2. 読み込みから 各UIDについて、flagsからサーバーフラグを得て、"deleted"に無いことが確認できれば書き出す。
		/// "deleted"はチェック後に消す。
		/// 3. 各UIDについて、書き出し(".upd")にて ＜未保存メール一覧＞のエレメントを書き出す。
		/// "deleted"はチェック後に消す。
		/// 4. flagsから引いていなければ、書き出し(".upd")にて ＜未保存メール一覧＞のエレメントを(ろくにXMLの中身を知らないで)書き出す。
		/// </remarks>
		/// <param name="cfg">アカウント情報</param>
		/// <param name="listf">更新対象ファイル名(.xml)</param>
		/// <param name="flags">赴くまま処理していくリスト</param>
		/// <param name="mailbox_u8">メールボックス名</param>
		/// <param name="uidValidity">UIDVALIDITY</param>
		/// <returns>変更があるか</returns>
		private bool updateListFile_imap4(string imapDir, StringUtil cfg
			, string listf, LSutil flags, string mailbox_u8, long uidValidity
		)
		{
			// Rewrites listf from its own blocks plus server state. It first consumes side files
			// next to the .use file, most of which are removed after reading. It then walks every
			// <mail> block, dropping mails that the server no longer lists or that were deleted
			// locally, and updates marks and flags for the rest. UIDs still left in flags are
			// treated as new mail and fetched.
			string logH = "[updateListFile_imap4]["+ mailbox_u8 +"]";
			string erm, fw;
			int i, j, k;
			int deletedNum =0, changedNum =0;
			Imap4util ip4u = new Imap4util(ElvaTo.WorkDir);
			log(logH + KjString.str_Enter);
			
			//※ Mailboxに他名称が用いられたりはしないものと想定
			ModUtf7 cnvU7 = new ModUtf7();
			// target_mbox is the modified UTF-7 name for server calls; mailbox_u8 names local side
			// files.
			string target_mbox = cnvU7.Utf8ToModUtf7(mailbox_u8);
			ip4u.Log = this._log;
			
			// 読み込み先ファイルを開いて公開
			byte[] mailList_BD = null;
			int fdlen = -1;
			byte[] crlf = {0x0D, 0x0A};
			log(logH +" Reading .xml file \""+ listf +"\"...");
			KjLog prevF = new KjLog(listf, false) ;
			// The list file's mutex is taken with a 5000 wait and held until the file is
			// rewritten; each of the three exits calls prevF.UnsetMutex.
			prevF.SetMutex(5000);
			prevF.readBinData(-1, ref mailList_BD, out fdlen);
			prevF.Close();
			System.Threading.Thread.Sleep(10);
			log(logH +" Red \""+ listf +"\" Mutex中!");
			
			// 【IMAP4 対応】 削除済みメールを一覧から外す (deleted)
			erm = ip4u.get_dotUseFilename(mailbox_u8, ".deleted", cfg, imapDir);
			KjLog loF2 = new KjLog(erm, false);
			StringUtil delF2 = loF2.readFile_flags(
				KjLog.rMode.wMutex | KjLog.rMode.unique, 20000);

			LongUtil delF_uid = new LongUtil(); // ",::;24"
			StringUtil delF_msgi_u8 = new StringUtil(); // ＜source＞
			// ここで、＜source＞と UID を分ける
			while(delF2 != null && (erm = delF2.getTop(true)) != null){
				if(erm.StartsWith(",::;")){
					StringUtil ext1 = new StringUtil();
					ext1.split_byString(erm, ",::;");
					delF_uid.put(ext1.getAsLong(3, delF_uid.DefValue));
				}else{
					delF_msgi_u8.put(erm);
				}
			}
			loF2.remove();
			
			// Empty lists become null, so later checks skip them.
			if((k = delF_uid.Length) > 0){
				log(logH +" delF contains "+ k +" UIDs.  \".deleted\" file="
					+ loF2.FileName );
			}else{
				delF_uid = null;
			}
			if((k = delF_msgi_u8.Length) > 0){
				log(logH +" del2F contains "+ k +" UIDs.  \".deleted\" file="
					+ loF2.FileName );
				delF_msgi_u8.dump(_log, logH);
			}else{
				delF_msgi_u8 = null;
			}
			loF2 = null;
			
			
			
			// 【IMAP4 対応】 戻してほしいメールと、消してほしいメールリストを得る
			LSutil reFwd_uid, resend_uid, returnLater_uid;
			StringUtil reFwd_msgi_u8, resend_msgi_u8, returnLater_msgi_u8;
			erm = ip4u.get_dotUseFilename(mailbox_u8, ".reFwd", cfg, imapDir);
			// The .reFwd file is read under its mutex with a 10000 wait and split into UID lists
			// and source lists for the Re (reFwd), Fwd (resend) and Rr (returnLater) markers. It
			// is deleted before the mutex is released.
			Mutex loFm1 = KjLog.UseMutex(erm, 10000);			// こちらのソースは、まだ「書き換え中」なので、Mutexが見つかるまで止まるべき
			ip4u.get_reFwdList(erm
				, out reFwd_uid, out resend_uid, out returnLater_uid
				, out reFwd_msgi_u8, out resend_msgi_u8, out returnLater_msgi_u8 );
			KjFile.Delete(erm); log(logH +" File \""+ erm +"\" is DELETED");
			if(loFm1 != null){ loFm1.ReleaseMutex(); } loFm1 = null;

			// 【IMAP4 対応】　既読flags読み込む
			erm = ip4u.get_dotUseFilename(mailbox_u8, ".flags", cfg, imapDir);
			KjLog flgLF = new KjLog(erm, false);
			StringUtil flgF2 = flgLF.readFile_flags(
				KjLog.rMode.twoColumns | KjLog.rMode.wMutex, 0);
			if(flgF2 != null){
			if((k = flgF2.Length) >= 1){
				log(logH +" flgF.Length="+ k);
				int[] eIdx = null;
				// fetchNextLine walks the two-column .flags list. Blank entries and ",::;"
				// (UID-form) entries are removed, leaving only source-form entries.
				while(true){
					erm = flgF2.fetchNextLine(ref eIdx);
					if(eIdx == null){ break; }
					if(KjString.isNOZLS(erm)){
						flgF2.delete(eIdx, true);
					}else if(erm.StartsWith(",::;")){
						flgF2.delete(eIdx, true);
					}else{
						log(logH +" flgF["+ eIdx[0] +"]["+ eIdx[1] +"]=\""
							+ erm +"\"");
					}
				}// スキャン
			}}
			if(flgF2 != null){
				if(flgF2.Length > 0) log(logH +" flgF contains "+ flgF2.Length +" items");
				else flgF2 = null;
			}
			if(flgF2 == null) log(logH +" flgF is null");
			flgLF.remove(); flgLF = null;
			
			// 【IMAP4 対応】 「保留保存フォルダへ移動中のメール」一覧を読み出す
			erm = ip4u.get_dotUseFilename(mailbox_u8, ".apd", cfg, imapDir);
			KjLog apLF = new KjLog(erm, false);
			StringUtil apF3 = apLF.readFile_flags( // "email" ",::;0x,"
				KjLog.rMode.wMutex , 0);
			if(apF3 != null){
			if((k = apF3.Length) >= 1){
				log(logH +" apF.Length="+ k);
				KjString appendDat;
				for(i=0; i<k; i++){
					appendDat = apF3.getAsKjString(i);
					if(appendDat == null) appendDat = new KjString();
					fw = appendDat.Xml_getElement_wConv("source", null);
					log(logH +" apFsrc=\""+ fw +"\"");

					mailFlags apfFl =new mailFlags();
					// 削除済みメール (del2F)
					for(;; j = 0){ if(delF_msgi_u8 == null) break;
						if(fw == null) break;
						if((j = delF_msgi_u8.getIndex_igC(fw)) == delF_msgi_u8.NullIndex){ break; }

						log(logH+" Delete from apF, del2F has "+ fw);
						// After deleting at index i, the index and count step back so the item
						// that moves into slot i is checked in this pass.
						apF3.delete(i); i--; k--;
						delF_msgi_u8.delete(j);
						fw = null;	// "apF"から取得したメールだけど、この取得残り処理をやめさせたいので、",::;"情報未取得扱い
						break;
					}// del2F を試す
					
					// Source-form entries are matched against .flags and the three source lists,
					// and each match is removed from its list. In .flags, index 0 clears the flag
					// and index 1 sets "*".
					if(fw != null && ! fw.StartsWith(",::;")){
						for(;; j = 0){ if(flgF2 == null) break;
							if((j = flgF2.getIndex_igC( fw)) == flgF2.NullIndex){ break; }
							erm = appendDat.Xml_getElement("flag", "");
							if(j == 0 && erm.Length > 0){
								appendDat.setXml("flag", "");
							}
							if(j == 1 && erm.Length < 1){
								appendDat.setXml("flag", "*");
							}
							
							flgF2.deleteOne_igC(fw);
							break;
						}
						for(;; j = 0){ if(reFwd_msgi_u8 == null) break;
							if((j = reFwd_msgi_u8.getIndex_igC(fw)) == reFwd_msgi_u8.NullIndex){ break; }
							log(logH +" Found in re2F has "+ fw);
							apfFl.Re = true;
							reFwd_msgi_u8.delete(j);
							break;
						}// reFwd_msgi_u8
						while(resend_msgi_u8 != null){
							if((j = resend_msgi_u8.getIndex_igC(fw)) == resend_msgi_u8.NullIndex){ break; }
							log(logH +" Found in fw2F has "+ fw);
							apfFl.Fwd = true;
							resend_msgi_u8.delete(j);
							break;
						}// resend_msgi_u8
						while(returnLater_msgi_u8 != null){
							if((j = returnLater_msgi_u8.getIndex_igC(fw)) == returnLater_msgi_u8.NullIndex){ break; }
							log(logH +" Found in rr2F has "+ fw);
							apfFl.Rr = true;
							returnLater_msgi_u8.delete(j);
							break;
						}// rr2F.txt
					}
					// UID-form sources are checked only against the Fwd and Rr UID lists.
					while(resend_uid != null && fw != null && fw.StartsWith(",::;")){
						if(! resend_uid.getIndex_byString_nM(fw, out j)){ break; }
						log(logH +" Found in fwF has "+ fw);
						apfFl.Fwd = true;
						resend_uid.delete_nM(j);
						break;
					}// resend_uid
					while(returnLater_uid != null && fw != null && fw.StartsWith(",::;")){
						if(! returnLater_uid.getIndex_byString_nM(fw, out j)){ break; }
						log(logH +" Found in rrF has "+ fw);
						apfFl.Rr = true;
						returnLater_uid.delete_nM(j);
						break;
					}// returnLater_uid

					// The entry is replaced only when some marker matched and updateXml_reFwd
					// reports a change.
					if(apfFl.asInt != 0 && mailFlags.updateXml_reFwd(appendDat, apfFl.asInt)){
						apF3.replaceOne(i, appendDat.String);
					}
				}// apF.Length回実行する
			}}
			if(apF3 != null){
			// count(0) decides whether any .apd entry is left; when none is, apF3 becomes null and
			// nothing is written from it.
			if((i = apF3.count(0)) > 0){
				log(logH +" apF contains "+ i +" items.");
			}
			if(i < 1){
				apF3 = null;
			}}else{
				log(logH +" apF is null.");
			}
			apLF.remove(); apLF = null;
			

			// 読み込みから 各UIDについて、flagsからサーバーフラグを得て、"deleted"に無いことが確認できれば添付する。
			// ＜source＞と ＜UID＞、＜mark1＞、＜flag＞ を抑えられればここから、特に得ない場合２週目以降
			// IMAPフォルダ
			log(logH +" su_mailsに＜mail＞のxml-Block単位で設定: 開始");
			// lineUp collects kept blocks in file order. readed is the byte position in
			// mailList_BD that get_XmlDataBlockByte advances, and a null block ends the loop.
			StringUtil lineUp = new StringUtil();
			int readed = 0;
			string enc = "utf-8";
			System.Text.Encoding encodig = TextEnc.getEncoding(ref enc);
			for(;;){
				bool blanked = false, changedTag = false;
				// 読み込み元ファイルから＜mail＞のxml-Block単位で設定
				byte[] bb = KjByte.get_XmlDataBlockByte(
					mailList_BD, fdlen, "mail", ref readed);
				if(bb == null){ blanked = false; }
				else{
					blanked = true;
					KjString mail_Dcont
						= new KjString(encodig.GetString(bb));
					
					fw = mail_Dcont.Xml_getElement_wConv("source", null);
					// A block without <source> is logged as bad XML and not kept.
					if(fw == null){
						eLog(logH +" Bad XML. "+ mail_Dcont.ToString(), null);
					}else{

					// Analysis "source": ",::;${UID}"
					StringUtil sa = new StringUtil();
					if(fw.StartsWith(",::;")){
						sa.split_byString(fw, ",::;");
					}
					string imp1 = null;
					StringUtil iFlags = new StringUtil();
					// uidun is element 3 of the ",::;"-split source, or -1 when the source is not
					// in UID form; -1 selects the source-form branch.
					long uidun = sa.getAsLong(3, -1);
					string erLoc = logH;
					bool dropped = false;
					if(uidun == -1){
						// .txt側に位置情報無いメール
						imp1 = fw;
						erLoc = logH +"["+ imp1 +"]";

						// 消去されれば、過去を再現しない
						if(delF_msgi_u8 != null && delF_msgi_u8.Contains_igC(imp1)){
							log(erLoc +" Exists in del2F, delete this.");
							++deletedNum;
							dropped = true;
						}
						// Clear from "apF" のエントリ
						else if(apF3 != null){
							erm = "<source>"+ imp1 +"</source>";
							j = -1;
							if((j = apF3.getIndex_cmp( erm,
								StringUtil.cmpMode.ignoreCase
								| StringUtil.cmpMode.ignoreSpace0D0A
							)) != apF3.NullIndex){
								apF3.delete(j);
								log(erLoc +" Deleted from apF");
							}
						}// apF
					}else{
						// .txt側に位置情報あるメール
						erLoc = logH +"[UID="+ uidun +"]";
						erm = flags.getString_byLong(uidun, null, out j);
						if(erm == null){ // 見つからない==他フォルダに移動された
							log(erLoc +" flag is NULL, delete this.");
							++deletedNum;
							dropped = true;
						}
						else if(delF_uid != null && delF_uid.getIndex(uidun)
							!= delF_uid.NullIndex)
						{
							// 【取得できたUIDが、削除メール一覧UIDの中に含まれた】
							log(erLoc +" UID is found in delF, delete this.");
							// A UID listed in .deleted is removed from flags and, if it was there,
							// marked deleted on the server with a 3000 timeout under the lock.
							if(flags.deleteByLong_nM(uidun)){
								log(erLoc +" delete UID from 'flags'");
								j = 3000;
								lock(_imap4_locker){
									_imap4.setMessageFlags_deleted(target_mbox, uidValidity, uidun, ref j);
								}
							}
							++deletedNum;
							dropped = true;
						}
						else{
						// Every UID found in the list is removed from flags here, so any UID left
						// in flags after the loop is one the list lacks, and it is fetched as new
						// mail.
						flags.delete_nM(j);
						
						// いつもの flags 参照【seen, answered, flagged】
						erm = erm.Trim('(', ')', ' ');
						iFlags.split_byChar_noEsc(erm, ' ', false);
						iFlags.toLower();
						
						// flag\seen .. seen フィールドがあれば、 "NEW!"をはずす
						erm = mail_Dcont.Xml_getElement("mark1", "");
						if(erm.Equals("NEW!")){
							if( iFlags.Contains("\\seen")){
								log(erLoc +" flag \\seen found, clear \"NEW!\"");
								mail_Dcont.setXml("mark1", "");
								changedTag = true;
							}
						}
						}
					}

					if(! dropped){
					// "apF"以外の Item と UID, source
					mailFlags loFlg = new mailFlags();
					// Re comes from the server's \answered flag or the Re UID list; Fwd and Rr
					// come only from their UID lists. Each match is removed from its list.
					if(uidun != -1){	// \Answered
						if( iFlags.Contains_igC("\\answered") ){
							loFlg.Re = true;
						}
						if(reFwd_uid != null
							&& reFwd_uid.getIndex_byLong_nM(uidun)
							!= reFwd_uid.NullIndex
						){
							loFlg.Re = true;
							reFwd_uid.deleteByLong_nM(uidun);
						}
						if(resend_uid != null
							&& resend_uid.getIndex_byLong_nM(uidun)
							!= resend_uid.NullIndex
						){
							loFlg.Fwd = true;
							resend_uid.deleteByLong_nM(uidun);
						}
						if(returnLater_uid != null
							&& returnLater_uid.getIndex_byLong_nM(uidun)
							!= returnLater_uid.NullIndex
						){
							loFlg.Rr = true;
							returnLater_uid.deleteByLong_nM(uidun);
						}
					}// UID
					// Source-form mails take the same markers from the source lists, and each
					// match is removed.
					if(imp1 != null){
						if(reFwd_msgi_u8 != null
							&& reFwd_msgi_u8.Contains_igC(imp1))
						{
							loFlg.Re = true;
							reFwd_msgi_u8.deleteOne_ssC(imp1);
						}
						if(resend_msgi_u8 != null
							&& resend_msgi_u8.Contains_igC(imp1))
						{
							loFlg.Fwd = true;
							resend_msgi_u8.deleteOne_ssC(imp1);
						}
						if(returnLater_msgi_u8 != null
							&& returnLater_msgi_u8.Contains_igC(imp1))
						{
							loFlg.Rr = true;
							returnLater_msgi_u8.deleteOne_ssC(imp1);
						}
					}// source
					if(mailFlags.updateXml_reFwd(mail_Dcont, loFlg.asInt)){
						changedTag = true;		// XML更新 "flag"
					}
					
					// ★既読flags
					erm = mail_Dcont.Xml_getElement("flag", "");
					// While used as an if. For UID mails, the flag follows the server: "*" when
					// \flagged is present, empty otherwise. A change is counted only when the
					// value differs.
					while(uidun != -1){
						if(iFlags.Contains_igC("\\flagged")){
							if(erm.Length < 1){
								mail_Dcont.setXml("flag", "*");
								changedTag = true;
							}
						}else{
							if(erm.Length > 0){
								mail_Dcont.setXml("flag", "");
								changedTag = true;
							}
						}
						break;
					}
					// Source-form mails take the flag from .flags instead: index 0 clears it,
					// index 1 sets "*", and any match counts as a change.
					while(flgF2 != null && imp1 != null){
						if((j= flgF2.getIndex_igC( imp1)) == flgF2.NullIndex){ break; }
						changedTag = true;
						if(j == 0){ mail_Dcont.setXml("flag", ""); }
						if(j == 1){ mail_Dcont.setXml("flag", "*"); }
						break;
					}
					

					// XML要素を結合
					lineUp.put( mail_Dcont + "" );
					log(erLoc +" Changed? : "+ changedTag);
					}
					}
				}
				
				if(changedTag){ ++changedNum; }
				if(! blanked) break;
				System.Threading.Thread.Sleep(0);
			}// main 処理 (読み出したデータを配信レベルをEncodingした上で処理する)

			log(logH +" 転記完了。 deleted="+ deletedNum
				+" changed="+ changedNum);

			if(apF3 != null){
				j = apF3.Length;
				log(logH +" apF 残存件数="+ j);
				if(j < 1){
					apF3 = null;
				}
			}

			// UIDs from .deleted that never appeared in the list are handled here. Each one still
			// in flags is removed and marked deleted on the server, so it is not fetched as new.
			if(delF_uid != null){
				// ★★ 削除メールのデータを削除 ★★
				j = delF_uid.Length;
				erm = logH +" flags(現在"+ flags.Length +"件)から"
					+ " delF登録UID(全"+ j +"件) のデータを削除: ";
				log( erm +"START");
				for(i=0; i<j; i++){
					if(flags.deleteByLong_nM(delF_uid[i])){
						log(logH +" delete UID="+ delF_uid[i] +" from 'flags'");
						k = 3000;
						lock(_imap4_locker){
							_imap4.setMessageFlags_deleted(target_mbox, uidValidity, delF_uid[i], ref k);
						}
					}
				}
				log( erm +"END");
			}
			k = flags.Length;
			// No UIDs left means no new mail. The file is rewritten as the .apd entries (via
			// writeText_rev) followed by the kept blocks, and .yonda is deleted.
			if(k < 1){
				// 新しいメールが無ければ、さっさと終わる
				KjLog flstL = new KjLog(listf, true);
				flstL.writeText_openAfresh("UTF-8", false);
				flstL.writeText_XmlHeader();
				flstL.writeXml_sTag("mailList", null);
					j = flstL.writeText_rev( apF3, null );
					log(logH +" apF byteLength="+ j);
					flstL.writeStringUtil(lineUp);
				flstL.writeXml_eTag("mailList");
				flstL.Close();
				prevF.UnsetMutex();
				log(logH +" No new mail, But status CHANGED.");

				erm = ip4u.get_dotUseFilename(mailbox_u8, ".yonda", cfg, imapDir);
				if(! KjFile.Delete(erm, 1) ){
					log(logH +" \""+ erm +"\" CANNOT be deleted");
				}return true;
			}			

			// 新しいメールがあれば、以下のように計上する
			BindataUtil mailList_byFWD = null;
			FetchInfo hdrs_new = null;
			LSutil ls_new = null;
			log(logH +" "+ k + " remaining UIDs, Maybe new mails. (差分fetch開始)");
			// The remaining UIDs are joined with commas; for example, 101, 102 and 105 give
			// "101,102,105". Their headers are fetched in one call with a 120000 timeout under the
			// lock, and an "NG:" reply leaves mailList_byFWD null.
			lock(_imap4_locker){
				if(_imap4 != null){
					bool leadI = true;
					StringBuilder uidSqr = new StringBuilder(256);
					int kk;
					long uidun;
					for(;; leadI = false){
						if(! flags.getTop_nM(out kk, out uidun, out erm, true) ) break;
						if(! leadI) uidSqr.Append(',');
						else leadI = false;
						uidSqr.Append( uidun.ToString());
					}
					erm = uidSqr.ToString();
					log(logH +" New mail's UID="+ erm );
					j = 120000;
					erm = _imap4.getHeaders_byUid(
						target_mbox, erm, ref j, ref uidValidity,
						out mailList_byFWD, out hdrs_new, out ls_new );
					if(erm.StartsWith("NG:")){
						eLog(logH +" CANNOT append new mail info. "+ erm, null);
						mailList_byFWD = null;
					}
				}
			}
			log(logH +" "+ k + " remaining UIDs, Maybe new mails. (差分fetch完了)");

			// もし、新メールが取得できなかったら、なにもなしと扱う
			if(mailList_byFWD == null || mailList_byFWD.Length < 1){
				// 新しいメールが無ければ、さっさと終わる
				KjLog flstL = new KjLog(listf, true);
				flstL.writeText_open("utf-8", true, "\r\n", false);
				flstL.writeText_XmlHeader();
				flstL.writeXml_sTag("mailList", null);
					flstL.writeText_rev( apF3, null );
					flstL.writeStringUtil(lineUp);
				flstL.writeXml_eTag("mailList");
				flstL.Close();
				prevF.UnsetMutex();
				log(logH +" New mail exists, But FETCH failed.");

				erm = ip4u.get_dotUseFilename(mailbox_u8, ".yonda", cfg, imapDir);
				if(! KjFile.Delete(erm, 1) ){
					log(logH +" \""+ erm +"\" CANNOT be deleted");
				}return true;
			}
			
			// Fetchできたら、メールリストを作る！
			ip4u.Log = this._log;
			// The Fwd and Rr UID lists not consumed above are passed along with the fetched
			// headers.
			StringUtil strAdder = ip4u.create_mailListItems(
				ref mailList_byFWD, ref hdrs_new,
				cfg, mailbox_u8, uidValidity,
				resend_uid, returnLater_uid
			);
			log(logH +" addMails.Length="+ strAdder.Length);

			// 新しいメールがあれば、"pretext write"
			KjLog flstLk = new KjLog(listf, true);
			flstLk.writeText_open("utf-8", true, "\r\n", false);
			flstLk.writeText_XmlHeader();
			flstLk.writeXml_sTag("mailList", null);
				flstLk.writeStringUtil(strAdder);
				flstLk.writeText_rev( apF3 );
				flstLk.writeStringUtil(lineUp);
			flstLk.writeXml_eTag("mailList");
			flstLk.Close(); prevF.UnsetMutex();
			log(logH +" New mail exists, Append FETCHed mails.");

			erm = ip4u.get_dotUseFilename(mailbox_u8, ".yonda", cfg, imapDir);
			if(! KjFile.Delete(erm, 1) ){
				log(logH +" \""+ erm +"\" CANNOT be deleted");
			}
			
			log(logH + KjString.str_End);
			return true;
		}//updateListFile_imap4()
		
		/// <summary>メール一覧XMLファイル作成作業</summary>
		/// <param name="serv_ID">アカウントID</param>
		/// <param name="mailBox_u8">メールボックス(UTF-8)</param>
		/// <param name="cfg">アカウント情報</param>
		/// <param name="dir">Imap4fileフォルダ</param>
		/// <returns>[0]:NG|OK, [1]:(NG時常時空|OK時 .useファイルファイル名)</returns>
		private string[] convToXML_imap4_branNew(string serv_ID, string mailBox_u8, 
			StringUtil cfg, string dir)
		{
			// Builds a complete list with its own Imap4 session, separate from _imap4, and
			// replaces the mailbox's .use file with it. A login failure returns loginImap4's error
			// text as md[0].
			string erm;
			string[] md =new string[2];
			string logH = "[convToXML_imap4_branNew]["+ serv_ID +"]["+ mailBox_u8 +"]";
			log(logH + KjString.str_Enter +", dir="+ dir);

			// ------- サーバーに接続して sockとimap4インスタンスを得る -------
			Imap4util ip4u = new Imap4util(ElvaTo.WorkDir);
			ip4u.Log = _log;
			Imap4 sess = ip4u.loginImap4(cfg, dir, out erm);
			if(sess == null){
				md[0] = erm;  md[1] = "";
				return md;
			}log(logH +" login Ok, Imap4 is created.");
			sess.debug_SSL = ElvaTo.DebugSecureSoc;

			// ---------(次に)LISTで得たフォルダ一覧をもとに走査し、ファイル作成 -------
			LSutil mBox_stat = null;
			KjLog lstFl = new KjLog(ElvaTo.WorkDir, "imap4_mailList", 0, "xml");
			lstFl.setTrunc(true);
			string tempFl = lstFl.FileName;

			// The local list is cleared before createMailboxList writes the new one. tempFl is
			// passed by reference, and the result is read from tempFl plus ".use".
			ip4u.imap4_deleteLocalList(cfg, mailBox_u8);
			if(! ip4u.createMailboxList(sess, mailBox_u8, out mBox_stat, dir
					, ref tempFl
					, null, null
				)
			){
				sess.logout(2000, true); sess.Dispose();
				md[0] = "NG: mailList CANNOT created";
				eLog(logH + md[0], null);
				md[1] = "";
				return md;
			}

			// The status file is written for every mailbox except INBOX, compared ignoring case.
			if(! KjString.Compare_igC(mailBox_u8, "INBOX") ){
				ip4u.writeStatusFile(mBox_stat, cfg, dir, mailBox_u8);
			}// if 

			string useFname = ip4u.get_dotUseFilename(mailBox_u8, ".use", cfg, dir);
			// Once the .use mutex is obtained (5000 wait), an existing .use is renamed to .bak and
			// the new list is copied in. Without the mutex, .use is left as it was, but the call
			// still returns OK with the temporary list.
			Mutex useF_mt = KjLog.UseMutex(useFname, 5000);
			if(useF_mt != null){
				// An existing .use is kept as .bak, and the new list is copied over it.
				if(KjFile.Exists(useFname, false)){
					KjFile.Rename(useFname, useFname +".bak", true);
				}
				KjFile.copyFileAtoB(tempFl +".use", useFname, true);
				log(logH +" Copy \""+ tempFl +".use\" → \"" + useFname +"\"");
				KjLog.FreeMutex(useF_mt); useF_mt = null;
			}
			
			// ---------(こうして得た)IMAP4サーバとのsockを後始末する ------------
			sess.logout(2000, true);
			sess.Dispose();
			lstFl.remove();

			md[0] = "OK: convToXML_imap4_branNew() \""+ serv_ID +"\" mailBox_u8="+ mailBox_u8;
			md[1] = tempFl +".use";
			return md;
		}// convToXML_imap4_branNew()

//////////////////////////////////////////////////////////////////////////////////////////////////////
//	ここまで		IMAP4関数群
//////////////////////////////////////////////////////////////////////////////////////////////////////

	}// class
}
