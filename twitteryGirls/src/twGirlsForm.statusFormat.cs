/*
 * Fills the detail panel of the selected timeline tab with the post behind the grid's current
 * cell. The cell handler reads the row's stored fields and sets the header, icon, site link,
 * location and body text through TwTabManager. align rebuilds the body: it first rewrites one
 * device's quote style, then expands bare web addresses, then either renders a reply with its
 * quoted source or hands the text to statusFormater. statusFormater turns RT/QT chains and reply
 * prefixes into nested "> " quoted lines, and lineAlign76 wraps them. Every stage catches its own
 * exceptions and falls back to the text it received.
 */
using System;
using System.Windows.Forms;
using TorveNix;

namespace twitteryGirls
{
	public partial class twGirlsForm : Form
	{
		/// <summary>
		/// Returns false only when the tab's bind order is non-zero. Every other path returns true,
		/// including the empty, repeated and exception cases. When grid is null, the handler works
		/// on the grid of the selected tab. Otherwise it reads the page id from the grid's Tag.
		/// </summary>
		private bool dGridView_CellEnter_inside(DataGridView grid)
		{
			string IAM = "[dGridView_CellEnter_inside]";
			string str;
			int pageId;

			try
			{
				if (DebugNow) log(IAM + KjString.str_Enter);
				//
				// 基本オブジェクト準備
				//
				pageId = -1;
				if (grid == null)
				{
					// gridがnull指定の場合、選択されているタブのdataGridを取得する
					pageId = TwTabManager.get_pageId_selectedTab();
					grid = TwTabManager.get_dGridview(pageId);
					if (grid == null)
					{
						if (DebugNow) log(IAM + KjString.str_End + " (No dGrid for pageId=" + pageId + ")");
						return true;
					}
				}
				else
				{
					// このイベントを発生させたコントロールの持ち主からpageIdを取得する
					pageId = (int)grid.Tag;
				}

				if (DebugNow)
				{
					IAM += "[pageId=" + pageId + "]";
					log(IAM + " got pageId");
				}
				// A non-zero value in the tab's MonitoredInt makes the handler skip the update.
				MonitoredInt mb = BindOrderManager.get(pageId);
				if (mb.Value != 0)
				{
					if (DebugNow) log(IAM + KjString.str_End + " (BindOrder NOT 0)");
					return false;
				}

				DataGridViewCell cell = null;
				// Reading CurrentCell is wrapped in its own try block, so a failure here is
				// treated the same as having no cell.
				try
				{
					cell = grid.CurrentCell;
				}
				catch {}
				if (cell == null)
				{
					if (DebugNow) log(IAM + " grid.CurrentCell exception (NoCells)");
					return true;
				}

				// clm_Num holds the row's record number. Negative values fall through to the debug
				// message at the end.
				int numv = (int)(grid["clm_Num", cell.RowIndex].Value);
				if (DebugNow)
				{
					IAM += "[Num=" + numv + "]";
					log(IAM + " Got grid[\"clm_Num\", " + cell.RowIndex + "].Value");
				}
				if (numv >= 0)
				{
					// The last page id and Num pair is shared state under cellEnterPrev_Locker.
					// Entering the same row of the same tab again returns before any panel work is
					// done.
					lock (cellEnterPrev_Locker)
					{
						if (pageId == cellEnterPrev_pageId
						 && numv == cellEnterPrev_Num)
						{
							if (DebugNow) log(IAM + " 再突入 (タブの切り替えで発生)");
							return true;
						}
						cellEnterPrev_pageId = pageId;
						cellEnterPrev_Num = numv;
					}

					// vals is read by index throughout this file: 0 is the display name, 1 the
					// status id, 2 is shown in parentheses, 3 the screen name, 4 the text, 6 the
					// reply info, 7 the retweet info, 9 the packed metadata and 10 the site
					// address.
					string[] vals = twDataSet.getValues(pageId, numv);
					string[] meta_info = null;
					// meta_info stays null for records with fewer than ten fields. Every later use
					// checks its length before indexing.
					if (vals != null
					 && vals.Length >= 10)
					 meta_info = KjString.yinyangUnpack(vals[9]);
					KjFormClassNs.KjFormCls.Clear_picBox(pictureBox2, true);

					if (TwTabManager.set_TwInfoSelected(pageId, vals) == false)
					{
						return true;
					}

					PictureBox picB = TwTabManager.get_iconPicbox(pageId);
					if (picB == null)
					{
						eLog(IAM + " No pBox for pageId=" + pageId);
					}
					else
					{
						// 当該画像オブジェクトは非表示に戻しておく
						picB.Visible = false;

						// ユーザーアイコンを設定
						userIconManager.set_iconInfo(pageId, vals);
					}

					// An eleventh field is optional; without it the site address is cleared with
					// null.
					if (vals.Length > 10)
						TwTabManager.set_userSiteUrl(pageId, vals[10]);
					else TwTabManager.set_userSiteUrl(pageId, null);

					TwTabManager.set_userDescription(pageId, "ref:");

					long time_tk = (long)grid["clm_time_tk", cell.RowIndex].Value;
					twDataSet.getDeffMin(time_tk);


					// ユーザー名リンク部
					TwTabManager.set_NameLinkText(pageId, vals[0]);

					string lb1, lb2;
					// The header reads "name@screen (elapsed)". The device suffix is added only
					// when the fifth metadata entry is non-empty.
					lb1 = vals[0] + "@" + vals[3] + " " + elapsedTimeString(grid, cell.RowIndex);
					lb2 = "";
					if (meta_info != null && meta_info.Length >= 5 && !string.IsNullOrEmpty(meta_info[4]))
					{
						lb2 = "  [via " + meta_info[4] + "]";
					}
					TwTabManager.set_grBox1Text(pageId, lb1 + lb2);

					// メッセージ本文部
					str = vals[4];
					if (str == null) str = "";
					str = str.Trim(KjString.SpCrLfChars);

					bool isRT;
					string finalMesg;

					// align may set isRT, and that choice picks between the two layouts below.
					finalMesg = align(pageId, vals, str, out isRT);
					if (isRT)
					{
						TwTabManager.set_grBox1_messageText(pageId,
							finalMesg + KjString.CrLf
							+ KjString.CrLf
							+ "RT by " + Names.AtmarkedName(vals[3]) + " (" + vals[2] + ")" + KjString.CrLf
							+ "RT URL: http://twitter.com/" + vals[3] + "/status/" + vals[1]);
					}
					else
					{
						string back_str = "";
						string snst_State = null;

						try
						{
							if (vals.Length >= 10)
							{
								if (DebugNow) log(IAM + " vals[9]=" + vals[9]);
								if (meta_info != null && meta_info.Length >= 3)
								{
									// 追加情報。被follow数/follow数/tweet数 となる。
									// vals[9][0] = 被follow数
									// vals[9][1] = follow数
									// vals[9][2] = tweet数

									float f_ff = 0.0f;
									// If either count fails to convert, f_ff stays 0. For example,
									// 150 followers over 100 followed gives 1.5, which the "#.000"
									// format shows as "1.500"; a ratio of 0.5 shows as ".500".
									try
									{
										float f1 = Convert.ToSingle(meta_info[0]);
										float f2 = Convert.ToSingle(meta_info[1]);
										f_ff = f1 / f2;
									}
									catch
									{
									}
									back_str = "  " + meta_info[2] + " tweets.";

									snst_State = "(@" + vals[3]
										+ " following " + meta_info[1] + " users, followed by " + meta_info[0] + " users."
										+ "  f/f=" + f_ff.ToString("#.000") + ")";
								}
							}
						}
						catch
						{
						}

						// The body is followed by a blank line, the author line with the tweet
						// count, the status link and, when the counts were available, the follow
						// summary.
						str = finalMesg + KjString.CrLf
							+ KjString.CrLf
							+ vals[0] + "@" + vals[3] + " (" + vals[2] + ")"
							+ back_str + KjString.CrLf
							+ "http://twitter.com/" + vals[3] + "/status/" + vals[1];

						if (string.IsNullOrEmpty(snst_State) == false)
						{
							str += KjString.CrLf + snst_State;
						}
						TwTabManager.set_grBox1_messageText(pageId, str);
					}

					//
					// geo
					//
					string geolsrc = null;
					// The location is the fourth metadata entry. Passing null clears whatever an
					// earlier row left in the panel.
					if (vals.Length >= 10)
					{
						if (string.IsNullOrEmpty(vals[9]) == false)
						{
							if (meta_info != null && meta_info.Length >= 4)
							{
								geolsrc = meta_info[3];
								if (DebugNow) log(IAM + " geo=" + geolsrc);
							}
						}
					}
					TwTabManager.set_geoInfo(pageId, geolsrc);

					try
					{
						// The button for jumping to the top row is shown only when the selected
						// row is below row 0.
						if (cell.RowIndex >= 0)
						{
							Button b1 = TwTabManager.get_selectToprowButton(pageId);
							if (b1 != null)
							{
								if (cell.RowIndex > 0)
								{
									if (b1.Visible == false)
										b1.Visible = true;
								}
								else
								{
									if (b1.Visible == true)
										b1.Visible = false;
								}
							}
						}
					}
					catch
					{
					}
				}
				else
				{
					if (DebugNow) System.Windows.Forms.MessageBox.Show(this, "[DEBUG] Num ? numv=" + numv + " rIdx=" + cell.RowIndex);
				}
				if (DebugNow) log(IAM + KjString.str_End);
				return true;
			}
			catch(Exception ex1)
			{
				eLog(IAM + ex1.ToString());
				if (DebugNow) System.Windows.Forms.MessageBox.Show(this, "[DEBUG] " + ex1.ToString());
				return true;
			}
		}

