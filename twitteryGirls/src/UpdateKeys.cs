/*
 * Fetches a client key and secret from a fixed HTTPS address, stores them in the registry and
 * reads them back later. Update downloads the file, decodes it with Rossa and OkikuyKey, and
 * splits it at " / ". It then saves both halves re-encoded with RossaKey, together with the time
 * of the check. get_currentKey decodes the saved pair. encodeOnlineKey builds the published file
 * from a desktop source by the encoding that Update reverses. Update and get_currentKey report
 * through strings that start with the OK, NG or NGEX prefixes.
 */
using System;
using System.IO;					//FileStream,StreamWriter,FtpWebRequest,FtpWebResponse 
using System.Net;					//ICredentials
using System.Text.RegularExpressions;	//Regex
using System.Reflection;	//MethodInfo

using TorveNix;
using KjTcpIp;

namespace twitteryGirls
{
	public class UpdateKeys
	{
		/// <summary>
		/// Key given to Rossa for the registry copies of the key and secret. Update and
		/// get_currentKey must use the same value or the stored pair cannot be read back.
		/// </summary>
		private const string RossaKey = "REGISTRY_KEY_PLACEHOLDER";
		/// <summary>
		/// Key for the published file. encodeOnlineKey encodes with it and Update decodes with it,
		/// so both sides must agree.
		/// </summary>
		private const string OkikuyKey = "ONLINE_KEY_PLACEHOLDER";
		private twGirlsForm _f1;
		private DbgLog _log;
		public DbgLog Log
		{
			[System.Diagnostics.DebuggerStepThrough]
			get { return _log; }
		}
		private void log(string mess)
		{
			if (_log == null) return;
			_log.wLog("[UpdateKeys]" + mess);
		}
		private void eLog(string str)
		{
			if (_log == null) return;
			_log.wLog("[!][UpdateKeys]" + str);
		}
		/// <summary>
		/// Address that Update downloads. get_httpInfo follows any relocation from here.
		/// </summary>
		private readonly string cKey_URL = "https://keys.example/tw_key.txt";
		
		//----------------------------------------------------------------
		public UpdateKeys(twGirlsForm f1)
		{
			_f1 = f1;
			_log = f1.Log;
		}

		//----------------------------------------------------------------
		//・最終的に公開する用
		public bool encodeOnlineKey()
		{
			try
			{
				// Source is the desktop file tw_key.txt.src. It returns false if the file is
				// missing or holds only spaces and line breaks.
				string clFpath = KjDir.DesktopDirectory + "\\tw_key.txt.src";
				if (KjFile.Exists(clFpath) == false) return false;
				string buf = KjLog.readFile2(clFpath, "UTF-8", KjString.CrLf);
				buf = buf.Trim(KjString.SpCrLfChars);
				if (string.IsNullOrEmpty(buf)) return false;
				// Output goes beside the source as tw_key.txt. This is the same desktop file
				// Update looks for in debug mode.
				KjLog clLog = new KjLog(KjDir.DesktopDirectory + "\\tw_key.txt");
				if (clLog.writeText_openAfresh() == false) return false;
				clLog.writeText_one(Rossa.encode(buf, OkikuyKey));
				clLog.Close();
				return true;
			}
			catch { return false; }
		}

		//----------------------------------------------------------------
		private HttpAccess get_httpInfo(string url)
		{
			string MethodName = "[get_httpInfo]";
			log(MethodName + KjString.str_Enter + ", " + url);

			HttpAccess clHttp1 = null;
			string target = url;
			int rc;
			// Follows at most 8 relocations. Each pass builds a fresh HttpAccess for the current
			// target. For example, A relocating to B and then B to C takes three passes and
			// returns C's access. If the eighth response still relocates, that relocating response
			// is returned.
			for (rc = 0; rc < 8; rc++)
			{
				// An empty relocation target stops the loop with null rather than a request.
				if (KjString.isNOZLS(target)) return null;
				clHttp1 = new HttpAccess(null, target, null, false, _f1.Env.WorkDir);
				clHttp1.log = _log;
				clHttp1.minimumWaitMsec = 4000;	//4sec
				string pxServer;
				int pxPort;
				bool isHttps;
				// The proxy is looked up again on each pass because a relocation can change host
				// or scheme.
				_f1.PROXY.getServer(target, out pxServer, out pxPort, out isHttps);	//PROXYの取得
				if (clHttp1.init_getHeader(pxServer, pxPort, _f1.PROXY.AbsoluteURI, false) == false) return null;
				if (clHttp1.getWebPage(30, rc, isHttps) == false) return null;
				// isRelocated returning null means a final response, so the current HttpAccess is
				// the result.
				string reloc = clHttp1.isRelocated(3); if (reloc == null) break;
				target = reloc;
			}
			return clHttp1;
		}

