/*
 * Runs macros through KjMacroEx and adds two plug-in commands, Tweet: and getUserTable:, which act
 * through the form's accounts. The constructor hands all settings to KjMacroEx and registers
 * macroPlugin as the command handler and dlg_KjMacroExEndNotice as the end handler. exec then
 * starts the run. Each command reads named arguments through get_hkey_rslt and the calling
 * KjMacro. It writes a result string into the macro's result variable and returns plugInRC_OK or
 * plugInRC_NG. When a macro ends, its file, output and end code are passed on to
 * mDLG_TwMacroEndNotice if one is set.
 */
using System;
using System.IO;					//Directory
using System.Net;					//ICredentials
using System.Runtime.InteropServices;	//DllImport
using System.Text.RegularExpressions;	//Regex
using System.Windows.Forms;
using System.Threading;				//thred作成で使用
using System.Drawing;	//Graphics

using TorveNix;
using KjTcpIp;
using KjFormClassNs;
using PellaLin;
using KjTemporaryTableNs;
using KjMacroExNs;

namespace twitteryGirls
{
	//==========================================================================
	//マクロ用
	//==========================================================================
	public class TwMacro
	{
		/// <summary>
		/// Codes returned to KjMacroEx from the plug-in handler: 0 for success and 2 for failure.
		/// </summary>
		private const int plugInRC_OK = 0;
		private const int plugInRC_NG = 2;
		private KjMacroEx _macEx;
		private twGirlsForm _f1;
		public delegate void DLG_TwMacroEndNotice(string macroFile, StringUtil output, int endCode);
		/// <summary>
		/// Optional subscriber told when a macro finishes. It may be left null.
		/// </summary>
		public DLG_TwMacroEndNotice mDLG_TwMacroEndNotice;
		private StringUtil _input;
		private string _macro;
		private StringUtil Config;
		private ColorPack Env;
		private KjTemporaryTable KTT;
		private ProxySet PROXY;
		private DbgLog _log;
		private bool DebugNow;
		private string _downloadDir;
		private System.Windows.Forms.Form _form;
		/// <summary>
		/// The macro that issued the current plug-in command. macroPlugin sets it before
		/// dispatching, and both command methods rely on it for argument reading, logging and
		/// results.
		/// </summary>
		private KjMacro _mother;

		private void log(string mess)
		{
			if (_log == null) return;
			_log.wLog("[TwMacro]" + mess);
		}
		private void eLog(string str)
		{
			if (_log == null) return;
			_log.wLog("[!][TwMacro]" + str);
		}

		//-------------------------------------------------------------------
		//パラメータが多いのは並行移動するため
		public TwMacro(twGirlsForm f1, StringUtil input, string macro, StringUtil config, ColorPack env, KjTemporaryTable ktt, ProxySet pxy, DbgLog log)
		{
			_f1 = f1;
			_input = input;
			_macro = macro;
			Config = config;
			Env = env;
			KTT = ktt;
			PROXY = pxy;
			_log = log;
			// Both handlers are attached right after KjMacroEx is created, so they are in place
			// before any exec call.
			_macEx = new KjMacroEx(input, macro, config, env, ktt, pxy, log);
			_macEx.mDLG_pInEx = macroPlugin;
			_macEx.mDLG_endNotice = dlg_KjMacroExEndNotice;
		}

		//-------------------------------------------------------------------
		public string exec(string dir, System.Windows.Forms.Form form, bool cft)
		{
			_downloadDir = dir;
			_form = form;
			return _macEx.exec(dir, form, cft);
		}

		//-------------------------------------------------------------------
		//マクロ出力
		public StringUtil MacroOutput
		{
			//---------------
			[System.Diagnostics.DebuggerStepThrough]
			get { return _macEx.MacroOutput; }
		}


		//-------------------------------------------------------------------
		//プラグイン
		private int macroPlugin(KjMacro mother, string command)
		{
			string MethodName = "[macroPlugin]";
			try
			{
				// Must be stored before dispatch because comm_tweet and comm_getUserTable use
				// _mother instead of a parameter.
				this._mother = mother;
				KjString nm = new KjString(command);
				nm.useLatter(':');
				//--------
				if (nm.StartsWith_igC("Tweet:")) return comm_tweet(nm);
				if (nm.StartsWith_igC("getUserTable:")) return comm_getUserTable(nm);
				return plugInRC_NG;
			}
			catch (System.Exception el)
			{
				eLog(MethodName + el.ToString());
				return plugInRC_NG;
			}
		}

