using System;
using System.Text;
using System.Collections;
using System.Collections.Generic;

using TorveNix;
using KjTcpIp;

namespace RenvoTix
{
	/// <summary>
	/// 受信レターから単語をピックアップする
	/// </summary>
	public class ElvaTo_wordSplit
	{
		// スパム度計算タイプマスク
		public enum culcMode : uint {
			/// <summary>
			/// Values are added into packed counts, so Ok and Ng add one to their half and Ok2 and
			/// Ng2 add two; None has the same value as Ok.
			/// </summary>
			None	= 0x10000,
			Ok		= 0x10000,
			Ng		= 0x0001,
			Ok2		= 0x20000,
			Ng2		= 0x0002,
		};

		/// <summary>
		/// Supplies DebugNow and the dictionary add and replace calls used by feedBack.
		/// </summary>
		Form1 _form1;
		/// <summary>
		/// Maps each token or domain of this message to its packed count; a new entry holds the
		/// culcMode value as given, and a repeated one holds the uint sum from addOkNgValue.
		/// </summary>
		Hashtable words;
		/// <summary>
		/// Becomes true once any token or domain repeats within this message; generate_flo only
		/// applies its repeat boost while it is set.
		/// </summary>
		bool _dupli;

		TorveNix.DbgLog _log;
		/// <summary>
		/// Both log helpers do nothing when Form1 supplied no log.
		/// </summary>
		void log(string str) {
			if (_log == null)
				return;
			_log.wLog("[wdSplit]" + str);
		}
		/// <summary>
		/// Prefixes the line with [!] and writes the exception text on a second line when one is
		/// given.
		/// </summary>
		void eLog(string str, Exception ex) {
			if (_log == null)
				return;
			_log.wLog("[!][wdSplit]" + str);
			if (ex != null) {
				_log.wLog(" Exception Inf:" + ex.ToString());
			}
		}