		//----------------------------------------------------------------
		public string Update(out string cKey, out string cSec)
		{
			string MethodName = "[Update]";
			cKey = null;
			cSec = null;
			string ret;
			try
			{
				if(twGirlsForm.DebugNow) log(MethodName + KjString.str_Enter);
				// Time of the last successful check, defaulting to 0 when absent. The elapsed time
				// in seconds since then decides whether to go online.
				long check = _f1.Env.Reg.get_asLong("ClientKey.checked", 0);
				long diff = KjTime.getDiff_tik2sec(check);
				// A check within the last 3600 seconds normally returns NG without any network
				// access.
				if (diff < 3600)	 //チェックが１時間以内なら接続しない
				{
					if (twGirlsForm.DebugNow == false) return KjString.NG_PREFIX + "AC: Already Checked (diff=" + diff + ")";
					// In debug mode the hour limit is bypassed only while the desktop tw_key.txt
					// exists.
					if (KjFile.Exists(KjDir.DesktopDirectory + "\\tw_key.txt") == false) return KjString.NG_PREFIX + "AC: Already Checked (diff=" + diff + ")";
					_f1.showUserMessage_cft(ret = (MethodName + "[DEBUG] diff=" + diff + ", getting " + cKey_URL + " ..."), ret, true);
				}
				HttpAccess httpInfo = get_httpInfo(cKey_URL);
				if (httpInfo == null) return KjString.NG_PREFIX + " Cannot Access";
				if (httpInfo.textMode == false) return KjString.NG_PREFIX + " BinaryContents";
				// The body is read as UTF-8 and trimmed of spaces, line breaks and LRM marks
				// before decoding.
				KjByte clKyByte = new KjByte(httpInfo.ReceivedBinary);
				KjString clKyStr = new KjString(clKyByte.getAs("UTF-8"));
				clKyStr.Trim("", KjString.SpCrLfLrmChars);
				if (twGirlsForm.DebugNow) log(MethodName + " " + cKey_URL + " is: " + clKyStr.String);
				ret = Rossa.decode(clKyStr.String, OkikuyKey);
				clKyStr.String = ret;
				// The decoded text must hold " / ". For example, "abc / xyz" gives cKey "abc" and
				// cSec "xyz".
				if (clKyStr.Divide(" / ", null) == false) return KjString.NG_PREFIX + " BadContents, " + clKyStr.String;
				cKey = clKyStr.DivFormer;
				cSec = clKyStr.DivLatter;
				if (string.IsNullOrEmpty(cKey)) return KjString.NG_PREFIX + " cKey NOZLS";
				if (string.IsNullOrEmpty(cSec)) return KjString.NG_PREFIX + " cSec NOZLS";
				// Nothing is stored until both halves are non-empty. The checked time is written
				// last, so a failed attempt leaves the old time and the next call tries again.
				_f1.Env.Reg.setString("ClientKey.cKey", Rossa.encode(cKey, RossaKey));
				_f1.Env.Reg.setString("ClientKey.cSec", Rossa.encode(cSec, RossaKey));
				_f1.Env.Reg.setString("ClientKey.checked", KjTime.Now.ToString());
				if (twGirlsForm.DebugNow) log(MethodName + KjString.str_End);
				ret = KjString.OK_PREFIX;
			}
			catch (Exception el)
			{
				if (twGirlsForm.DebugNow) eLog(MethodName + el.ToString());
				// Any exception comes back as the NGEX prefix followed by the exception text.
				ret = KjString.NGEX_PREFIX + el.ToString();
			}
			return ret;
		}

		//----------------------------------------------------------------
		public string get_currentKey(ref string cKey, ref string cSec)
		{
			try
			{
				// Each stored value is decoded only if present, and both must decode to non-empty
				// text.
				string ckey = _f1.Env.Reg.getString("ClientKey.cKey", null); if (ckey != null) ckey = Rossa.decode(ckey, RossaKey);
				string csec = _f1.Env.Reg.getString("ClientKey.cSec", null); if (csec != null) csec = Rossa.decode(csec, RossaKey);
				if (string.IsNullOrEmpty(ckey) || string.IsNullOrEmpty(csec)) return KjString.NG_PREFIX + " Invalid Keys";
				// The ref arguments are changed only on success. On failure the caller's values
				// stay as they were.
				cKey = ckey;
				cSec = csec;
				return KjString.OK_PREFIX;
			}
			catch (Exception el) { return KjString.NGEX_PREFIX + el.ToString(); }
		}
	}
}
