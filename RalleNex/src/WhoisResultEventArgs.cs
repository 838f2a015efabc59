/*
 * Carries the outcome of one whois lookup to event handlers: a success flag, the raw reply lines,
 * an alternate reply, the queried target and the server settings the query started from. Handlers
 * read the reply through Info or InfoString, and getNetName parses it into a net name, an address
 * range and an admin key, picking a parser by the Server value. Server is not set by the
 * constructor, so it must be set before getNetName can parse. changeResult swaps the current reply
 * and server settings with the alternate set supplied by the constructor and set_Server2Port2, and
 * clears the derived caches so that InfoString and getNetName parse again. setNetName skips
 * parsing by filling the getNetName cache directly.
 */
using PellaLin;
using TorveNix;

namespace RalleNex
{
	public class WhoisResultEventArgs : System.EventArgs
	{
		/// <summary>
		/// Optional logger; while it is null, log and eLog do nothing.
		/// </summary>
		private	DbgLog _log;

		// _iniServer = 起動時引数 (起動時入力・初期値  ⇒　追認ボタンの入力値)
		// _server	  = 追認ボタンの入力値(起動時・初期値　⇒　Rwhois=NO の場合は New Whois同一。再確認ボタンは_serverで確認)
		// _iniPort = Whois server の Port番号(最大65534) 初期値：-1
		// _port	= SetNetNameCash()で与えられた server から再検索⇒属性からPortが取れた場合の番号 初期値：-1
        protected bool    _okng;
        protected string  _iniServer;		// Whois server  (起動時からのオリジナル  ⇒　ユーザ入力)
		protected int	  _iniPort = -1;
		/// <summary>
		/// The constructor never sets this, so it stays -1 until the Port setter, changeResult or
		/// setNetName changes it.
		/// </summary>
		protected int	  _port = -1;
        protected string _iniCharset;
        protected string  _target;         // IP or (domain and charset option)
										// => 追認ボタンでも不変

        /////////////////////////////////////////////////
		//コールバック関数が得る情報(属性変更可能)

		// 初期設定	RwhoisServer
		//			Port(Whois)
		//			Charset
		//			NewWhoisServers  (App.config)
        private bool	_rwhois;

		// 元取得データのRaw
		//		(irectedの場合はキャンセル以外でnullになる。)
        protected StringUtil _rslt;

        // RawのTCP取得経緯を記録したもの
        protected StringUtil _rslt2;

        // Whois Result String (by KjIpInfo.cs)
        protected string _rslt_connected = null;

		// UserInfo
		protected object _userInfo;
		protected string _errorInfo;

		// Redirected中はRedirect後の結果、通常はMainServer
		// MainServerResultにForceServer でサーバ設定していた場合はRwhois と異なる
        protected string _server;

        // 変更する前の情報 (初期値は 空白or-1 ⇒ 存在することで記録とする)
        //		AIO-MLの場合：解析で得られた directed server(Main or SubSever)
        protected string _server2;
        /// <summary>
        /// Until set_Server2Port2 runs, the alternate set is null, -1 and false, and changeResult
        /// swaps those values in all the same.
        /// </summary>
        protected int _port2 = -1;
        protected bool _rwhois2;

        // _rslt と _rslt2の結果は互換で取得内容が異なる
        // 一方をTrueに変更処理した際はtrue とする
        private bool _rsltIsChanged = false;

		/// <summary>
		/// Result of the last getNetName parse, as netName, range and adminKey. changeResult clears
		/// it and setNetName replaces it.
		/// </summary>
		private string[]	getNetNameCache = null;



		public string IniServer
		{
			get{return _iniServer;}
		}
		public int IniPort
		{
			get{return _iniPort;}
		}
        public string IniCharset
        {
            get { return _iniCharset; }
        }