		/// <summary>
		/// okNg is the label this message's words are counted under, and each occurrence adds it
		/// again, so a token seen three times under Ng ends at 3 (ok 0, ng 3).
		/// </summary>
		public ElvaTo_wordSplit(Form1 f1, string str, culcMode okNg) {
			_log = f1.Log;
			words = new Hashtable(256 * 1);
			_form1 = f1;
			string tmp;
			// URLs are taken from the raw text before normalization, because the later split
			// breaks on the dots, colons and slashes a host name needs.
			StringUtil urls = getUrls(str);
			KjString kjs = new KjString(str);

			// str を前処理する
			/// 全角半角の統合
			kjs.swap_str('！', "!", true);
			kjs.swap_str('？', "?", true);
			kjs.swap_str('＆', "&", true);
			kjs.swap_str('＄', "$", true);
			kjs.swap_str('：', ":", true);
			kjs.swap_str('；', ";", true);
			kjs.swap_str('￥', @"\", true);
			kjs.swap_str('％', "%", true);
			kjs.swap_str('＠', "@", true);

			kjs.swap_str('０', "0", true);
			kjs.swap_str('１', "1", true);
			kjs.swap_str('２', "2", true);
			kjs.swap_str('３', "3", true);
			kjs.swap_str('４', "4", true);
			kjs.swap_str('５', "5", true);
			kjs.swap_str('６', "6", true);
			kjs.swap_str('７', "7", true);
			kjs.swap_str('８', "8", true);
			kjs.swap_str('９', "9", true);

			kjs.swap_str('①', "1", true);
			kjs.swap_str('②', "2", true);
			kjs.swap_str('③', "3", true);
			kjs.swap_str('④', "4", true);
			kjs.swap_str('⑧', "8", true);

			kjs.swap_str('Ａ', "A", true);
			kjs.swap_str('Ｂ', "B", true);
			kjs.swap_str('Ｃ', "C", true);
			kjs.swap_str('Ｄ', "D", true);
			kjs.swap_str('Ｅ', "E", true);
			kjs.swap_str('Ｆ', "F", true);
			kjs.swap_str('Ｇ', "G", true);
			kjs.swap_str('Ｈ', "H", true);
			kjs.swap_str('Ｉ', "I", true);
			kjs.swap_str('Ｊ', "J", true);
			kjs.swap_str('Ｋ', "K", true);
			kjs.swap_str('Ｌ', "L", true);
			kjs.swap_str('Ｍ', "M", true);
			kjs.swap_str('Ｎ', "N", true);
			kjs.swap_str('Ｏ', "O", true);
			kjs.swap_str('Ｐ', "P", true);
			kjs.swap_str('Ｑ', "Q", true);
			kjs.swap_str('Ｒ', "R", true);
			kjs.swap_str('Ｓ', "S", true);
			kjs.swap_str('Ｔ', "T", true);
			kjs.swap_str('Ｕ', "U", true);
			kjs.swap_str('Ｖ', "V", true);
			kjs.swap_str('Ｗ', "W", true);
			kjs.swap_str('Ｘ', "X", true);
			kjs.swap_str('Ｙ', "Y", true);
			kjs.swap_str('Ｚ', "Z", true);

			// Full-width lowercase letters also become half-width uppercase, so ａｂｃ and ＡＢＣ give
			// the same key; half-width letters keep their case, and words is case sensitive.
			kjs.swap_str('ａ', "A", true);
			kjs.swap_str('ｂ', "B", true);
			kjs.swap_str('ｃ', "C", true);
			kjs.swap_str('ｄ', "D", true);
			kjs.swap_str('ｅ', "E", true);
			kjs.swap_str('ｆ', "F", true);
			kjs.swap_str('ｇ', "G", true);
			kjs.swap_str('ｈ', "H", true);
			kjs.swap_str('ｉ', "I", true);
			kjs.swap_str('ｊ', "J", true);
			kjs.swap_str('ｋ', "K", true);
			kjs.swap_str('ｌ', "L", true);
			kjs.swap_str('ｍ', "M", true);
			kjs.swap_str('ｎ', "N", true);
			kjs.swap_str('ｏ', "O", true);
			kjs.swap_str('ｐ', "P", true);
			kjs.swap_str('ｑ', "Q", true);
			kjs.swap_str('ｒ', "R", true);
			kjs.swap_str('ｓ', "S", true);
			kjs.swap_str('ｔ', "T", true);
			kjs.swap_str('ｕ', "U", true);
			kjs.swap_str('ｖ', "V", true);
			kjs.swap_str('ｗ', "W", true);
			kjs.swap_str('ｘ', "X", true);
			kjs.swap_str('ｙ', "Y", true);
			kjs.swap_str('ｚ', "Z", true);

			// 罫線や記号(AA)は消してしまう
			kjs.swap_str('┃', "", true);
			kjs.swap_str('━', "", true);
			kjs.swap_str('┏', "", true);
			kjs.swap_str('┳', "", true);
			kjs.swap_str('┓', "", true);
			kjs.swap_str('┣', "", true);
			kjs.swap_str('┫', "", true);
			kjs.swap_str('┗', "", true);
			kjs.swap_str('┻', "", true);
			kjs.swap_str('┛', "", true);
			kjs.swap_str('￢', "", true);
			kjs.swap_str('┌', "", true);
			kjs.swap_str('┬', "", true);
			kjs.swap_str('┐', "", true);
			kjs.swap_str('├', "", true);
			kjs.swap_str('┼', "", true);
			kjs.swap_str('┤', "", true);
			kjs.swap_str('└', "", true);
			kjs.swap_str('┴', "", true);
			kjs.swap_str('┘', "", true);
			kjs.swap_str('―', "", true);
			kjs.swap_str('─', "", true);
			kjs.swap_str('┝', "", true);

			kjs.swap_str('＿', "", true);
			kjs.swap_str('￣', "", true);
			kjs.swap_str('￣', "", true);
			kjs.swap_str('｜', "", true);
			kjs.swap_str('│', "", true);
			kjs.swap_str('∥', "", true);

			kjs.swap_str('■', "", true);
			kjs.swap_str('□', "", true);
			kjs.swap_str('●', "", true);
			kjs.swap_str('○', "", true);
			kjs.swap_str('◎', "", true);
			kjs.swap_str('▲', "", true);
			kjs.swap_str('△', "", true);
			kjs.swap_str('▼', "", true);
			kjs.swap_str('▽', "", true);
			kjs.swap_str('◆', "", true);
			kjs.swap_str('◇', "", true);
			// Deleting the half-width hyphen, plus, asterisk, caret and underscore joins the text
			// around them, so e-mail becomes email.
			kjs.swap_str('-', "", true);
			kjs.swap_str('－', "", true);
			kjs.swap_str('+', "", true);
			kjs.swap_str('＋', "", true);
			kjs.swap_str('*', "", true);
			kjs.swap_str('＊', "", true);
			kjs.swap_str('※', "", true);
			kjs.swap_str('☆', "", true);
			kjs.swap_str('★', "", true);
			kjs.swap_str('∵', "", true);
			kjs.swap_str('∴', "", true);
			kjs.swap_str('＃', "", true);
			kjs.swap_str('∞', "", true);
			kjs.swap_str('♪', "", true);

			kjs.swap_str('↓', "", true);
			kjs.swap_str('↑', "", true);
			kjs.swap_str('→', "", true);
			kjs.swap_str('←', "", true);
			kjs.swap_str('⇒', "", true);

			kjs.swap_str('〓', "", true);
			kjs.swap_str('〆', "", true);
			kjs.swap_str('÷', "", true);
			kjs.swap_str('×', "", true);

			kjs.swap_str('＼', "", true);
			kjs.swap_str('／', "", true);
			kjs.swap_str('⌒', "", true);
			kjs.swap_str('∧', "", true);
			kjs.swap_str('°', "", true);

			kjs.swap_str('゛', "", true);
			kjs.swap_str('¨', "", true);
			kjs.swap_str('^', "", true);
			kjs.swap_str('＾', "", true);

			kjs.swap_str('_', "", true);

			/////
			StringUtil su = kjs.splitBy_chars(true, true, new char[]{
												  ' ', '\t', '\r', '\n',
												  '(', ')', '"', '\'', ',', '.', '[', ']', '{', '}', '<', '>',
												  '=', '/', '&', '|', ':', ';',
												  '　',											// 0x3000
												  '。', '．', '「', '」', '『', '』', '【', '】', '〔', '〕',
												  '｢', '｣', '、', '，', '､', '｡',				// 半角 . , 「 」 も含む
												  '＜', '＞', '＝', '≒', '≧', '≦', '”', '“', '～',
												  '’', '´', '≪', '≫', '〈', '〉', '《', '》', '（', '）', '｛', '｝',
												  '…', '‥', '・', '･',
												  '\uE69C',
												  '［', '］'
											  });
			// Each delimited piece is cut again at changes of character type, filtered by the
			// second stage, and every surviving token is counted.
			while ((tmp = su.getTop(true)) != null) {
				StringUtil su2 = splitByWord(tmp);
				su2 = splitByWord_2ndStage(su2);

				while (su2 != null) {
					tmp = null;
					// The returned value is only compared with NullIndex to detect the end of the
					// list.
					int i = su2.getTop(ref tmp, true);
					if (i == su2.NullIndex || tmp == null)
						break;

					// A token already present gets okNg added to both halves and marks the message
					// as having repeats.
					object v = words[tmp];
					if (v != null) {
						uint w = (uint)v;
						uint ww = addOkNgValue(w, (uint)okNg);
						try {
							words[tmp] = ww;
						} catch (Exception ex) {
							eLog(" words[" + tmp + "] NG", ex);
						}
						_dupli = true;
					}else{
						// スキップワードは登録しない
						if (tmp.Length > 1 && skipWord != null) {
							// Single-character tokens bypass the skip list, and the lookup uses
							// the lowercase form, so skip-list entries only match when written in
							// lowercase.
							string lower = tmp.ToLower();
							if (skipWord.Contains(lower))
								continue;
						}

						try {
							// A failure is logged and the token then stays uncounted.
							words.Add(tmp, okNg);
						} catch (Exception ex) {
							eLog(" words.Add() NG, tmp=" + tmp, ex);
						}
					}
				}
			}

			// Domains are registered last and, unlike tokens, are not checked against the skip
			// list.
			if (urls.Length > 0) {
				wordSplit_RegistUrl(urls, okNg);
			}
		}

		/// <summary>
		/// Shared by all instances; it stays null until loadSkipWords runs, and while it is null no
		/// token is skipped.
		/// </summary>
		static Hashtable skipWord = null;
		static string skipWordLocker = "*";

		/// <summary>
		/// Returns false only when the file gives no lines; otherwise the previous list is replaced
		/// as a whole. Lines starting with # are dropped, each remaining line is split on commas,
		/// and each token becomes a key, with duplicates ignored through the empty catch.
		/// </summary>
		public static bool loadSkipWords(string fname) {
			KjLog kjl = new KjLog(fname, false);
			StringUtil su = kjl.readFile_flags(KjLog.rMode.C_CUT_COMMENT);
			if (su == null)
				return false;
			su.deleteALL_if("#", StringUtil.cmpMode.StartsWith);

			// 登録する
			string tmp;
			lock (skipWordLocker) {
				skipWord = new Hashtable(50);
				while (true) {
					KjString kjs = su.getTop_asKjString(true, false);
					if (kjs == null)
						break;
					StringUtil su2 = kjs.splitBy_chars(true, false, new char[] {','});
					if (su2 == null)
						continue;
					while (true) {
						tmp = su2.getTop(true);
						// A line's tokens are read until isNOZLS accepts one, which ends that
						// line.
						if (KjString.isNOZLS(tmp)) {
							break;
						}
						try {
							skipWord.Add(tmp, null);
						} catch {
						}
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Adds two packed counts half by half, e.g. 0x00010002 plus Ng (0x1) gives 0x00010003, and
		/// a zero s2 returns s1 unchanged. The lower half is masked, so an ng total past 0xffff
		/// wraps without carrying into the ok half, and the shifted upper half drops anything
		/// beyond 32 bits.
		/// </summary>
		private uint addOkNgValue(uint s1, uint s2) {
			if (s2 == 0)
				return s1;

			uint hi1 = s1;
			hi1 >>= 16;
			uint lo1 = s1 & 0xffff;
			uint hi2 = s2;
			hi2 >>= 16;
			uint lo2 = s2 & 0xffff;

			uint hi = hi1 + hi2;
			hi <<= 16;
			uint lo = lo1 + lo2;
			lo &= 0xffff;
			return (hi | lo);
		}

		// 単語中の文字種が変換される「切れ目」で単語を分割する。
		public StringUtil splitByWord(string str) {
			// Returns runs of characters, each tagged with the EncDec.typeOfChar2 code of its
			// characters; an input that isNOZLS accepts gives the empty list.
			StringUtil su = new StringUtil((StringUtil)null);

			if (KjString.isNOZLS(str))
				return su;

			char[] cs = str.ToCharArray();
			// mode1 is the type of the run being built, seeded from the first character so that
			// character starts the first run.
			int mode1 = EncDec.typeOfChar2(cs[0]);
			StringBuilder sb = new StringBuilder(256);

			int i;
			for (i = 0; i < cs.Length; i++) {
				int mode2 = EncDec.typeOfChar2(cs[i]);
				// Types below zero and type 4 act as separators: they end the current run and are
				// never stored.
				if (mode2 < 0 || mode2 == 4) {
					if (sb.Length > 0) {
						su.putNS(mode1, sb.ToString());
						sb = new StringBuilder(256);
					}
					mode1 = mode2;					// 区切り文字 -> 強制に文字種の切換
					continue;
				}

				// Type 5 continues a run of type 6 or 7 and takes that type; anywhere else it
				// forms its own run.
				if (mode2 == 5) {
					if (mode1 == 6)
						mode2 = 6;
					if (mode1 == 7)
						mode2 = 7;
				}

				if (mode1 == mode2) {
					// 同類の文字が連続すれば単にaddする
					sb.Append(cs[i]);
				}else{
					// 文字の変更点
					su.putNS(mode1, sb.ToString());
					sb = new StringBuilder(256);
					sb.Append(cs[i]);
					mode1 = mode2;
				}
			}
			string tmp = sb.ToString();
			// The final run is stored only when it is not type 3, while earlier type 3 runs are
			// kept.
			if (!KjString.isNOZLS(tmp) && mode1 != 3)
				su.putNS(mode1, tmp);

			return su;
		}

		// 連続する同じ文字を除去する
		// 記号のみの列 and 数字のみの列は消す
		public StringUtil splitByWord_2ndStage(StringUtil su2) {
			// Walks the tokens in order, keeping the previous token's raw text (str1) and type
			// (mode1) in view, and returns the tokens to count together with joined and sliced
			// forms.
			StringUtil su3 = new StringUtil((StringUtil)null);
			int mode1 = -1;
			// The placeholder text with type -1 gives the first token no usable predecessor; a
			// token dropped by continue still becomes the predecessor of the next one.
			string str1 = "xxxxxxxxxxxxx";
			int mode2 = -1;
			string org = "xxxxxxxxxxxxx";
			string str;
			while (su2 != null) {
				mode1 = mode2;
				str1 = org;
				org = null;
				// mode2 is the type tag stored by splitByWord.
				mode2 = su2.getTop(ref org, true);
				if (mode2 == su2.NullIndex || org == null)
					break;
				str = org;

				// Strings of four or more characters lose consecutive repeats, so aaaabb becomes
				// ab, while the three-character aab stays as it is.
				if (str.Length >= 4) {
					char ch = str[0];
					StringBuilder sb = new StringBuilder(128);
					sb.Append(str[0]);
					for (int i = 1; i < str.Length; i++) {
						if (str[i] != ch) {
							sb.Append(str[i]);
							ch = str[i];
						}
					}
					str = sb.ToString();
				}

				// 長すぎる単語は対象外
				if (str.Length > 16)
					continue;

				if (str.Length < 1)
					continue;

				// 先頭・末尾の記号や数字を切り、記号と数字だけの列は破棄する
				if (mode2 == 0) {
					// Type 0 tokens lose leading ~ $ \ @ ? # ! and digits and trailing ! ? and
					// digits, and what remains must be longer than two characters and not made
					// only of digits and slashes; 123abc!! becomes abc and is kept.
					str = str.TrimStart(new char[]{'~', '$', '\\', '@', '?', '#', '!', '1', '2', '3', '4', '5', '6', '7', '8', '9', '0'});
					str = str.TrimEnd(new char[]{'!', '?', '1', '2', '3', '4', '5', '6', '7', '8', '9', '0'});
					if (str.Length <= 2 || System.Text.RegularExpressions.Regex.IsMatch(str, "^[0-9/]*$"))
						continue;
				}

				// A type 6 or 7 token that follows a type 1 token of at most 2 characters, or a
				// one-character type 0 token, also yields a type 1 token made of that previous
				// text plus at most its own first 4 characters.
				if (mode2 == 6 || mode2 == 7) {
					if (mode1 == 1 && str1.Length <= 2) {
						string str1_ = str;
						if (str.Length > 4)
							str1_ = str.Substring(0,4);
						su3.putNS(1, str1 + str1_);
					}
					if (mode1 == 0 && str1.Length == 1) {
						string str1_ = str;
						if (str.Length > 4)
							str1_ = str.Substring(0,4);
						su3.putNS(1, str1 + str1_);
					}
				}

				// A type 1 token of at most 2 characters is joined to a previous type 6 token of 2
				// to 4 characters, type 7 of 2 to 6, or type 0 of at most 2, and stored as type 1.
				// These joins use the previous token's text before repeat collapsing and trimming.
				if (mode2 == 1 && str.Length <= 2) {
					if (mode1 == 6 && str1.Length >= 2 && str1.Length <= 4)
						su3.putNS(1, str1 + str);
					if (mode1 == 7 && str1.Length >= 2 && str1.Length <= 6)
						su3.putNS(1, str1 + str);
					if (mode1 == 0 && str1.Length <= 2)
						su3.putNS(1, str1 + str);
				}

				// The token itself is dropped when it has one character, or when it is type 6 with
				// a length outside 3 to 5; joined tokens stored above are kept either way.
				if (str.Length <= 1 || (mode2 == 6 && (str.Length <= 2 || str.Length >= 6)))
					continue;

				su3.putNS(mode2, str);

				// Type 1 tokens of length 4 also add their three overlapping pairs, and longer
				// ones their overlapping triples, so ABCDE adds ABC, BCD and CDE; since length is
				// at most 16 here, that is at most 14 triples.
				if (str.Length >= 4 && mode2 == 1) {
					if (str.Length == 4) {
						int j = str.Length - 1;
						for (int i = 0; i < j; i++) {
							string str2 = str.Substring(i, 2);
							su3.putNS(mode2, str2);
						}
					}
					if (str.Length >= 5) {
						int j = str.Length - 2;
						for (int i = 0; i < j; i++) {
							string str2 = str.Substring(i, 3);
							su3.putNS(mode2, str2);
						}
					}
				}
			}

			return su3;
		}

		// 辞書ファイルを読み込む
		public static Hashtable wordDB(string fname, out int nBad, out int nGood) {
			// Reads the format writeDB writes. The -Count line sets nBad and nGood, and both stay
			// 0 without it. Every other line holding a colon is split into key and hexadecimal
			// packed count, and lines whose value does not parse or whose key repeats are skipped
			// by the empty catch.
			Hashtable h = new Hashtable(256 * 1);
			KjLog kl = new KjLog(fname, false);
			kl.readText_open("UTF-8");
			string tmp;
			nBad = 0;
			nGood = 0;
			while (true) {
				tmp = kl.ReadLine();
				if (tmp == null)
					break;
				///
				KjString kjs = new KjString(tmp);
				if (kjs.StartsWith("-Count:")) {
					SSSutil sss = kjs.get_elementValue(false, false);
					nBad = sss.getV1int_nM("nBad", 0);
					nGood = sss.getV1int_nM("nGood", 0);
				}else if (kjs.Divide(":")) {
					try {
						tmp = kjs.DivLatter;
						uint i = Convert.ToUInt32(tmp, 16);
						h.Add(kjs.DivFormer, i);
					} catch {}
				}
			}
			kl.Close();
			return h;
		}

		// Form1.wordDBに対して、feedBackする(wordDB_Add, wordDB_Replaceを使う)
		public int feedBack(Hashtable wordDB) {
			// 辞書登録する...
			int okReg = 0;
			// okReg counts new entries and okRepl updated ones, and their sum is returned.
			int okRepl = 0;
			string method = "[feedBack]";
			log(method + KjString.str_Enter);

			// A message that produced no words returns 0 and changes nothing.
			if (words.Count < 1) {
				eLog(method + " Not registed in words!", null);
				return 0;
			}

			uint okng;
			uint now;
			uint newV;
			// Each word's count from this message is added to the dictionary through Form1; the
			// wordDB argument is only read to find the current value.
			foreach (string key in words.Keys) {
				okng = 0;
				try {
					okng = (uint)(words[key]);
				} catch { }
				if (okng != 0) {
					now = 0;
					try {
						// A key missing from wordDB makes this unboxing of null throw, which is
						// logged and leaves now at 0, so the word takes the add path.
						now = (uint)(wordDB[key]);
					} catch (Exception ex) {
						eLog(method + " ? wordDB[" + key + "]", ex);
					}
					if (now == 0) {
						// 新規登録
						if (_form1.wordDB_Add(key, okng)) {
							okReg ++;
						}
					}else{
						// 更新登録
						newV = addOkNgValue(now, okng);
						// Example: stored 0x00020005 plus this message's 0x00000001 gives
						// 0x00020006 (ok 2, ng 6).
						if (_form1.wordDB_Replace(key, newV)) {
							okRepl ++;
						}
					}
				}else {
					eLog(method + " okngVal is ZERO, key=" + key, null);
				}
			}
			log(method + " newReg=" + okReg + " apdReg=" + okRepl);
			return (okReg + okRepl);
		}

		public static string writeDB(Hashtable wordDB, int nBad, int nGood, string fname) {
			// Returns an NG text without opening the file when the table is null or empty.
			// Otherwise it writes the header, a blank line and one key:hex line per nonzero entry,
			// using 8 lowercase hex digits (ok 3, ng 5 gives 00030005), and reports how many lines
			// were written.
			int okAll = 0;

			// check
			if (wordDB == null)
				return "NG: wordDB is NULL";
			if (wordDB.Count < 1)
				return "NG: wordDB is void";

			///
			KjLog kl = new KjLog(fname, true);
			kl.writeText_open("UTF-8", true, "\r\n", false);
			kl.writeText_one("-Count: nBad=" + nBad + " nGood=" + nGood);
			kl.writeText_one("");
			foreach (string key in wordDB.Keys) {
				uint orig = 0;
				try {
					orig = (uint)wordDB[key];
				} catch { }
				if (orig != 0) {
					kl.writeText_one(key + ":" + orig.ToString("x8"));
					okAll ++;
				}
			}

			kl.Close();
			return ("OK: Saved " + okAll + " lines.");
		}

		public static Hashtable reduceBayesianDictionary(Hashtable wordDB, int level) {
			// Returns null for a null table or one with fewer than 5000 entries, and otherwise a
			// new table keeping the entries whose ok and ng counts differ by more than level. For
			// example, level 3 keeps ok 10, ng 2 and drops ok 4, ng 2. The comparison runs in
			// long, so a negative level keeps every nonzero entry.
			if (wordDB == null) {
				return null;
			}

			if (wordDB.Count < 5000) {
				return null;
			}

			// Initial capacity is one sixteenth of the input plus one; the table grows as needed.
			Hashtable reduced = new Hashtable((wordDB.Count >> 4) + 1);

			// check
			uint okng;
			uint ok, ng, diff;
			foreach (string key in wordDB.Keys) {
				okng = 0;
				try {
					okng = (uint)wordDB[key];
				} catch {}
				if (okng != 0) {
					ok = (okng >> 16);
					ng = (okng & 0xffff);
					diff = 0;
					if (ok > ng)
						diff = ok - ng;
					else
						diff = ng - ok;

					// ok/ngの差がlevelを超えるものだけ残しておく
					if (diff > level) {
						try {
							reduced.Add(key, okng);
						} catch { }
					}
					continue;
				}
			}
			return reduced;
		}


		/// <summary>
		/// ベイジアン判定値を計算する
		/// 値は 0 ... 正常なメール、 1 ... SPAM
		/// </summary>
		/// <param name="f1">RenvoTix::Form1</param>
		/// <returns></returns>
		public double culculate(Form1 f1, out StringUtil inf) {
			// Returns 0.0 when an exception escapes, with its text as the only line of inf.
			double ret = 0.0;
			inf = null;

			// f1.Locker is held for the whole calculation.
			try {
				// locking wordDB
				lock (f1.Locker) {
					ret = culculate(f1.wordDB, f1.wordDB_nBad, f1.wordDB_nGood, out inf);
				}
			} catch (Exception ex) {
				inf = new StringUtil((StringUtil)null);
				inf.add(ex.ToString());
				eLog("[culculate]", ex);
			}
			return ret;
		}

		public double culculate(Hashtable wordDB, int nBad, int nGood, out StringUtil inf) {
			// Returns the combined value between 0 and 1, or -1.0 when no non-spam mail is
			// registered, when this message has no words, or when an exception is caught; inf
			// receives one line per word considered.
			double spamPoint = 0.0;
			inf = new StringUtil((StringUtil)null);

			try {
				// SPAM以外のメールが登録されていなければ計算はできない
				if (nGood < 1) {
					inf.add(" SPAM「以外」として登録されているメールがありません");
					return -1.0;
				}

				Hashtable flo = generate_flo(wordDB, nBad, nGood);
				if (flo == null) {
					inf.add(" generate_flo() returned null");
					return -1.0;
				}

				// 評価部分
				const int STEP_N = 15;

				// gene1 and gene2 hold p and 1-p for each chosen word, and gene3 the distance from
				// 0.5 of each pick; 20 slots cover both the 15 picks and the at most 20 items of
				// the tie pass.
				double[] gene1 = new double[20];
				double[] gene2 = new double[20];
				double[] gene3 = new double[20];
				int cnt_all = 0;

				// Takes up to 15 words, each time the one farthest from 0.5, and removes it so the
				// next pass finds the next one; the loop ends early when no word lies away from
				// 0.5.
				for(int i=0; i < STEP_N; i++) {
					string fMaxKey = getMax(ref flo, out gene3[i]);
					if (fMaxKey == null) {
						break;
					}

					try {
						// spamPoint is the word's probability, while gene3[i] is its distance from
						// 0.5.
						spamPoint = (double)flo[fMaxKey];
					} catch {}

					string tmp = "[" + i + "]  Key=" + fMaxKey + "  fMax=" + spamPoint.ToString("#.000");
					// ok,ngのmatch数の表示
					int[] okng = get_OkNgCount(wordDB, fMaxKey);
					tmp = tmp + "    参考数: Total=" + (okng[0] + okng[1]) + " (Ok=" + okng[0] + ", Ng=" + okng[1] + ")";
					inf.add(tmp);

					if (_form1.DebugNow)
						log("[culculate]" + tmp);

					if (spamPoint > 0.0) {
						// ここは 0 0 はあり得ない！
						gene1[cnt_all] = spamPoint;
						gene2[cnt_all] = 1.0 - spamPoint;
						cnt_all ++;
					}

					try {
						flo.Remove(fMaxKey);
					} catch {}
				}

				// 上位の偏り値が全て同じ時は、登録数の差で選び直す
				if (cnt_all == STEP_N && gene3[0] == gene3[STEP_N-1]) {
					// 内部メモリを再初期化する
					inf = new StringUtil((StringUtil)null);
					// When all 15 picks lie equally far from 0.5, inf and the product are rebuilt
					// from a fresh flo, using only the words selectItems_byDiff returns for
					// exactly that distance.
					cnt_all = 0;

					flo = generate_flo(wordDB, nBad, nGood);
					if (flo == null) {
						inf.add(" generate_flo() returned null");
						return -1.0;
					}
					StringUtil su = selectItems_byDiff(wordDB, flo, gene3[0]);

					string str = null;
					int cnt = 1;
					while(true) {
						str = su.getTop(true);
						if (str == null)
							break;

						spamPoint = -1.0;
						try {
							// A key missing from flo leaves -1.0, which the positive test below
							// keeps out of the product.
							spamPoint = (double)flo[str];
						} catch {}

						string fMaxKey = str;

						string tmp = "[" + cnt + "]  Key=" + fMaxKey + "  fMax=" + spamPoint.ToString("#.000");
						// ok,ngのmatch数の表示
						int[] okng = get_OkNgCount(wordDB, fMaxKey);
						tmp = tmp + "    参考数: Total=" + (okng[0] + okng[1]) + " (Ok=" + okng[0] + ", Ng=" + okng[1] + ")";
						inf.put(tmp);
						cnt ++;

						log("[culculate][2ndStage]" + tmp);

						if (spamPoint > 0.0) {
							// ここは 0 0 はあり得ない！
							gene1[cnt_all] = spamPoint;
							gene2[cnt_all] = 1.0 - spamPoint;
							cnt_all ++;
						}
					}
				}

				double uhn1, uhn2;
				uhn1 = 1.0;
				uhn2 = 1.0;
				for (int i = 0; i < cnt_all; i++) {
					uhn1 *= gene1[i];
					uhn2 *= gene2[i];
				}
				// The result is the product of p divided by the sum of the products of p and of
				// 1-p. Picks 0.99 and 0.4 give 0.396 / (0.396 + 0.006), about 0.985, and with no
				// picks both products are 1, so the result is 0.5.
				double dentei = uhn1 / (uhn1 + uhn2);
				log("[culculate] SPAM判定値=" + dentei.ToString("#.000"));

				return dentei;
			} catch(Exception ex) {
				inf.add(ex.ToString());
				return -1.0;
			}
		}

		int[] get_OkNgCount(Hashtable wordDB, string key) {
			// Splits the packed count into ok and ng; a key missing from wordDB throws on the
			// unboxing and yields 0 and 0.
			int[] r = new int[2];	// 0 ... ok, 1 ... ng
			try {
				uint orig = (uint)wordDB[key];
				uint okng_ok, okng_ng;
				okng_ok = orig;
				okng_ok >>= 16;
				okng_ng = orig;
				okng_ng &= 0xffff;

				r[0] = (int)okng_ok;
				r[1] = (int)okng_ng;
				return r;
			}catch{}
			return r;
		}

		// 単語ごとのSPAM確率を求める
		// wordDB ... wordDB
		// words ...  mailBody内分割地単語
		Hashtable generate_flo(Hashtable wordDB, int nBad, int nGood) {
			// Gives each word of this message a spam probability. Words absent from wordDB or
			// stored as 0 get 0.4, and words whose ng + 2*ok is below 5 are left out of the
			// result. Returns null when the message has no words.
			string method = "[generate_flo]";
			int n = -1;
			try {
				n = words.Count;
			}catch{}
			if (n < 1) {
				eLog(method + " ? words.Count", null);
				return null;
			}

			Hashtable ret = new Hashtable(n);

			foreach (string key in words.Keys) {
				uint orig = 0;
				try {
					orig = (uint)wordDB[key];
				} catch { }

				double fktr = -1.0;

				if (orig == 0) {
					fktr = 0.4;
					try {
						ret.Add(key, fktr);
					} catch { }
					continue;
				}

				uint ok = (orig >> 16);
				uint ng = orig & 0xffff;

				if (ng + 2 * ok < 5)
					continue;

				// Example: ok 1, ng 4, nBad 10, nGood 20 give v1 0.4, v2 0.1 and f2 0.8. Ok hits
				// count double both here and in the threshold above, and the result is clamped to
				// 0.01 through 0.99.
				double v1 = (nBad > 0) ? ng / (double)nBad : 0.0;
				double v2 = 2 * ok / (double)nGood;	// より強い値を出力するため
				double f2 = v1 / (v2 + v1);
				if (f2 > 0.99)
					f2 = 0.99;
				if (f2 < 0.01)
					f2 = 0.01;

				// Runs at most once and serves as a block that break can leave; it acts only when
				// some word repeated in this message and skips values from 0.3 up to 0.5.
				while (_dupli) {
					if (f2 < 0.5 && f2 >= 0.3)
						break;

					uint w = 0;
					try {
						w = (uint)words[key];
					} catch { }
					// w is this message's own count, so a single Ok or Ng occurrence gets no
					// boost.
					if (w == 0 || w == 0x00010000 || w == 0x00000001)
						break;

					// The boost is 0.02 per occurrence in this message and pushes f2 away from
					// 0.5. A word counted three times under Ng gives 0.06, turning 0.8 into 0.86
					// and 0.2 into 0.14, limited to 0.999 and 0.001.
					uint wval = (w >> 16) + (w & 0xffff);
					double y = ((double)wval) * 0.02;
					log(method + " 重加算値=" + y.ToString("#.000") + " key=\"" + key + "\"");

					if (f2 >= 0.5) {
						f2 += y;
						if (f2 > 0.999)
							f2 = 0.999;
						break;
					}
					f2 -= y;
					if (f2 < 0.001)
						f2 = 0.001;
					break;
				}

				log(method + " key=" + key + "(" + ok + ";" + ng + ") f1=" + ng + "/" + nBad + "=" + v1.ToString("#.000")
					+ " f2=2*" + ok + "/" + nGood + "=" + v2.ToString("#.000") + " f3=" + f2.ToString("#.000"));

				try {
					ret.Add(key, f2);
				} catch {}
			}

			return ret;
		}


		string getMax(ref Hashtable flo, out double fMax) {
			// Returns the key whose probability lies farthest from 0.5, with that distance in
			// fMax. The comparison is strict, so a tie keeps the key met first in the table's
			// enumeration, and an empty table or one holding only 0.5 returns null with fMax 0.
			string keyMax = null;
			fMax = 0.0;
			foreach (string key in flo.Keys) {
				double f = (double)flo[key];
				double d = f - 0.5;
				if (d < 0.0)
					d = -d;
				if (d > fMax) {
					fMax = d;
					keyMax = key;
				}
			}
			return keyMax;
		}

		StringUtil selectItems_byDiff(Hashtable wordDB, Hashtable flo, double sel) {
			// Collects the flo keys whose distance from 0.5 equals sel exactly and tags each with
			// the absolute difference of its ok and ng counts in wordDB, 0 for unknown words. It
			// then moves at most 20 of them into the result via getIndex_MinMax, stopping when
			// that reports -1.
			double f;
			StringUtil su = new StringUtil((StringUtil)null);
			foreach (string key in flo.Keys) {
				try {
					f = (double)flo[key];
				} catch { continue; }

				double diff = f - 0.5;
				if (diff < 0.0)
					diff = -diff;
				if (diff != sel)
					continue;

				uint orig = 0;
				try {
					orig = (uint)wordDB[key];
				} catch { }

				uint ok, ng;
				int ndiff;
				ok = (orig >> 16);
				ng = orig & 0xffff;
				// The uint subtraction wraps when ng exceeds ok, and the int cast turns it into
				// the negative difference, which is then negated: ok 2, ng 7 gives -5, then 5.
				ndiff = (int)(ok - ng);

				// int diff ... 「登録比」
				// 値の大きい物を抜き出す
				if (ndiff < 0)
					ndiff = -ndiff;
				su.putNS(ndiff, key);
			}

			// 値の大きい順に取り出す
			StringUtil su2 = new StringUtil((StringUtil)null);
			for (int i = 0; i < 20; i ++) {
				int pos = -1;
				int val = -1;
				su.getIndex_MinMax(ref pos, ref val);
				if (val == -1)
					break;

				su2.putNS(val, su[val]);
				su.delete(val);
			}

			return su2;
		}

		/// URLらしき箇所を抜いてくる
		StringUtil getUrls(string str) {
			string tmp;
			StringUtil ret = new StringUtil((StringUtil)null);
			KjString s = new KjString(str);

			int t = 0;
			while (true) {
				int pos_ = s.indexOf_igC(t, "http://");
				if (pos_ < 0)
					break;
				pos_ += "http://".Length;
				t = pos_;

				// http:// のあと、ホスト名部分を抜いてくる
				string tmp2 = s.substringUntil(pos_, @"/? ""	"+"\r\n");
				// The body runs once, and break leaves it from each case.
				while (tmp2 != null) {
					// "."で分割する
					KjString x = new KjString(tmp2);
					StringUtil su = x.split(".", 128, true, false);
					// A host without a dot gives no entry.
					if (su == null || su.Length < 2) {
						break;
					}

					// 二要素の場合は、そのままドメインとする
					if (su.Length == 2) {
						ret.add(su[0] + "." + su[1]);
						break;
					}

					int iii = 1;
					if (Tld.is2ndLevelDomain(su[su.Length -1], su[su.Length -2]))
						iii ++;

					int iii_ = iii + 1;
					while (su.Length > iii_) {
						su.getTop(true);
					}

					tmp = su.get_connectedValue(".", false);
					ret.add(tmp);
					break;
				}
			}
			return ret;
		}

		void wordSplit_RegistUrl(StringUtil urls, culcMode okNg) {
			// Counts each domain in words the same way the constructor counts tokens. Ng is raised
			// to Ng2, so a spam domain adds 2 to the ng half per occurrence and a single one is
			// already past the one-occurrence values generate_flo leaves unboosted, while Ok stays
			// at one.
			string method = "[wordSplit_RegistUrl]";

			if (okNg == culcMode.Ng)
				okNg = culcMode.Ng2;

			while (true) {
				string tmp = urls.getTop(true);
				if (tmp == null)
					return;

				if (_form1.DebugNow)
					log(method + " URL=" + tmp);

				uint newV, ov;
				object v = words[tmp];
				if (v != null) {
					ov = (uint)v;
					newV = addOkNgValue(ov, (uint)okNg);
					try {
						words[tmp] = newV;
					} catch (Exception ex) {
						eLog(method + " words[" + tmp + "] NG", ex);
					}
					_dupli = true;
				}else{
					try {
						words.Add(tmp, okNg);

					} catch (Exception ex) {
						eLog(method + " words.Add() NG, tmp=" + tmp, ex);
					}
				}
			}
		}
	}
}
