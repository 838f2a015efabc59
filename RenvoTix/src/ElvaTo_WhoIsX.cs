/*
 * Looks up the Whois administrator record for one IP on behalf of a parent ElvaTo_WhoIs and
 * publishes the record text, or a message beginning "NG", in adminInfo. get_Kanrinin takes a
 * thread id from the parent's tBind, starts a SpamChecker_gTLD lookup and polls its ipRange for up
 * to _waitMsec. It then may add an allowed ISP's range to memory, tries the WhoIs.Db cache by
 * adminKey and resolves a server through get_Kanrinin_getServer when none is known. After querying
 * the server, it takes a second path through a "*.default" server on an "error 230" reply, then
 * stores the record in the cache. Once an id has been taken, every exit hands it back through
 * tBind.terminateThread.
 */
using System;
using System.Windows.Forms;

using RalleNex;
using TorveNix;
using KjTcpIp;

namespace RenvoTix
{
	//====================================================================
	// Whois検索処理の別スレッド実装クラス郡

	/// <summary>
	/// Whois検索処理の別スレッド実装クラス
	/// </summary>
	public class ElvaTo_WhoIsX
	{
		private Form1			_form1;
		private string			_ip;
		private string			_ccTld;
		private ElvaTo_WhoIs	_mother		= null;
		private int				_tId		= -1;
		private string			_url;
		public MonitoredString	adminUrl	= new MonitoredString(null);
		/// <summary>
		/// Public so callers can watch for the result; it ends as either record text or a message
		/// starting "NG".
		/// </summary>
		public MonitoredString	adminInfo	= new MonitoredString(null);
		private ProxySet		_PROXY;
		private int				_waitMsec;

		/// <summary>
		/// 構築
		/// </summary>
		/// <param name="f1"></param>
		/// <param name="mother"></param>
		/// <param name="ip"></param>
		/// <param name="waitMsec">サーバ名取得失敗時の再試行時などに使用する待ち時間。[msec]</param>
		public ElvaTo_WhoIsX(Form1 f1, ElvaTo_WhoIs mother, string ip, int waitMsec)
		{
			_form1	= f1;
			_PROXY	= mother._PROXY;

			_mother	= mother;

			_url	= mother.cctldUrl.Value;
			_ip		= ip;
			// The ccTLD comes from the IP and is passed to SpamChecker_gTLD.
			_ccTld	= WhoIs.ccTLD.get_ccTLD(_ip);

			_waitMsec	= waitMsec;
		}

		/// <summary>
		/// しょっちゅうコールされるので、例外発生させない簡易処理で対処。
		/// </summary>
		/// <param name="ip"></param>
		/// <returns></returns>
		public bool isIP(string ip)
		{
			try{
				// The try turns a null _ip into a false result instead of an exception.
				if(_ip.Equals(ip))	return true;
			}catch{
			}
			return false;
		}

