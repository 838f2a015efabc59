using System;
using System.Collections;
using System.Text;
using System.Text.RegularExpressions;
using TorveNix;
namespace BelvaVel
{
	public class Svc_wordSplit
	{
		/// <summary>
		/// ok/ngの値のマスク値
		/// </summary>
		public enum culcMode:uint
		{
			/// <summary>
			/// Each value packs two 16-bit counts: the upper half counts ok marks and the lower
			/// half counts ng marks. Ok adds one ok, Ng adds one ng, and Ok2 and Ng2 each add two.
			/// None has the same value as Ok.
			/// </summary>
			None=0x00010000,
			Ok=0x00010000,
			Ng=0x00000001,
			Ok2=0x00020000,
			Ng2=0x00000002
		};
		/// <summary> 
		/// 処理済みの内容を保存するハッシュテーブル
		/// </summary>
		private Hashtable words;
		/// <summary>
		/// Keys are the extracted words and URL hosts, and values are packed counts as described on
		/// culcMode. A value stays the passed culcMode until a second hit replaces it with the sum
		/// as a uint.
		/// </summary>
		public Hashtable Words{get{return words;}}
		/// <summary>
		/// 結果重複フラグ
		/// </summary>
		bool _dupli;
		/// <summary>
		/// Set when any word, URL hosts included, is met a second time during construction.
		/// </summary>
		public bool Dupli{get{return _dupli;}}
		/// <summary>
		/// ログオブジェクト
		/// </summary>
		TorveNix.DbgLog _log;
		private void log(string str)
		{
			if(_log==null)return;
			_log.wLog("[wdSplit]"+str);
		}
		private void eLog(string str)
		{
			if(_log==null)return;
			_log.wLog("[!][wdSplit]"+str);
		}
		/// <summary>
		/// スキップ対象確認を行うのに利用する
		/// </summary>
		static Hashtable skipWord=null;
		/// <summary>
		/// Guards skipWord, which is static and so is shared by every instance and by
		/// loadSkipWords.
		/// </summary>
		static object skipWordLocker=new object();
		/// <summary>
		/// All splitting happens here, so Words and Dupli are complete when the constructor
		/// returns. okNg is the weight added for every word of this text.
		/// </summary>
		public Svc_wordSplit(TorveNix.DbgLog log,string str,culcMode okNg)
		{
			_log=log;
			words=new Hashtable(256,1.0f);
			string tmp="";
			int typ=-1;
			//前段階：HTML用変換，URL文字列の登録
			StringUtil urls=getUrls(str);
			// URL hosts are taken from the original str before conversion, because the later steps
			// delete '-' and split on '/', ':' and '.', which a host name contains.
			KjString buf=new KjString(str);
			//全角記号類を半角に修正
			buf.swap_str('！',"!",true);	//感嘆符
			buf.swap_str('？',"?",true);	//疑問符
			buf.swap_str('＆',"&",true);	//アンパサンド(and記号)
			buf.swap_str('＄',"$",true);	//ダラー記号
			buf.swap_str('：',":",true);	//コロン
			buf.swap_str('；',";",true);	//セミコロン
			buf.swap_str('￥',"\\",true);	//円記号
			buf.swap_str('％',"%",true);	//パーセント(分収記号)
			buf.swap_str('＠',"@",true);		//@

			//全角数字を半角へ変換
			buf.swap_str('０',"0",true);
			buf.swap_str('１',"1",true);
			buf.swap_str('２',"2",true);
			buf.swap_str('３',"3",true);
			buf.swap_str('４',"4",true);
			buf.swap_str('５',"5",true);
			buf.swap_str('６',"6",true);
			buf.swap_str('７',"7",true);
			buf.swap_str('８',"8",true);
			buf.swap_str('９',"9",true);
			//丸囲み数字も変換
			buf.swap_str('①',"1",true);
			buf.swap_str('②',"2",true);
			buf.swap_str('③',"3",true);
			buf.swap_str('④',"4",true);
			buf.swap_str('⑧',"8",true);
			//全角英文字を半角へ変換
			buf.swap_str('Ａ',"A",true);
			buf.swap_str('Ｂ',"B",true);
			buf.swap_str('Ｃ',"C",true);
			buf.swap_str('Ｄ',"D",true);
			buf.swap_str('Ｅ',"E",true);
			buf.swap_str('Ｆ',"F",true);
			buf.swap_str('Ｇ',"G",true);
			buf.swap_str('Ｈ',"H",true);
			buf.swap_str('Ｉ',"I",true);
			buf.swap_str('Ｊ',"J",true);
			buf.swap_str('Ｋ',"K",true);
			buf.swap_str('Ｌ',"L",true);
			buf.swap_str('Ｍ',"M",true);
			buf.swap_str('Ｎ',"N",true);
			buf.swap_str('Ｏ',"O",true);
			buf.swap_str('Ｐ',"P",true);
			buf.swap_str('Ｑ',"Q",true);
			buf.swap_str('Ｒ',"R",true);
			buf.swap_str('Ｓ',"S",true);
			buf.swap_str('Ｔ',"T",true);
			buf.swap_str('Ｕ',"U",true);
			buf.swap_str('Ｖ',"V",true);
			buf.swap_str('Ｗ',"W",true);
			buf.swap_str('Ｘ',"X",true);
			buf.swap_str('Ｙ',"Y",true);
			buf.swap_str('Ｚ',"Z",true);
			//小文字の全角英文字を大文字の半角へ変換
			buf.swap_str('ａ',"A",true);
			// Full-width lower-case letters become half-width upper case, so "ａｂｃ" and "ＡＢＣ" both
			// yield "ABC".
			buf.swap_str('ｂ',"B",true);
			buf.swap_str('ｃ',"C",true);
			buf.swap_str('ｄ',"D",true);
			buf.swap_str('ｅ',"E",true);
			buf.swap_str('ｆ',"F",true);
			buf.swap_str('ｇ',"G",true);
			buf.swap_str('ｈ',"H",true);
			buf.swap_str('ｉ',"I",true);
			buf.swap_str('ｊ',"J",true);
			buf.swap_str('ｋ',"K",true);
			buf.swap_str('ｌ',"L",true);
			buf.swap_str('ｍ',"M",true);
			buf.swap_str('ｎ',"N",true);
			buf.swap_str('ｏ',"O",true);
			buf.swap_str('ｐ',"P",true);
			buf.swap_str('ｑ',"Q",true);
			buf.swap_str('ｒ',"R",true);
			buf.swap_str('ｓ',"S",true);
			buf.swap_str('ｔ',"T",true);
			buf.swap_str('ｕ',"U",true);
			buf.swap_str('ｖ',"V",true);
			buf.swap_str('ｗ',"W",true);
			buf.swap_str('ｘ',"X",true);
			buf.swap_str('ｙ',"Y",true);
			buf.swap_str('ｚ',"Z",true);
			//罫線を表す記号を消去する
			buf.swap_str('┃',"",true); // (# 2503)罫線素片
			// The symbols from here on are deleted rather than replaced by a space, so "A★B"
			// becomes the single piece "AB".
			buf.swap_str('━',"",true); // (# 2501)〃
			buf.swap_str('┏',"",true); // (# 250F)〃
			buf.swap_str('┳',"",true); // (# 2533)〃
			buf.swap_str('┓',"",true); // (# 2513)〃
			buf.swap_str('┣',"",true); // (# 2523)〃
			buf.swap_str('┫',"",true); // (# 252B)〃
			buf.swap_str('┗',"",true); // (# 2517)〃
			buf.swap_str('┻',"",true); // (# 253B)〃
			buf.swap_str('┛',"",true); // (# 251B)〃
			buf.swap_str('￢',"",true); // (# FFE2)〃
			buf.swap_str('┌',"",true); // (# 250c)〃
			buf.swap_str('┬',"",true); // (# 252c)〃
			buf.swap_str('┐',"",true); // (# 2510)〃
			buf.swap_str('├',"",true); // (# 251c)〃
			buf.swap_str('┼',"",true); // (# 253c)〃
			buf.swap_str('┤',"",true); // (# 2524)〃
			buf.swap_str('└',"",true); // (# 2514)〃
			buf.swap_str('┴',"",true); // (# 2534)〃
			buf.swap_str('┘',"",true); // (# 2518)〃
			buf.swap_str('―',"",true); // (# 2014)ダッシュ
			buf.swap_str('─',"",true); // (# 2500)罫線素片
			buf.swap_str('┝',"",true); // (# 251D)〃
			buf.swap_str('＿',"",true); // (# FF3F)全角アンダーバー
			buf.swap_str('￣',"",true); // (# FFE3)-オーバーライン
			buf.swap_str('￣',"",true);
			buf.swap_str('｜',"",true); // (# FF5C)縦線
			buf.swap_str('│',"",true); // (# 2502)罫線素片
			buf.swap_str('∥',"",true); // (# 2225)縦線
			buf.swap_str('■',"",true); // (# 25A0)■
			buf.swap_str('□',"",true); // (# 25A1)□
			buf.swap_str('●',"",true); // (# 25CF)●
			buf.swap_str('○',"",true); // (# 25CB)○
			buf.swap_str('◎',"",true); // (# 25CE)◎
			buf.swap_str('▲',"",true); // (# 25B2)▲
			buf.swap_str('△',"",true); // (# 25B3)△
			buf.swap_str('▼',"",true); // (# 25BC)▼
			buf.swap_str('▽',"",true); // (# 25BD)▽
			buf.swap_str('◆',"",true); // (# 25C6)◆
			buf.swap_str('◇',"",true); // (# 25C7)◇
			buf.swap_str('-',"",true); // (# 002D) 半角ハイフン
			buf.swap_str('－',"",true); // (# FF0D) -全角マイナス記号
			buf.swap_str('+',"",true); // (# 002B) +半角プラス記号
			buf.swap_str('＋',"",true); // (# FF0B) +全角プラス記号
			buf.swap_str('*',"",true); // (# 002A) *半角アスタリスク
			buf.swap_str('＊',"",true); // (# FF0A) *全角アスタリスク
			buf.swap_str('※',"",true); // (# 203B) ※
			buf.swap_str('☆',"",true); // (# 2606)☆
			buf.swap_str('★',"",true); // (# 2605) ★
			buf.swap_str('∵',"",true);
			buf.swap_str('∴',"",true);
			buf.swap_str('＃',"",true);
			buf.swap_str('∞',"",true);
			buf.swap_str('♪',"",true);
			buf.swap_str('↓',"",true);
			buf.swap_str('↑',"",true);
			buf.swap_str('→',"",true);
			buf.swap_str('←',"",true);
			buf.swap_str('⇒',"",true);
			buf.swap_str('〓',"",true);
			buf.swap_str('〆',"",true);
			buf.swap_str('÷',"",true); // (# 00F7) /
			buf.swap_str('×',"",true); // (# 00D7) /
			buf.swap_str('＼',"",true); // (# FF3C) バックスラッシュ
			buf.swap_str('／',"",true); // (# FF0F) /
			buf.swap_str('⌒',"",true); // (# 2312)
			buf.swap_str('∧',"",true); // (# 2227)
			buf.swap_str('°',"",true); // (# 00B0) −゜
			buf.swap_str('゛',"",true); // (# 309B) −゜
			buf.swap_str('¨',"",true); // (# 00A8) −゛
			buf.swap_str('^',"",true); // (# 005E) 半角ハット
			buf.swap_str('＾',"",true); // (# FF3E) 全角ハット
			buf.swap_str('_',"",true); // (# 005F) アンダーバー

			//主要な区切り記号での分割を試みる
			if(_log!=null)this.log("[STAGE1] Splitting...");
			// Every character in this array ends one piece and starts the next, covering both
			// half-width and full-width brackets, quotes and punctuation.
			StringUtil ss=buf.splitBy_chars(true,true,
				new char[]{' ','\t','\r','\n','(',')','"','\'',',','.','[',']','{','}','<','>','=','/','&','|',':',';','　','。','．','「','」','『','』','【','】','〔','〕','｢','｣','、','，','､','｡','＜','＞','＝','≒','≧','≦','”','“','～','’','´','≪','≫','〈','〉','《','》','（','）','｛','｝','…','‥','・','･','\uE69C','［','］'});

			//Splitの結果を酌量して得られたt_str領域の内容を调べ、
			//文字種ごとにCutする
			if(_log!=null)this.log("[STAGE1] Splited to "+ss.Length+" items");
			if(_log!=null)this.log("[STAGE2] Splitting...");
			tmp="";int t_ind=-1;
			// Each piece is taken from ss and removed until getTop returns null. splitByWord cuts
			// the piece by character type, and splitByWord_2ndStage reshapes the result.
			while((tmp=ss.getTop(true))!=null)
			{
				StringUtil su2=splitByWord(tmp);
				//さらに細かい分割を試みる
				su2=splitByWord_2ndStage(su2);
				while(su2!=null)
				{
					tmp=null;
					typ=su2.getTop(ref tmp,true);
					// NullIndex or a null string means the list is used up; the type code is not
					// used beyond this point.
					if(typ==su2.NullIndex || tmp==null)break;
					t_ind=typ;
					object findWord=null;
					try{findWord=words[tmp];}catch{}
					// A word found again is not checked against the skip list, but it can only be
					// in words if it passed that check earlier.
					if(findWord!=null)
					{
						//wordsに既にあるワードはok/ng値を加算する
						uint s2,s;
						s=(uint)findWord;
						// Example: a word first stored with Ok (0x00010000) and seen again with Ng
						// (0x00000001) becomes 0x00010001, which is one ok and one ng.
						s2=addOkNgValue(s,(uint)okNg);
						try{words[tmp]=s2;}catch(Exception ex)
						{
							if(_log!=null)eLog(" words["+tmp+"] NG, "+ex.ToString());
						}
						_dupli=true;
					}
					else
					{
						// isSkipword also rejects the empty string, so zero-length pieces never
						// become keys.
						if(isSkipword(tmp)==false)//skipしないワード
						{
							try{words.Add(tmp,okNg);}
							catch(Exception ex)
							{
								eLog(" words.Add() NG, tmp="+tmp+" "+ex.ToString());
							}
						}
					}
				}
			}
			if(_log!=null)this.log("[STAGE2] Splited to "+words.Count+" items");
			//
			//urlsに格納された文字列をwordSplit結果へ登録する
			//
			if(urls.Length>0)wordSplit_RegistUrl(urls,okNg);
		}
		/// <summary>
		/// 検索処理をスキップする単語リストに単語が登録されているかcheckする
		/// </summary>
		/// <param name="str">対象単語</param>
		/// <returns>true確認された</returns>
		static private bool isSkipword(string str)
		{
			try
			{
				if(str.Length<1)return true;
				// If loadSkipWords has never run, skipWord is null and Contains throws, so the
				// catch treats every word as not skipped. The lookup lower-cases str but file
				// entries keep their case, so only lower-case entries can match.
				lock(skipWordLocker){if(skipWord.Contains(str.ToLower()))return true;}
				return false;
			}catch{}
			return false;
		}
		/// <summary>
		/// 検索処理をスキップする単語リストに単語ファイルを登録する
		/// </summary>
		/// <param name="fname">ファイル名</param>
		/// <returns>true成功</returns>
		static public bool loadSkipWords(string fname,StringBuilder log)
		{
			KjLog fl=new KjLog(fname,false);
			StringUtil sb=fl.readFile_flags(KjLog.rMode.forceClear);
			// Returns false only when the file cannot be read; after that point the method always
			// returns true.
			if(sb==null)return false;
			//#始まりの行はメモと判断して削除する
			sb.deleteALL_if("#",StringUtil.cmpMode.cmpStart);
			lock(skipWordLocker)
			{
				// A fresh table replaces the old list whole, under the same lock that lookups use,
				// so no lookup sees a half-filled list.
				skipWord=new Hashtable(50,1.0f);
				string wd;
				while(true)
				{
					KjString ks=sb.getTop_asKjString(true);if(ks!=null)
					{
						// One line may hold several words separated by commas. A word listed twice
						// makes Add throw; the first entry stays, and the error is appended to log
						// when one is given.
						StringUtil ss=ks.splitBy_chars(true,false,new char[]{','});
						while(ss!=null)
						{
							{if((wd=ss.getTop(true))==null)break;}
							//テーブルに登録する
							try{skipWord.Add(wd,null);}catch{if(log!=null)log.Append(" skipWord.Add("+wd+", null) error"+Environment.NewLine);}
						}
					}//ks.なしではない
					else{break;}
				}
				return true;
			}
		}
		/// <summary>
		/// ２つのok/ng判定用の数値を合成し，ok数とng数をそれぞれ加算する
		/// </summary>
		/// <param name="s1">0xok|ng</param>
		/// <param name="s2">0xok|ng</param>
		/// <returns>0xok2|ng</returns>
		uint addOkNgValue(uint s1,uint s2)
		{
			// A zero increment returns s1 unchanged.
			if(s2==0)return s1;//加算値が0なら、新規値を作成する必要がない
			uint Aok,Ang,Bok,Bng,tmp;
			tmp=s1;tmp=tmp>>16;Aok=(tmp&0xFFFF);
			tmp=s2;tmp=tmp>>16;Bok=(tmp&0xFFFF);
			tmp=s1;Ang=(tmp&0xFFFF);
			tmp=s2;Bng=(tmp&0xFFFF);
	
			// Both counts wrap at 65536: the ok sum loses its high bits when shifted, and the ng
			// sum is masked to 16 bits. Example: 0x00020001 plus 0x00010001 gives 0x00030002.
			uint newt=Aok+Bok;
			newt=newt<<16;
			tmp=Ang+Bng;tmp=tmp&0xFFFF;
			return newt|tmp;
		}
		/// <summary>
		/// 文字列から単語を切り出す
		/// </summary>
		/// <param name="str">対象文字列</param>
		/// <returns>単語群</returns>
		public StringUtil splitByWord(string str)
		{
			int i;
			StringUtil su=new StringUtil(null,0);
			// Returns the empty list when KjString.isNOZLS accepts str.
			if(KjString.isNOZLS(str))return su;
			//文字種が変わるごとに、単語を切り出していく
			char[] ca=str.ToCharArray();
			// Seeding the current type from the first character makes the first pass append that
			// character instead of flushing an empty word.
			int nowChrType=EncDec.typeOfChar2(ca[0]);
			StringBuilder sb=new StringBuilder(256);
			int nextType;
			for(i=0;i<ca.Length;i++)
			{
				//次の字の文字種判定
				nextType=EncDec.typeOfChar2(ca[i]);
				// Codes below zero and code 4 are not appended but still become the current type.
				// The next character therefore differs and flushes whatever was buffered under
				// that skipped code.
				if(nextType<0 || nextType==4)//見てられない文字種=改行,TAB
				{
					nowChrType=nextType;
					continue;
				}
				// A code-5 character continues a run of code 6 or 7 instead of starting a new
				// word.
				if(nextType==5)//8bit文字種
				{
					if(nowChrType==6)nextType=6;//フリガナ内アルファベット
					if(nowChrType==7)nextType=7;//全角記号の場合
				}
				if(nowChrType==nextType)//同文字種が続く場合
				{
					sb.Append(ca[i]);
					continue;
				}
				//文字種が変わったので，それまでの文字列から単語を切りだして，
				su.putNS(nowChrType,sb.ToString());
				//次へ
				sb=new StringBuilder(256);
				sb.Append(ca[i]);
				nowChrType=nextType;
			}
			//まだ単語が残っている場合，それも単語リストに追加する
			string tmp=sb.ToString();
			// A trailing run of type 3 is discarded, although type-3 runs earlier in the string
			// were kept by putNS.
			if(!KjString.isNOZLS(tmp) && nowChrType!=3){su.putNS(nowChrType,tmp);}
			//最後に作った結果リストを返す
			return su;
		}
		/// <summary>
		/// 文字列から連続文字を抜き、前後の単語との結合や2-gram/3-gram単語を追加する
		/// 例：いらっしゃいませええええええ!!!
		/// </summary>
		/// <param name="su2">対象単語群</param>
		/// <returns>exerpt後の単語群</returns>
		public StringUtil splitByWord_2ndStage(StringUtil su2)
		{
			int i;
			StringUtil sbu2=new StringUtil(null,0);
			int prevTyp=-1;
			int nowTyp=-1;
			// The placeholder has 13 characters and prevTyp starts at -1, so the first word never
			// meets any of the joining conditions below.
			string prevStr="xxxxxxxxxxxxx";
			string nowStr="xxxxxxxxxxxxx";
			while(su2!=null)
			{
				//１つ進める
				prevTyp=nowTyp;
				// prevStr and prevTyp advance even when the previous word was dropped by a
				// continue. prevStr is the raw word, before collapsing or trimming.
				prevStr=nowStr;
				nowStr=null;
				nowTyp=su2.getTop(ref nowStr,true);
				if(nowTyp==su2.NullIndex || nowStr==null)break;
				string str2=nowStr;

				//連続文字を抜く
				if(str2.Length>=4)//短い文字列は加工しない
				{
					// For words of four or more characters, adjacent repeats shrink to one
					// character. "いらっしゃいませええええええ" becomes "いらっしゃいませえ", while "ええ" stays and "abab"
					// is unchanged.
					char lastChar=str2[0];
					StringBuilder xsb=new StringBuilder(128);
					xsb.Append(str2[0]);
					for(i=1;i<str2.Length;i++)
					{
						if(str2[i]!=lastChar)
						{
							xsb.Append(str2[i]);
							lastChar=str2[i];
						}
					}
					str2=xsb.ToString();
				}
				// The length limit is checked after collapsing, so a long run of one repeated
				// character can still pass.
				if(str2.Length>16)continue;//長すぎる文字列は登録しない
				if(str2.Length<1)continue;//処理で不要になった文字列
				//数字の場合の余計な直前の文字字種結合を処理する
				if(nowTyp==0)
				{
					// Example: "#abc12" loses "#" from the front and "12" from the end, leaving
					// "abc", which is kept. "12/34" shrinks to "/" and is dropped.
					str2=str2.TrimStart(new char[]{'~','$','\\','@','?','#','!','1','2','3','4','5','6','7','8','9','0'});
					str2=str2.TrimEnd(new char[]{'!','?','1','2','3','4','5','6','7','8','9','0'});
					if(str2.Length<=2 || Regex.IsMatch(str2,"^[0-9/]*$"))continue;//ゴミワード除去
				}
				//後方に余計な記号を付属させる処理を修正する
				if(nowTyp==6 || nowTyp==7)
				{
					//こいつが漢字の末尾にくっついていたら，１回分切り出す
					if(prevTyp==1 && prevStr.Length<=2)
					{
						// Joins a short preceding type-1 word with at most the first four
						// characters of this word. The join is stored as type 1, in addition to
						// this word itself.
						string buf=str2;if(str2.Length>4)buf=str2.Substring(0,4);
						sbu2.putNS(1,prevStr+buf);
					}
					if(prevTyp==0 && prevStr.Length==1)
					{
						string buf=str2;if(str2.Length>4)buf=str2.Substring(0,4);
						sbu2.putNS(1,prevStr+buf);
					}
				}
				if(nowTyp==1 && str2.Length<=2)
				{
					if(prevTyp==6 && prevStr.Length>=2 && prevStr.Length<=4)
					{
						sbu2.putNS(1,prevStr+str2);
					}
					if(prevTyp==7 && prevStr.Length>=2 && prevStr.Length<=6)
					{
						sbu2.putNS(1,prevStr+str2);
					}
					if(prevTyp==0 && prevStr.Length<=2)
					{
						sbu2.putNS(1,prevStr+str2);
					}
				}
				// Type-6 words are kept only at three to five characters.
				if(str2.Length<=1)continue;//１文字の単語は登録しない
				//
				//何らかの処理が加えられたstrを登録
				//
				if(nowTyp==6 && (str2.Length<=2 || str2.Length>=6))continue;//2<alp<6
				sbu2.putNS(nowTyp,str2);
				// n-grams are added only for type-1 words of four or more characters.
				if(str2.Length<4 || nowTyp!=1)continue;
				if(str2.Length==4)
				{
					// A four-character word adds its three 2-grams: "ABCD" gives "AB", "BC" and
					// "CD".
					int loopEnd=str2.Length-1;
					for(i=0;i<loopEnd;i++)
					{
						string newStr=str2.Substring(i,2);//2-gramを抽出する
						sbu2.putNS(nowTyp,newStr);
					}
				}
				if(str2.Length<5)continue;
				// Five or more characters add length-minus-2 3-grams: "ABCDE" gives "ABC", "BCD"
				// and "CDE". Four-character words get no 3-grams.
				int loopEnd2=str2.Length-2;
				for(i=0;i<loopEnd2;i++)
				{
					string newStr=str2.Substring(i,3);
					sbu2.putNS(nowTyp,newStr);
				}
			}//while
			return sbu2;
		}
		/// <summary>
		/// HTML中に記載されているURLを調べて，string配列に登録する
		/// </summary>
		/// <param name="str">対象文字列</param>
		/// <returns>取得登録されたURL</returns>
		StringUtil getUrls(string str)
		{
			//str内のhttp://を探して，ホスト名部分を取り出す
			StringUtil dest=new StringUtil(null,0);
			KjString ss=new KjString(str);
			int hitFrom=0;
			while(true)
			{
				int hitP=hitFrom=ss.indexOf_igC(hitFrom,"http://");
				if(hitP<0)break;//ヒットしない時はループを抜ける
				hitP=hitP+"http://".Length;
				hitFrom=hitP;
				// The host runs until the first '/', '?', space, double quote, tab, CR or LF.
				string hostAlp=ss.substringUntil(hitP,"/? \"\t\r\n",null,true);
				// This loop runs at most once; its breaks abandon the current host and return to
				// searching.
				while(hostAlp!=null)
				{
					KjString ks=new KjString(hostAlp);
					StringUtil splits=ks.split(".",128,true,false);
					if(splits==null || splits.Length<2)break;//対象探しに戻る
					// A host with exactly two labels is stored as is, such as "example.com".
					if(splits.Length==2){dest.add(splits[0]+"."+splits[1]);break;}
					//通常のtldを含む場合は3以上，...
					int newLen=1;//刻むものの数
					if(KjTcpIp.Tld.is2ndLevelDomain(splits[splits.Length-1],splits[splits.Length-2])==true)newLen++;
					newLen=newLen+1;
					//余分な先頭部分を切り詰め
					while(splits.Length>newLen)splits.getTop(true);
					string newHostAlp=splits.get_connectedValue(".",false);
					//destに／？前まで付けて登録する
					dest.add(newHostAlp);
					break;
				}//while
				//対象探しに戻る
			}//while
			return dest;
		}
		/// <summary>
		/// URLに対してwordSplitがなされたことにするのに用いる
		/// </summary>
		/// <param name="urls">対象URL文字列(ルート()直下までが抽出されているはずの...)</param>
		/// <param name="okNg">ok/ngの数値</param>
		void wordSplit_RegistUrl(StringUtil urls,culcMode okNg)
		{
			// Ng is replaced by Ng2 before counting, so a URL seen with Ng adds two to the ng
			// count; Ok is added unchanged.
			string dbstg="[wordSplit_RegistUrl]";
			//取得した内容を，検索結果保存して重複チェック．結果StringUtilに登録
			if(okNg==culcMode.Ng)okNg=culcMode.Ng2;//2重加算防止
			//URLに対して，wordSplitされたと言うことにする
			while(true)
			{
				string tmp;if((tmp=urls.getTop(true))==null)break;
				//中身のチェック
				if(ElvaTo.DebugNow)log(dbstg+" URL="+tmp);
				//
				//...wordSplitで取得したのと重複することもあるということを認識する
				//
				uint newOkNg,oldOkNg;
				// Unlike the word loop, hosts are not checked against the skip list. A host
				// already extracted as a word has its counts added and sets Dupli.
				object findWord=words[tmp];
				if(findWord!=null)
				{
					oldOkNg=(uint)findWord;
					newOkNg=addOkNgValue(oldOkNg,(uint)okNg);
					try{words[tmp]=newOkNg;}catch(Exception ex)
					{
						eLog(" words["+tmp+"] NG, "+ex.ToString());
					}
					_dupli=true;
				}
				else
				{
					try{words.Add(tmp,okNg);}
					catch(Exception ex)
					{
						eLog(dbstg+" words.Add() NG, tmp="+tmp+", "+ex.ToString());
					}
				}
			}//while
		}//wordSplit_RegistUrl
	}
}
