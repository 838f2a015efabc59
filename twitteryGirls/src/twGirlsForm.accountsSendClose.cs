/*
 * Start-up and exit of the main form: the account files are loaded and their polling scheduled,
 * the Write tab's send button posts a tweet or a DM, and closing the window saves the tab caches,
 * the latest ids, the name table and the window geometry.
 */
using System;
using System.Windows.Forms;

using TorveNix;
using KjFormClassNs;
using KjTcpIp;
using oAuthTwit;

namespace twitteryGirls
{
    public partial class twGirlsForm : Form
    {
        /// <summary>
        /// Loads every tw_*.txt / tw_*.enc file in AccountDir; loadAccountFiles registers each
        /// account's #uListInit, #TL and #DM events and its start-up watches.
        /// </summary>
        private void MyAccounts_Initialize()
        {
            string mn = "[MyAccounts_Initialize]";
            try {
                MyAccounts.loadAccountFiles(true, null, false);
                MyAccounts.addToCombox(ref writeTab_accountCbox, true);
                if (DebugNow) log(mn + KjString.str_End);
            } catch (Exception ex) {
                eLog(mn + ex.ToString());
            }
        }

        /// <summary>
        /// Loads one account file (a new login) into MyAccounts.
        /// </summary>
        private void MyAccounts_loadFile(string fname, bool already_locked)
        {
            string mn = "[MyAccounts_loadFile]";
            try {
                StringUtil files = new StringUtil(null, 0);
                files.add(fname);
                MyAccounts.loadAccountFiles(false, files, already_locked);
                execDlg_p1(new DLG_p1(dlg_MyAccounts_addToCombox), null);
            } catch (Exception ex) {
                eLog(mn + ex.ToString());
            }
        }
        private void dlg_MyAccounts_addToCombox(object p1)
        {
            MyAccounts.addToCombox(ref writeTab_accountCbox, false);
        }

        /// <summary>
        /// Registers the account's start-up watches ("watchList:" of its file) as #watch events,
        /// in the same command form the add-watch dialog builds.
        /// </summary>
        public void regist_watchList(AccountContainer ac)
        {
            string mn = "[regist_watchList]";
            try {
                string[] wList = ac.WatchList;
                if (wList == null) return;
                for (int i = 0; i < wList.Length; i++) {
                    if (string.IsNullOrEmpty(wList[i])) continue;
                    string[] r = KjString.yinyangUnpack(wList[i]);
                    string scr = r[0];
                    TwWatchInfo.Mode mode = TwWatchInfo.Mode.f_NoError;
                    if (scr.StartsWith(AccountContainer.LatestIdKey_OTHTL, StringComparison.Ordinal)) {
                        mode = TwWatchInfo.Mode.OTH_TL;
                        scr = scr.Substring(AccountContainer.LatestIdKey_OTHTL.Length);
                    } else if (scr.StartsWith(AccountContainer.LatestIdKey_WATCH2, StringComparison.Ordinal)) {
                        mode = TwWatchInfo.Mode.f_Public;
                        scr = scr.Substring(AccountContainer.LatestIdKey_WATCH2.Length);
                    }
                    string intv = (r.Length > 1 && !string.IsNullOrEmpty(r[1])) ? r[1] : "300";
                    string cmdLine = "#watch: scr_name=\"" + scr + "\"";
                    if (r.Length > 2 && !string.IsNullOrEmpty(r[2])) cmdLine += " tab=\"" + r[2] + "\"";
                    cmdLine += " interval=" + intv + " mode=\"" + TwWatchInfo.WatchModeStr(mode) + "\"";
                    string rc = add_watch(cmdLine, ac.ScreenName);
                    log(mn + " " + ac.LongName + " " + cmdLine + " : " + rc);
                }
            } catch (Exception ex) {
                eLog(mn + ex.ToString());
            }
        }

        /// <summary>
        /// HttpAccess progress callback; the transfer goes on.
        /// </summary>
        private bool dlg_downloadNotice(int id, int recvSz, int totalSz, object userInfo)
        {
            if (DebugNow) log("[dlg_downloadNotice][" + id + "] recvSz=" + recvSz + " totalSz=" + totalSz);
            return true;
        }