		/// <summary>
		/// 経過時間を文字列化
		/// '@形式
		/// </summary>
		private string elapsedTimeString(DataGridView grid, int rowIndex)
		{
			try
			{
				long time_tk = (long)grid["clm_time_tk", rowIndex].Value;
				int deffMin = twDataSet.getDeffMin(time_tk);
				if (deffMin < 60)
				{
					return "(" + deffMin + "分前)";
				}
				int deffH = deffMin / 60;
				if (deffH < 24)
				{
					int deffMinOver = deffMin - 60 * deffH;
					return "(" + deffH + "時間" + deffMinOver + "分前)";
				}
				int deffDay = deffH / 24;
				deffH = deffH - deffDay * 24;
				int deffMinOver2 = deffMin - deffDay * 24 * 60 - deffH * 60;
				return "(" + deffDay + "日" + deffH + "時間" + deffMinOver2 + "分前)";
			}
			catch
			{
				return "";
			}
		}

		/// <summary>
		/// Wraps text through autoAlignment with the values 76 and 70. If the wrap yields nothing,
		/// or anything throws, the input is returned unchanged.
		/// </summary>
		private string lineAlign76(string str, string prerfix)
		{
			try
			{
				// A link that follows a space or a full stop is moved to its own line before
				// wrapping.
				string s = str.Replace(" http://", KjString.CrLf + "http://");
				s = s.Replace("。http://", "。" + KjString.CrLf + "http://");

				DbgLog log = null;
				if (DebugNow) log = _log;
				autoAlignment aa = new autoAlignment(log);
				s = s.Trim(KjString.SpCrLfChars);
				s = aa.exec(s, 76, 70);
				if (string.IsNullOrEmpty(s))
					return str;

				s = s.Trim(KjString.SpCrLfChars);
				// A non-empty prefix goes at the start and after every line break. This is how
				// quoted blocks get "> " on each line. An empty or null prefix adds nothing.
				if (string.IsNullOrEmpty(prerfix) == false)
					s = prerfix + s.Replace(KjString.CrLf, KjString.CrLf + prerfix);

				return s;
			}
			catch
			{
				return str;
			}
		}

