/*
 * Uploads a picture for a chosen account to a photo hosting service, pulls the link out of the XML
 * reply, and appends a shortened file name plus that link to the message box through
 * dlg_twitpicUploadEnd. The two threaded uploaders report every failure to the user, while
 * mediaUpload_yfrog_cft returns a prefixed status string that its caller must check. The rest of
 * the file serves the write tab: it turns typed or pasted location text into coordinates or a
 * place query for a map page, fills the location and greeting combo boxes from text files, and
 * inserts greetings at the caret. The combo boxes must be filled by the setCandidiate methods
 * before writeTab_geoBox_preset can find and select an account's line.
 */
using System;
using System.Windows.Forms;
using System.Threading;
using Microsoft.Win32;
using TorveNix;
using KjFormClassNs;
using KjTcpIp;
using AntiAdAmz;
using KjUrlShortening;
using KjJson;

namespace twitteryGirls
{
    public partial class twGirlsForm : Form
    {
        /// <summary>
        /// Expects prms[0] to be the account long name and prms[1] the image file path; on success
        /// it ends in dlg_twitpicUploadEnd, and every failure is shown with showUserMessage_cft
        /// instead of being returned.
        /// </summary>
        private void mediaUpload_twitpic_th(object[] prms)
        {
            #region          
            string tstr = "[mediaUpload_twitpic_th]";
            #endregion
            try
            {
                if (DebugNow) log(tstr + KjString.str_Enter);
                #region パラメタ受取り
                string longname = prms[0] as string;
                // An empty or non-string account name ends the call silently, before anything is
                // logged or shown.
                if (string.IsNullOrEmpty(longname)) return;
                string img_name = prms[1] as string;
                #endregion
                #region 認証情報構築
                AccountContainer cont = MyAccounts.get_AccountContainer_alt(longname, false);
                if (cont == null)
                {
                    showUserMessage_cft("!Account Not Found for " + longname,
                        "Account NotFound: " + longname, false);
                    return;
                }
                if (KjFile.Exists(img_name, true) == false)
                {
                    showUserMessage_cft("!No File: " + img_name, "No File: " + img_name, false);
                    return;
                }
                #endregion
                // The same twitpic object is reused for every attempt, so each retry posts the
                // same account and file.
                twitpic pic = new twitpic(this, cont, img_name, cont.LongName);

                #region URL 取得
                HttpAccess acc = null;
                int n;
                // Makes up to five posts; the 5-second sleep runs only before attempts 1 to 4, so
                // a fully failing run waits at most 20 seconds on the calling thread.
                for (n = 0; n < 5; n++)
                {
                    string tstr1 = tstr + "[Try:" + n + "]";
                    if (n > 0) Thread.Sleep(5000);
                    acc = null;
                    string res = pic.httpPost_v2(out acc);
                    if (DebugNow) log(tstr1 + " httpPost_v2() returned " + res);
                    // A result starting with NG_PREFIX aborts at once with no retry; only a reply
                    // that arrives but lacks an id element is retried.
                    if (res.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal))
                    {
                        if (res.StartsWith(KjString.NG_PREFIX + "RC=2:", StringComparison.Ordinal))
                        {
                            showUserMessage_cft("!twitpicサーバに接続できません。" +
                                "(ネットワーク異常またはサーバダウン)",
                                "Error, Cannot Connect to the twitpic Server " +
                                "(Server Down?)", false);
                        }
                        else
                        {
                            showUserMessage_cft("!サーバにアクセスできません。" + KjString.CrLf + res,
                                "Error, " + res, false);
                        }
                        return;    // 中止します
                    }
                    if (acc != null)
                    {
                        log(tstr1 + " ResultCode=" + acc.ResultCode.Value +
                            " reply is:" + KjString.CrLf + acc.PageTextBody);
                        KjString res_ks = new KjString(acc.PageTextBody);
                        // The id element is only a success test for the retry loop; the link
                        // itself is read later from the url element of the same body.
                        string murl = res_ks.Xml_getElement("id", null);
                        if (string.IsNullOrEmpty(murl) == false)
                        {
                            // 抽出できた
                            break;
                        }
                        res = tstr1 + "[DEBUG] ResultCode=" + acc.ResultCode.Value +
                            KjString.CrLf + acc.PageTextBody;
                        eLog(res);
                        if (DebugNow)
                        {
                            showUserMessage_cft(res,
                                longname + ": Upload Error, " + img_name, true);
                        }
                    }
                    else
                    {
                        res = tstr1 + "[DEBUG] acc null";
                        eLog(res);
                        if (DebugNow)
                        {
                            showUserMessage_cft(res,
                                longname + ": Upload Error, " + img_name, true);
                        }
                    }
                }
                // After five attempts without an id, acc still holds the last reply, so the status
                // and url checks below run on that reply rather than treating it as a failure.
                if (acc == null)
                {
                    string mess = "![" + longname + "] Upload Error " +
                        "(Unknown ResultCode): " + img_name;
                    showUserMessage_cft(mess,
                        longname + ": Upload Error, " + img_name, false);
                    return;
                }
                // Any status other than 200 is reported with the raw reply body appended, so the
                // user sees what the server sent.
                if (acc.ResultCode.Value != 200)
                {
                    string mess = "![" + longname + "] Upload Error (" +
                        acc.ResultCode.Value + "): " + img_name + KjString.CrLf + KjString.CrLf +
                        acc.PageTextBody;
                    showUserMessage_cft(mess,
                        longname + ": Upload Error " + acc.ResultCode.Value + ", " + img_name,
                        false);
                    return;
                }
                #endregion
                #region URLを取り出す
                KjString ks = new KjString(acc.PageTextBody);
                // Divide at "<url>" and then at the next "</" takes the text between the tag and
                // the following closing tag; for a body containing <url>LINK</url> the result is
                // LINK.
                if (ks.Divide(@"<url>", null) == false)
                {
                    string mess = "![" + longname + "] Upload Error (" +
                        acc.ResultCode.Value + "): " + img_name + KjString.CrLf + KjString.CrLf +
                        acc.PageTextBody;
                    showUserMessage_cft(mess,
                        longname + ": Upload Error, " + img_name, false);
                }
                else
                {
                    ks.useLatter();
                    if (ks.Divide(@"</", null) == false)
                    {
                        string mess = "![" + longname + "] Upload Error (" +
                            acc.ResultCode.Value + "): " + img_name + KjString.CrLf + KjString.CrLf +
                            acc.PageTextBody;
                        showUserMessage_cft(mess,
                            longname + ": Upload Error, " + img_name, false);
                    }
                    else
                    {
                        ks.useFormer();
                        // The link, account name and file path are passed in the order that
                        // dlg_twitpicUploadEnd takes its parameters.
                        execDlg_p3(dlg_twitpicUploadEnd, ks.String, cont.LongName, img_name);
                    }
                }
                #endregion
                #region 終り
                if (DebugNow) log(tstr + KjString.str_End);
                #endregion
            }
            catch (Exception ex)
            {
                // Exceptions are only written to the error log; the user gets no message for them.
                eLog(tstr + ex.ToString());
            }
        }