		//-------------------------------------------------------------------
		private int comm_tweet(KjString comm)
		{
			string MethodName = "[comm_tweet]";
			TripleStr hkey = null;
			object rslt = null;
			KjMacro.varType rslt_type = (KjMacro.varType)(int.MinValue);
			//-------
			try
			{
				_mother.uLog(MethodName + KjString.str_Enter);

				// A failure code from get_hkey_rslt is passed back unchanged. On success, hkey
				// names the arguments and rslt with rslt_type names the variable that receives the
				// result.
				int rc = _macEx.get_hkey_rslt(_mother, comm, MethodName, out hkey, out rslt, out rslt_type);
				if (rc != plugInRC_OK) return rc;

				// The text to post is the required "str" argument, trimmed of spaces, line breaks
				// and LRM marks.
				string msg = _mother.getStrValue(hkey, "str");
				if (msg != null) msg = msg.Trim(KjString.SpCrLfLrmChars);
				if (string.IsNullOrEmpty(msg))
				{
					_mother.uLogError(MethodName + " str=? , " + comm.String);
					return plugInRC_NG;
				}
				string replyTo = _mother.getStrValue(hkey, "replyTo");
				if (replyTo != null) replyTo = replyTo.Trim(KjString.SpCrLfLrmChars);
				// A blank replyTo is turned into null before being passed to the post call.
				if (string.IsNullOrEmpty(replyTo)) replyTo = null;
				//---------------------------------------------------
				string accName = _mother.getStrValue(hkey, "account");
				if (accName != null) accName = accName.Trim(KjString.SpCrLfLrmChars);
				if (string.IsNullOrEmpty(accName))
				{
					_mother.uLogError(MethodName + " account=? , " + comm.String);
					return plugInRC_NG;
				}
				// The account named by "account" must exist in the form's account list, otherwise
				// the command fails.
				AccountContainer ac = _f1.MyAccounts.get_AccountContainer_alt(accName, false);
				if (ac == null)
				{
					_mother.uLogError(MethodName + " Account NotFound, " + comm.String);
					return plugInRC_NG;
				}
				string rslt1 = _f1.postBot_postTweet_cft(ac, msg, true, 1, replyTo);
				_mother.uLog(MethodName + " postBot_postTweet_cft() returned " + rslt1);
				// The post call's returned string goes into the result variable. The command still
				// returns plugInRC_OK, so the macro must inspect that string to learn the post's
				// outcome.
				_mother.setValue_fromString(rslt1, rslt, rslt_type);
				//-----------
				_mother.uLog(MethodName + KjString.str_End);
				return plugInRC_OK;
			}
			catch (System.Exception el)
			{
				_mother.uLogError(MethodName + el.ToString());
				return plugInRC_NG;
			}
		}