		/// <summary>
		/// Whois管理人を取得し、adminInfo に設定する。
		/// </summary>
		public void get_Kanrinin()
		{
			_tId	= _mother.tBind.takeOutThreadId();
			// No thread id is available, so nothing is looked up and adminInfo stays unset.
			if(_tId < 0)	return;

			// A single pass: each break jumps straight to terminateThread after the loop.
			for(;;){ // ※フローブレークコードなので注意。
				// ブロック継続・中断条件は下記のように。 … break;
				// ブロック終了は下記のように。             … 以下空回り。
			
				// 共通開始情報
				string	log;

				log = "[get_Kanrinin][threadId=" + _tId 
					  + "][" + _mother.ToString() + "]";

				_mother.log(log + " Enter.  ipRange設定待ち期間[msec]=" + _waitMsec);

				SpamChecker_gTLD	gx	= new SpamChecker_gTLD(
						 _ip, _ccTld, _form1.PROXY);
				gx.Log	= _mother.Log;

				if(!gx.gTLD_access()){
					string	err	= " gTLD_access() returned false.";
					_mother.eLog(log + err, null);
					adminInfo.Value	= "NG: " + err;
					break;
				}
				_mother.log(log + " gx.ipRange 設定待ち…");

				int	past_msec	= 0;
				try{
					int	past_next	= 500;

					// Polls every 50 ms, e.g. a _waitMsec of 3000 allows at most 60 sleeps, with a
					// progress line every 500 ms.
					for(; past_msec < _waitMsec; ){
						if(gx.ipRange.Value != null)	break;

						System.Threading.Thread.Sleep(50);
						past_msec	+= 50;
						if(past_msec >= past_next){
							_mother.log(log + " waiting ipRange..." + past_msec);
							past_next	+= 500;
						}
					}
				}catch(Exception ex){
					_mother.eLog(log + " gx.ipRange?", ex);
				}
				if(gx.ipRange.Value == null){
					string	err	= " gTLD_access() timeout. past msec=" + past_msec;
					_mother.eLog(log + err, null);
					adminInfo.Value	= "NG: " + err;
					break;
				}
				_mother.log(log+" gx.ipRange 設定検出 (slept="+past_msec+")");

				string	adminKey, server;
				int		port;

				adminKey	= gx.adminKey.Value;
				server		= gx.server.Value;
				port		= gx.port.Value;

				_mother.log(log + " Got. ipRange=" + gx.ipRange.Value + " NetName=" + gx.netName.Value
							+ " adminKey=" + adminKey + " server=" + server + ":" + port);

				// AllowdIspList有効の場合はNetInfoをメモリのみのリストに一時登録。
				if(_form1._DSBL.isListed_allowedIsp(gx.netName.Value)){
					_mother.log(log + " AllowdIsp: " + gx.netName.Value);
					if(_form1._DSBL.isAllowedIp(gx.ipRange.Value) == null){
						NetInfo	ni	= new NetInfo(gx.ipRange.Value, gx.netName.Value,
											1);
						_form1._DSBL.IpRangeList.addNetRange_wM(ni, false);
						_mother.log(log + " Added to IpRangeList");
					}
				}

				if(KjString.isNOZLS(adminKey)){
					string	err	= " No adminKey";
					_mother.eLog(log + err, null);
					adminInfo.Value	= "NG: " + err;
					break;
				}

				// adminInfoキャッシュ確認
				string			result	= WhoIs.Db.getAdminInfo(adminKey);
				if(KjString.notNOZLS(result)){
					_mother.log(log + " Got from Cache.");

					adminInfo.Value	= result;
					break;
				}

				// serverからサーバ情報取得
				if(KjString.isNOZLS(server)){

					string[]	lwhSub;
					// On null, get_Kanrinin_getServer has already set adminInfo to an NG message.
					server	= get_Kanrinin_getServer(_ip, out port, out lwhSub);
					if(server == null)	break;

					// Item 2 of the net-name info replaces adminKey when it is not empty.
					if(KjString.notNOZLS(lwhSub[2]))	adminKey	= lwhSub[2];
				}

				// Whois問い合わせ
				WhoIs				whx	= null;
				WhoisResultEventArgs r	= null;
				bool				searh_again;

				// At most two queries: a " No match" reply switches to whois.arin.net port 43 for
				// a second try, and any other reply is used as it is.
				for(int i = 0; i < 2; i++){
					whx	= new WhoIs(_mother.Log, _mother.WorkDir);
					r	= whx.SearchSimple_exec(adminKey, server, port, '?', null);
					if(!r.Result){
						result	= " Search_exec() failed.  server=" + server + ":" + port
							+ " adminKey=\"" + adminKey + "\" " + r.ErrorInfo;
						_mother.log(log + result);
						adminInfo.Value	= "NG:" + result;
						_mother.tBind.terminateThread(_tId, false);
						return;
					}
					if(KjString.isNOZLS(r.InfoString)){
						result	= " No Info.  server=" + server + ":" + port
							+ " adminKey=\"" + adminKey + "\"";
						_mother.log(log + result);
						adminInfo.Value	= "NG:" + result;
						_mother.tBind.terminateThread(_tId, false);
						return;
					}

					result	= r.InfoString;
					// Trims ASCII whitespace plus the ideographic space U+3000 and the no-break
					// space U+00A0 before the " No match" test.
					result	= result?.Trim(new char[]{ ' ', '\t', '\u3000', '\u00A0', '\r', '\n' });
					searh_again	= true;
					if(KjString.StartsWith_igC(result, 1, " No match")){
						server	= "whois.arin.net";
						port	= 43;
						searh_again	= false;
					}

					if(searh_again)	break;
				}

				// This test reads the untrimmed reply.
				if(KjString.StartsWith_igC(
						r.InfoString, 1, "error 230"))
				{
					// Runs at most once, because every path through the body ends in break or
					// return.
					for(; r.Rwhois; ){ // ※フローブレークコードなので注意。
						// ブロック継続・中断条件は下記のように。 … break;
						// ブロック終了は下記のように。             … 以下空回り。

						KjString	mail	= new KjString(adminKey);
						// Keeps only the part after the prefix, e.g. "rwhois-target:person:ABC"
						// becomes "ABC".
						if(mail.Divide("rwhois-target:person:", null)){
							mail.useLatter();
						}
						if(mail.NOZLS)	break;

						_mother.log(log + " adminKey2=\"" + mail.String + "\"で、ARIN問い合わせを試す");

						int		port2;
						string	host2;
						char	cmdChar2;
						var		server2	= WhoIs.Db.getWhoisServer("*.default", out port2,
													out host2, out cmdChar2);
						if(KjString.isNOZLS(server2)){
							break;
						}

						_mother.log(log + " server2=" + server2 + ":" + port2 + " Let's SearchSimple_exec()...");

						WhoIs				whx2	= new WhoIs(_mother.Log, _mother.WorkDir);
						WhoisResultEventArgs r2 = whx2.SearchSimple_exec(
													mail.String, server2, port2, cmdChar2,
														host2);
						if(r2.Result == false || KjString.isNOZLS(r2.InfoString)){
							break;
						}

						_mother.log(log + " success! " + r2.InfoString);
						// Cached under the original adminKey, so a later cache check for it finds
						// this record.
						WhoIs.Db.setAdminInfo(adminKey, null,
								r2.InfoString,
									server + ':' + port);

						adminInfo.Value	= r2.InfoString;
						_mother.tBind.terminateThread(_tId, false);
						return;
					}
				}

				// A negative index means the record was not stored; it is still published below.
				int	tIdx	= WhoIs.Db.setAdminInfo(adminKey, null,
										r.InfoString,
											server + ':' + port);
				if(0 <= tIdx){
					_mother.log(log + " Stored in AdminInfo cache. tIdx=" + tIdx);
				}

				adminInfo.Value	= r.InfoString;
				break;
			}
			_mother.tBind.terminateThread(_tId, false);
			return;
		}

