/*
 * Keeps a desktop client's extra accounts as tw_*.enc token files under the form's AccountDir\RT
 * folder, with avatar images in its Icons subfolder. Both kinds of file are linked through the
 * screen name taken from the token file: an icon belongs to an account when its name starts with
 * "icon " and holds "@" plus that screen name. collectAccountInfo pairs each account with its
 * icon, and collectUnuseIcons returns the icons left over after that pairing. getAccount resolves
 * a screen name to its token file, and the icon and display-name lookups build on it. All the
 * lookups are static, and every failure is swallowed into a null result.
 */
using System;
using System.Windows.Forms;

using TorveNix;

namespace twitteryGirls
{
	//-------------------------------------------------
	// サブアカウント情報を扱うクラス。
	//-------------------------------------------------
	public class powerRetweet
	{
		/// <summary>
		/// The form supplies both the log, which is copied once in the constructor, and the account
		/// folder that the static methods read on each call.
		/// </summary>
		private twGirlsForm _f1 = null;
		private DbgLog _log = null;
		/// <summary>
		/// Writing is skipped when the form had no log, so logging never throws.
		/// </summary>
		private void log(string mess)
		{
			if(_log == null) return;
			_log.wLog("[powerRetweet]" + mess);
		}
		private void eLog(string str)
		{
			if(_log == null) return;
			_log.wLog("[!][powerRetweet]" + str);
		}
		public powerRetweet(twGirlsForm f1)
		{
			_f1 = f1;
			_log = f1.Log;
		}

		//-------------------------------------------------
		//    フォルダからアカウント群を収集する。
		//-------------------------------------------------
		private static StringUtil collectAccounts(twGirlsForm f1)
		{
			try{
			// The -1 argument is passed straight through to KjDir; an empty list is also reported
			// as null, so callers test only for null.
			StringUtil files = KjDir.get_fileList(
				f1.AccountDir + @"\RT", "*.enc", -1);
			if(files == null || files.Length < 1) return null;
			return files;
			}catch{ return null; }
		}

		//-------------------------------
		//    アイコンフォルダパスを返す
		//-------------------------------
		public static string get_IconDir(twGirlsForm f1)
		{
			try{
			// Only builds the path and does not check that the folder exists; callers check that
			// with KjDir.Exists.
			return f1.AccountDir + @"\RT\Icons";
			}catch{ return null; }
		}

		//-------------------------------------------------
		// フォルダからアカウント情報を収集する。
		//-------------------------------------------------
		public static TripleStr collectAccountInfo(twGirlsForm f1, ref StringUtil scrnames)
		{
			string me = "[collectAccountInfo]";
			try{
			//トークンファイルデータの収集
			StringUtil files = collectAccounts(f1);
			if(files == null || files.Length < 1) return null;

			//アイコンファイルデータの収集
			StringUtil icons = null;
			if(KjDir.Exists(get_IconDir(f1), true)) icons = KjDir.get_fileList(get_IconDir(f1), null, -1);

			//トークンファイルパスにアイコンファイルパスを添えて返す。
			TripleStr ret = new TripleStr(0);
			while(true){
				//トークンファイル情報を列挙する
				string encfile = files.getTop(true);
				if(encfile == null) break;
				string[] indata = KjFile.get_fInfStrings(encfile);
				KjString scrname = new KjString(indata[1]);
				// The screen name is cut from the second string of get_fInfStrings: a name such as
				// tw_123_alice keeps "123_alice", then "alice". Names without both separators are
				// skipped, and nothing is added to scrnames for them.
				if(scrname.Divide("tw_")){
					scrname.useLatter();
					if(scrname.Divide("_")){
						scrname.useLatter();

						//アイコンファイルから対応アカウント
						//のファイルを取得する。
						string match_icon = null;
						if(icons != null){
							StringUtil cur = icons;
							StringUtil next = null;
							int pos = -1;
							for(; cur != null; cur = next){
								string iconfile = null;
								// The first unreadable or null entry stops the scan, and the
								// account is then kept with no icon.
								if(cur.fetchNext(ref pos, ref iconfile, ref next) == cur.NullIndex || iconfile == null)
									break;
								string[] ib = KjFile.get_fInfStrings(iconfile);
								if(!ib[1].StartsWith("icon ", StringComparison.OrdinalIgnoreCase))
									continue;
								// "@name" must end the name or be followed by a space, an
								// ideographic space (U+3000) or a period, all ignoring case. So
								// "icon Alice @alice.png" matches alice, while "icon @alicex" does
								// not. The first matching icon in list order wins.
								if(ib[1].EndsWith("@" + scrname.String, StringComparison.OrdinalIgnoreCase)){
									match_icon = iconfile;
									break;
								}
								if(ib[1].IndexOf("@" + scrname.String + " ", StringComparison.OrdinalIgnoreCase) >= 0){
									match_icon = iconfile;
									break;
								}
								if(ib[1].IndexOf("@" + scrname.String + "\u3000", StringComparison.OrdinalIgnoreCase) >= 0){
									match_icon = iconfile;
									break;
								}
								if(ib[1].IndexOf("@" + scrname.String + ".", StringComparison.OrdinalIgnoreCase) >= 0){
									match_icon = iconfile;
									break;
								}
							}
						}

						ret.add_nM(scrname.String, encfile, match_icon);
						// When the caller passes a list, screen names are appended in the same
						// order as the entries of ret.
						if(scrnames != null) scrnames.add(scrname.String);
					}
				}
			}
			return ret;
			}catch(Exception e){ if(twGirlsForm.DebugNow) MessageBox.Show(me + e.ToString()); return null; }
		}

