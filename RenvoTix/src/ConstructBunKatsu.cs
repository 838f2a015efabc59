/*
 * Reassembles one mail that arrived as several message/partial pieces, each piece in its own file.
 * The constructor parses the header of the first piece file. analyze() checks that piece's
 * Content-type parameters and records the total and id. append() then takes each further piece
 * file. Both store a piece's body under its part number. writeOut() joins the bodies in order
 * 1.._total, merges the first piece's header with the header found inside the joined data, and
 * writes one file. analyze() must succeed before append() or writeOut(), because both depend on
 * _total and _id.
 */
using System;
using TorveNix;
using KjTcpIp;

namespace RenvoTix{
	#region "ConstructBunKatsu;  アマゾンのおかしな分割メールをまとめる"

	/// <summary>
	/// アマゾンが message/partial で配信してきた超巨大メールを分割・復元。
	/// </summary>
	public class ConstructBunKatsu{
		/// <summary>
		/// Directory handed to every MailAnalyze created here.
		/// </summary>
		private string _base;
		/// <summary>
		/// Analyzer of the first piece; its header is the starting point for the output header.
		/// </summary>
		MailAnalyze _ma0;
		/// <summary>
		/// Set by analyze(); bounds accepted part numbers and the join loop in _writeOut.
		/// </summary>
		int _total;
		string _id;
		/// <summary>
		/// Piece bodies keyed by part number.
		/// </summary>
		BindataUtil _mailBodies;
		DbgLog _log = null;
		StringUtil _NewHeader;
		/// <summary>
		/// Taken from the first piece's analyzer and applied to every piece in addTo_mailBodies.
		/// </summary>
		bool _withDot;

		public ConstructBunKatsu(string base_dir, string fname){
			this._id   = null;
			_base      = base_dir;
			_mailBodies= new BindataUtil(null,0);
			_ma0       = new MailAnalyze(false, base_dir, fname, MailAnalyze.DotMode.MAY_BE_DOT_STUFFING);
			_withDot   = _ma0.WithDot;
		}
		///
		/// <summary>ロギング開始</summary>
		///
		public void set_log(DbgLog s){
			_log = s;
			log("[LOGGING START]");
		}

		private void log(string str){
			if (_log == null){
				return;
			}
			_log.wLog("[CBuK]"+str);
		}

		private void eLog(string str, Exception ex){
			if (_log == null){
				return;
			}
			_log.wLog("[!][CbuK]"+str);
			if (ex != null){
				_log.wLog(" Exception Inf:"+ex.ToString());
			}
		}

		/// <summary>最初に単一パートについて分析する。</summary>
		/// <returns>パートの合計数。負数のとき、メールは分割されたものでない。</returns>
		public int analyze(){
			string q = "[analyze]";
			log(q+KjString.str_Enter);

			int len;
			byte[] bd;
			_ma0.analyze_headerOnly(out bd, out len);
			string s = _ma0.get_headerStr("Content-type", null, true);
			// Return codes: -1 no Content-type, -2 not message/partial, -3 bad total, -4 number
			// out of range, -5 no id.
			if (s == null){
				return -1;
			}
			if (s.Equals("message/partial") == false){	// 正しくは、大文字小文字を問わず
				return -2;
			}
			string tmp = _ma0.get_headerStr("Content-type", "number", true);
			int num = -1;
			KjString.convToInteger32(tmp, ref num);
			tmp = _ma0.get_headerStr("Content-type", "total", true);
			// The -1 sentinel survives a failed conversion, so a missing or non-numeric total ends
			// in -3; totals above 10000 are rejected too.
			_total = -1;
			KjString.convToInteger32(tmp, ref _total);
			if (_total == -1 || _total > 10000){
				return -3;
			}
			// With total=3, number 0 or 4 gives -4.
			if (num < 1 || num > _total){
				return -4;
			}

			this._id = _ma0.get_headerStr("Content-type", "id", false);
			if (this._id == null){
				return -5;
			}

			// The first file's body is stored under its own number, which need not be 1.
			addTo_mailBodies(num, bd, len);
			return _total;
		}