        /// <summary>
        /// account/update_profile_image.xml, multipart "image", signed by the account.
        /// </summary>
        public string oAuthWebRequest_uploadProfileImage(AccountContainer ac, string imgfile, out int resultCode)
        {
            string mn = "[oAuthWebRequest_uploadProfileImage]";
            resultCode = 0;
            try {
                oAuthTwitter oAuth = ac.get_oAuthTwitter();
                if (oAuth == null) return KjString.NG_PREFIX + " not logged in: " + ac.LongName;
                if (!KjFile.Exists(imgfile, true)) return KjString.NG_PREFIX + "NOFILE:" + imgfile;

                string url = "http://api.twitter.com/1/account/update_profile_image.xml";
                string postData = null;
                string req_url;
                string authorizationLine = oAuth.get_AuthorizationHeader(oAuthTwitter.Method.POST, url, ref postData, out req_url);
                if (authorizationLine.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal)) return authorizationLine;

                webPageFormParams wp = new webPageFormParams(null, 0, _log);
                wp.Add_fileInput(false, "image", imgfile, false, false);
                string cType;
                KjByte body = wp.get_postData_multipartFormData("UTF-8", out cType);

                TripleStr cookie = new TripleStr(0);
                HttpAccess acc;
                string res = oAuth.httpPost_multiPart(0, url, authorizationLine, cType, body.Byte, ref cookie, out acc, null);
                if (acc != null) resultCode = acc.ResultCode.Value;
                log(mn + " httpPost_multiPart() returned " + res + ", resultCode=" + resultCode);
                if (res.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal)) return res;
                if (acc != null && (resultCode < 200 || resultCode >= 300))
                    return KjString.NG_PREFIX + resultCode + ":" + getErrorTagContents(acc.PageTextBody);
                return KjString.OK_PREFIX;
            } catch (Exception ex) {
                eLog(mn + ex.ToString());
                return KjString.NGEX_PREFIX + ex.ToString();
            }
        }

        /// <summary>
        /// Send button of the Write tab: "DM" mode sends "@name text" as a direct message, any
        /// other mode posts the text (with the chosen #tag, as a reply when a reply id is set, and
        /// with the location box's lat and long while the box is on) from the chosen account.
        /// </summary>
        private void button1_Click(object sender, EventArgs e)
        {
            string mn = "[button1_Click]";
            try {
                string lname = writeTab_accountCbox.Text;
                if (string.IsNullOrEmpty(lname)) {
                    showUserMessage_cft("アカウントを選択してください。(Select an account)", "No account", false);
                    return;
                }
                bool smode = checkBox1.Checked;
                if (writeTab_postmodeCbox.Text.Equals("DM", StringComparison.Ordinal)) {
                    Threader dm = new Threader(new Threader.X(directMessagesNew_th), new object[] { lname, smode, writeTab_msgTbox.Text });
                    dm.go();
                    execDlg_p1(new DLG_p1(dlg_updateWriteTabMsgTbox), false);
                    return;
                }
                string text = writeTab_msgTbox.Text;
                string tag = writeTab_tagCombox.Text.Trim(KjString.SpCrLfChars);
                if (tag.StartsWith("#", StringComparison.Ordinal) && text.IndexOf(tag, StringComparison.Ordinal) < 0) text = text.TrimEnd(KjString.SpCrLfChars) + " " + tag;
                string replyto = writeTab_replyIdTbox.Text;
                string[] geo_s = writeTab_geoGroupBox.Visible ? get_userGeoInfo(null) : null;
                Threader th = new Threader(new Threader.X(postTweet_th), new object[] { lname, text, replyto, tag, smode, geo_s });
                th.go();
            } catch (Exception ex) {
                eLog(mn + ex.ToString());
            }
        }
        private void postTweet_th(object[] prm)
        {
            string mn = "[postTweet_th]";
            try {
                string lname = prm[0] as string;
                AccountContainer ac = MyAccounts.get_AccountContainer_alt(lname);
                if (ac == null) {
                    showUserMessage_cft("不明なアカウント「" + lname + "」", "Unknown account " + lname, false);
                    return;
                }
                string rc = postBot_postTweet_cft(ac, prm[1] as string, true, 1, prm[2] as string, prm[5] as string[]);
                log(mn + " postBot_postTweet_cft() returned " + rc);
                if (rc.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal)) return;
                tagInfo_add(ac.ScreenName, prm[3] as string);
                execDlg_p1(new DLG_p1(dlg_updateWriteTabMsgTbox), prm[4]);
            } catch (Exception ex) {
                eLog(mn + ex.ToString());
            }
        }

        private void exitToolStripMenuItem_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Saves what the next start reads back: the tab caches, each account's latest ids, the
        /// name table, the recent tags and the window geometry.
        /// </summary>
        private void twGirlsForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            string mn = "[twGirlsForm_FormClosing]";
            try {
                if (TwTabManager != null) log(mn + " saveTweetsToXml_allTabs() returned " + TwTabManager.saveTweetsToXml_allTabs());
                if (MyAccounts != null) MyAccounts.saveLatestIds_of_AccountContainer();
                if (Names != null) Names.save();
                tagInfo_Save();
                if (WindowState == FormWindowState.Normal && Env != null && Env.Reg != null) {
                    Env.Reg.setString(regkey_width, Width.ToString());
                    Env.Reg.setString(regkey_height, Height.ToString());
                    Env.Reg.setString(regkey_top, Top.ToString());
                    Env.Reg.setString(regkey_left, Left.ToString());
                }
            } catch (Exception ex) {
                eLog(mn + ex.ToString());
            }
        }
    }
}
