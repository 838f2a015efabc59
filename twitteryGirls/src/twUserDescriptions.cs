/*
 * Shows a Twitter user's profile in a popup, reading a per-user text cache first and falling back
 * to the online lookup. It also reports how many of the operator's accounts follow or are followed
 * by that user, and computes credibility and follower-quality ratings through accountSettings. For
 * whole lists of screen names, it scrapes each user's web page into a follower-count report and
 * can merge two such lists into one file. Dialog handlers hand work to background threads, and
 * results come back to the form's thread through _f1.execDlg_p1 before any window is opened. The
 * cache text written by showDescription_th is the same text that showDescription_byCache later
 * parses.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

using TorveNix;
using KjFormClassNs;
using KjTcpIp;
using oAuthTwit;

namespace twitteryGirls
{
	/// <summary>
	/// Owned by the main form, whose Log, Env, TwitDir, account list and dialog marshalling it
	/// relies on throughout.
	/// </summary>
	public class twUserDescriptions
	{
		private twGirlsForm _f1 = null;
		/// <summary>
		/// Overwritten in the constructor with the form's userDescriptions folder; every cache path
		/// is this folder plus "\&lt;screen name&gt;.txt".
		/// </summary>
		private string UserDescriptionsDir      = KjDir.myDocDir;
		private DbgLog _log                     = null;
		public DbgLog Log    { get { return _log; } }

		/// <summary>
		/// Both loggers do nothing when the form supplied no log, so callers never need a null
		/// check.
		/// </summary>
		private void log(string mess)  {
			if(_log == null) return;
			_log.wLog("[twUserDescriptions]" + mess);
		}
		private void eLog(string str) {
			if(_log == null) return;
			_log.wLog("[!][twUserDescriptions]" + str);
		}

		/// <summary>
		/// The constructor also prunes the cache, so it must run before any lookup reads from that
		/// folder.
		/// </summary>
		public twUserDescriptions(twGirlsForm f1)
		{
			_f1    = f1;
			_log   = f1.Log;
			UserDescriptionsDir = f1.TwitDir + "\\userDescriptions";

			// 3600 * 24 = 86400 seconds, one day, passed as the age argument of the file listing;
			// every name the listing returns is deleted.
			int ageoutSec = 3600 * 24;
			StringUtil ss = KjDir.get_fileList(UserDescriptionsDir, "*.txt", ageoutSec);
			if(ss != null && 0 < ss.Length) {
				// getTop(true) yields names until it returns empty, which ends the loop.
				for(;;) {
					string fn = ss.getTop(true);
					if(string.IsNullOrEmpty(fn)) break;
					KjFile.Delete(fn);
				}
			}
		}

		
		/// <summary>
		/// Writes one cache file per screen name. writeText_openAfresh replaces any earlier copy,
		/// so the cache holds only the latest profile text for each user.
		/// </summary>
		private void save_toCache(string scr_name, string description_str)
		{
			string currentFunctionName = "[save_toCache]";
			try {
				KjLog log_modoki = new KjLog(UserDescriptionsDir + "\\" + scr_name + ".txt", true);
				if(! log_modoki.writeText_openAfresh("UTF-8", false)) return;
				log_modoki.writeText_one(description_str);
				log_modoki.Close();
			} catch(Exception ee) { eLog(currentFunctionName + ee.ToString()); }
		}
		/// <summary>
		/// Uses the same age test as get_fromCache, but answers only whether a usable cache file
		/// exists.
		/// </summary>
		private bool cacheExists(string scr_name, int timeout_min)
		{
			string currentFunctionName = "[cacheExists]";
			try {
				string fPath = UserDescriptionsDir + "\\" + scr_name + ".txt";
				if(twGirlsForm.DebugNow) log(currentFunctionName + " checking " + fPath);

				// A timeout of zero or less skips the age test, so any existing file counts.
				if(0 < timeout_min) {
					long diffTiks = KjTime.getDiff_tik2tik(KjTime.getTicks_fileLastWrite(fPath));
					long diffSec_real = KjTime.convTicksToSec(diffTiks);

					long diffSec_cond = timeout_min * 60L;
					if(diffSec_cond <= diffSec_real) {
						if(twGirlsForm.DebugNow) log(currentFunctionName + KjString.str_End + " (" + timeout_min + "[min] timeout)");
						return false;
					}
				}
				return KjFile.Exists(fPath, true);
			} catch { return false; }
		}
		/// <summary>
		/// Returns the cached profile text, or null when the file is missing, empty, unreadable or
		/// too old. With timeout_min = 5 the limit is 300 seconds, so a file written 301 seconds
		/// ago returns null. Passing -1 accepts a file of any age; showDescription_th does this
		/// only after the online lookup has failed.
		/// </summary>
		private string get_fromCache(string scr_name, int timeout_min)
		{
			string currentFunctionName = "[get_fromCache]";
			try {
				if(twGirlsForm.DebugNow) log(currentFunctionName + KjString.str_Enter);
				string fPath = UserDescriptionsDir + "\\" + scr_name + ".txt";
				if(twGirlsForm.DebugNow) log(currentFunctionName + " checking " + fPath);

				if(0 < timeout_min) {
					long diffTiks = KjTime.getDiff_tik2tik(KjTime.getTicks_fileLastWrite(fPath));
					long diffSec_real = KjTime.convTicksToSec(diffTiks);

					long diffSec_cond = timeout_min * 60L;
					if(diffSec_cond <= diffSec_real) {
						if(twGirlsForm.DebugNow) log(currentFunctionName + KjString.str_End + " (" + timeout_min + "[min] timeout)");
						return null;
					}
				}

				byte[] bytes1 = KjLog.readBinFile(fPath, 4000);
				if(bytes1 == null) {
					if(twGirlsForm.DebugNow) log(currentFunctionName + " NoFile: " + fPath);
					return null;
				}
				// An empty cache file is deleted so that the next lookup does not find it again.
				if(bytes1.Length < 1) {
					if(twGirlsForm.DebugNow) log(currentFunctionName + " EmptyFile: " + fPath);
					KjFile.Delete(fPath);
					return null;
				}
				Encoding enc = TextEnc.getEncoding(null);
				string str1 = enc.GetString(bytes1);

				if(twGirlsForm.DebugNow) log(currentFunctionName + KjString.str_End);
				return str1;
			} catch(Exception ee) { eLog(currentFunctionName + ee.ToString()); return null; }
		}
		/// <summary>
		/// These two fields carry the arguments into showDescription_th, because the thread starts
		/// with no parameters. A second call before the thread reads them replaces the values.
		/// </summary>
		private string showDescription_param_scrname;
		private bool   showDescription_param_onlineOnly;
		public void showDescription(string scr_name, bool onlineOnly)
		{
			try {
				// Stray spaces, full-width and no-break spaces, line breaks and the '@', ':' and
				// '#' marks are trimmed from both ends. For example, "@alice: " becomes "alice".
				if(scr_name == null) scr_name = "";
				char[] trimChars = new char[] { ' ', '\t', '\u3000', '\u00A0', '\r', '\n', '@', ':', '#' };
				scr_name = scr_name.Trim(trimChars);

				showDescription_param_scrname    = scr_name;
				showDescription_param_onlineOnly = onlineOnly;

				// The lookup and any network access run on a background thread, so the caller
				// returns at once.
				Thread th = new Thread(showDescription_th);
				th.IsBackground = true;
				th.Start();
			} catch {}
		}
		/// <summary>
		/// The cache is read first unless onlineOnly is set, and entries starting with "ref:" are
		/// never shown from the cache. An online lookup that yields no user id falls back to a
		/// cache entry of any age. If there is none, a notice is shown and the browser opens the
		/// user's page.
		/// </summary>
		private void showDescription_th()
		{
			string currentFunctionName = "[showDescription_th]";
			string scr_name;
			string fstr;
			try {
				if(twGirlsForm.DebugNow) log(currentFunctionName + KjString.str_Enter);

				scr_name = showDescription_param_scrname;
				if(twGirlsForm.DebugNow) currentFunctionName = currentFunctionName + "[" + scr_name + "]";

				if(!showDescription_param_onlineOnly) {
					// Cache entries up to 5 minutes old are used without going online.
					fstr = get_fromCache(scr_name, 5);
					if(!string.IsNullOrEmpty(fstr) && ! fstr.StartsWith("ref:", StringComparison.OrdinalIgnoreCase)) {
						showDescription_byCache(scr_name, fstr);
						if(twGirlsForm.DebugNow) log(currentFunctionName + KjString.str_End);
						return;
					}
				}
				StringBuilder sb1 = new StringBuilder();

				twUsersShow show1 = new twUsersShow(_f1, scr_name);
				if(string.IsNullOrEmpty(show1.xml_UserId)) {
					fstr = get_fromCache(scr_name, -1);
					if(!string.IsNullOrEmpty(fstr) && ! fstr.StartsWith("ref:", StringComparison.OrdinalIgnoreCase)) {
						showDescription_byCache(scr_name, fstr);
						if(twGirlsForm.DebugNow) log(currentFunctionName + KjString.str_End);
						return;
					}
					KjFormClassNs.PopupMessage.execBy_DLG(
						_f1, "!「" + scr_name + "」のユーザー情報を取得できません (API制限、サーバーダウンなど)。"
								+ KjString.CrLf + "Webブラウザでユーザー @" + scr_name + " のトップページを表示します。",
						30, PopupMessage.DispMode.ButtonDisabled, _f1.Env
					);
					// After the notice, the user's web page is opened instead of the profile
					// popup.
					Thread.Sleep(5);
					_f1.Env.execWebApp("http://twitter.com/" + scr_name);
					return;
				}
				long   createdAtElapsed;
				int    createdAtDay;

				{
					// When the profile has no home page of its own, the link falls back to the
					// user's Twitter page.
					string url = show1.xml_UserUrl;
					if(string.IsNullOrEmpty(url)) url = "http://twitter.com/" + scr_name;

					bool flagWritten = false;
					if(show1.xml_isProtected ==1) {
						sb1.Append("[Protected]");
						flagWritten = true;
					}
					if(show1.xml_GeoEnabled == 1) {
						sb1.Append("[GEO]");
						flagWritten = true;
					}
					if(flagWritten) sb1.Append(" ");

					sb1.Append(show1.xml_Name + "@" + scr_name + "　(Id=" + show1.xml_UserId + ")" + KjString.CrLf + KjString.CrLf);
					if(string.IsNullOrEmpty(show1.xml_Description)) {
						sb1.Append("(No Description)");
					} else {
						// Line breaks in the bio are turned into full-width spaces so the
						// description stays on one line. This keeps the later "Web: " and "Icon
						// URL: " lines at the start of a line.
						fstr = show1.xml_Description.Replace(KjString.CrLf, "　");
						fstr = fstr.Replace('\r', '　');
						fstr = fstr.Replace('\n', '　');
						fstr = fstr.Trim(KjString.SpCrLfChars);
						sb1.Append(fstr);
					}
					sb1.Append(KjString.CrLf);
					sb1.Append("Location: " + show1.xml_Location + "  (TimeZone=" + show1.xml_TimeZone + ")" + KjString.CrLf);
					// showDescription_byCache finds the link by searching for a line break
					// followed by "Web: ", so this label and its position must not change.
					sb1.Append("Web: " + url + KjString.CrLf);
					sb1.Append(KjString.CrLf);
					sb1.Append(""+show1.xml_StatusesCcount + " tweets (at " + KjTime.convTicksToString(-1, "?") + ")" + KjString.CrLf);
					sb1.Append("Followers: "+show1.xml_FollowersCount + " (" + show1.xml_FollowersCount + "人からフォロー)" + KjString.CrLf);
					sb1.Append("Following: "+show1.xml_FriendsCount   + " (" + show1.xml_FriendsCount + "人をフォロー)" + KjString.CrLf);
					sb1.Append("Follower/Following Ratio: f/f=" + show1.ffRatio.ToString("#.000") + KjString.CrLf);
					// Fills the account's age in days through the out parameters. When the
					// creation date cannot be read, the registration line is left out.
					int[] createdAt = show1.user_createdAt_YMDHMS(out createdAtElapsed, out createdAtDay);
					if(createdAt != null) {
						sb1.Append("登録日: " + createdAt[0] + "/" + createdAt[1] + "/" + createdAt[2] + " ");
						sb1.Append(createdAt[3] + ":" + createdAt[4] + ":" + createdAt[5] + "  (" + createdAtDay + "日経過 "
							+ show1.tweetSpeed.ToString("#.000") + "[tweet/day])");
						sb1.Append(KjString.CrLf);
					}
					sb1.Append("Rank: " + show1.userRank() + KjString.CrLf);
					sb1.Append("TweetAddictionIndex: " + show1.tweetAddictionString + KjString.CrLf);

					// The icon result is either a local file path or a string starting with
					// NG_PREFIX. dlg_showDescription shows the image only in the first case.
					string iconPath = show1.get_biggerIcon_byOnlineAndCache(null);
					if(twGirlsForm.DebugNow) log(currentFunctionName + " get_biggerIcon() returned " + iconPath);
					sb1.Append(KjString.CrLf);
					// showDescription_byCache reads this "Icon URL: " line back from the cache to
					// fetch the icon again.
					sb1.Append("Icon URL: " + show1.xml_ProfileImageUrl + KjString.CrLf);

					// The cache is written before the popup opens, so a repeat request within 5
					// minutes skips the network.
					save_toCache(scr_name, sb1.ToString());

					string showText = sb1.ToString();
					// The order is text, link, icon path, screen name; dlg_showDescription reads
					// the array by these positions.
					string[] p = { showText, url, iconPath, scr_name };
					_f1.execDlg_p1(dlg_showDescription, p);
				}
				if(twGirlsForm.DebugNow) log(currentFunctionName + KjString.str_End);
			}
			catch(Exception ee) { eLog(currentFunctionName + ee.ToString());
				if(twGirlsForm.DebugNow) {
					MessageBox.Show(currentFunctionName + ee.ToString());
				}
			}
		}
		/// <summary>
		/// Runs on the form's thread through execDlg_p1 and builds the profile popup just above and
		/// left of the main window.
		/// </summary>
		private void dlg_showDescription(object o_prms)
		{
			try {
				string[] prms    = o_prms as string[];
				string showText  = prms[0];
				string url       = prms[1];
				string iconPath  = prms[2];
				string scr_name  = prms[3];

				var pm = new KjFormClassNs.PopupMessage(_f1.Left - 10, _f1.Top - 10, showText, 30, _f1.Env);
				pm.Log = _log;
				pm.Width  = 700;
				pm.Height = 360;
				pm.Opacity = 0.85;
				pm.HelpFile1("[Web]", url);
				// An icon result marked with NG_PREFIX means no picture, and the popup is shown
				// without an image.
				if(!iconPath.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal)) {
					pm.RightbottomImage = iconPath;
					pm.RightbottomImage_preset(-90, 80, -80, 80);
				}
				pm.TopLevel    = true;
				// The link passes the screen name and the detail index 2 to dlgth_followInfo as an
				// object[] pair.
				pm.set_link2("Followers/Followings", new object[] { scr_name, 2 }, dlgth_followInfo);
				pm.Show();
			} catch {}
		}
		/// <summary>
		/// Called from the popup link. It hands the pair on to the form's thread, returns true once
		/// the call is queued, and returns false on an exception.
		/// </summary>
		private bool dlgth_followInfo(object info)
		{
			try {
				_f1.execDlg_p1(dlg_showFollowInfoDialog, info);
				return true;
			} catch { return false; }
		}
		private void dlg_showFollowInfoDialog(object o_info)
		{
			try {
				accountSettings acc = new accountSettings(_f1);

				object[] prms    = o_info as object[];
				string scrname   = prms[0] as string;
				// The second element must be a boxed int; any other type throws, and the empty
				// catch ignores the error.
				int    infoIndex = (int)prms[1];
				acc.showFollowerDitailInfoDialog(-1, scrname, false, infoIndex);
			} catch {}
		}
		/// <summary>
		/// Rebuilds the popup from cached text alone. The link is the text after the "Web: " line
		/// start, up to the next line break, and is kept only when it begins with "http"; otherwise
		/// the user's Twitter page is used. The icon URL is taken the same way from the "Icon URL:
		/// " line.
		/// </summary>
		private void showDescription_byCache(string scr_name, string str) /* called by showDescription()=>showDescription_th() */
		{
			string currentFunctionName = "[showDescription_byCache]";
			try {
				KjString kjstr = new KjString(str);
				if(kjstr.Divide(KjString.CrLf + "Web: ")) kjstr.useLatter(); else kjstr.String = null;
				if( ! kjstr.NOZLS) {
					if(kjstr.Divide(KjString.CrLf))  kjstr.useFormer();  else kjstr.String = null;
					if(! kjstr.NOZLS) {
						if(! kjstr.StartsWith_igC("http")) kjstr.String = null;
					}
				}
				if(kjstr.NOZLS) { kjstr.String = "http://twitter.com/" + scr_name + "/"; }

				KjString kjstr2 = new KjString(str);
				if(kjstr2.Divide(KjString.CrLf + "Icon URL: ")) kjstr2.useLatter(); else kjstr2.String = null;
				if( ! kjstr2.NOZLS) {
					if(kjstr2.Divide(KjString.CrLf))  kjstr2.useFormer();  else kjstr2.String = null;
					if(!kjstr2.NOZLS) {
						if(! kjstr2.StartsWith_igC("http")) kjstr2.String = null;
						else {
							if(twGirlsForm.DebugNow) log(currentFunctionName + " iconUrl=" + kjstr2.String);
						}
					}
				}
				if(kjstr2.NOZLS) { kjstr2.String = null; }
				// This instance is used only to resolve the cached icon URL into a local file. A
				// null URL is passed when none was found in the cached text.
				twUsersShow show1 = new twUsersShow(_f1, "@dummy");
				string iconPath = show1.get_biggerIcon_byOnlineAndCache(kjstr2.String);
				if(twGirlsForm.DebugNow) log(currentFunctionName + " get_biggerIcon() returned " + iconPath);

				string[] p = { str, kjstr.String, iconPath, scr_name };
				_f1.execDlg_p1(dlg_showDescription, p);
			} catch {}
		}

		/// <summary>
		/// Opens the input form for a single user. Slot 1 holds the screen name, slot 2 the rating
		/// mode and slot 3 the operator account used for ratings. showDescriptionDialogEv handles
		/// the result.
		/// </summary>
		public void showDescriptionDialog()
		{
			string currentFunctionName = "[showDescriptionDialog]";
			try {
				log(currentFunctionName + KjString.str_Enter);

				const string f_fileType = "ScreenName: ユーザー名(Target User)";
				KjInputForm f1 = new KjInputForm(_f1.Left + 10, _f1.Top + 10,
								"指定したユーザーの情報を表示します。",
								"Show User Profile", _f1.Env);
				if(twGirlsForm.DebugNow) f1.Log = _log;

				// The screen-name candidates and their field settings come from the form's
				// screen-name filter.
				StringUtil cand1 = _f1.ScnFilter.getScreenName_dialogSelectorCandidate();
				f1.set_selectList(1, ref cand1, f_fileType, false);
				_f1.ScnFilter.setScrnameParamSettings(ref f1, 1);

				StringUtil sU2 = new StringUtil();
				sU2.add("OFF: (出力しない)");
				sU2.add("AC: アカウント信頼度を表示");
				sU2.add("AC&FQ: アカウント信頼度とフォロワ品質を表示");
				// The blank entry is only a separator. It matches none of the mode prefixes tested
				// in showDescriptionDialogEv and userReport_th.
				sU2.add("");
				sU2.add("AC/UR: アカウント信頼度を表示 (UserReport)");
				sU2.add("AC&FQ/UR: アカウント信頼度とフォロワ品質を表示 (UserReport)");
				if(twGirlsForm.DebugNow) {
					sU2.add("");
					sU2.add("BC: [DEBUG] Blocking Checker");
				}
				f1.set_selectList(2, ref sU2, "Rating: レイティング計算 (Optional)", true);
				// Each rule matches the start of the slot 2 text: OFF hides the account slot, and
				// every other mode shows it.
				f1.add_onChageAction(2, "^s:", "OFF:",              3, "vis:off/");
				f1.add_onChageAction(2, "^s:", "AC:",               3, "vis:on/");
				f1.add_onChageAction(2, "^s:", "AC&FQ:",            3, "vis:on/");
				f1.add_onChageAction(2, "^s:", "AC/UR:",            3, "vis:on/");
				f1.add_onChageAction(2, "^s:", "AC&FQ/UR:",         3, "vis:on/");
				f1.add_onChageAction(2, "^s:", "BC:",               3, "vis:on/");
				StringUtil sU3 = new StringUtil();
				_f1.MyAccounts.get_MyLongnameList_ex(ref sU3, true);
				// Ratings need one of the operator's accounts, so the dialog does not open when
				// none is registered.
				if(sU3.Length < 1) {
					MessageBox.Show(_f1, "アカウントの登録がありません");
					return;
				}
				f1.set_selectList(3, ref sU3, "Account: 使用する(あなたの)アカウント",
							KjInputForm.SelectorType.BUTTON_OR_FREE, 4096);

				// The "Info" button on slot 1 opens the profile popup without closing the form.
				f1.set_userFunc(1, "Info", showDescriptionDialog_showUserDescr);
				f1.P_MinLength[1] = 5;
				f1.set_checkBox1("WebPage: Webブラウザでユーザーページを表示", false, 0);
				KjInputForm.InputEndEventHandler ev1 = new KjInputForm.InputEndEventHandler(showDescriptionDialogEv);
				f1.addEv_OnInputEnd(ev1);
				f1.Obligatory = 7;
				f1.TopLevel   = true;
				f1.Show(_f1);
			}
			catch(Exception ee) {
				if(twGirlsForm.DebugNow) MessageBox.Show(_f1, currentFunctionName + ee.ToString());
				eLog(currentFunctionName + ee.ToString());
			}
		}
		private bool showDescriptionDialog_showUserDescr(object selInfo)
		{
			try {
				InputEndEventArgs com = selInfo as InputEndEventArgs;
				string scrname = ScreenNameFilter.convToScrname(com.Select1);
				_f1.Udesc.showDescription(scrname, false);
				return true;
			} catch { return false; }
		}
		/// <summary>
		/// Validates the input form result and starts the profile popup, the follow-relation check
		/// and the rating report. The relation check and the report each run on their own
		/// low-priority thread.
		/// </summary>
		private void showDescriptionDialogEv(object s, InputEndEventArgs ev1) /* called by showDescriptionDialog() */
		{
			string currentFunctionName = "[showDescriptionDialogEv]";
			try {
				log(currentFunctionName + KjString.str_Enter);
				if(!ev1.result) return;

				string scrname = ev1.Select1.Trim(ScreenNameFilter.TrimCharsForScrname);
				// Names shorter than 3 characters after trimming are ignored, and nothing is
				// started.
				if(scrname.Length < 3) return;

				// When the checkbox is ticked the browser replaces the popup. Otherwise the lookup
				// is online-only, so the 5-minute cache is bypassed.
				if(ev1.check1 == 1) {
					_f1.Env.execWebApp("http://twitter.com/" + scrname);
				} else {
					_f1.Udesc.showDescription(scrname, true);
				}
				// The prefix tests use ordinal comparison on the selected text. The blank
				// separator passes both tests, but userReport_th then matches no mode.
				if(!ev1.Select2.StartsWith("BC:", StringComparison.Ordinal)) {
					new Threader(show_followRelationInfo, new object[] { scrname }) { priority = -1 }.go();
				}
				if(!ev1.Select2.StartsWith("OFF:", StringComparison.Ordinal)) {
					new Threader(userReport_th, new object[] { ev1 }) { priority = -1 }.go();
				}
				log(currentFunctionName + KjString.str_End);
			}
			catch {}
		}
		/// <summary>
		/// Both relation lookups use the _cache variants of twUsersShow. With up to 2 matching
		/// accounts, the list goes into the inline message. With 3 or more, it goes into its own
		/// dialog, and the inline message shows only the count.
		/// </summary>
		private void show_followRelationInfo(object[] prms)
		{
			try {
				string scrname  = prms[0] as string;
				twUsersShow show1 = new twUsersShow(_f1, scrname);

				int fi_count;
				string free1 = show1.isFollowingMeOrNot_cache(out fi_count);
				string smBox = null;
				if(fi_count <= 2) smBox = free1;
				_f1.showUserMessage_cft(smBox, "@" + scrname + " is following your " + fi_count + " accounts.", true);
				if(2 < fi_count) KjFormClassNs.KjMessageBox.execBy_DLG(
					_f1, _f1.Env,
					"ok",
					"User @" + scrname + " is following your " + fi_count + " accounts.",
					"ユーザー @" + scrname + " は、" + fi_count + "件のあなたのアカウントをフォローしています。",
					"@" + scrname + " is following:", free1, null, PopupMessage.DispMode.ButtonDisabled, null
				);

				free1 = show1.isFollowedByMeOrNot_cache(out fi_count);
				smBox = null;
				if(fi_count <= 2) smBox = free1;
				_f1.showUserMessage_cft(smBox, "@" + scrname + " is followed by your " + fi_count + " accounts.", true);
				if(2 < fi_count) KjFormClassNs.KjMessageBox.execBy_DLG(
					_f1, _f1.Env,
					"ok",
					"User @" + scrname + " is followed by your " + fi_count + " accounts.",
					"ユーザー @" + scrname + " を、" + fi_count + "件のあなたのアカウントでフォローしています。",
					"@" + scrname + " is followed by:", free1, null, PopupMessage.DispMode.ButtonDisabled, null
				);
			} catch {}
		}
		/// <summary>
		/// BC mode logs in on the web with the chosen account and fetches the target's latest tweet
		/// from the web page, then stops. Otherwise the mode prefix selects which ratings to
		/// compute. "AC:", "AC&amp;FQ:", "AC/UR:" and "AC&amp;FQ/UR:" never share a prefix, so
		/// exactly one block sets the flags.
		/// </summary>
		private void userReport_th(object[] prms)
		{
			try {
				InputEndEventArgs com = prms[0] as InputEndEventArgs;
				if(com.Select2.StartsWith("BC:", StringComparison.Ordinal)) {
					webLogin login1 = new webLogin(_f1);
					AccountContainer acc;
					TripleStr cookieIn;
					login1.Login(com.Select3, out acc, out cookieIn);
					if(acc == null) return;
					if(cookieIn == null) return;
					login1.get_latestTweetOnWebpage(acc, com.Select1, cookieIn);
					return;
				}
				bool creaM = false;
				bool quaM  = false;
				bool userReportMode = false;
				if(com.Select2.StartsWith("AC:", StringComparison.Ordinal)) {
					creaM = true;
				}
				if(com.Select2.StartsWith("AC&FQ:", StringComparison.Ordinal)) {
					creaM = true;
					quaM  = true;
				}
				if(com.Select2.StartsWith("AC/UR:", StringComparison.Ordinal)) {
					creaM = true;
					userReportMode = true;
				}
				if(com.Select2.StartsWith("AC&FQ/UR:", StringComparison.Ordinal)) {
					creaM = true;
					quaM  = true;
					userReportMode = true;
				}

				string credi = null;
				string folq  = null;
				string urep_fname = null;
				string urep_fname2 = null;
				if(creaM) {
					// followingMode true produces the credibility rating and false produces the
					// follower-quality rating. Each call returns null on failure.
					credi = userReport_cft(com.Select3, com.Select1, true, out urep_fname);
					if(credi != null) _f1.showUserMessage_cft(null, "@" + com.Select1 + " Account Credibility is: " + credi, false);
				}
				if(quaM)  {
					folq = userReport_cft(com.Select3, com.Select1, false, out urep_fname2);
					if(folq  != null) _f1.showUserMessage_cft(null, "@" + com.Select1 + " Follower Quality is: "    + folq, false);
				}

				string focus = null;
				if(credi != null && folq != null) {
					focus = "ユーザー @" + com.Select1 + " の信頼度は " + credi + "、フォロワ品質は " + folq +" です #UserReport";
				} else if(credi != null) {
					focus = "ユーザー @" + com.Select1 + " の信頼度は " + credi + " です #UserReport";
				} else if(folq != null) {
					focus = "ユーザー @" + com.Select1 + " のフォロワ品質は " + folq + " です #UserReport";
				}
				if(focus != null) {
					// A single pass replaces each pair of spaces, so a run of four spaces becomes
					// two.
					focus = focus.Replace("  ", " ");
					_f1.showUserMessage_cft(focus, focus, false);
					if(0 < focus.Length) focus = focus + KjString.CrLf;
					_f1.writeTab_msgTbox_prependText_cft(focus);
				}

				// Report files that exist are opened, with a 5-second pause between the two.
				if(userReportMode) {
					if(KjFile.Exists(urep_fname, false)) _f1.Env.execWebApp(urep_fname, true);
					Thread.Sleep(5000);
					if(KjFile.Exists(urep_fname2, false)) _f1.Env.execWebApp(urep_fname2, true);
				}
			} catch {}
		}
		/// <summary>
		/// Collects follow data for the target through the operator account, then writes it to a
		/// text file. The rating comes back from the file-writing step. urep_fname enters
		/// create_followInfoTextfile as the work folder and comes back as the file path, or as null
		/// when no file exists. Null is returned whenever either step reports NG_PREFIX.
		/// </summary>
		private string userReport_cft(string longname, string tg_scrname, bool followingMode, out string urep_fname)
		{
			string currentFunctionName = "[userReport_cft]";
			urep_fname = null;
			try {
				string ret;
				accountSettings asetting = new accountSettings(_f1);
				twUsersShow ush1 = null;
				Hashtable smpl_ff;
				ret = asetting.get_followInfo(longname, tg_scrname, followingMode, ref ush1, 0, out smpl_ff, false, 50);
				if(ret.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal)) {
					eLog(currentFunctionName + " get_followersInfo() returned " + ret);
					_f1.showUserMessage_cft("!" + currentFunctionName + ret, currentFunctionName + ret, true);
					return null;
				}
				urep_fname = _f1.Env.WorkDir;

				string mess1, credi;
				ret = asetting.create_followInfoTextfile(
					tg_scrname, smpl_ff, followingMode,
					ref urep_fname,
					out credi, 0, out mess1
				);
				log(currentFunctionName + " create_followInfoTextfile() returned " + ret);
				if(ret.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal)) {
					_f1.showUserMessage_cft("!" + currentFunctionName + ret, currentFunctionName + ret, true);
					return null;
				}
				if(!KjFile.Exists(urep_fname, false)) urep_fname = null;
				return credi;
			} catch { return null; }
		}

		/// <summary>
		/// Fetches the user's web page, following up to 6 relocations. isRelocated returns null
		/// when the page is final, which ends the loop. A non-empty value becomes the next URL, and
		/// an empty string repeats the same URL. Cookies received on each attempt are fed into the
		/// next one through tst. The page body stays in acc, and OK_PREFIX comes back even when all
		/// 6 attempts were used.
		/// </summary>
		private string httpGet_webPageTop(string scrname, out HttpAccess acc)
		{
			string currentFunctionName = "[httpGet_webPageTop][" + scrname + "]";
			acc = null;
			try {
				if(twGirlsForm.DebugNow) log(currentFunctionName + KjString.str_Enter + " Getting " + scrname + " Now...");

				int j;
				string s, httpUrl;
				httpUrl = "http://twitter.com/" + scrname;
				TripleStr tst = new TripleStr();
				string proxyServer;
				int    proxyPort;
				bool   no_use_proxy_dns;

				for(j=0; j<6;j++) {
					if(KjString.isNOZLS(httpUrl)) return KjString.NG_PREFIX + " httpUrl is NOZLS";

					acc = null;
					acc = new HttpAccess(
							oAuthTwitter.web_UserAgent, httpUrl,
							null, false, _f1.Env.WorkDir
					);
					if(twGirlsForm.DebugNow) acc.log = _log;
					acc.Header_AcceptLang = oAuthTwitter.web_AcceLang;
					acc.Header_AcceptChar = "Shift_JIS,utf-8;q=0.7,*;q=0.7";
					acc.Header_NoCache    = false;
					acc.minimumWaitMsec   = 30000;
					_f1.PROXY.getServer(httpUrl, out proxyServer, out proxyPort, out no_use_proxy_dns);
					if(!acc.init_getHeader(proxyServer, proxyPort,
						_f1.PROXY.AbsoluteURI, true
					)) return KjString.NG_PREFIX + " init_getHeader() returned false";

					acc.setCookie(tst, httpUrl);
					if(!acc.getWebPage(60, 256, no_use_proxy_dns)) {
						s = " ? getWebPage(), httpUrl=" + httpUrl;
						eLog(currentFunctionName + s);
						return KjString.NG_PREFIX + s;
					}

					acc.receivedCookies(ref tst);
					if(null == (s = acc.isRelocated(3)) ) break;
					if(0 < s.Length) httpUrl = s;

					if(twGirlsForm.DebugNow) log(currentFunctionName + "["+j+"] TryLoop. httpUrl=" + httpUrl);
				}
				if(twGirlsForm.DebugNow) log(currentFunctionName + KjString.str_End);
				return KjString.OK_PREFIX;
			} catch(Exception ee) {
				eLog(currentFunctionName + ee.ToString());
				return KjString.NG_PREFIX + ee.ToString(); 
			}
		}
		/// <summary>
		/// Scrapes the name, bio and following, follower and list counts from the page and returns
		/// one report line. follower_count stays -1 unless it is parsed. When the older "fn" span
		/// is missing, suspended, missing and empty pages are reported as such, and pages with a
		/// "bio" class go to the second parser.
		/// </summary>
		private string get_userInfo_byWebPageTop(string scrname, out int follower_count)
		{
			string pageTextBody = null;
			follower_count = -1;
			try {
				HttpAccess acc;
				pageTextBody = httpGet_webPageTop(scrname, out acc);
				if(pageTextBody.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal)) {
					return pageTextBody;
				}
				if(acc == null) {
					return KjString.NG_PREFIX + "NET: htttp-get error";
				}
				if(string.IsNullOrEmpty(acc.PageTextBody)) {
					return KjString.NG_PREFIX + "SVR: Server replied with empty page";
				}
				KjString kjs1 = new KjString(acc.PageTextBody);
				if(!kjs1.Divide_igC("<span class=\"fn\">")) {
					if(kjs1.indexOf(".com/suspended") >= 0) {
						return KjString.NG_PREFIX + " SUSPENDED (凍結されています)";
					}
					if(kjs1.indexOf_igC(0, "has been suspended.") >= 0) {
						return KjString.NG_PREFIX + " SUSPENDED (凍結されています)";
					}
					if(kjs1.indexOf_igC(0, "<title>Twitter / ?</tit") >= 0) {
						return KjString.NG_PREFIX + " NotFound (存在しないユーザー)";
					}
					pageTextBody = acc.PageTextBody.Trim(KjString.SpCrLfLrmChars);
					if(string.IsNullOrEmpty(pageTextBody)) {
						return KjString.NG_PREFIX + " Empty Page (一時的に使用できません)";
					}
					if(acc.PageTextBody.IndexOf("class=\"bio\"", 0) >= 0) {
						return get_userInfo_byWebPageTop2(scrname, out follower_count, acc);
					}
					if(twGirlsForm.DebugNow) {
						KjLog brokenPage = new KjLog(KjDir.DesktopDirectory + "\\BadPages\\@" + scrname + ".txt", true);
						brokenPage.writeText_openAfresh(null, true);
						brokenPage.writeText_noCRLF(acc.PageTextBody);
						brokenPage.Close();
					}
					return KjString.NG_PREFIX + " Bad page";
				}
				// From here each Divide and useLatter moves past what has been read. The fields
				// must therefore be taken in page order: name, bio, following, followers, lists.
				kjs1.useLatter();
				kjs1.Divide("<", null);
				string screenName = kjs1.DivFormer;
				if(!string.IsNullOrEmpty(screenName)) {
					screenName = screenName.Replace(KjString.CrLf, " ");
					screenName = screenName.Replace('\r', ' ');
					screenName = screenName.Replace('\n', ' ');
					while(0 <= screenName.IndexOf("  ", StringComparison.Ordinal)) screenName = screenName.Replace("  ", " ");
				}
				kjs1.useLatter();

				string bio = "";
				if(kjs1.Divide_igC("<span class=\"bio\">", "")) {
					kjs1.useLatter();
					kjs1.Divide("<", "");
					bio = kjs1.DivFormer;
					kjs1.useLatter();
					if(!string.IsNullOrEmpty(bio)) {
						bio = bio.Replace(KjString.CrLf, " ");
						bio = bio.Replace('\r', ' ');
						bio = bio.Replace('\n', ' ');
						while(0 <= bio.IndexOf("  ", StringComparison.Ordinal)) bio = bio.Replace("  ", " ");
					}
				}

				if(!kjs1.Divide_igC("id=\"following_count\"", null)) {
					return KjString.NG_PREFIX + " Bad page, ? following_count";
				}
				kjs1.useLatter();
				if(!kjs1.Divide(">", null)) {
					return KjString.NG_PREFIX + " Bad page, ? following_count";
				}
				kjs1.useLatter();
				kjs1.Divide("<", null);
				pageTextBody = kjs1.DivFormer;
				int following_count = -1;
				if(!string.IsNullOrEmpty(pageTextBody)) {
					// Commas are removed before strict parsing, so "12,345" becomes 12345. Text
					// that does not parse leaves -1.
					pageTextBody = pageTextBody.Replace(",", "");
					pageTextBody = pageTextBody.Trim(KjString.SpCrLfChars);
					KjString.convertToInt32_strict(pageTextBody, ref following_count);
				}
				kjs1.useLatter();

				if(!kjs1.Divide_igC("id=\"follower_count\"", null)) {
					return KjString.NG_PREFIX + " Bad page, ? follower_count";
				}
				kjs1.useLatter();
				if(!kjs1.Divide(">", null)) {
					return KjString.NG_PREFIX + " Bad page, ? follower_count";
				}
				kjs1.useLatter();
				kjs1.Divide("<", null);
				pageTextBody = kjs1.DivFormer;
				if(!string.IsNullOrEmpty(pageTextBody)) {
					pageTextBody = pageTextBody.Replace(",", "");
					pageTextBody = pageTextBody.Trim(KjString.SpCrLfChars);
					KjString.convertToInt32_strict(pageTextBody, ref follower_count);
				}
				kjs1.useLatter();

				if(!kjs1.Divide_igC("id=\"lists_count\"", null)) {
					return KjString.NG_PREFIX + " Bad page, ? lists_count";
				}
				kjs1.useLatter();
				if(!kjs1.Divide(">", null)) {
					return KjString.NG_PREFIX + " Bad page, ? lists_count";
				}
				kjs1.useLatter();
				kjs1.Divide("<", null);
				pageTextBody = kjs1.DivFormer;
				int lc = -1;
				if(!string.IsNullOrEmpty(pageTextBody)) {
					pageTextBody = pageTextBody.Replace(",", "");
					pageTextBody = pageTextBody.Trim(KjString.SpCrLfChars);
					KjString.convertToInt32_strict(pageTextBody, ref lc);
				}
				kjs1.useLatter();
				// PadRight keeps the counts aligned; 42 becomes "42" plus four spaces.
				return "followers:" + follower_count.ToString().PadRight(6, ' ')
					+ " following:" + following_count.ToString().PadRight(6, ' ')
					+ " Name:" + screenName
					+ " List:" + lc
					+ " Bio:" + bio;
			} catch { return KjString.NG_PREFIX; }
		}
		/// <summary>
		/// Parses the newer page layout. Each field is searched in a fresh copy of the whole page,
		/// so the fields can be read in any order. Counts that fail strict parsing stay -1.
		/// </summary>
		private string get_userInfo_byWebPageTop2(string scrname, out int follower_count, HttpAccess acc)
		{
			follower_count = -1;
			try {
				KjString kjs1 = new KjString(acc.PageTextBody);
				if(!kjs1.Divide_igC("<div class=\"bio\">")) {
					if(twGirlsForm.DebugNow) {
						KjLog brokenPage = new KjLog(KjDir.DesktopDirectory + "\\BadPages\\@" + scrname + ".txt", true);
						brokenPage.writeText_openAfresh(null, true);
						brokenPage.writeText_noCRLF(acc.PageTextBody);
						brokenPage.Close();
					}
					return KjString.NG_PREFIX + " Bad page ('bio' class is not found)";
				}
				kjs1.useLatter();
				kjs1.Divide("<", string.Empty);
				kjs1.useFormer();
				string bio = kjs1.String;
				bio = bio.Replace(KjString.CrLf, " ");
				bio = bio.Replace('\r', ' ');
				bio = bio.Replace('\n', ' ');
				while(0 <= bio.IndexOf("  ", StringComparison.Ordinal)) bio = bio.Replace("  ", " ");

				kjs1 = new KjString(acc.PageTextBody);
				kjs1.Divide_igC("class=\"full-name\">", string.Empty);
				kjs1.useLatter();
				kjs1.Divide_igC("<h2>", string.Empty);
				kjs1.useLatter();
				kjs1.Divide("<", string.Empty);
				kjs1.useFormer();
				string screenName = kjs1.String;

				kjs1 = new KjString(acc.PageTextBody);
				kjs1.Divide_igC("class='user-stats-count user-stats-following'", string.Empty);
				kjs1.useLatter();
				kjs1.Divide(">", string.Empty);
				kjs1.useLatter();
				kjs1.Divide("<", string.Empty);
				kjs1.useFormer();
				int following_count = -1;
				KjString.convertToInt32_strict(kjs1.String == null ? null : kjs1.String.Replace(",", ""), ref following_count);

				kjs1 = new KjString(acc.PageTextBody);
				kjs1.Divide_igC("class='user-stats-count user-stats-followers'", string.Empty);
				kjs1.useLatter();
				kjs1.Divide(">", string.Empty);
				kjs1.useLatter();
				kjs1.Divide("<", string.Empty);
				kjs1.useFormer();
				KjString.convertToInt32_strict(kjs1.String == null ? null : kjs1.String.Replace(",", ""), ref follower_count);

				kjs1 = new KjString(acc.PageTextBody);
				kjs1.Divide_igC("class='user-stats-count user-stats-listed'", string.Empty);
				kjs1.useLatter();
				kjs1.Divide(">", string.Empty);
				kjs1.useLatter();
				kjs1.Divide("<", string.Empty);
				kjs1.useFormer();
				int lc = -1;
				KjString.convertToInt32_strict(kjs1.String == null ? null : kjs1.String.Replace(",", ""), ref lc);
				return "followers:" + follower_count.ToString().PadRight(6, ' ')
					+ " following:" + following_count.ToString().PadRight(6, ' ')
					+ " Name:" + screenName
					+ " List:" + lc
					+ " Bio:" + bio;
			} catch { return KjString.NG_PREFIX; }
		}
		/// <summary>
		/// Reads a screen-name list and writes one report line per user to "&lt;element 1 of
		/// get_fInfStrings&gt;.UserReport.txt" in out_dir, or in the work folder when out_dir does
		/// not exist. The file is reopened and closed for every user, so lines already written stay
		/// on disk if a later user fails. When listup_count &gt; 0, users with at least that many
		/// followers also get their original line copied to an "Over&lt;N&gt;" file.
		/// </summary>
		private string user_report(string fname, int listup_count, string out_dir, out string fname_report, out string fname_r2)
		{
			fname_report = null;
			fname_r2     = null;
			KjLog log1 = null;
			try {
				if(!KjDir.Exists(out_dir, true)) out_dir = _f1.Env.WorkDir;
				string str;
				log1 = new KjLog(fname, false);
				if(!log1.readText_open(null)) return KjString.NG_PREFIX + " bad file, " + fname;

				string[] fi = KjFile.get_fInfStrings(fname);
				KjLog rep = new KjLog(out_dir + "\\" + fi[1] + ".UserReport.txt", true);
				rep.writeText_openAfresh(null, true);
				rep.writeText_one("// USER REPORT (" + KjTime.convTicksToString(-1, "") + ")");
				rep.writeText_one("//  ScreenName List: " + fname);
				rep.writeText_one("//  This file is: " + rep.FileName);
				rep.writeText_one("// "); rep.Close();
				KjLog rep2 = null;
				if(0 < listup_count) {
					rep2 = new KjLog(out_dir + "\\" + fi[1] + ".Over" + listup_count + ".txt", true);
					rep2.writeText_openAfresh(null, true);
					rep2.writeText_one("// Over " + listup_count + " followers (" + KjTime.convTicksToString(-1, "") + ")");
					rep2.writeText_one("//  ScreenName List: " + fname);
					rep2.writeText_one("//  This file is: " + rep2.FileName);
					rep2.writeText_one("// "); rep2.Close();
				}
				int wrote_total = 0;
				int browsed_count = 0;
				for(;;) {
					if( null == (str = log1.ReadLine()) ) break;
					string str_org = str;
					str = str.Trim(KjString.SpCrLfLrmChars);
					// Lines shorter than 3 characters, and comment lines starting with '/' or '#',
					// are skipped.
					if(str.Length < 3) continue;
					if(str[0] == '/') continue;
					if(str[0] == '#') continue;
					str = str.Trim(ScreenNameFilter.TrimCharsForScrname);
					if(str.Length < 3) continue;

					KjString kjs = new KjString(str);
					// Only the text up to the first name-trim character counts as the name. The
					// rest of the line is kept only in str_org.
					string scrName = kjs.substringUntil(0, ScreenNameFilter.TrimCharsForScrname, null, true);
					if(scrName == null) continue;
						if(scrName.Length < 3) continue;
					scrName = scrName.Trim(ScreenNameFilter.TrimCharsForScrname);
						if(scrName.Length < 3) continue;

					int flc;
					str = get_userInfo_byWebPageTop(scrName, out flc);
					rep.writeText_openAppend(null, true);
					rep.writeText_one(scrName.PadRight(18, ' ') + str);
					rep.Close(); wrote_total++;

					// A progress message is shown after every 10 users.
					if(++browsed_count >= 10) {
						browsed_count = 0;
						_f1.showUserMessage_cft(null, "User Report: " + wrote_total + "件チェックしました。(Checking now, Wait for a while...)", false);
					}

					// A failed lookup leaves flc at -1, so that user is never copied to the
					// pick-up file.
					if(rep2 != null && flc >= listup_count) {
						rep2.writeText_openAppend(null, true);
						rep2.writeText_one(str_org);
						rep2.Close();
					}
				}
				fname_report = rep.FileName;
				if(rep2 != null) fname_r2 = rep2.FileName;
				return KjString.OK_PREFIX;
			} catch(Exception ee) { return KjString.NG_PREFIX + ee.ToString(); }
			finally { if(log1 != null) log1.Close(); }
		}
		/// <summary>
		/// Opens the input form for a list report: slot 1 is the source list, slot 2 the pick-up
		/// threshold and slot 3 the output folder. The last successful source is offered again from
		/// the registry key "user_report.src".
		/// </summary>
		public void showUserReportByScrnameListDialog()
		{
			string currentFunctionName = "[showUserReportByScrnameListDialog]";
			try {
				log(currentFunctionName + KjString.str_Enter);

				const string f_fileType = "ScreenName List: ユーザー名リスト";
				KjInputForm f1 = new KjInputForm(_f1.Left + 10, _f1.Top + 10,
								"ユーザー情報を ユーザー名リスト(ScreenName List) で表示します。",
								"Show Profiles by ScreenName List", _f1.Env);
				if(twGirlsForm.DebugNow) f1.Log = _log;

				string ss3;
				StringUtil candidate_urep = new StringUtil();
				ss3 = _f1.Env.Reg.getString("user_report.src");
				if(KjFile.Exists(ss3, false)) { candidate_urep.add(""); candidate_urep.add(ss3); }
				f1.set_selectList(1, ref candidate_urep, f_fileType, false);
				f1.set_browseMode(1, 'f', _f1.sfCacheDir);
				f1.set_fileFilter(1, "フォロワ名リスト", "?followers *.txt");
				f1.set_fileFilter(1, "フォロー中リスト", "?followings *.txt");
				f1.set_fileFilter(1, "Text Files", "txt");

				StringUtil sU2 = new StringUtil();
				sU2.add("0  (不要)");
				sU2.add("10000  (1万件以上のフォロワのいるユーザーをピックアップ)");
				sU2.add("20000  (2万件)");
				sU2.add("30000  (3万件)");
				f1.set_selectList(2, ref sU2, "PickUp: ピックアップの作成 (optional)", false);
				f1.set_intRange(2, 0, Int32.MaxValue);
				f1.set_ImeMode(2, ImeMode.Off);
				f1.P_TailChars[2] = KjString.SpCrLfString;
				f1.P_TrimChars[2] = KjString.SpCrLfString;

				StringUtil sU3 = new StringUtil();
				sU3.add(KjDir.myDocDir);
				sU3.add(KjDir.DesktopDirectory);
				f1.set_selectList(3, ref sU3, "Output Dir: 出力先", true);
				f1.set_browseMode(3, 'd', KjDir.myDocDir);

				KjInputForm.InputEndEventHandler ev1 = new KjInputForm.InputEndEventHandler(showUserReportByScrnameListDialogEv);
				f1.addEv_OnInputEnd(ev1);
				f1.Obligatory = 5;
				f1.TopLevel   = true;
				f1.Show(_f1);
			}
			catch(Exception ee) {
				if(twGirlsForm.DebugNow) MessageBox.Show(_f1, currentFunctionName + ee.ToString());
				eLog(currentFunctionName + ee.ToString());
			}
		}
		/// <summary>
		/// Starts the report on a low-priority thread, so the form returns at once while every user
		/// page is fetched.
		/// </summary>
		private void showUserReportByScrnameListDialogEv(object s, InputEndEventArgs ev1) /* called by showUserReportByScrnameListDialog() */
		{
			string currentFunctionName = "[showUserReportByScrnameListDialogEv]";
			try {
				log(currentFunctionName + KjString.str_Enter);
				if(!ev1.result) return;
				new Threader(showUserReportByScrnameListDialog_th, new object[] { ev1 }) { priority = -1 }.go();
				log(currentFunctionName + KjString.str_End);
			}
			catch {}
		}
		/// <summary>
		/// Turns the chosen threshold into a number. over_fc stays -1 when the text does not parse,
		/// and no pick-up file is made. On success both files are opened, and the source path is
		/// saved for the next dialog.
		/// </summary>
		private void showUserReportByScrnameListDialog_th(object[] prms)
		{
			try {
				InputEndEventArgs com = prms[0] as InputEndEventArgs;
				string src_fname = com.Select1;

				int over_fc = -1;
				KjString.convToInteger32(com.Select2, ref over_fc);

				string urep_fname;
				string urep_fname_r2;
				string ret = user_report(src_fname, over_fc, com.Select3, out urep_fname, out urep_fname_r2);

				if(ret.StartsWith(KjString.OK_PREFIX, StringComparison.Ordinal)) {
					string smbox = "ユーザーリポートを作成しました。" + KjString.CrLf + KjString.CrLf;
					smbox = smbox + " Report: " + urep_fname + KjString.CrLf;
					if(urep_fname_r2 != null) smbox = smbox + KjString.CrLf + " Over " + over_fc + " follower users: "  + urep_fname_r2 + KjString.CrLf;
                    _f1.showUserMessage_cft(smbox, "User Report is Created, " + urep_fname, false);
                    _f1.Env.execWebApp(urep_fname, true);
					if(urep_fname_r2 != null) _f1.Env.execWebApp(urep_fname_r2, true);
					_f1.Env.Reg.setString("user_report.src", src_fname);
				} else {
                    _f1.showUserMessage_cft("ユーザーリポートの作成でエラーです。" + KjString.CrLf + ret, "User Report Error, " + ret, false);
                }
			} catch {}
		}

		/// <summary>
		/// Opens the input form for merging two lists: slot 1 is the source list, slot 2 the list
		/// to add and slot 3 the output folder. mergeScreenNameListDialogEv starts the merge.
		/// </summary>
		public void mergeScreenNameListDialog()
		{
			string currentFunctionName = "[mergeScreenNameListDialog]";
			try {
				log(currentFunctionName + KjString.str_Enter);

				KjInputForm f1 = new KjInputForm(_f1.Left + 10, _f1.Top + 10,
								"ユーザー名リストを結合(補完)します。",
								"Merge ScreenName List", _f1.Env);
				if(twGirlsForm.DebugNow) f1.Log = _log;

				StringUtil sU1 = new StringUtil();
				f1.set_selectList(1, ref sU1, "Source: ユーザー名リスト", false);
				f1.set_browseMode(1, 'f', _f1.sfCacheDir);
				f1.set_fileFilter(1, "フォロワ名リスト", "?followers *.txt");
				f1.set_fileFilter(1, "フォロー中リスト", "?followings *.txt");
				f1.set_fileFilter(1, "Text Files", "txt");

				StringUtil sU2 = new StringUtil();
				f1.set_selectList(2, ref sU2, "Merge: 追加するユーザー名リスト", false);
				f1.set_browseMode(2, 'f', _f1.sfCacheDir);
				f1.set_fileFilter(2, "フォロワ名リスト", "?followers *.txt");
				f1.set_fileFilter(2, "フォロー中リスト", "?followings *.txt");
				f1.set_fileFilter(2, "Text Files", "txt");

				StringUtil sU3 = new StringUtil();
				sU3.add(KjDir.myDocDir);
				sU3.add(KjDir.DesktopDirectory);
				sU3.add(_f1.Env.WorkDir);
				f1.set_selectList(3, ref sU3, "Output Dir: 出力先フォルダ", false);
				f1.set_browseMode(3, 'd', KjDir.myDocDir);

				KjInputForm.InputEndEventHandler ev1 = new KjInputForm.InputEndEventHandler(mergeScreenNameListDialogEv);
				f1.addEv_OnInputEnd(ev1);
				f1.Obligatory = 7;
				f1.TopLevel   = true;
				f1.Show(_f1);
			}
			catch(Exception ee) {
				if(twGirlsForm.DebugNow) MessageBox.Show(_f1, currentFunctionName + ee.ToString());
				eLog(currentFunctionName + ee.ToString());
			}
		}
		private void mergeScreenNameListDialogEv(object s, InputEndEventArgs ev1) /* called by mergeScreenNameListDialog() */
		{
			string currentFunctionName = "[mergeScreenNameListDialogEv]";
			try {
				log(currentFunctionName + KjString.str_Enter);
				if(!ev1.result) return;
				new Threader(mergeScreenNameListDialog_th, new object[] { ev1 }) { priority = -1 }.go();
				log(currentFunctionName + KjString.str_End);
			}
			catch {}
		}
		/// <summary>
		/// Adds names from a list file to retv as keys, keeping the first occurrence, and returns
		/// how many new names it added. With nameOnly the stored value is null; otherwise it is the
		/// original line. Line filtering is the same as in user_report.
		/// </summary>
		private int readScreenNameList(string fname, ref System.Collections.Hashtable retv, bool nameOnly)
		{
			string str;
			int    readCount = 0;
			try {
				if(retv == null) retv = new System.Collections.Hashtable();
				KjLog log1 = new KjLog(fname, false);
				if(!log1.readText_open(null)) return 0;
				for(;;) {
					if( null == (str = log1.ReadLine()) ) break;
					string val = str;
					if(nameOnly) val = null;
					str = str.Trim(KjString.SpCrLfLrmChars);
					if(str.Length < 3) continue;
					if(str[0] == '/') continue;
					if(str[0] == '#') continue;
					KjString kjs = new KjString(str.Trim(ScreenNameFilter.TrimCharsForScrname));
					str = kjs.substringUntil(0, ScreenNameFilter.TrimCharsForScrname, null, true);
					if(str == null) continue;
						if(str.Length < 3) continue;
					str = str.Trim(ScreenNameFilter.TrimCharsForScrname);
						if(str.Length < 3) continue;

					// A name already present, from this file or an earlier one, is skipped and not
					// counted. This makes the return value the number of names the call newly
					// added.
					if(retv.Contains(str)) continue;

					retv[str] = val;
					readCount++;
				}
				log1.Close();
				return readCount;
			} catch { return readCount; }
		}
		/// <summary>
		/// The source list must yield at least one name. The second list then adds only names the
		/// source lacks, and that count appears in the output file name. A leading "followers" or
		/// "followings" is removed from the base name, so "followers alice" with 3 added names
		/// gives "alice.3件追加.txt".
		/// </summary>
		private void mergeScreenNameListDialog_th(object[] prms)
		{
			try {
				InputEndEventArgs com = prms[0] as InputEndEventArgs;
				Hashtable screenName_List = null;

				if(readScreenNameList(com.Select1, ref screenName_List, false) < 1) {
					 _f1.showUserMessage_cft("?ファイルが読めません。" + com.Select1, "File read error, " + com.Select1, false);
					return;
				}
				int d_scrnameCount = readScreenNameList(com.Select2, ref screenName_List, false);
				string[] fInf1 = KjFile.get_fInfStrings(com.Select1);
				string outDir = com.Select3;
				if(!KjDir.Exists(outDir, true)) outDir = KjDir.DesktopDirectory;

				string base1 = fInf1[1];
				if(string.IsNullOrEmpty(base1)) base1 = "ScreenName List";
				if(base1.StartsWith("followers", StringComparison.OrdinalIgnoreCase)) base1 = base1.Substring("followers".Length);
				if(base1.StartsWith("followings", StringComparison.OrdinalIgnoreCase)) base1 = base1.Substring("followings".Length);
				base1 = base1.Trim(KjString.SpCrLfLrmChars);

				KjLog fout_ = new KjLog(outDir + "\\" + base1 + "." + d_scrnameCount + "件追加.txt", false);
				if(!fout_.writeText_openAfresh(null, true)) return;
				fout_.writeText_one("// ユーザー名リスト(ScreenName List) のマージ (" + KjTime.convTicksToString(-1, "") + ")");
				fout_.writeText_one("//  Source: " + com.Select1);
				fout_.writeText_one("//  Add:    " + com.Select2);
				fout_.writeText_one("//  Output: " + fout_.FileName);
				fout_.writeText_one("// ");
				// Hashtable enumeration order is unspecified, so merged lines are not written in
				// input order. Only non-null values are written, which is why both reads keep
				// whole lines.
				foreach(object oo in screenName_List.Keys) {
					string aname = screenName_List[oo] as string;
					if(aname != null) fout_.writeText_one(aname);
				}
				fout_.Close();
				_f1.showUserMessage_cft("ユーザー名リストを結合しました。" + KjString.CrLf + fout_.FileName, "ScreenName List is Merged, " + fout_.FileName, false);

			} catch(Exception ee) {
				if(twGirlsForm.DebugNow) MessageBox.Show(ee.ToString());
			}
		}
	}
}
