/*
 * Rewrites the Referer header of a buffered HTTP request using per-host rules, each pairing a path
 * prefix with a replacement Referer value. set and remove edit a host's TripleStr of (prefix,
 * referer) pairs kept in _host. swap reads those pairs: it takes the request path from the top
 * line, picks the longest matching prefix, deletes one existing Referer line inside the header and
 * inserts the chosen value. Hashtable access goes through SyncRoot, and each TripleStr is read or
 * edited between mLock and mUnlock.
 */
using System;
using System.Collections;
using TorveNix;

namespace AntiAdNs {

	public class RefererSwap
	{
		private DbgLog _log;
		private Hashtable _host = new Hashtable(16, 1.0F);


		public RefererSwap(DbgLog log)
		{
			_log = log;
		}


		private void log(string mess)
		{
			if(_log == null) return;
			_log.wLog("[RefSwap]" + mess);
		}

		private void eLog(string str)
		{
			if(_log == null) return;
			_log.wLog("[!][RefSwap]" + str);
		}



		//----[ メソッド群 ]-------------

		private static readonly string LogId_swap = "[swap]";
		/// <summary>
		/// Returns true only when a rule matched and the header was changed. crlfcrlf is the offset
		/// of the CRLFCRLF ending the header, or negative to have it searched for; it is updated
		/// for the caller after each edit.
		/// </summary>
		public bool swap(string host, string topline, ref KjByte data, ref int crlfcrlf)
		{
			try
			{
				if (AntiAd.DebugNow) {
					log(LogId_swap + " Enter, host=" + host
					    + ", topline=" + topline
					    + ", crlfcrlf=" + crlfcrlf);
					if (crlfcrlf >= 0) {
						log(LogId_swap + " Dump Header:\r\n" + data.getAsAscii(0, crlfcrlf));
					}
					log(LogId_swap + " Dump all:\r\n" + data.getAsAscii());
				}
				//--データがない場合は、切り出す
				if (crlfcrlf < 0) {
					crlfcrlf = data.indexOf(KjByte.CrLfCrLf, 0);
					if (crlfcrlf < 0) {
						eLog(LogId_swap + " CrLfCrLf NotFound");
						return false;
					}
					if (AntiAd.DebugNow) {
						log(LogId_swap + " Found, CrLfCrLf=" + crlfcrlf);
					}
				}


				//---Hostが登録済みか?
				TripleStr info = null;
				Object key = host;
				lock(_host.SyncRoot){
					try {
						info = (TripleStr)_host[key];
					} catch {}
				}
				if (info == null) {
					return false;
				}

				TripleStr to = info as TripleStr;
				if (to.Length<1) {
					return false;
				}

				if (_log != null) {
					log(LogId_swap + " table found for " + host);
				}

				//---URLを探して正規化
				if (topline.IndexOf("(base=//") > 0) {
					return false;
				}
				KjString work = new KjString(topline);
				// The path is the second token of the top line: skip to the first space or tab,
				// then past the blanks, then read up to the next blank or line end. For example,
				// 'GET /a/b HTTP/1.1' gives '/a/b'.
				int offset = work.indexOfAny(" \t", 0);
				if (offset < 0) {
					return false;
				}
				offset = work.indexOutofAny(" \t", offset);
				if (offset < 0) {
					return false;
				}
				string path = work.substringUntil(offset, " \t\r\n", null, false);
				// Runs at most once. For an absolute URI it divides at '://' and then at '/', uses
				// the latter parts and prefixes '/'. If a split fails, path stays the full URI.
				while (path.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
				       path.StartsWith("https://", StringComparison.OrdinalIgnoreCase)){
					work.String = path;
					if (!work.Divide("://", null)) {
						break;
					}
					work.useLatter();
					if (!work.useLatter('/')) {
						break;
					}
					path = "/" + work.String;
					break;
				}
				if (AntiAd.DebugNow) {
					log(LogId_swap + " path=" + path);
				}

				//---リングをスキャンして置き換え
				string selectedRefer = null;
				int selectedLen = -1;
				to.mLock();
				try {
					TripleObj node = to,prev=null;
					int selectedIndex=-1;
					object[] objs;
					while(node!=null){
						objs = null;
						if (node.fetchNext(ref selectedIndex, ref objs, ref prev)
						    == node.NullIndex)
							break;
						string tr = objs[0] as string;
						while(KjString.notNOZLS(tr)) {
							if (!path.StartsWith(tr, StringComparison.OrdinalIgnoreCase)) {
								break;
							}
							// Only a strictly longer prefix replaces the current pick, so among
							// equal-length matches the first one fetched wins.
							if (tr.Length <= selectedLen) {
								break;
							}
							string refer;
							//--(path,target)が選択された
							refer = objs[1] as string;
							// A null value becomes empty, which below means the old header is
							// removed and none is added.
							if (refer == null) {
								refer = "";
							}
							selectedLen = tr.Length;
							selectedRefer = refer;
							break;
						}
						node = prev;
					}
				}
				catch{}
				to.mUnlock();

				if (selectedRefer == null) {
					return false;
				}

				//--既存のReferer行を削除する
				while (true) {
					int len;
					// At most one Referer line is removed, and only when it starts before the
					// header end. The header end is searched again because the deletion shifts
					// offsets.
					if ((len = data.indexOf_igC("\r\nReferer:", 0)) < 0) {
						break;
					}
					if (len > crlfcrlf) {
						break;
					}
					int len2nd = data.indexOf("\r\n", len + 2);
					if (len2nd < 0) {
						break;
					}
					data.deleteBetween(len+2, len2nd+1);
					crlfcrlf = data.indexOf(KjByte.CrLfCrLf, 0);
					break;
				}

				//--Referer行の書き換え
				if (selectedRefer.Length < 1) {
					// An empty rule value removes the header only, and this still counts as a
					// change.
					return true;
				}
				// {{HOST}} and {{PATH}} in the rule value become the request's host and the path
				// found above.
				selectedRefer = selectedRefer.Replace("{{HOST}}", host);
				selectedRefer = selectedRefer.Replace("{{PATH}}", path);
				if (_log != null) {
					log(LogId_swap + " refer=" + selectedRefer + " crlfcrlf=" + crlfcrlf);
				}
				selectedRefer = "Referer: " + selectedRefer + "\r\n";
				byte[] line = ByteConv.ToAscii(selectedRefer);
				// crlfcrlf+2 is just after the CRLF ending the last header line, so '...Host:
				// h\r\n\r\n' becomes '...Host: h\r\nReferer: x\r\n\r\n'.
				if (!data.insert(crlfcrlf+2, line)) {
					eLog(LogId_swap + " insert() returned false");
					return false;
				}
				crlfcrlf = data.indexOf(KjByte.CrLfCrLf, 0);
				if (AntiAd.DebugNow) {
					log(LogId_swap + " insert() ok, crlfcrlf=" + crlfcrlf + ", dump Header:\r\n"
					    + data.getAsAscii(0, crlfcrlf));
					log(LogId_swap + " Dump all:\r\n" + data.getAsAscii());
				}

				return true;
			}
			catch (Exception exc)
			{
				eLog(LogId_swap + exc.ToString());
			}
			return false;
		}