		//-------------------------------------------------------------------
		private int comm_getUserTable(KjString comm)
		{
			string MethodName = "[comm_getUserTable]";
			string ret;
			TripleStr hkey = null;
			object rslt = null;
			KjMacro.varType rslt_type = (KjMacro.varType)(int.MinValue);
			//-------
			try
			{
				_mother.uLog(MethodName + KjString.str_Enter);

				int rc = _macEx.get_hkey_rslt(_mother, comm, MethodName, out hkey, out rslt, out rslt_type);
				if (rc != plugInRC_OK) return rc;

				//・target は、
				//  case目的のユーザ名、 この名前のユーザの情報を取得してくる
				string target = _mother.getStrValue(hkey, "target");
				if (target != null) target = target.Trim(KjString.SpCrLfLrmChars);
				if (string.IsNullOrEmpty(target))
				{
					_mother.uLogError(MethodName + " ? target , " + comm.String);
					return plugInRC_NG;
				}
				// The target is converted to a screen name and trimmed of the characters that
				// screen-name filtering removes.
				target = ScreenNameFilter.convToScrname(target);
				target = target.Trim(ScreenNameFilter.TrimCharsForScrname);
				//---------------------------------------------------
				//・hashTable は、
				//  userTab.myTwUser がアサイン済みのHashTable型変数を指定。内容はマクロ実行時に追加される
				KjMacro.varKind kind;
				// "hashTable.Id" must name an existing table variable. The user records are added
				// into it further down.
				object userTab = _mother.getObjectValue(hkey, "hashTable.Id", out kind);
				if (userTab == null)
				{
					_mother.uLogError(MethodName + " ? hashTable.Id , " + comm.String);
					return plugInRC_NG;
				}
				// The table's existing contents are discarded here, before the account is checked.
				// A later NG therefore still leaves the table discarded.
				_mother.hashTable_dispose(userTab);										//既存の kjrcHashtable を破棄
				//---------------------------------------------------
				//・account は、
				//  use indicated account
				string accName = _mother.getStrValue(hkey, "account");
				if (accName != null) accName = accName.Trim(KjString.SpCrLfLrmChars);
				if (string.IsNullOrEmpty(accName))
				{
					_mother.uLogError(MethodName + " account=? , " + comm.String);
					return plugInRC_NG;
				}
				AccountContainer ac = _f1.MyAccounts.get_AccountContainer_alt(accName, false);
				if (ac == null)
				{
					_mother.uLogError(MethodName + " Account NotFound, " + comm.String);
					return plugInRC_NG;
				}
				//---------------------------------------------------
				bool showFollowings = false;	//true にすると targetのフォロー側(FROM側)の情報. false ならばtarget側(TO側)の情報
				// Either the "followings" or the "following" flag selects the target's following
				// side. Without them the follower side is read.
				if (_mother.isFlagged(hkey, "followings") == true) showFollowings = true;
				if (_mother.isFlagged(hkey, "following") == true) showFollowings = true;
				//---------------------------------------------------
				bool short3Users = true;
				// Short user records are the default. The "fullInfo" flag asks for full records.
				if (_mother.isFlagged(hkey, "fullInfo") == true) short3Users = false;
				//---------------------------------------------------
				//・rslt は、
				//  INT:["OK"/"NG: xx"]
				System.Collections.Hashtable infoTable = null;
				accountSettings accSettings = new accountSettings(_f1);
				twUsersShow myTwUser = null;
				ret = accSettings.get_followInfo(accName, target, showFollowings, ref myTwUser, 0, out infoTable, short3Users, -1);
				_mother.uLog(MethodName + " get_followInfo() returned " + ret);
				// The returned string is stored even when no table came back. The command's own
				// return code stays plugInRC_OK in both cases.
				_mother.setValue_fromString(ret, rslt, rslt_type);
				//-----------
				//・ユーザ情報のアサイン
				if (infoTable != null)
				{
					_mother.uLog(MethodName + " infoTable.Count=" + infoTable.Count);
					if (_mother.hashTable_addTable(userTab, infoTable) == false)
					{
						_mother.uLogError(MethodName + " hashTable_addTable() returned false");
					}
				}
				else
				{
					_mother.uLogError(MethodName + " hashTable_addTable() returned null table");
				}
				//-----------
				_mother.uLog(MethodName + KjString.str_End);
				return plugInRC_OK;
			}
			catch (System.Exception el)
			{
				_mother.uLogError(MethodName + el.ToString());
				return plugInRC_NG;
			}
		}

		//-------------------------------------------------------------------
		private void dlg_KjMacroExEndNotice(string macroFile, StringUtil output, int endCode)
		{
			string MethodName = "[dlg_KjMacroExEndNotice]";
			try
			{
				if (DebugNow) log(MethodName + KjString.str_Enter + ", endCode=" + endCode + ", " + macroFile);
				// The end notice is forwarded only when a subscriber is set. An exception from the
				// subscriber is logged here and does not reach KjMacroEx.
				if (mDLG_TwMacroEndNotice != null)
				{
					mDLG_TwMacroEndNotice(macroFile, output, endCode);	//マクロ終了通知
				}
				if (DebugNow) log(MethodName + KjString.str_End);
			}
			catch (System.Exception el)
			{
				eLog(MethodName + el.ToString());
			}
		}

		//-------------------------------------------------------------------
		public MonitoredString Notice
		{
			//---------------
			[System.Diagnostics.DebuggerStepThrough]
			get { return _macEx.Notice; }
			//---------------
			[System.Diagnostics.DebuggerStepThrough]
			set { _macEx.Notice = value; }
		}
	}
}