		private void addTo_mailBodies(int num, byte[] bData, int bDataLen){
			string q = "[addTo_mailBodies]["+num+"][withDot="+_withDot+"]";
			// In dot mode a trailing CRLF is cut: a 1000-byte body ending in CRLF is stored as 998
			// bytes, so joining does not add that line break at every seam.
			if (this._withDot){
				if (KjByte.RevEquals(bData, bDataLen, "\r\n") == true){
					log(q+" CRLF終端");
					_mailBodies.putDirectNS_nM(num, bData, bDataLen-2);
				}else{
					log(q+" ? CRLF終端していません!");
					_mailBodies.putDirectNS_nM(num, bData, bDataLen);
				}
			}else{
				log(q+" bDataLen="+bDataLen);
				_mailBodies.putDirectNS_nM(num, bData, bDataLen);
			}
		}
		/// <summary>二番目以降のファイルについて追加する。</summary>
		/// <returns>正数なら、追加したパーツの番号</returns>
		public int append(string fname){
			string q = "[append]["+fname+"]";
			// Return codes: -4 empty name, -5 header unreadable, -1 not message/partial, -2 number
			// outside 1.._total, -3 id differs from the first piece; otherwise the part number.
			if (KjString.isNOZLS(fname)){
				log(q+" fname is NOZLS.");
				return -4;
			}
			byte[] bd;
			int len;
			MailAnalyze ma0 = new MailAnalyze(false, _base, fname, MailAnalyze.DotMode.MAY_BE_DOT_STUFFING);
			if (ma0.analyze_headerOnly(out bd, out len) == false){
				eLog(q+" analyze_headerOnly() returned false", null);
				return -5;
			}
			string str = ma0.get_headerStr("Content-type", null, true);
			if (str == null || str.Equals("message/partial") == false){
				return -1;
			}
			string tmp = ma0.get_headerStr("Content-type", "number", true);
			int num = -1;
			KjString.convToInteger32(tmp, ref num);
			if (num < 1 || num > _total){
				eLog(q+" Illegal num(="+num+") , "+ma0.get_headerStr("Content-type")+" tmp="+tmp, null);
				return -2;
			}
			string id = ma0.get_headerStr("Content-type", "id", false);
			if (id == null || this._id.Equals(id) == false){
				log(q+" Bad id, id="+id);
				return -3;
			}
			addTo_mailBodies(num, bd, len);
			return num;
		}
		/// <summary>パーツを全部集められたら、結合して書き出す。本システムの場合は何かの添付ファイルにするので、ファイル名は自分で決められるね。</summary>
		/// <param name="pathName">headerのfilenameに右辺値のある&quot;filename&quot;を設定されると、path/fnameなファイル名になる</param>
		/// <param name="fname">同じく左辺値を示す</param>
		public string writeOut(string pathName, string fname, string exName){
			// Exceptions become an "NG: " string, so callers tell failure from the written file
			// name by that prefix.
			try{
				return _writeOut(pathName, fname, exName);
			}catch (Exception e){
				eLog("[writeOut]", e);
				return "NG: "+e.ToString();
			}
		}
		private string _writeOut(string pathName, string fname, string exName){
			int i;
			BindataUtil bu = new BindataUtil(null, 0);
			// Any missing part stops the join before anything is written.
			for (i=1; i<=_total; i++){
				byte[] bData = null;
				int l = _mailBodies.getBindata(i, ref bData);
				if (l < 0){
					return "NG: パーツ"+i+"番(パーツ合計は"+_total+"個)が取得できません!";
				}
				bu.putDirect(bData, l);
			}
			byte[] concat = bu.connectedData;
			if (concat == null){
				return "NG: connectAll() returned NULL";
			}
			#region "configed output"
			// The joined data is parsed as a mail of its own; its body bd3 becomes the output
			// body.
			MailAnalyze ma1 = new MailAnalyze(false, _base, concat, concat.Length, MailAnalyze.DotMode.MAY_BE_DOT_STUFFING);
			byte[] bd3;
			int len3;
			ma1.analyze_headerOnly(out bd3, out len3);

			StringUtil NewHeader = _ma0.duplicate_header();
			if (NewHeader == null){	// まずありえない
				return "NG: duplicate_header() returned null, file="+this._ma0.get_orig_fname();
			}

			int dummyLen;
			byte[] dummyBin;
			// Header lines found inside the joined data are added on top of the first piece's
			// header.
			StringUtil su2 = _ma0.extract_Header(concat, concat.Length,
				true, out dummyBin, out dummyLen);
			if (su2 == null){
				if (_log != null){
					// When logging is on, the joined bytes are dumped to a desktop file for
					// inspection.
					KjLog log = new KjLog(KjDir.DesktopDirectory, "Error _writeOut()", 0, "bin");
					log.writeBinData(concat, 0, concat.Length, true);
				}
				return "NG: extract_Header() returned null, concat.Length="+concat.Length;
			}
			KjString kjs;
			// Stops at the first empty line; lines with no colon, an empty name or an empty value
			// are skipped.
			while ((kjs = su2.getTop_asKjString(true, false)) != null){
				if (kjs.NOZLS){
					break;
				}
				if (kjs.Divide(":", null) == false){
					continue;
				}
				if (kjs.isNOZLS_divLatter == true){
					continue;
				}
				if (kjs.isNOZLS_divFormer == true){
					continue;
				}
				NewHeader.getValue_igC(kjs.DivFormer, null, true, false);
				NewHeader.put(kjs.ToString());
			}

			// The writing loop below drains NewHeader through getTop until it returns null, so a
			// copy is kept first.
			this._NewHeader = NewHeader.duplicate();
			KjLog log1 = new KjLog(pathName, fname, 0, exName);
			log1.writeBin_open(true);
			try{
			for(;;){
				string q = NewHeader.getTop(true);
				if (q == null){
					break;
				}
				log1.writeBin_asASCII(q+"\r\n");
			}
			// The empty line separates the header from the body.
			log1.writeBin_asASCII("\r\n");
			log1.writeBin_one(bd3, len3);
			}finally{
			log1.Close();
			}
			return log1.FileName;
			#endregion
		}

	}

	#endregion
}