		//-------------------------------------------------
		// フォルダからアイコンファイルを収集する。
		//-------------------------------------------------
		public static StringUtil collectIcons(twGirlsForm f1)
		{
			try{
			//アイコンファイルデータの収集
			StringUtil icons = null;
			if(KjDir.Exists(get_IconDir(f1), true)) icons = KjDir.get_fileList(get_IconDir(f1), null, -1);
			if(icons == null) return null;
			// Entries ending in ".db" are dropped, ignoring case, and a list left empty is
			// returned as null.
			icons.deleteALL_if(".db", StringUtil.cmpMode.TAIL | StringUtil.cmpMode.OR_IGNORECASE);
			if(icons.Length < 1) return null;
			return icons;
			}catch{ return null; }
		}

		//-------------------------------------------------
		// 未使用のアイコンファイルを収集する。
		//-------------------------------------------------
		public static StringUtil collectUnuseIcons(twGirlsForm f1)
		{
			string me = "[collectUnuseIcons]";
			try{
			//トークンファイルデータの収集
			StringUtil files = collectAccounts(f1);
			if(files == null || files.Length < 1) return null;

			//アイコンファイルデータの収集
			StringUtil icons = null;
			if(KjDir.Exists(get_IconDir(f1), true)) icons = KjDir.get_fileList(get_IconDir(f1), null, -1);
			if(icons == null) return null;
			icons.deleteALL_if(".db", StringUtil.cmpMode.TAIL | StringUtil.cmpMode.OR_IGNORECASE);
			if(icons.Length < 1) return null;

			//トークンファイルを列挙し
			//合致するアイコンファイルを
			//アイコンファイルリストから除く。
			while(true){
				//トークンファイル情報を列挙する
				string encfile = files.getTop(true);
				if(encfile == null) break;
				string[] indata = KjFile.get_fInfStrings(encfile);
				KjString scrname = new KjString(indata[1]);
				if(scrname.Divide("tw_")){
					scrname.useLatter();
					if(scrname.Divide("_")){
						scrname.useLatter();

						//アイコンファイルから対応アカウント
						//のファイルを取得する。
						string match_icon = null;
						if(icons != null){
							StringUtil cur = icons;
							StringUtil next = null;
							int pos = -1;
							for(; cur != null; cur = next){
								string iconfile = null;
								if(cur.fetchNext(ref pos, ref iconfile, ref next) == cur.NullIndex || iconfile == null)
									break;
								string[] ib = KjFile.get_fInfStrings(iconfile);
								if(!ib[1].StartsWith("icon ", StringComparison.OrdinalIgnoreCase))
									continue;
								if(ib[1].EndsWith("@" + scrname.String, StringComparison.OrdinalIgnoreCase)){
									match_icon = iconfile;
									break;
								}
								if(ib[1].IndexOf("@" + scrname.String + " ", StringComparison.OrdinalIgnoreCase) >= 0){
									match_icon = iconfile;
									break;
								}
								if(ib[1].IndexOf("@" + scrname.String + "\u3000", StringComparison.OrdinalIgnoreCase) >= 0){
									match_icon = iconfile;
									break;
								}
								if(ib[1].IndexOf("@" + scrname.String + ".", StringComparison.OrdinalIgnoreCase) >= 0){
									match_icon = iconfile;
									break;
								}
							}
						}

						if(match_icon != null) icons.deleteOne_igC(match_icon);
					}
				}
			}
			// If every icon is taken by an account, the result is null, the same as when no icons
			// or no accounts exist.
			if(icons.Length < 1) return null;
			return icons;
			}catch(Exception e){ if(twGirlsForm.DebugNow) MessageBox.Show(me + e.ToString()); return null; }
		}