		/// <summary>
		/// Returns the display body and sets isRT when the post carries retweet info. Three paths
		/// lead out of it. A reply whose text begins with the replied-to name returns early with
		/// the quoted source on top. Otherwise statusFormater formats the text, and reply and
		/// retweet source links are placed above it. On an exception the current text is returned
		/// as it stands.
		/// </summary>
		private string align(int pageId, string[] vals, string str, out bool isRT)
		{
			string IAM = "[align]";
			isRT = false;

			string outStr;

			try
			{
				if (DebugNow)
				{
					IAM += "[pageId=" + pageId + "]";
					log(IAM + KjString.str_Enter + ", str=" + str);
				}

				if (vals.Length >= 10)
				{
					string[] meta_info = KjString.yinyangUnpack(vals[9]);
					if (meta_info != null && 5 <= meta_info.Length)
					{
						string str_dev = meta_info[4];
						if (!string.IsNullOrEmpty(str_dev))
						{
							// deviceが iPhone の場合、quote-tweet であるのに “QT”が付かない
							// RT @screen-name: 部分が無い
							// 本文が “　” で囲まれているので、これを頼りに QT を挿入する

							bool isiPhone = false;
							// Only this exact device string, compared without case, triggers the
							// rewrite of curly-quoted text into a QT form.
							if (str_dev.Equals("Twitter for iPhone", StringComparison.OrdinalIgnoreCase))
								isiPhone = true;

							if (isiPhone)
							{
								KjString ks4 = new KjString(str);
								// The text is split at the first opening curly quote and then at
								// the next closing one. p1 is the part before, p2 the quoted part
								// and p3 the part after.
								if (ks4.Divide("“", ""))
								{
									string str_p1 = ks4.DivFormer.Trim(KjString.SpCrLfChars);
									string str_p23 = ks4.DivLatter.Trim(KjString.SpCrLfChars);
									int d4m1 = str_p23.IndexOf('”');
									if (0 <= d4m1)
									{

										string str_p2 = "";
										if (0 < d4m1)
											str_p2 = str_p23.Substring(0, d4m1);
										string str_p3 = "";
										if (d4m1 + 1 < str_p23.Length)
											str_p3 = str_p23.Substring(d4m1 + 1);
										str_p1 = str_p1.Trim(KjString.SpCrLfLrmChars);
										str_p2 = str_p2.Trim(KjString.SpCrLfLrmChars);
										str_p3 = str_p3.Trim(KjString.SpCrLfLrmChars);
										// A trailing RT or QT on p1 and a leading one on p3 are
										// stripped so the marker is not doubled. For example, p1
										// "great RT", p2 "hello" and p3 "" end up as "great QT
										// hello".
										if (str_p1.EndsWith(" RT", StringComparison.OrdinalIgnoreCase))
											str_p1 = str_p1.Substring(0, str_p1.Length - "RT".Length - 1);
										if (str_p1.EndsWith(" QT", StringComparison.OrdinalIgnoreCase))
											str_p1 = str_p1.Substring(0, str_p1.Length - "QT".Length - 1);
										if (str_p3.StartsWith("RT ", StringComparison.OrdinalIgnoreCase))
											str_p3 = str_p3.Substring("RT ".Length);
										if (str_p3.StartsWith("QT ", StringComparison.OrdinalIgnoreCase))
											str_p3 = str_p3.Substring("QT ".Length);

										if (str_p1.Length < 1)
										{
											if (0 < str_p3.Length)
												str = str_p3 + " QT " + str_p2;
											else str = "QT " + str_p2;
										}
										else if (str_p3.Length < 1)
										{
											str = str_p1 + " QT " + str_p2;
										}
										else
										{
											str = str_p1 + " QT " + str_p3 + " QT " + str_p2;
										}
									}
								}
							}
						}
					}
				}

				//-------------------
				string tryRtUrl;

				tryRtUrl = null;
				// Addresses are expanded before TwitPic.set_order receives the text, so it sees
				// the rewritten form.
				str = UrlUnabbreviate(str);

				TwitPic.set_order(vals[1], vals[3], str);

				// This loop always runs once at most. It only marks the post as a retweet when
				// vals[7] splits at a colon.
				while (string.IsNullOrEmpty(vals[7]) == false)
				{
					log(IAM + " retweet Info: " + vals[7]);
					KjString ks1 = new KjString(vals[7]);
					if (ks1.Divide(":", ""))
					{
						string tr_scrname = ks1.DivFormer.TrimStart(new char[1] { '@' });
						string tr_id = ks1.DivLatter.Trim(KjString.SpChars);
						tryRtUrl = "http://twitter.com/" + tr_scrname + "/status/" + tr_id;
						log(IAM + " isRT, rt_src_url=" + tryRtUrl);
						isRT = true;
					}
					break;
				}

				//-------------------
				if (string.IsNullOrEmpty(vals[6]) == false)
				{
					// returns "huga_screen_name:status-id"
					KjString ks1 = new KjString(vals[6]);
					if (ks1.Divide(":", ""))
					{
						// Substring(1) drops the first character, so vals[6] is expected to start
						// with '@'. An empty name part makes this throw, and the outer catch then
						// returns the text as it is.
						string tr_scrname = ks1.DivFormer.Substring(1);	// strip '@' char
						string tr_id = ks1.DivLatter.Trim(KjString.SpChars);
						string tr_tweet = null;

						string chk1_s = "@" + tr_scrname + " ";
						string chk2_s = "@" + tr_scrname + "\u3000";
						string chk3_s = "RT @" + tr_scrname + " ";
						string chk4_s = "RT @" + tr_scrname + ":";

						// A reply is recognised only when the text starts with the name followed
						// by a half-width space, a full-width space or "RT @name ". In those cases
						// tr_tweet is the rest of the text.
						if (str.StartsWith(chk1_s, StringComparison.Ordinal)){
							// 半角スペース後にある文字列を抽出
							tr_tweet = str.Substring(chk1_s.Length);
						}
						else if (str.StartsWith(chk2_s, StringComparison.Ordinal))
						{
							// 全角スペース後にある文字列を抽出
							tr_tweet = str.Substring(chk2_s.Length);
						}
						else if (str.StartsWith(chk3_s, StringComparison.Ordinal))
						{
							// RT use
							tr_tweet = str.Substring(chk3_s.Length);
						}
						else if (str.StartsWith(chk4_s, StringComparison.Ordinal))
						{
							// RT use
						}

						if (tr_tweet != null)
						{
							tr_tweet = tr_tweet.Trim(KjString.SpCrLfChars);

							outStr = get_replySourceLink(vals[6]);
							str = "";

							// The loop runs once at most. If the source text is not cached for
							// this tab, a "> ..." placeholder is shown and getTwMsgFromUrl is
							// started with the link, page id and name. Otherwise the cached text
							// is formatted and quoted.
							while(string.IsNullOrEmpty(outStr) == false)
							{
								string stte = twDataSet.searchString_by_writeId(pageId,
									tr_id, "text");
								if (string.IsNullOrEmpty(stte))
								{
									// pageIdに因る再取得指示
									str = "@" + tr_scrname + "  " + outStr + KjString.CrLf + "> ...";
									str += KjString.CrLf + KjString.CrLf;

									new getTwMsgFromUrl(this, outStr, pageId, 1, tr_scrname);
									break;
								}
								else
								{
									bool tmpb = false;
									stte = statusFormater(stte, ref tmpb, tr_scrname);

									// Source text without a leading reply header gets "> " before
									// every line. A reply keeps its first line bare, and only the
									// lines after it get "> ".
									if (statusFormater_isReply(stte) == null)
									{
										// "@screen_name :" が無いものはRTと見做す
										stte = "> " + stte.Replace(KjString.CrLf, KjString.CrLf + "> ");
									}
									else
									{
										// 131103 見た目上、返信かRTかだけの違い
										stte = stte.Replace(KjString.CrLf, KjString.CrLf + "> ");
									}

									str = "@" + tr_scrname + "  " + outStr + KjString.CrLf
										+ stte
										+ KjString.CrLf + KjString.CrLf;
								}
								break;
							}

							// The reply body ends with a "sender → recipient" line followed by the
							// reply text itself.
							str += Names.AtmarkedName(vals[3]) + " → " + Names.AtmarkedName(tr_scrname);
							str += KjString.CrLf + tr_tweet;
							return str;
						}
						else
						{
							if (DebugNow) log(IAM + " not reply, screen_name=\"" + tr_scrname + "\", 'str' is:" + KjString.CrLf + str);
						}
					}
				}

				//-------------------
				// 本文の生成
				outStr = statusFormater(str, ref isRT, vals[3]);

				// Reached when there is no reply info or when the text did not start with the
				// reply name. The reply link and then the retweet link are placed above the
				// formatted body, so the retweet link ends up first.
				if (string.IsNullOrEmpty(vals[6]) == false)
					outStr = get_replySourceLink(vals[6]) + KjString.CrLf + outStr;

				while (string.IsNullOrEmpty(vals[7]) == false)
				{
					string rt_src_url = get_retweetSourceLink(vals[7]);
					if (string.IsNullOrEmpty(rt_src_url))
						break;
					outStr = rt_src_url + KjString.CrLf + outStr;
					isRT = true;
					break;
				}
				if (DebugNow) log(IAM + KjString.str_End);
				return outStr;
			}
			catch(Exception ex1)
			{
				eLog(IAM + ex1.ToString());
				return str;
			}
		}