		/// <summary>
		/// Whois サーバ名取得
		/// </summary>
		/// <param name="ip">IPアドレス</param>
		/// <param name="port">out 接続ポート</param>
		/// <param name="subInfo">out サブ情報</param>
		/// <returns></returns>
		private string get_Kanrinin_getServer(string ip, out int port, out string[] subInfo)
		{
			string	str;
			string	log	= "[get_Kanrinin_getServer][" + ip + "]";
			_mother.log(log + KjString.str_Enter);
			port	= 0;
			subInfo	= null;

			// 共通情報
			WhoIs					whc	= new WhoIs(_mother.Log, _mother.WorkDir);
			// The returned server comes from this IP search, and its range is also added to the
			// ipRange cache.
			WhoisResultEventArgs	r	= whc.Search_exec(ip, 10);

			if(!r.Result){
				str	= " Search_exec() failed(Ip=" + ip + "). "
								+ r.ErrorInfo;
				_mother.log(log + str);
				adminInfo.Value	= "NG:" + str;
				return null;
			}

			// キャッシュ追加
			System.Text.StringBuilder	sb	= new System.Text.StringBuilder(128);
			SpamChecker_gTLD.ipRangeCache_add_Wrapper(r, sb);
			_mother.log(sb.ToString());

			// adminKey, netName
			subInfo	= r.getNetName();
			if(KjString.isNOZLS(subInfo[2])){
				str	= " No adminKey. Unexpected Search_exec() result. "
								+ "Ip=" + ip;
				_mother.log(log + str);
				adminInfo.Value	= "NG:" + str;
				return null;
			}
			if(KjString.isNOZLS(subInfo[0])){
				str	= " No NetName. Unexpected Search_exec() result. "
							+ "Ip=" + ip;
				_mother.log(log + str);
				adminInfo.Value	= "NG:" + str;
				return null;
			}
			// A registry's own net name is taken as an unusable answer.
			if(IpRangeDB.isNICname(subInfo[0])){
				str	= " NIC's NetName. Unexpected Search_exec() result. "
							+ "Ip=" + ip;
				_mother.log(log + str);
				adminInfo.Value	= "NG:" + str;
				return null;
			}

			return r.Server;
		}
	}
}