		//---------------------------------------
		//    アカウント情報を取得する
		//---------------------------------------
		public static AccountContainer getAccount(twGirlsForm f1, string account_str)
		{
			try{
			string scrname = ScreenNameFilter.convToScrname(account_str);
			StringUtil files = null;
			// A screen name that begins with "_" already supplies its own separator. "_bob"
			// therefore searches tw_*_bob.enc instead of tw_*__bob.enc.
			if(scrname[0] == '_') files = KjDir.get_fileList(
				f1.AccountDir + @"\RT", "tw_*" + scrname + ".enc", -1);
			else                  files = KjDir.get_fileList(
				f1.AccountDir + @"\RT", "tw_*_" + scrname + ".enc", -1);
			if(files == null || files.Length < 1)
				return null;
			// The wildcard can also match longer names, so each hit is checked. The folder part is
			// cut off, then the text after the first and second "_" is kept, and the part before
			// "." is compared to the screen name, ignoring case. For example, tw_123__bob.enc
			// gives "_bob".
			for(int t=0, n=files.Length; t<n; t++){
				string path = files.getTop(true);
				if(path == null) return null;
				KjString tmp = new KjString(path);
				if(tmp.DivideRev(@"\")){
					tmp.useLatter();
					if(tmp.Divide("_")){
						tmp.useLatter();
						if(tmp.Divide("_")){
							tmp.useLatter();
							if(tmp.Divide(".")){
								tmp.useFormer();
								if(tmp.Equals_igC(scrname)){
									AccountContainer ret = new AccountContainer(f1, path);
									return  ret;
								}
							}
						}
					}
				}
			}
			return null;
			}catch{ return null; }
		}

		//--------------------------------------------
		//    ユーザ名を取得する
		//--------------------------------------------
		// 【account_str】：アットマーク付きでもメアド省略でもok。
		// 指定のアカウントが無いときはnullを返す。
		//--------------------------------------------
		public static string LongName(twGirlsForm f1, string account_str)
		{
			try{
			// Goes through getAccount, so any input form accepted by
			// ScreenNameFilter.convToScrname works here too.
			AccountContainer ac = getAccount(f1, account_str);
			if(ac == null) return null;
			return ac.LongName;
			}catch{ return null; }
		}

		//---------------------------------------
		//    アイコンファイル情報を取得する
		//---------------------------------------
		public static AccountContainer getAccount_byIconfile(twGirlsForm f1, string iconfile)
		{
			try{
			// Turns the icon file name into a screen name, so that an account is found by its
			// token file exactly as in getAccount. Null from that conversion means no account.
			string account_str = twGirlsForm.convert_fromIconfileToScrname(iconfile);
			if(account_str == null) return null;
			return getAccount(f1, account_str);
			}catch{ return null; }
		}
		//-------------------------------------------------
		// サブアカウントでリツイート(またはQT)する。
		// vals7: [0]name [1]id [2]text [3]screen name of the post.
		// loop_count sub-accounts are taken at random, each used once.
		//-------------------------------------------------
		public string exec(int rtfvMode, string[] vals7, int pageId, string comment, bool with_add_fav, int loop_count)
		{
			string me = "[exec]";
			try{
			StringUtil files = collectAccounts(_f1);
			if(files == null) return KjString.NG_PREFIX + " no sub-account";
			System.Collections.Generic.List<string> pool = new System.Collections.Generic.List<string>();
			string f;
			while((f = files.getTop(true)) != null) pool.Add(f);
			Random rnd = new Random();
			string ret = KjString.OK_PREFIX;
			for(int i=0; i<loop_count && pool.Count > 0; i++){
				int k = rnd.Next(pool.Count);
				AccountContainer ac = new AccountContainer(_f1, pool[k]);
				pool.RemoveAt(k);
				string r;
				if(comment == null){
					r = _f1.status_retweet_cft(rtfvMode, ac, vals7, pageId, true);
				}else{
					r = _f1.postBot_postTweet_cft(ac, comment + " RT @" + vals7[3] + ": " + vals7[2], false, 0, vals7[1]);
					if(with_add_fav && !r.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal))
						r = _f1.status_retweet_cft(2, ac, vals7, pageId, true);
				}
				log(me + " " + ac.LongName + ": " + r);
				if(r.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal)) ret = r;
			}
			return ret;
			}catch(Exception ex){
				eLog(me + ex.ToString());
				return KjString.NGEX_PREFIX + ex.ToString();
			}
		}