        // yfrog
        private string mediaUpload_yfrog_cft(string longname, string fname)
        {
            #region          
            string tstr = "[mediaUpload_yfrog_cft]";
            #endregion
            try
            {
                // The account name is added to the log prefix only while debugging, so later log
                // lines name the account only in that mode.
                if (DebugNow)
                {
                    tstr += "[" + longname + "]";
                    log(tstr + KjString.str_Enter);
                }
                #region パラメタ確認
                if (string.IsNullOrEmpty(longname))
                {
                    return KjString.NG_PREFIX + "PRME: ? longname";
                }
                #endregion
                #region 認証情報構築
                AccountContainer cont = MyAccounts.get_AccountContainer_alt(longname, false);
                if (cont == null)
                {
                    return KjString.NG_PREFIX + "PRME: Account Not Found for " + longname;
                }
                if (KjFile.Exists(fname, true) == false)
                {
                    return KjString.NG_PREFIX + "PRME: NoFile, " + fname;
                }
                #endregion
                twitpic pic = new twitpic(this, cont, fname, cont.LongName);

                #region URL 取得
                HttpAccess acc = null;
                int n;
                string res;
                for (n = 0; n < 5; n++)
                {
                    string tstr1 = tstr + "[Try:" + n + "]";
                    if (n > 0) Thread.Sleep(5000);
                    acc = null;
                    res = pic.httpPost_yfrog(out acc);
                    if (DebugNow) log(tstr1 + " pic.httpPost_v2() returned " + res);
                    // Both branches hand the NG result straight back, so the caller receives the
                    // post method's own error text, including the "RC=2:" case.
                    if (res.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal))
                    {
                        #region エラー時

                        if (res.StartsWith(KjString.NG_PREFIX + "RC=2:", StringComparison.Ordinal))
                        {
                            return res;
                        }
                        else
                        {
                            return res;
                        }
                        #endregion
                    }
                    if (acc != null)
                    {
                        log(tstr1 + " ResultCode=" + acc.ResultCode.Value +
                            " reply is:" + KjString.CrLf + acc.PageTextBody);
                        KjString res_ks = new KjString(acc.PageTextBody);
                        // Unlike the twitpic path, both the retry test and the final extraction
                        // use the mediaurl element.
                        string murl = res_ks.Xml_getElement("mediaurl", null);
                        if (string.IsNullOrEmpty(murl) == false)
                        {
                            // 抽出できた
                            break;
                        }
                        res = tstr1 + "[DEBUG] ResultCode=" + acc.ResultCode.Value +
                            KjString.CrLf + acc.PageTextBody;
                        eLog(res);
                    }
                    else
                    {
                        res = tstr1 + "[DEBUG] acc null";
                        eLog(res);
                    }
                }
                // A null acc here means the final attempt produced no reply object; earlier
                // attempts do not matter.
                if (acc == null)
                {
                    return KjString.NG_PREFIX + "NETE:NULL:";
                }
                if (acc.ResultCode.Value != 200)
                {
                    return KjString.NG_PREFIX + "NETE:" + acc.ResultCode.Value;
                }
                #endregion
                #region URLを取り出す
                KjString ks = new KjString(acc.PageTextBody);
                if (ks.Divide(@"<mediaurl>", null) == false)
                {
                    string mess = KjString.NG_PREFIX + "UPLE:" + acc.ResultCode.Value +
                        ": [" + longname + "] Upload Error, " + fname;
                    // The full reply body goes only to the error log; the returned string carries
                    // just the code, account and file name.
                    eLog(tstr + mess + KjString.CrLf + KjString.CrLf + acc.PageTextBody);
                    return mess;
                }
                ks.useLatter();
                if (ks.Divide(@"</", null) == false)
                {
                    string mess = KjString.NG_PREFIX + "UPLE:" + acc.ResultCode.Value +
                        ": [" + longname + "] Upload Error, " + fname;
                    eLog(tstr + mess + KjString.CrLf + KjString.CrLf + acc.PageTextBody);
                    return mess;
                }
                ks.useFormer();
                if (DebugNow) log(tstr + KjString.str_End);
                // Callers must strip OK_PREFIX to get the bare link.
                return KjString.OK_PREFIX + ks.String;
                #endregion
            }
            catch (Exception ex)
            {
                string mess = ex.ToString();
                eLog(tstr + mess);
                return KjString.NGEX_PREFIX + mess;
            }
        }

        // yfrog
        private void mediaUpload_yfrog_th(object[] prms)
        {
            #region          
            string tstr = "[mediaUpload_yfrog_th]";
            #endregion
            try
            {
                if (DebugNow) log(tstr + KjString.str_Enter);
                #region パラメタ受取り
                string longname = prms[0] as string;
                if (string.IsNullOrEmpty(longname)) return;
                string img_name = prms[1] as string;
                #endregion
                #region 認証情報構築
                AccountContainer cont = MyAccounts.get_AccountContainer_alt(longname, false);
                if (cont == null)
                {
                    showUserMessage_cft("!Account Not Found for " + longname,
                        "Account NotFound: " + longname, false);
                    return;
                }
                if (KjFile.Exists(img_name, true) == false)
                {
                    showUserMessage_cft("!No File: " + img_name, "No File: " + img_name, false);
                    return;
                }
                #endregion
                twitpic pic = new twitpic(this, cont, img_name, cont.LongName);

                #region URL 取得
                HttpAccess acc = null;
                int n;
                for (n = 0; n < 5; n++)
                {
                    string tstr1 = tstr + "[Try:" + n + "]";
                    if (n > 0) Thread.Sleep(5000);
                    acc = null;
                    string res = pic.httpPost_yfrog(out acc);
                    if (DebugNow) log(tstr1 + " httpPost_yfrog() returned " + res);
                    // An NG result stops the upload at once with no retry, and the user is shown
                    // the same messages as in the twitpic path.
                    if (res.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal))
                    {
                        if (res.StartsWith(KjString.NG_PREFIX + "RC=2:", StringComparison.Ordinal))
                        {
                            showUserMessage_cft("!twitpicサーバに接続できません。" +
                                "(ネットワーク異常またはサーバダウン)",
                                "Error, Cannot Connect to the twitpic Server " +
                                "(Server Down?)", false);
                        }
                        else
                        {
                            showUserMessage_cft("!サーバにアクセスできません。" + KjString.CrLf + res,
                                "Error, " + res, false);
                        }
                        return;    // 中止します
                    }
                    if (acc != null)
                    {
                        log(tstr1 + " ResultCode=" + acc.ResultCode.Value +
                            " reply is:" + KjString.CrLf + acc.PageTextBody);
                        KjString res_ks = new KjString(acc.PageTextBody);
                        // A reply with a non-empty mediaurl element ends the retry loop; any other
                        // reply is logged and tried again after 5 seconds.
                        string murl = res_ks.Xml_getElement("mediaurl", null);
                        if (string.IsNullOrEmpty(murl) == false)
                        {
                            // 抽出できた
                            break;
                        }
                        res = tstr1 + "[DEBUG] ResultCode=" + acc.ResultCode.Value +
                            KjString.CrLf + acc.PageTextBody;
                        eLog(res);
                        if (DebugNow)
                        {
                            showUserMessage_cft(res,
                                longname + ": Upload Error, " + img_name, true);
                        }
                    }
                    else
                    {
                        res = tstr1 + "[DEBUG] acc null";
                        eLog(res);
                        if (DebugNow)
                        {
                            showUserMessage_cft(res,
                                longname + ": Upload Error, " + img_name, true);
                        }
                    }
                }
                if (acc == null)
                {
                    string mess = "![" + longname + "] Upload Error " +
                        "(Unknown ResultCode): " + img_name;
                    showUserMessage_cft(mess,
                        longname + ": Upload Error, " + img_name, false);
                    return;
                }
                // Only a status of 200 goes on to link extraction; any other code is shown
                // together with the body.
                if (acc.ResultCode.Value != 200)
                {
                    string mess = "![" + longname + "] Upload Error (" +
                        acc.ResultCode.Value + "): " + img_name + KjString.CrLf + KjString.CrLf +
                        acc.PageTextBody;
                    showUserMessage_cft(mess,
                        longname + ": Upload Error " + acc.ResultCode.Value + ", " + img_name,
                        false);
                    return;
                }
                #endregion
                #region URLを取り出す
                KjString ks = new KjString(acc.PageTextBody);
                // Takes the text between "<mediaurl>" and the next "</"; if either marker is
                // missing the raw reply is shown and nothing is inserted.
                if (ks.Divide(@"<mediaurl>", null) == false)
                {
                    string mess = "![" + longname + "] Upload Error (" +
                        acc.ResultCode.Value + "): " + img_name + KjString.CrLf + KjString.CrLf +
                        acc.PageTextBody;
                    showUserMessage_cft(mess,
                        longname + ": Upload Error, " + img_name, false);
                }
                else
                {
                    ks.useLatter();
                    if (ks.Divide(@"</", null) == false)
                    {
                        string mess = "![" + longname + "] Upload Error (" +
                            acc.ResultCode.Value + "): " + img_name + KjString.CrLf + KjString.CrLf +
                            acc.PageTextBody;
                        showUserMessage_cft(mess,
                            longname + ": Upload Error, " + img_name, false);
                    }
                    else
                    {
                        ks.useFormer();
                        execDlg_p3(dlg_twitpicUploadEnd, ks.String, cont.LongName, img_name);
                    }
                }
                #endregion
                #region 終り
                if (DebugNow) log(tstr + KjString.str_End);
                #endregion
            }
            catch (Exception ex)
            {
                eLog(tstr + ex.ToString());
            }
        }

        /// <summary>
        /// twitpic送信完了後（つまりdelegate側）の実行
        /// </summary>
        /// <param name="o_url">
        /// string または　null
        /// </param>
        /// <param name="_longname">
        /// 送信元ＨＮ
        /// </param>
        /// <param name="_img_fname">
        /// 送信した画像ファイルフルパス
        /// </param>
        private void dlg_twitpicUploadEnd(object o_url, object _longname, object _img_fname)
        {
            #region 
            string tstr = "[dlg_twitpicUploadEnd]";
            try
            {
                if (DebugNow) log(tstr + KjString.str_Enter);
                #endregion
                #region パラメタ取り出し
                // A null or empty link stops here with a message box, leaving the message text
                // untouched.
                string url = o_url as string;
                if (string.IsNullOrEmpty(url))
                {
                    MessageBox.Show(this, "twitpic Upload Error (URL is NOZLS)");
                    return;
                }
                string longname = _longname as string;
                string fname = _img_fname as string;
                // Element 1 of the file information is used as the display name and element 2 as
                // the image-type word in the messages below.
                string[] finf = KjFile.get_fInfStrings(fname);
                string f_sname = finf[1];
                // Names longer than 16 characters are cut to 16 plus an ellipsis;
                // "my_long_picture_name.jpg" (24 characters) becomes "my_long_picture_…".
                if (f_sname.Length > 16)
                {
                    f_sname = f_sname.Substring(0, 16) + "…";
                }
                #endregion
                #region 入力BOXに入れる
                string res;
                // Locks on the text box so that the read, append and write-back happen as one step
                // with respect to other code that locks the same box.
                lock (writeTab_msgTbox)
                {
                    // Existing text is trimmed of spaces and line breaks, and a single space is
                    // added only when something remains; "hello\r\n" becomes "hello NAME LINK",
                    // while an empty box becomes "NAME LINK".
                    res = writeTab_msgTbox.Text.Trim(KjString.SpCrLfChars);
                    if (string.IsNullOrEmpty(res) == false) res += " ";
                    res += f_sname + " " + url;
                    writeTab_msgTbox.Text = res;
                }
                #endregion
                #region したこと、をメッセージリストへ出力する
                {
                    string n_msg = "「" + longname + "」のアカウントで、" + finf[2] + "画像「";
                    n_msg += f_sname + "」を " + url + " にアップロードしました。";
                    string e_msg = longname + ": Uploaded the " + finf[2] + " image file, " +
                        "URL=" + url + "  (" + finf[1] + ")";
                    // Reports the upload with both the short and the full file name, and passes
                    // the full path along with the messages.
                    showUserMessage_direct(false, n_msg, e_msg, false, fname);
                }
                #endregion
                #region 終り
                if (DebugNow) log(tstr + KjString.str_End + " (" + url + ")");
            }
            catch (Exception ex)
            {
                eLog(tstr + ex.ToString());
            }
            #endregion
        }

        #region 地図リンクをクリックした時
        /// <summary>
        /// Expects the clicked LinkLabel's Tag to hold an int page id, which is used to look up the
        /// location stored for that message.
        /// </summary>
        public void geomapLink_clicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            string tstr = "[geomapLink_clicked]";
            try
            {
                #region
                if (DebugNow) log(tstr + KjString.str_Enter);
                #endregion
                LinkLabel llb = sender as LinkLabel;
                int pageId = (int)(llb.Tag);
                #region このメッセージに位置情報がついていたかどうか
                KjString ks = new KjString(TwTabManager.get_geoInfo(pageId));
                // When no location is stored, a popup shows just above and left of the form's
                // corner and no browser page is opened.
                if (ks.NOZLS)
                {
                    // ついてない
                    PopupMessage pm = new PopupMessage(Left - 10, Top - 10,
                        "No Map Info for pageId=" + pageId, 20, Env);
                    pm.TopLevel = true;
                    pm.Show(this);
                    return;
                }
                #endregion
                #region 表示する
                // The stored value is split at a space into latitude before it and longitude after
                // it; a value with no space does nothing.
                if (ks.Divide(" ", null) == false) return;
                string latitude = ks.DivFormer;
                string longitude = ks.DivLatter;
                string url = "http://maps.google.com/maps?q=" + latitude +
                    "," + longitude;
                // Opens a map query URL of the form "...maps?q=LAT,LONG" through Env.execWebApp.
                Env.execWebApp(url);
                #endregion
                if (DebugNow) log(tstr + KjString.str_End);
            }
            catch (Exception ex)
            {
                eLog(tstr + ex.ToString());
            }
        }
        #endregion

        #region 位置情報の所を使用しない、と言った時
        /// <summary>
        /// Hides the location group and shows the button that brings it back; the combo box text is
        /// kept.
        /// </summary>
        private void writeTab_geoBox_Disable_clicked(object sender, EventArgs e)
        {
            writeTab_geoGroupBox.Visible = false;
            writeTab_GeoOnButton.Visible = true;
        }
        #endregion

        #region 位置情報を使用する、で発生させた時
        /// <summary>
        /// After showing the group, tries to preselect the location line of the account currently
        /// chosen in the account box.
        /// </summary>
        private void writeTab_geoBox_Enable_clicked(object sender, EventArgs e)
        {
            try
            {
                writeTab_geoGroupBox.Visible = true;
                writeTab_GeoOnButton.Visible = false;
                writeTab_geoBox_preset(null);
            }
            catch { }
        }
        #endregion

        /// <summary>
        /// =です言う形の位置情報を配列にして返す
        /// </summary>
        /// <param name="src_str">nullなら、テキストBOXから取得する</param>
        /// <returns>nullまたは[2] = lat,long　または[2] ={"str", input_str} になる</returns>
        private string[] get_userGeoInfo(string src_str)
        {
            // Returns null when nothing usable is found, {"str", encoded text} for a place-name
            // query, or {latitude, longitude} for coordinates.
            try
            {
                #region src_strがnullならテキストBOXから取得する
                if (string.IsNullOrEmpty(src_str))
                {
                    src_str = writeTab_geoBoxCombox.Text;
                }
                #endregion
                #region 見るものが無いならnullを返す
                if (string.IsNullOrEmpty(src_str)) return null;
                #endregion
                // Besides spaces (including full-width and no-break spaces) and line breaks, the
                // trim set holds '.' and ',', so stray separators at either end are stripped as
                // well.
                char[] TRIM_CHARS = new char[] { ' ', '\t', '　', '\x0A0', '\r', '\n', '.', ',' };
                #region カンマが無く長くないなら文字列と判定する
                // Text with no comma that is at most 128 characters after trimming is treated as a
                // place name; longer text without a comma falls through to the coordinate parse
                // below.
                if (src_str.IndexOf(',') < 0)
                {
                    #region 正規化
                    KjString kss = new KjString(src_str.Trim(TRIM_CHARS));
                    #endregion
                    if (kss.Length <= 128)
                    {
                        // URL-encodes the place name in place with "+" passed as the replacement
                        // argument, so the result can go straight after "?q=" in a map URL.
                        kss.UrlEncodeX(null, true, null, true, "+");
                        #region 文字列記号を戻す
                        return new string[] { "str", kss.String };
                        #endregion
                    }
                }
                #endregion
                #region 分離してみる
                KjString ks = new KjString(src_str);
                // Everything from the first '(' on is dropped, so a candidate line like
                // "35.6,139.7 (label)" is reduced to its coordinates.
                if (ks.cIndexOf('(') >= 0) ks.useFormer('(');
                ks.Trim(null, TRIM_CHARS);
                // Separators are tried in order: full-width space, then space, then comma; "35.6,
                // 139.7" therefore splits at the space into "35.6," and "139.7", and the trim then
                // removes the trailing comma.
                if (ks.Divide("　", null) == false &&
                    ks.Divide(" ", null) == false &&
                    ks.Divide(",", null) == false)
                {
                    return null;
                }
                string lat, longi;
                lat = ks.DivFormer;
                longi = ks.DivLatter;
                if (string.IsNullOrEmpty(lat)) return null;
                if (string.IsNullOrEmpty(longi)) return null;
                lat = lat.Trim(TRIM_CHARS);
                longi = longi.Trim(TRIM_CHARS);
                // Each part must keep a '.' after trimming, so whole numbers such as "35" are
                // rejected, as is ".5", whose only dot is trimmed away.
                if (lat.IndexOf('.') < 0) return null;
                if (longi.IndexOf('.') < 0) return null;
                // Parts are further limited to ASCII letters and digits plus '.' and '-', so
                // negative coordinates pass and any other characters return null.
                if (EncDec.isAZaz09ASCII(lat, '.', '-') == false) return null;
                if (EncDec.isAZaz09ASCII(longi, '.', '-') == false) return null;
                return new string[] { lat, longi };
                #endregion
            }
            catch { return null; }
        }


        /// <summary>
        /// 位置情報表示ボタンをクリックした時
        /// </summary>
        private void button9_Click(object sender, EventArgs e)
        {
            #region 
            try
            {
                // A null source makes get_userGeoInfo read the location combo box text.
                string[] geo = get_userGeoInfo(null);
                if (geo == null)
                {
                    #region 文字列未投入
                    MessageBox.Show(this, "位置情報が指定されていません");
                    writeTab_geoBoxCombox.Focus();
                    #endregion
                    #region 終り
                    return;
                    #endregion
                }
                #region 場所表示
                string url = "http://maps.google.com/";
                // A "str" marker in element 0 selects a place-name query; otherwise the two
                // elements are sent as "lat,long".
                if (geo[0].Equals("str", StringComparison.Ordinal))
                {
                    url = "http://maps.google.com/maps?q=" + geo[1];
                }
                else
                {
                    url = "http://maps.google.com/maps?q=" + geo[0] + "," + geo[1];
                }
                Env.execWebApp(url);
                #endregion
            }
            catch { }
            #endregion
        }

        /// <summary>
        /// 位置情報選択の座標リストの候補表示
        /// </summary>
        private void writeTab_geoBox_setCandidiate()
        {
            // Fills the location combo box from geo.txt in TwitDir, creating that file first when
            // it is missing.
            try
            {
                #region データファイル用意
                string fpath = TwitDir + "\\geo.txt";
                // The loop body runs at most once: it is left early when the default from
                // BaseDir\ctrl exists and copyFileAtoB returns non-null, and otherwise a file
                // holding a single sample "lat,long (label)" line is written in its place.
                while (KjFile.Exists(fpath, true) == false)
                {
                    string def_fpath;
                    def_fpath = BaseDir + @"\ctrl\geo.txt";
                    if (KjFile.Exists(def_fpath, true) && KjFile.copyFileAtoB(def_fpath, fpath, true) != null) break;
                    {
                        KjLog ul = new KjLog(fpath, false);
                        ul.writeText_openAfresh(null, true);
                        ul.writeText_one("35.69090337,139.70023871 (新宿駅)");
                        ul.Close();
                    }
                    Thread.Sleep(0);
                    break;
                }
                #endregion
                #region データファイル読み込み
                StringUtil su = new TorveNix.StringUtil(null, 0);
                // An empty string is placed first, so item 0 of the combo box is blank and the
                // file's lines follow it in order.
                su.add("");
                KjLog rlog = new KjLog(fpath, false);
                // The encoding line and empty lines are skipped; a null result from the read leaves only the
                // blank item.
                StringUtil su1 = rlog.readFile_flags(KjLog.rMode.IgnoreEmptyLine | KjLog.rMode.removeTop, 0);
                if (su1 != null) su.moveFrom(su1);
                #endregion
                #region 登録する
                // Items are added on top of whatever the combo box already holds, so each call
                // appends the file's lines again.
                while (true)
                {
                    string tstr = su.getTop(true);
                    if (tstr == null) break;
                    writeTab_geoBoxCombox.Items.Add(tstr);
                }
                #endregion
            }
            catch { }
        }

        /// <summary>
        /// 位置情報選択の位置情報クリア
        /// </summary>
        private void writeTab_geoBox_Clear_clicked(object sender, EventArgs e)
        {
            try
            {
                writeTab_geoBoxCombox.Text = "";
                writeTab_geoBoxCombox.Focus();
            }
            catch { }
        }

        /// <summary>
        /// 位置情報ペーストボタンをクリックした時
        /// </summary>
        private void writeTab_geoBox_Paste_clicked(object sender, EventArgs e)
        {
            try
            {
                // Clipboard text is cut to 1024 characters and trimmed before it is parsed, and a
                // null clipboard is treated as empty text.
                KjString ks = KjFormCls.getClipboard();
                if (ks.isNull) ks.String = "";
                if (ks.Length > 1024) ks.substring(0, 1024, true);
                ks.Trim(null, KjString.SpCrLfChars);
                #region Geolo.jsp風　
                // For a map URL carrying "&ll=", the text after the last "&ll=" up to the next "&"
                // is used; "...?q=x&ll=35.6,139.7&z=10" gives "35.6,139.7".
                if (ks.StartsWith_igC("http://maps.google.") &&
                    ks.indexOf_igC(0, "&ll=") >= 0)
                {
                    KjString ks1 = new KjString(ks.String);
                    string s1 = "&ll=";
                    if (ks1.DivideRev_igC(ref s1, null))
                    {
                        ks1.useLatter();
                        if (ks1.Divide("&", null)) ks1.useFormer();
                        writeTab_geoBoxCombox.Text = ks1.String;
                        return;
                    }
                }
                #endregion
                #region 普通だったらユニコード文字かどうかを見て入れる
                // For other map URLs, the value after "?q=" up to the next "&" is used, and it is
                // percent-decoded only when its first character is '%'.
                if (ks.StartsWith_igC("http://maps.google."))
                {
                    if (ks.Divide("?q=", null)) ks.useLatter();
                    if (ks.Divide("&", null)) ks.useFormer();
                    if (ks[0] == '%') ks.UrlDecode(null, '%', 16, true);
                    writeTab_geoBoxCombox.Text = ks.String;
                    return;
                }
                #endregion
                // Text that is not a map URL is put into the box unchanged apart from the
                // trimming.
                writeTab_geoBoxCombox.Text = ks.String;
            }
            catch { }
        }

        /// <summary>
        /// 位置情報選択の位置情報プリセット
        /// </summary>
        /// <returns>-1:無い  0以上:見つかった位置</returns>
        private int writeTab_geoBox_preset(string scrname)
        {
            // Selects the first location item that contains the account's name, ignoring case, and
            // returns its index, or -1 when nothing matches or the list is empty.
            try
            {
                if (string.IsNullOrEmpty(scrname))
                {
                    scrname = writeTab_accountCbox.Text;
                }
                if (string.IsNullOrEmpty(scrname)) return -1;
                // A name with a leading '@' is searched as it is, so "@abc" looks for "@abc"; any other
                // name is converted with ScreenNameFilter and searched with '@' in front of it.
                if (scrname[0] != '@')
                {
                    scrname = "@" + ScreenNameFilter.convToScrname(scrname);
                }
                string line;
                int max = writeTab_geoBoxCombox.Items.Count;
                if (max < 1) return -1;
                for (int n = 0; n < max; n++)
                {
                    line = writeTab_geoBoxCombox.Items[n] as string;
                    // The blank item 0 and any other empty items are skipped, so they can never be
                    // selected by this search.
                    if (string.IsNullOrEmpty(line)) continue;
                    if (line.IndexOf(scrname, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        writeTab_geoBoxCombox.SelectedIndex = n;
                        return n;
                    }
                }
                return -1;
            }
            catch { return -1; }
        }


        /// <summary>
        /// 挨拶テンプレートの候補表示
        /// </summary>
        private void writeTab_greetingTemplates_setCandidiate()
        {
            // Fills the greeting combo box from greeting_templates.txt in TwitDir in the same way
            // as the location list: it copies the default from BaseDir\ctrl or writes a one-line
            // file, then lists a blank item followed by the file's non-empty lines.
            try
            {
                #region データファイル用意
                string fpath = TwitDir + "\\greeting_templates.txt";
                // Runs at most once; when the copy is not done, the single sample greeting line is
                // written before the file is read.
                while (KjFile.Exists(fpath, true) == false)
                {
                    string def_fpath;
                    def_fpath = BaseDir + @"\ctrl\greeting_templates.txt";
                    if (KjFile.Exists(def_fpath, true) && KjFile.copyFileAtoB(def_fpath, fpath, true) != null) break;
                    {
                        KjLog ul = new KjLog(fpath, false);
                        ul.writeText_openAfresh(null, true);
                        ul.writeText_one("(｡◕‿◕｡)");
                        ul.Close();
                    }
                    Thread.Sleep(0);
                    break;
                }
                #endregion
                #region データファイル読み込み
                StringUtil su = new TorveNix.StringUtil(null, 0);
                // The blank first item lets the selection handler reset the box to index 0 without
                // inserting anything.
                su.add("");
                KjLog rlog = new KjLog(fpath, false);
                StringUtil su1 = rlog.readFile_flags(KjLog.rMode.IgnoreEmptyLine | KjLog.rMode.removeTop, 0);
                if (su1 != null) su.moveFrom(su1);
                #endregion
                #region 登録する
                while (true)
                {
                    string tstr = su.getTop(true);
                    if (tstr == null) break;
                    writeTab_grtTemplCombox.Items.Add(tstr);
                }
                #endregion
            }
            catch { }
        }

        /// <summary>
        /// 挨拶テンプレートコンボボックスの文字変更後のイベント対応メソッド
        /// </summary>
        private void writeTab_grtTemplCombox_SelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                #region 表示して
                string greeting = writeTab_grtTemplCombox.Text;
                if (string.IsNullOrEmpty(greeting)) return;
                // With the caret at the very start, the greeting and a space are put before the
                // existing text and the caret is placed just after that space.
                if (writeTab_msgTbox.SelectionStart < 1)
                {
                    // まだない
                    writeTab_msgTbox.Text = greeting + " " + writeTab_msgTbox.Text;
                    writeTab_msgTbox.SelectionLength = 0;
                    writeTab_msgTbox.SelectionStart = greeting.Length + 1;
                }
                else
                {
                    //　カーソル位置に挿入入れる
                    int selStart = writeTab_msgTbox.SelectionStart;
                    string bs = writeTab_msgTbox.Text.Substring(0, selStart);
                    string as1 = writeTab_msgTbox.Text.Substring(selStart);
                    writeTab_msgTbox.Text = bs + " " + greeting + " " + as1;
                    writeTab_msgTbox.SelectionLength = 0;
                    writeTab_msgTbox.SelectionStart = bs.Length + 1 + greeting.Length + 1;
                }
                // Resetting to the blank item raises this handler again, but it returns at once on
                // the empty text, so the greeting is inserted only once.
                writeTab_grtTemplCombox.SelectedIndex = 0;
                writeTab_msgTbox.Focus();
                #endregion
            }
            catch { }
        }

        /// <summary>
        /// ボタンで自分のプロフィール見せるを押してもらった時
        /// </summary>
        private void writeTab_showMyDescription_clicked(object sender, EventArgs e)
        {
            #region            
            try
            {
                #region 何を見たいかを取得して、見せる
                // The account box text is converted to a screen name, and nothing is shown when
                // the conversion gives an empty name.
                string longname = writeTab_accountCbox.Text;
                string aname = ScreenNameFilter.convToScrname(longname);
                if (string.IsNullOrEmpty(aname)) return;
                Udesc.showDescription(aname, false);
                #endregion
            }
            catch { }
            #endregion
        }

        /// <summary>
        /// ウィンドウサイズ変更時のイベントハンドラ
        /// </summary>
        private void twGirlsForm_SizeChanged(object sender, EventArgs e)
        {
            try
            {
                // The tab control is resized only in the normal window state, so minimizing or
                // maximizing does not trigger a resize.
                if (WindowState == FormWindowState.Normal)
                    tabControl1_adjustSize();
            }
            catch { }
        }
    }//class
}//namespace