		/// <summary>
		/// Entries whose first field equals prefix are deleted before the new pair is added, so
		/// each prefix keeps one rule. A prefix for which KjString.isNOZLS holds becomes '/'.
		/// </summary>
		public bool set(string host, string prefix, string referer)
		{
			string LogId_set = "[set]";
			TripleStr info;

			try
			{
				if (AntiAd.DebugNow) {
					log(LogId_set + " Enter, host=" + host
					    + ", prefix=" + prefix
					    + ", referer=" + referer);
				}

				// create tripleobj
				info = null;
				Object key = host;
				lock(_host.SyncRoot) {
					try {
						info = (TripleStr)_host[key];
					} catch {}
				}
				if (info != null){
					info = info as TripleStr;
				} else {
					info = new TripleStr(0);
					lock(_host.SyncRoot) {
						try {
							_host[key] = info;
						} catch {}
					}
				}

				// modify info
				if (KjString.isNOZLS(prefix))
					prefix = "/";
				if (referer == null)
					referer = "";
				info.mLock();
				try {
					info.deleteALL_ifEqualsA(prefix);
					info.add_nM(new String[]{prefix, referer});
				}catch{}
				info.mUnlock();
				return true;
			}
			catch (Exception exc)
			{
				eLog(LogId_set + exc.ToString());
			}
			return false;
		}


		/// <summary>
		/// Deletes the rule for one prefix and drops the host key once no rules remain. An unknown
		/// host still returns true.
		/// </summary>
		public bool remove(string host, string prefix)
		{
			string LogId_remove = "[remove]";
			try
			{
				if (AntiAd.DebugNow) {
					log(LogId_remove + " Enter, host=" + host
					    + ", prefix=" + prefix);
				}

				// remove tripleobj
				object info = null;
				Object key = host;
				lock(_host.SyncRoot) {
					try {
						info = _host[key];
					} catch {}
				}
				if (info == null){
					return true;	//未登録でもtrue
				}
				TripleStr to = info as TripleStr;

				//--スキャン処理
				if (KjString.isNOZLS(prefix))
					prefix = "/";
				to.mLock();
				try {
					to.deleteALL_ifEqualsA(prefix);
				}catch{}
				to.mUnlock();

				//--削除処理
				if (to.Length < 1) {
					lock(_host.SyncRoot) {
						try {
							_host.Remove(key);
						} catch {}
					}
				}
				return true;
			}
			catch (Exception exc)
			{
				eLog(LogId_remove + exc.ToString());
			}
			return false;
		}



	}
}