		private string UrlUnabbreviate_inside(string str, string ccTld)
		{
			try
			{
				string[] ss = str.Split(KjString.SpCrLfLrmChars, StringSplitOptions.RemoveEmptyEntries);
				for (int m1 = 0; m1 < ss.Length; m1++)
				{
					if (ss[m1].IndexOf(ccTld, StringComparison.OrdinalIgnoreCase) < 0)
						continue;
					// The while loop is used as a breakable block: every path leaves it after one
					// pass.
					while (string.IsNullOrEmpty(ss[m1]) == false)
					{
						KjString ks1 = new KjString(ss[m1]);
						if (ks1.Divide_igC(ccTld, null) == false)
							break;
						if (string.IsNullOrEmpty(ks1.DivFormer))
							break;
						if (ks1.DivFormer.StartsWith("ftp://", StringComparison.OrdinalIgnoreCase))
							break;
						if (ks1.DivFormer.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
							break;
						if (ks1.DivFormer.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
							break;
						if (EncDec.isAZaz09ASCII(ks1.DivFormer, new char[4] { '.', '-', ':', '/' }) == false)
							break;

						if (ks1.DivFormer.StartsWith("ttp://", StringComparison.OrdinalIgnoreCase))
						{
							ss[m1] = "h" + ks1.DivFormer + ccTld + ks1.DivLatter;
							break;
						}
						if (ks1.DivFormer.StartsWith("://", StringComparison.OrdinalIgnoreCase))
						{
							ss[m1] = "http" + ks1.DivFormer + ccTld + ks1.DivLatter;
							break;
						}
						ss[m1] = "http://" + ks1.DivFormer + ccTld + ks1.DivLatter;
						break;
					}
				}
				// The tokens are joined with single spaces, so each run of KjString.SpCrLfLrmChars
				// separators in the input becomes a single space, even for tokens that were not
				// changed.
				for (int m1 = 0; m1 < ss.Length; m1++)
				{
					if (m1 == 0)
						str = ss[m1];
					else str += " " + ss[m1];
				}
				return str;
			}
			catch
			{
				return str;
			}
		}

		private string UrlUnabbreviate(string str)
		{
			try
			{
				// Each entry of UrlUnabbreviate_TLDs that appears in the text is applied in turn,
				// and each pass works on the output of the one before.
				for (int m1 = 0; m1 < UrlUnabbreviate_TLDs.Length; m1++)
				{
					if (str.IndexOf(UrlUnabbreviate_TLDs[m1], StringComparison.OrdinalIgnoreCase) < 0)
						continue;
					str = UrlUnabbreviate_inside(str, UrlUnabbreviate_TLDs[m1]);
				}
				return str;
			}
			catch
			{
				return str;
			}
		}

		/// <summary>
		/// Normalises spacing and QT/RT spellings, then chooses a path. Text with no "RT @" is
		/// either wrapped plainly or, when it starts with @ names, given a "sender → names" header
		/// line. Text with "RT @" is split into nested "&gt; " quote levels. isRT is set only when
		/// the text starts with "RT @". Null, blank or failing input gives an empty string.
		/// </summary>
		public string statusFormater(string str, ref bool isRT, string sender_scrname)
		{
			const string IAM = "[statusFormater]";

			try
			{
				if (DebugNow) log(IAM + KjString.str_Enter + ", str=" + str);
				//-----------------

				if (str != null)
					str = str.Trim(KjString.SpCrLfChars);
				if (string.IsNullOrEmpty(str))
					return "";

				str = str.Replace('\u3000', ' ');
				str = str.Replace('\t', ' ');
				// Runs of spaces shrink to one. Full-width spaces and tabs were turned into spaces
				// just before, so they shrink too.
				while (str.IndexOf("  ", StringComparison.Ordinal) >= 0)
					str = str.Replace("  ", " ");
				str = str.Replace("QT @", "RT @");
				str = str.Replace("RT: @", "RT @");
				str = str.Replace("RT:@", "RT @");
				str = str.Replace("RT@", "RT @");
				str = str.Replace(" @.", " @");
				str = str.Replace("\r\n ", KjString.CrLf);

				int s3d = 0;
				string cs31, cs32;
				for (; ; )
				{
					// A " RT " not followed by '@' is given the placeholder name "@***" so the
					// split below still finds it. For example, "nice RT cool" becomes "nice RT
					// @*** cool". The search moves on 5 characters past " RT @", or 9 past the
					// inserted " RT @*** ".
					s3d = str.IndexOf(" RT ", s3d, StringComparison.Ordinal);
					if (s3d < 0) break;
					if (str.Length <= s3d + " RT ".Length) break;
					if (str[s3d + " RT ".Length] == '@')
					{
						s3d = s3d + 5;
						continue;
					}
					cs31 = str.Substring(0, s3d);
					cs32 = str.Substring(s3d + " RT ".Length);
					str = cs31 + " RT @*** " + cs32;
					s3d = s3d + 9;
				}

				s3d = 0;
				for (; ; )
				{
					// Same pass for a bare " QT ", which is also rewritten to " RT @*** ".
					s3d = str.IndexOf(" QT ", s3d, StringComparison.Ordinal);
					if (s3d < 0) break;
					if (str.Length <= s3d + " QT ".Length) break;
					if (str[s3d + " QT ".Length] == '@')
					{
						s3d = s3d + 5;
						continue;
					}
					cs31 = str.Substring(0, s3d);
					cs32 = str.Substring(s3d + " QT ".Length);
					str = cs31 + " RT @*** " + cs32;
					s3d = s3d + 9;
				}

				if (str.IndexOf("RT @", StringComparison.Ordinal) < 0)
				{
					// This loop always returns on its first pass.
					for (; ; )
					{
						string reply_str = null;
						if (str.StartsWith("@", StringComparison.Ordinal))
						{
							reply_str = str;
						}
						else if (str.StartsWith(".@", StringComparison.Ordinal))
						{
							reply_str = str.Substring(1);
						}
						else if (str.StartsWith(". @", StringComparison.Ordinal))
						{
							reply_str = str.Substring(2);
						}

						if (reply_str == null)
						{
							str = lineAlign76(str, null);
							return str;
						}

						// 半角スペースで分割
						KjString ks1 = new KjString(reply_str);
						StringUtil su1 = ks1.split(" ", 32, true, false);
						if (su1 == null)
						{
							str = lineAlign76(str, null);
							return str;
						}
						su1.dump(_log, IAM);
						string relTo = "";

						// Tokens from the start that are '@' plus letters, digits or underscore,
						// 16 characters at most including '@', are joined into relTo with ", " and
						// deleted from the list. The first token that fails stops the scan. For
						// example, with sender "bob" and a leading "@alice", the first line is
						// "@bob → @alice".
						for (int m1 = su1.Length, i1 = 0; i1 < m1; i1++)
						{
							string tmp_s2 = su1[i1];
							log(IAM + " rsu[" + i1 + "]=" + tmp_s2);
							if (string.IsNullOrEmpty(tmp_s2) == false
							 && tmp_s2[0] == '@')
							{
								string tmp_s3 = tmp_s2.Substring(1);
								if (EncDec.isAZaz09ASCII(tmp_s3, new char[1] { '_' })
								 && tmp_s2.Length <= 16)
								{
									if (0 < relTo.Length)
									{
										relTo += ", ";
									}
									relTo += tmp_s2;
									su1.delete(i1);
									log(IAM + " next");
									continue;
								}
							}
							log(IAM + " breaked");
							break;
						}

						str = su1.get_connectedValue(" ");
						str = lineAlign76(str, "");
						if (string.IsNullOrEmpty(sender_scrname))
						{
							return "→ " + relTo + KjString.CrLf + str;
						}
						else
						{
							return "@" + sender_scrname + " → " + relTo
								+ KjString.CrLf
								+ str;
						}
					}
				}
				else if (str.StartsWith("RT @", StringComparison.Ordinal))
				{
					isRT = true;
					str = "(Retweet Only) " + str;
				}

				if (str.IndexOf("RT @", StringComparison.Ordinal) < 0)
					return str;

				//-------------
				KjString ks = new KjString(str);
				ks.swap_chars(KjString.CrLf, " ", true);
				StringUtil su = new StringUtil();
				// su[0] is the text before the first "RT @". Each later entry is one quoted level.
				su.split_byString(ks.String, "RT @");

				for (int m1 = 1; m1 < su.Length; m1++)
				{
					// Entry m1 gets "@" and then "> " m1 times. For example, entry 2 starts with
					// "> > @", so deeper retweets are indented further.
					for (int m2 = 0; m2 < m1; m2++)
					{
						if (m2 == 0)
							su.prependTo(m1, "@");
						su.prependTo(m1, "> ");
					}

					// The three returned parts are used as a line prefix, a name and a body. A
					// body that starts with @ or .@ becomes a "name → target" line. Any other body
					// becomes a "name wrote:" line, with the body wrapped under the prefix.
					string[] ss_rt = divideRetweetLine(su[m1]);
					if (ss_rt != null)
					{
						//
						// 文字数はバイト数換算のつもり
						//

						if (ss_rt[2].StartsWith("@", StringComparison.Ordinal))
						{
							bool is_status_out = false;
							while (ss_rt[0].StartsWith("> ", StringComparison.Ordinal))
							{
								KjString ks2 = new KjString(ss_rt[2]);
								if(ks2.Divide(" ", "") == false)
									break;
								string sj1 = lineAlign76(ks2.DivLatter, ss_rt[0]);
								// One "> " is taken off the prefix for the header line, so the
								// header sits one level above its wrapped body.
								str = ss_rt[0].Substring(0, ss_rt[0].Length - "> ".Length)
									+ ss_rt[1]
									+ " → " + ks2.DivFormer
									+ KjString.CrLf
									+ sj1;
								su.set_Item(m1, str);
								is_status_out = true;
								break;
							}

							if (is_status_out == false)
							{
								str = ss_rt[0] + ss_rt[1] + " → " + ss_rt[2];
								su.set_Item(m1, str);
							}
						}
						else if (ss_rt[2].StartsWith(".@", StringComparison.Ordinal))
						{
							bool is_status_out = false;
							while (ss_rt[0].StartsWith("> ", StringComparison.Ordinal))
							{
								KjString ks2 = new KjString(ss_rt[2]);
								if(ks2.Divide(" ", "") == false)
									break;
								string sj1 = lineAlign76(ks2.DivLatter, ss_rt[0]);
								str = ss_rt[0].Substring(0, ss_rt[0].Length - "> ".Length)
									+ ss_rt[1]
									+ " → " + ks2.DivFormer.Substring(1)
									+ KjString.CrLf
									+ sj1;
								su.set_Item(m1, str);
								is_status_out = true;
								break;
							}

							if (is_status_out == false)
							{
								str = ss_rt[0] + ss_rt[1] + " → " + ss_rt[2].Substring(1);
								su.set_Item(m1, str);
							}
						}
						else
						{
							bool is_ss_out = false;
							while (ss_rt[0].StartsWith("> ", StringComparison.Ordinal))
							{
								string sj1 = lineAlign76(ss_rt[2], ss_rt[0]);
								str = ss_rt[0].Substring(0, ss_rt[0].Length - "> ".Length)
									+ ss_rt[1] + " wrote:"
									+ KjString.CrLf
									+ sj1;
								su.set_Item(m1, str);
								is_ss_out = true;
								break;
							}
							if (is_ss_out == false)
							{
								str = ss_rt[0] + ss_rt[1] + ss_rt[0] + ss_rt[2];
								su.set_Item(m1, str);
							}
						}
					}
				}

				su.prependTo(0, KjString.CrLf);
				string s2 = "";

				// su is drained through getTail, and the pieces are joined with line breaks. The
				// loop stops when getTail returns false or leaves mp1 at su.NullIndex.
				for (; ; )
				{
					int mp1 = su.NullIndex;
					string outstr = null;
					if (su.getTail(true, ref outstr, ref mp1) == false)
						break;
					if (mp1 == su.NullIndex)
						break;
					if (0 < s2.Length)
						s2 += KjString.CrLf;
					s2 += outstr;
				}

				if (DebugNow) log(IAM + KjString.str_End);
				return s2;
			}
			catch(Exception ex1)
			{
				eLog(IAM + ex1.ToString());
				return "";
			}
		}

		/// <summary>
		/// Returns null unless the formatted text starts with '@' and its first line holds " → @".
		/// Text from the RT path fails this check. Otherwise it returns what kscheck.String holds
		/// after the split, or null when that is empty.
		/// </summary>
		public string statusFormater_isReply(string formated_str)
		{
			// いわゆる返信かどうかの判定
			try
			{
				if (string.IsNullOrEmpty(formated_str))
					return null;
				if (formated_str[0] != '@')
					return null;

				//
				// RT の場合は '→' が無い
				//
				KjString kscheck = new KjString(formated_str);
				if (kscheck.Divide(KjString.CrLf, null))
					kscheck.useFormer();
				if (kscheck.Divide(" → @", null) == false)
					return null;
				if (string.IsNullOrEmpty(kscheck.String))
					return null;
				return kscheck.String;
			}
			catch
			{
				return null;
			}
		}
	}
}