		/// <summary>
		/// Reports false for a failed lookup whatever was stored. getNetName reads _rwhois
		/// directly, so that check does not apply there.
		/// </summary>
		public bool Rwhois
		{
			get{
				if(!_okng)
				{
					return false;
				}
				return _rwhois;
			}
			set{
				_rwhois = value;
			}
		}
		public DbgLog Log
		{
			get{return _log;}
			set{_log = value;}
		}
		/// <summary>
		/// Prefixes every message with the class tag so these lines can be picked out of the shared
		/// log.
		/// </summary>
		private void log(string str)
		{
			if(_log==null)
			{
				return;
			}
			_log.wLog("[WhoisResultEventArgs]"+str);
		}
		/// <summary>
		/// Error variant: adds a "[!]" marker and, when an exception is given, a second line with
		/// its full text.
		/// </summary>
		private void eLog(string str, System.Exception ex)
		{
			if(_log==null)
			{
				return;
			}
			_log.wLog("[!][WhoisResultEventArgs]"+str);
			if(ex!=null)
			{
				_log.wLog(" Exception Inf:"+ex.ToString());
			}
		}



        /// <summary>
        /// Stores only the query inputs and replies. _server and _port keep null and -1 here, so
        /// getNetName returns null until Server is assigned.
        /// </summary>
        public WhoisResultEventArgs(bool OkNg, StringUtil rslt, StringUtil rslt2, string target, string iniServer, int iniPort, string iniCharset)
		{
			_okng = OkNg;
			_rslt = rslt;
			_rslt2 = rslt2;
            _target = target;
			_iniServer = iniServer;
			_iniPort = iniPort;
            _iniCharset = iniCharset;
		}

		public bool Result
		{
			get{return _okng;}
		}
		public StringUtil Info
		{
			get{
				return _rslt;}
		}
		public string Target
		{
			get{return _target;}
		}
		public string ErrorInfo
		{
			get{return _errorInfo;}
			set{_errorInfo = value;}
		}
		public string Server
		{
			get{return _server;}
			set{_server = value;}
		}
		public int Port
		{
			get{return _port;}
			set{_port = value;}
        }
        /// <summary>
        /// Joins the reply lines with CRLF on first read and keeps that text, so later reads do not
        /// join again. Without a reply it returns "" and caches nothing.
        /// </summary>
        public string InfoString
        {
            get
            {
                if(_rslt_connected != null)
                {
                    return _rslt_connected;
                }
                else if (_rslt == null)
                {
                    return "";
                }

                // _rslt の null 文字列は ""に変化
                _rslt_connected = _rslt.get_connectedValue("\r\n");
                return _rslt_connected;
            }

            // An assigned text is returned until changeResult clears it. Assigning null makes the
            // next read rebuild the text from _rslt.
            set
            {
                _rslt_connected = value;
            }
        }
		
		public object UserInfo
		{
			get{return _userInfo;}
			set{_userInfo = value;}
		}
        public bool ResultIsChanged
        {
            get { return _rsltIsChanged; }
        }

        // 変更逆方向動作(双方向性)
        public bool changeResult()
        {
            // With no alternate reply, nothing is swapped and false is returned. Otherwise all
            // four pairs are exchanged, so a second call restores the first state.
            if (_rslt2 == null)
            {
                return false;
            }

            StringUtil tmpR = _rslt;
            _rslt = _rslt2;
            _rslt2 = tmpR;

            // Both caches were derived from the outgoing reply. Without clearing them, getNetName
            // and InfoString would keep describing the old one.
            getNetNameCache = null;
            _rslt_connected = null;

            string tmpS = _server;
            _server = _server2;
            _server2 = tmpS;

            int tmpP = _port;
            _port = _port2;
            _port2 = tmpP;

            bool tmpF = _rwhois;
            _rwhois = _rwhois2;
            _rwhois2 = tmpF;

            // _rsltIsChanged: 双方向でresultを往復する度に true⇔false
            if (_rsltIsChanged)
            {
                _rsltIsChanged = false;
            }
            else
            {
                _rsltIsChanged = true;
            }

            // Returns true even if set_Server2Port2 was never called, in which case Server is now
            // null and Port -1.
            return true;
        }

        /// <summary>
        /// Records the server settings that belong with _rslt2, so that changeResult moves them
        /// into Server, Port and _rwhois together with that reply.
        /// </summary>
        public void set_Server2Port2(string server, int port, bool isRwhois)
        {
            _server2 = server;
            _port2 = port;
            _rwhois2 = isRwhois;
        }