		//-------------------------------------------------
		// サブアカウントを選んでツイートするダイアログ。
		//-------------------------------------------------
		public void tweetByRtAccoutsDialog(string preSelect)
		{
			try{
			StringUtil scrnames = new StringUtil(null, 0);
			collectAccountInfo(_f1, ref scrnames);
			if(scrnames.Length < 1){
				_f1.showUserMessage_cft("サブアカウントがありません。(No sub-account in " + _f1.AccountDir + @"\RT)", "No sub-account", false);
				return;
			}
			KjFormClassNs.KjInputForm form = new KjFormClassNs.KjInputForm(_f1.Left + 10, _f1.Top + 10,
				"サブアカウントでツイートします。", "Tweet by Sub-Accounts", _f1.Env);
			form.set_selectList(1, ref scrnames, "Account: サブアカウント", true);
			if(preSelect != null) form.set_selectDefault(1, preSelect);
			StringUtil su2 = new StringUtil(null, 0);
			su2.add("");
			form.set_selectList(2, ref su2, "Tweet: ツイート");
			form.Obligatory = 3;
			form.addEv_OnInputEnd(new KjFormClassNs.KjInputForm.InputEndEventHandler(tweetByRtAccoutsDialogEv));
			form.TopLevel = true;
			form.Show(_f1);
			}catch(Exception ex){
				eLog("[tweetByRtAccoutsDialog]" + ex.ToString());
			}
		}
		private void tweetByRtAccoutsDialogEv(object s, KjFormClassNs.InputEndEventArgs ev)
		{
			if(!ev.result) return;
			Threader th = new Threader(tweetByRtAccouts_th, new object[]{ ev.Select1, ev.Select2 });
			th.go();
		}
		private void tweetByRtAccouts_th(object[] prms)
		{
			try{
			AccountContainer ac = getAccount(_f1, prms[0] as string);
			if(ac == null){
				_f1.showUserMessage_cft(null, "NotFound: " + prms[0], false);
				return;
			}
			string r = _f1.postBot_postTweet_cft(ac, prms[1] as string, false, 1, null);
			log("[tweetByRtAccouts_th] " + ac.LongName + ": " + r);
			}catch(Exception ex){
				eLog("[tweetByRtAccouts_th]" + ex.ToString());
			}
		}
	} // public class powerRetweet
}	//namespace twitteryGirls