		/// <summary>
		/// Returns {net name, address range, admin key} parsed from Info. It uses a fixed parser
		/// for three known server names and otherwise falls back to generic key lookups. It returns
		/// null when Server is unset, and three empty strings when no range or name is found. Every
		/// non-null result is cached until changeResult or setNetName.
		/// </summary>
		public string[] getNetName()
		{
			string	LME = "[getNetName]";
			string	tmpS;
			string	tmpV;
			int	idx;
			int[]	idxA;
			string[]	rslt = new string[3];	//=====NETBLOCK対応===2006/11/02//

			// A cached array is returned as is, so a caller that changes it also changes what
			// later calls see.
			if (getNetNameCache != null)
			{
				return getNetNameCache;
			}
			log(LME+KjString.str_Enter+" (NonCacheRoute)");
			//=====NETBLOCK対応開始===2006/11/02//
			if(Server==null)
			{
				rslt[0]="";
				rslt[1]="";
				rslt[2]="";
				log(LME+" End, (ErrorRoute)");
				// A call with no Server returns null and caches nothing, so a later call made
				// after Server is set parses the reply.
				return	null;
			}
			//=====NETBLOCK対応終了===2006/11/02//
			Info.Trim(new char[] { ' ', '\t', '\u3000' });

			// Exact, case-sensitive compare: a server name in other case or with a port goes to
			// the generic route.
			if(Server.Equals("whois.v6nic.net"))
			{
				System.Text.StringBuilder sb = new System.Text.StringBuilder(512);
				rslt[0]=Info.getValueWhole_igC("OrgID",
												"",
												StringUtil.trimMode.zLS);
				rslt[1]=Info.getValueWhole_igC("Network",
												"",
												StringUtil.trimMode.zLS);
				tmpS=null;
				// tmpS is passed by ref, so each found Org line is added to sb, and tmpS is left
				// holding whatever the last lookup put there.
				if(Info.getIndex_cmp("OrgName:", StringUtil.cmpMode.C, ref tmpS)!=Info.NullIndex)
				{
					sb.Append(tmpS + "\r\n");
				}
				if(Info.getIndex_cmp("OrgID:", StringUtil.cmpMode.C, ref tmpS)!=Info.NullIndex)
				{
					sb.Append(tmpS + "\r\n");
				}
				if(Info.getIndex_cmp("OrgPostalCode:", StringUtil.cmpMode.C, ref tmpS)!=Info.NullIndex)
				{
					sb.Append(tmpS + "\r\n");
				}
				if(Info.getIndex_cmp("OrgAddress:", StringUtil.cmpMode.C, ref tmpS)!=Info.NullIndex)
				{
					sb.Append(tmpS + "\r\n");
				}
				if(Info.getIndex_cmp("OrgMail:", StringUtil.cmpMode.C, ref tmpS)!=Info.NullIndex)
				{
					sb.Append(tmpS + "\r\n");
				}
				// The admin key is the part after the first colon of that last line, trimmed of
				// spaces, tabs and ideographic spaces.
				KjString TTmp_header = new KjString(tmpS);
				if(TTmp_header.Divide(":",""))
				{
					TTmp_header.useLatter();
				}
				tmpS=TTmp_header.Trim(true, "", new char[] { ' ', '\t', '\u3000' });
				// The collected Org lines are stored under that key with "server:port" as their
				// source, so other code can look the contact up.
				WhoIs.Db.setAdminInfo(tmpS, "", sb.ToString(), (Server + ":" + Port));
				rslt[2]=tmpS;
				getNetNameCache = rslt;
				return	rslt;
			}

			if(Server.Equals("whois.jp") || Server.Equals("whois.nic.ad.jp"))
			{
				string tmp_lblA = "a. [IPネットワークアドレス]";
				string tmp_lblB = "b. [ネットワーク名]";
				string tmp_lblM = "m. [管理者連絡窓口]";
				string tmp_lbl2 = null;
				int idx2;
				int idx3;
				// Labels are nested: the range (a.), then the name (b.), then the contact (m.). A
				// missing or empty value at any step drops into the generic route below, which
				// assigns rslt afresh.
				idx = Info.getIndex_cmp(tmp_lblA, StringUtil.cmpMode.nonCaseKey, ref tmp_lbl2);
				if(idx!=Info.NullIndex)
				{
					KjString Ttmp2 = new KjString( tmp_lbl2 );
					if(Ttmp2.Divide(tmp_lblA, null)){	//useTail
						Ttmp2.useLatter();
						Ttmp2.Trim(null, new char[] { ' ', '\t', '\u3000' });
						if(!Ttmp2.NOZLS){
							rslt[1]=Ttmp2.String;
							tmp_lbl2 = null;
							idx2 = Info.getIndex_cmp(tmp_lblB, StringUtil.cmpMode.nonCaseKey, ref tmp_lbl2);
							if(idx2!=Info.NullIndex)
							{
								KjString Ttmp3 = new KjString( tmp_lbl2 );
								if(Ttmp3.Divide(tmp_lblB, null)){	//useTail
									Ttmp3.useLatter();
									Ttmp3.Trim(null, new char[] { ' ', '\t', '\u3000' });
									if(!Ttmp3.NOZLS){
										rslt[0]=Ttmp3.String;
										tmp_lbl2 = null;
										idx3 = Info.getIndex_cmp(tmp_lblM, StringUtil.cmpMode.nonCaseKey, ref tmp_lbl2);
										if(idx3!=Info.NullIndex)
										{
											KjString Ttmp4 = new KjString( tmp_lbl2 );
											if(Ttmp4.Divide(tmp_lblM, null)){	//useTail
												Ttmp4.useLatter();
												Ttmp4.Trim(null, new char[] { ' ', '\t', '\u3000' });
												if(!Ttmp4.NOZLS){
													// Only the path where all three labels are found
													// caches and returns here.
													rslt[2]=Ttmp4.String;
													getNetNameCache = rslt;
													return	rslt;
												}
											}
										}
									}
								}
							}
						}
					}
				}
			}
			else if(Server.Equals("whois.krnic.net"))
			{
				int[] idxB=null;

				log(LME+" Server=whois.krnic.net");

				//for krnic pattern 2 --- com/net/org/info/biz
				Info.Log = _log;
				idxA=null;
				tmpS = null;
				// Pattern 2: idxA, passed by ref, is moved by each search, so "Service Name" is
				// looked for after the organization header.
				idx = Info.getIndex_cmp("ISP Organization Information", StringUtil.cmpMode.Brkt, ref idxA, ref tmpS);
				while(idx!=Info.NullIndex)
				{
					log(LME+" krnic パターン２");
					idx = Info.getIndex_cmp("Service Name", StringUtil.cmpMode.nonCaseBrkt, ref idxA, ref tmpS);
					if (idx == Info.NullIndex)
					{
						log(LME+" Not found \"Service Name\"");
						break;
					}
					KjString TTmp3 = new KjString( tmpS );
					if(	TTmp3.Divide( ":", null )){	//useTail
						TTmp3.useLatter();
					}
					rslt[0]=TTmp3.Trim(false, null, new char[] { ' ', '\t', '\u3000' });
					// A null trim result leaves pattern 2 and tries pattern 1 below, with rslt[0]
					// still set.
					if(rslt[0]==null)
					{
						break;
					}
					log(LME+" krnic パターン２ NetName="+rslt[0]);
					//'0'不可 => dummyてきにNetRange を作成（０可能性あり
					uint[] ip4=TripleUint.dotStringToUint(_target,out idx);
					if(idx!=1)
					{
						this.eLog(LME+" CANNOT analyze IP string, _target="+_target,null);
						break;
					}
					// Clears the low four bits to build a 16-address block. For example,
					// 0xC0000225 becomes 0xC0000220, and the range then runs to 0xC000022F.
					ip4[0]&=(0xFFFFFFF0);
					tmpS = TripleUint.toDotString(ip4[0]) + "-" +TripleUint.toDotString(ip4[0]+15);
					log(LME+" Dummy IP range created from _target="+_target+", ="+tmpS);
					rslt[1]=tmpS;
					rslt[2]="";

					idxA=null;
					// A missing contact section still returns the name and range, with an empty
					// admin key.
					idx = Info.getIndex_cmp("ISP IP Admin Contact Information", StringUtil.cmpMode.Brkt, ref idxA, ref tmpS);
					while(idx!=Info.NullIndex)
					{
						// Copies the section start because the E-Mail search moves idxA, and the
						// contact lines are read from the section start.
						int[] idxC1 = new int[2]{idxA[0],idxA[1]};

						idx = Info.getIndex_cmp("E-Mail", StringUtil.cmpMode.nonCaseBrkt, ref idxA, ref tmpS);

						KjString TTmp6 = new KjString( tmpS );
						if(	TTmp6.Divide( ":", null )){	//useTail
							TTmp6.useLatter();
						}
						TTmp6.Trim(true, null, new char[] { ' ', '\t', '\u3000' });
						if (TTmp6.NOZLS) break;
						rslt[2]=TTmp6.String;
						log(LME+" email=\""+rslt[2]+"\" ...As adminKey");

						idxA[0]=idxC1[0];
						idxA[1]=idxC1[1];


						// Takes three lines from the section start as the contact text stored
						// under the e-mail key.
						StringUtil result = Info.fetchNextLines(3, idxA);

						// An existing entry under this key is kept, not overwritten.
						if(WhoIs.Db.getAdminInfo(rslt[2]) == null)
						{
							WhoIs.Db.setAdminInfo(rslt[2], "", result.get_connectedValue("\r\n"), (_server + ":" + Port));
							log(LME+" WhoIs.Db登録 \""+rslt[2]+"\" →"+result.get_connectedValue("\r\n"));
						}
						else
						{
							log(LME+" WhoIs.Db登録済 \""+rslt[2]+"\"");
						}
						// The while serves only as a block that can be left with break: it runs at
						// most once.
						break;
					}

					getNetNameCache = rslt;
					return	rslt;
				}


				//for krnic pattern 1 --- com/net/org
				idxA=null;
				tmpS = null;
				// Pattern 1: the range comes from "IPv4 Address", then the name from "Network
				// Name" further on. Any missing piece breaks to the fallthrough log and the
				// generic route.
				idx = Info.getIndex_cmp("IPv4 Address", StringUtil.cmpMode.C, ref idxA, ref tmpS);
				while(idx!=Info.NullIndex)
				{
					log(LME+" krnic パターン1 tmp="+tmpS);
					KjString TTmp4 = new KjString( tmpS );
					if(	!TTmp4.Divide( ":", null )){
						break;
					}
					TTmp4.useLatter();
					TTmp4.Trim(true, null, new char[] { ' ', '\t', '\u3000' });
					if( TTmp4.NOZLS )
					{
						break;
					}
					rslt[1]=TTmp4.String;				// NetRange
					log(LME+" krnic パターン1 NetRange="+rslt[1]);

					//------------------
					idx = Info.getIndex_cmp("Network Name", StringUtil.cmpMode.nonCaseBrkt, ref idxA, ref tmpS);
					if(idx==Info.NullIndex)
					{
						break;
					}
					KjString TTmp2 = new KjString( tmpS );
					if(	!TTmp2.Divide( ":", null ))
					{
						break;
					}
					TTmp2.useLatter();
					TTmp2.Trim(true, null, new char[] { ' ', '\t', '\u3000' });
					if( TTmp2.NOZLS )
					{
						break;
					}
					rslt[0]=TTmp2.String;		//NetName
					log(LME+" krnic パターン1 NetName="+rslt[0]);

					//------------------
					rslt[2]="";
					idxB=null;
					// Uses its own index idxB, so the contact search starts again and does not
					// depend on where the name was found.
					idx = Info.getIndex_cmp("Technical Contact Information", StringUtil.cmpMode.nonCaseBrkt, ref idxB, ref tmpS);
					while(idx!=Info.NullIndex)
					{
						int[] idxC1 = new int[2]{idxB[0],idxB[1]};

						idx = Info.getIndex_cmp("E-Mail", StringUtil.cmpMode.nonCaseBrkt, ref idxB, ref tmpS);
						KjString TTmp8 = new KjString( tmpS );
						if(	TTmp8.Divide( ":", null )){	//useTail
							TTmp8.useLatter();
						}
						TTmp8.Trim(true, null, new char[] { ' ', '\t', '\u3000' });
						if (TTmp8.NOZLS) break;
						rslt[2]=TTmp8.String;
						log(LME+" email=\""+rslt[2]+"\" ...As adminKey");

						idxB[0]=idxC1[0];
						idxB[1]=idxC1[1];
						// Same registration as pattern 2, but with six lines of contact text.
						StringUtil result = Info.fetchNextLines(6, idxB);

						if(WhoIs.Db.getAdminInfo(rslt[2]) == null)
						{
							WhoIs.Db.setAdminInfo(rslt[2], "", result.get_connectedValue("\r\n"), (_server + ":" + Port));
							log(LME+" WhoIs.Db登録 \""+rslt[2]+"\" →"+result.get_connectedValue("\r\n"));
						}
						else
						{
							log(LME+" WhoIs.Db登録済 \""+rslt[2]+"\"");
						}
						break;
					}

					getNetNameCache = rslt;
					return	rslt;
				}


				// Reached when neither krnic pattern completed. Parsing goes on with the generic
				// route.
				log(LME+" krnic:想定外のケース");
			} // krnic
			// Generic route, also used for every other server. bDisp marks whether later lines
			// with the same key should be scanned for a newer value.
			Info.dump(_log, LME+"[汎用ルートDEBUG]");

			bool bDisp=true;

			idxA=null;
			tmpS = "network:IP-Network";
			// Keys are tried in order. A hit on this first one turns the last-value scan off, so
			// its first value is kept.
			rslt[1] = Info.getValueWhole_igC(tmpS,"",false,StringUtil.trimMode.zLS,ref idxA);	// IP-Netwrork(ara)
			if(rslt[1].Length>0)
			{
				bDisp=false;
			}
			else
			{
				idxA=null;
				tmpS = "netrange";
				rslt[1] = Info.getValueWhole_igC(tmpS,"",false,StringUtil.trimMode.zLS,ref idxA);	// IP-Netwrork(apnic/jnic)
				if(rslt[1].Length>0)
				{
					log(LME+"[netrange検出]"+rslt[1]);
				}
				else
				{
					idxA=null;
					tmpS = "inetnum";
					rslt[1] = Info.getValueWhole_igC(tmpS,"",false,StringUtil.trimMode.zLS,ref idxA);	// IP-Netwrork(ripe)
					if(rslt[1].Length>0)
					{
					}
					else
					{
						idxA=null;
						tmpS = "netrange";
						rslt[1] = Info.getValueWhole_igC(tmpS,"",false,StringUtil.trimMode.zLS,ref idxA);	// IP-Netwrork(afrinic)
						if(rslt[1].Length>0)
						{
						}
						else
						{
							idxA=null;
							tmpS = "CIDR";
							rslt[1] = Info.getValueWhole_igC(tmpS,"",false,StringUtil.trimMode.zLS,ref idxA);	// IP-Netwrork(lacnic)
							if(rslt[1].Length>0)
							{
							}
							else
							{
								idxA=null;
								tmpS = "Netblock";
								rslt[1] = Info.getValueWhole_igC(tmpS,"",false,StringUtil.trimMode.zLS,ref idxA);	// IP-Netwrork(ERX)
								if(rslt[1].Length>0)
								{
								}
								else
								{
									//Rwhois は被らないように考慮
									bDisp=false;
								}
							}
						}
					}
				}
			}
			// 同一キーの後続値があれば最後のものを採用
			while(bDisp)
			{
				// idxA carries the position of the previous match, so each call finds the next
				// line with key tmpS. The loop ends on the first empty result and keeps the last
				// value found, for example the second of two "inetnum" lines.
				tmpV = Info.getValueWhole_igC(tmpS,"",false,StringUtil.trimMode.zLS,ref idxA);
				if(tmpV.Length<1)
				{
					break;
				}
				rslt[1] = tmpV;
			}

			//redirected or whoisquery 後 or ERX
			if(rslt[1].Length>=(1))
			{
				// The name is looked up only once a range was found. Otherwise the method falls to
				// the end and returns empty strings.
				bDisp=true;
				idxA=null;
				tmpS = "network:Network-Name";
				// As with the range, a hit on either "network:" key turns the scan off. For
				// netname, OrgName or owner, the last occurrence wins.
				rslt[0] = Info.getValueWhole_igC(tmpS,"",false,StringUtil.trimMode.zLS,ref idxA);		//[network:NetworkName:]
				if(rslt[0].Length>0)
				{
					bDisp=false;
				}
				else
				{
					idxA=null;
					tmpS = "network:Org-Name";
					rslt[0] = Info.getValueWhole_igC(tmpS,"",false,StringUtil.trimMode.zLS,ref idxA);		//[network:Org-Name:]
					if(rslt[0].Length>0)
					{
						bDisp=false;
					}
					else
					{
						idxA=null;
						tmpS = "netname";
						rslt[0] = Info.getValueWhole_igC(tmpS,"",false,StringUtil.trimMode.zLS,ref idxA);	// [netname:xxxxxx] 1 Line
						if(rslt[0].Length>0)
						{
						}
						else
						{
							idxA=null;
							tmpS = "OrgName";
							rslt[0] = Info.getValueWhole_igC(tmpS,"",false,StringUtil.trimMode.zLS,ref idxA); // OrgNmae (ARIN/irinfo)
							if(rslt[0].Length>0)
							{
							}
							else
							{
								idxA=null;
								tmpS = "owner";
								rslt[0] = Info.getValueWhole_igC(tmpS,"",false,StringUtil.trimMode.zLS,ref idxA); // OrgNmae (http://whois.airtelbroadband.in/)
								if(rslt[0].Length>0)
								{
								}
								else
								{
									//Org_NAmeは被ってきた時に注意する
									bDisp=false;
								}
							}
						}
					}
				}
				// 同一キーの後続値があれば最後のものを採用
				while(bDisp)
				{
					tmpV = Info.getValueWhole_igC(tmpS,"",false,StringUtil.trimMode.zLS,ref idxA);
					if(tmpV.Length<1)
					{
						break;
					}
					rslt[0] = tmpV;
				}

				// With no name, the admin key is not looked up and all three values come back
				// empty.
				if(rslt[0].Length>=(1))
				{
					bDisp=true;
					// Info is never null here, so this while is a block that each branch leaves
					// with break.
					while(Info!=null)
					{
						// Uses the stored flag, not the Rwhois property, so a failed result is
						// still treated as rwhois when the flag is set.
						if(_rwhois)
						{
							rslt[2]=null;
							tmpS = "network:Admin-Contact";
							tmpV = null;
							idxA = null;
							// Keeps the text after the last colon. For example,
							// "network:Admin-Contact:P-1.0.0.0.0/0" gives "P-1" once the trailing
							// ".0.0.0.0/0" is removed, and the key becomes
							// "rwhois-target:person:P-1".
							while(Info.getIndex_cmp(tmpS, StringUtil.cmpMode.C, ref idxA, ref tmpV)!=Info.NullIndex)
							{
								KjString Ttmp5 = new KjString( tmpV );
								if(	!Ttmp5.LastDivide( ":", null ))	//":"
								{
									break;
								}
								Ttmp5.useLatter();
								Ttmp5.Trim(null, new char[] { ' ', '\t', '\u3000' });
								tmpV = ".0.0.0.0/0";
								if(Ttmp5.EndsWith_ssC( tmpV ))
								{
									Ttmp5.trimTail( tmpV.Length, null, true );
								}
								if(Ttmp5.NOZLS) break;
								rslt[2]="rwhois-target:person:"+Ttmp5.String;
								bDisp=false;
								break;
							}
							if(rslt[2]!=null)
							{
								break;
							}
							//
							rslt[2]=null;
							// If no admin contact was found, the tech contact is tried the same
							// way but without removing the suffix. If that also fails, the key is
							// built from _target.
							tmpS = "network:Tech-Contact";
							tmpV = null;
							idxA = null;
							while(Info.getIndex_cmp(tmpS, StringUtil.cmpMode.C, ref idxA, ref tmpV)!=Info.NullIndex)
							{
								KjString Ttmp5 = new KjString( tmpV );
								if(	!Ttmp5.LastDivide( ":", null ))	//":"
								{
									break;
								}
								Ttmp5.useLatter();
								Ttmp5.Trim(null, new char[] { ' ', '\t', '\u3000' });
								if(Ttmp5.NOZLS) break;
								rslt[2]="rwhois-target:person:"+Ttmp5.String;
								bDisp=false;
								break;
							}
							if(rslt[2]!=null)
							{
								break;
							}
							//
							rslt[2]="rwhois-target:person:"+_target;
							bDisp=false;
							break;
						}
						else
						{
							idxA=null;
							tmpS = "admin-c";	//other or other 1line
							// These four keys leave with bDisp still true, so the scan below
							// replaces the value with that key's last occurrence.
							rslt[2] = Info.getValueWhole_igC(tmpS,"",false,StringUtil.trimMode.zLS,ref idxA);
							if(rslt[2].Length>0)
							{
								break;
							}
							//
							idxA=null;
							tmpS = "owner-c";	// other 1line
							rslt[2] = Info.getValueWhole_igC(tmpS,"",false,StringUtil.trimMode.zLS,ref idxA);
							if(rslt[2].Length>0)
							{
								break;
							}
							//
							idxA=null;
							tmpS = "OrgAbuseHandle";	// arin 1line
							rslt[2] = Info.getValueWhole_igC(tmpS,"",false,StringUtil.trimMode.zLS,ref idxA);
							if(rslt[2].Length>0)
							{
								break;
							}
							//
							idxA=null;
							tmpS = "OrgTechHandle";	// arin 1line
							rslt[2] = Info.getValueWhole_igC(tmpS,"",false,StringUtil.trimMode.zLS,ref idxA);
							if(rslt[2].Length>0)
							{
								break;
							}
							//

							tmpS = "Administrator contact:";
							// Reads the two lines after an "Administrator contact:" header and
							// takes the address around the first "@". The address ends at a space,
							// tab or ")".
							idxA = Info.getTail_cmp(tmpS, StringUtil.cmpMode.C, out tmpV, out idx);
							while (idxA != null)
							{
								StringUtil sb = Info.fetchNextLines(2, idxA);
								if (sb == null)
								{
									break;
								}
								int[] idxEM = null;
								if (sb.getIndex_cmp("@", StringUtil.cmpMode.Brkt, ref idxEM, ref tmpV) == sb.NullIndex)
								{
									break;
								}
								KjString Ttmp6 = new KjString( tmpV );
								tmpV = Ttmp6.extract(0,"@"," \t\u3000)"," \t\u3000");
								if(KjString.isNOZLS(tmpV))
								{
									break;
								}
								log(LME+" さっそくCacheに登録 key=\"" + tmpV + "\"");
								// The address becomes the admin key only when the store reports
								// success (not negative). Either way the contact lines have
								// already been offered to the store.
								if(WhoIs.Db.setAdminInfo(tmpV, "", sb.get_connectedValue("\r\n"), (Server + ":" + Port)) < 0 )
								{
									break;
								}
								else
								{
									rslt[2]=tmpV;
									break;
								}
							}
							// rslt[2] is "" here after the OrgTechHandle lookup, unless the
							// address was taken.
							if(rslt[2].Length>0)
							{
								bDisp=false;
								break;
							}
							//////変更終了(2012/07/23) <biz>routeからのwhois TechHandle
							idx = Info.getIndex_cmp("TechHandle:", StringUtil.cmpMode.nonCaseBrkt, ref tmpV);
							if(idx!=Info.NullIndex)
							{
								KjString Ttmp4 = new KjString( tmpV );
								Ttmp4.Divide(":", null);
								Ttmp4.useLatter();
								Ttmp4.Trim(null, new char[] { ' ', '\t', '\u3000' });
								if(Ttmp4.not_NOZLS)
								{
									rslt[2] = Ttmp4.String;
								}
							}
							// TechHandle values, like contact addresses, are not rescanned for
							// later occurrences.
							bDisp=false;
							break;
						}
					}
					// 同一キーの後続値があれば最後のものを採用
					while(bDisp)
					{
						// tmpS and idxA still hold the key and position of the lookup that
						// succeeded, so the scan continues that same key.
						tmpV = Info.getValueWhole_igC(tmpS,"",false,StringUtil.trimMode.zLS,ref idxA);
						if(tmpV.Length<1)
						{
							break;
						}
						rslt[2] = tmpV;
					}
					getNetNameCache = rslt;
					return	rslt;
				}
			}

			// No range or no name: an all-empty result is cached, so later calls return it at
			// once.
			rslt[0]="";
			rslt[1]="";
			rslt[2]="";
			getNetNameCache = rslt;
			return	rslt;
		}

		/// <summary>
		/// Lets a caller supply the values, for example from another server, without parsing. The
		/// range is written as two dotted addresses joined by "-". Server and Port are changed as
		/// well, so they describe where these values came from.
		/// </summary>
		public void setNetName(string netName, uint ip0, uint ip1, string adminKey, string server, int port)
		{
			//キャッシュを再生成する仕様に変更
			getNetNameCache = new string[3] {
				netName,
				TripleUint.toDotString(ip0) + "-" + TripleUint.toDotString(ip1),
				adminKey };
			this.Server = server;	// WR.UserInfo directed server
			this.Port   = port;
		}
	}
}
