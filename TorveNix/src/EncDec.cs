/*
 * Converts text and bytes between mail-oriented forms: Base64, =?charset?B?...?= encoded words and
 * quoted-printable. It also classifies characters as printable ASCII, Latin-1 or script groups,
 * encrypts and decrypts files with DES, computes MD5 hashes and scrambles strings reversibly. All
 * members are static and there are no fields, so calls need no particular order. A few chains link
 * them: typeOfChar drives splitByASCIIstring, whose typed pieces connectToASCIIstring reassembles
 * with encodeToB64encoding; convToBase64file_fromFile streams file blocks through
 * convToBase64str_fromByte; DecryptTextFile and the second DecryptFile build on the first;
 * simpleEncrypt and simpleDecrypt apply nibbleSwap, oneTwoSwapper and noizeMix/noizeCut in
 * mirrored order. Most methods catch failures and return null, false, "" or a caller default
 * instead of throwing.
 */
using System.Text;
using System.Security.Cryptography;
using System;
using System.IO;
using System.Threading;

namespace TorveNix
{
    /// <summary>
    /// 2005/04/01
    /// 文字列をエンコードしたりデコードしたりするクラス
    /// </summary>
    public class EncDec
    {
        /// <summary>
        /// 2011/08/23
        /// BASE64形式のデコードを行う(nullを返すことがある)(指定エンコードを明示した上で)
        /// base64_str               BASE64文字列
        /// encType               出力文字列にマップするエンコード
        /// </summary>
        public static string base64_decodeAs(string base64_str, string encType)
        {
            // Every failure path ends in null: malformed Base64 makes FromBase64String throw,
            // anything thrown while getting or applying the encoding is caught too, and a decode
            // that yields zero characters also becomes null, so callers cannot tell empty input
            // from bad input.
            try
            {
                byte[] dec = Convert.FromBase64String(base64_str);
                // The decoded bytes are read with the encoding named by encType, so the same
                // Base64 gives different strings under UTF-8 and under another encoding.
                System.Text.Encoding enc = TextEnc.getEncoding(encType);
                string dst = enc.GetString(dec);
                if (dst == null) { return null; }
                if (dst.Length < 1) { return null; }
                return dst;
            }
            catch{ }
            return null;
        }
        
        /// <summary>
        /// 2005/04/01
        /// base64デコードを行う(nullを返すことがある)ASCII固定
        /// unicode_str           ユニコードの文字列(カレントロケール内でbase64文字列のみ使われている前提)
        /// </summary>
        public static KjString base64_decodeAsASCII(string unicode_str)
        {
            // Same pattern as base64_decodeAs, but the bytes go through ByteConv.Ascii2Uni instead
            // of a named encoding, and a non-empty result is wrapped in a new KjString; invalid
            // Base64, exceptions and empty output all return null.
            try
            {
                byte[] dec = Convert.FromBase64String(unicode_str);
                string dst = ByteConv.Ascii2Uni(dec);
                if (dst == null) { return null; }
                if (dst.Length < 1) { return null; }
                return new KjString(dst);
            }
            catch { }
            return null;
        }

        /// <summary>
        /// 2011/08/19
        /// byte列がASCII変換完了済みか、ASCII変換可能か(デコード速度向上のためASCII内ではは無く、)
        /// 制御文字等を含まないかをチェックする
        /// src                   チェックするバイト列
        /// srcLen                チェックするバイト長
        /// allowCrlf             CR単独/LF単独でtrueを返す
        /// </summary>
        public static bool isConvertableToASCII(byte[] src, int srcLen, bool allowCrlf)
        { return isConvertableToASCII(src, 0, srcLen, allowCrlf); }

        /// <summary>
        /// 2011/08/19
        /// byte列がASCII変換完了済みか、ASCII変換可能か(デコード速度向上のためASCII内ではは無く、)
        /// 制御文字等を含まないかをチェックする
        /// src                   チェックするバイト列
        /// sPos                  チェック開始位置
        /// checkLen              チェックするバイト長($qp_hex($<20>)のSPをきっちりデコードしない為)
        /// allowCrlf             CR単独/LF単独でtrueを返す
        /// </summary>
        public static bool isConvertableToASCII(byte[] src, int sPos, int checkLen, bool allowCrlf)
        {
            try
            {
                // A negative checkLen means "to the end of the array": with a 10-byte array and
                // sPos 3 it becomes 7; if sPos already lies past the end, the computed length is
                // negative and the answer is false.
                if (checkLen < 0)
                {
                    checkLen = src.Length - sPos;
                    if (checkLen < 0) { return false; }//プログラムのバグ
                }
                // Nothing to check counts as convertible, so a zero length returns true before any
                // element is read.
                if (checkLen == 0) { return true; }
                int i, nLen, t;
                // nLen is the exclusive end index; if sPos + checkLen runs past the array, the
                // indexer throws and the catch turns that into false.
                for (nLen = sPos + checkLen, i = sPos; i < nLen; ++i)
                {
                    t = src[i] & 255;//符号付きなのでマスクしてから数値比較

                    // Accepted bytes are 9 (tab), 32 through 126, and 10 and 13 only when
                    // allowCrlf is set; any other control byte, 127 and anything from 128 up fails
                    // at once. Example: { 0x41, 0x0D, 0x0A } is true with allowCrlf and false
                    // without it.
                    if (t == 9) { continue; }//HT
                    if (t == 13 || t == 10) {//CR,LF
                        if (allowCrlf) { continue; }
                        return false;
                    }
                    if (t < 32) { return false; }
                    if (t > 126) { return false; }
                    //ここまでで抜ければ制御文字では無いのでTRU
                }
                return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// 2011/08/19
        /// 文字列(ASCII)をCRLF/空白/制御文字含む/含まない/含む で分割する。
        /// </summary>
        public static StringUtil splitByASCIIstring(string str)
        {
            int i;
            // The result list is created first, so empty input still returns an object with no
            // entries rather than null.
            StringUtil dst = new StringUtil(null, 0);
            if (KjString.isNOZLS(str)) { return dst; }//要素を持たないので完了
            char[] src = str.ToCharArray();

            // The type of the first character seeds newType, so the first run is stored under that
            // type once the type first changes.
            int newType = typeOfChar(src[0]);
            StringBuilder sb = new StringBuilder(256);//種別が変化したらnewする
            int t2;
            // Consecutive characters with the same typeOfChar code are gathered into one run. When
            // the code changes, the finished run is stored with putNS under its code (0 printable
            // ASCII, 1 non-ASCII, 2 CR/LF, 3 space/tab) and a fresh builder starts the next run.
            // Example: "ab c\r\nd" gives "ab"/0, " "/3, "c"/0, "\r\n"/2, then "d"/0 after the
            // loop.
            for (i = 0; i < src.Length; i++)
            {
                t2 = typeOfChar(src[i]);
                if (t2 < 0 || t2 == 4) { continue; }//TAB/0x27-0x7E以外の制御文字 (dropped; the text so far keeps its type)

                if (newType == t2) { sb.Append(src[i]); continue; }
                dst.putNS(newType, sb.ToString());//nsなので大丈夫
                sb = new StringBuilder(256);
                sb.Append(src[i]);
                newType = t2;
            }
            // The last run is stored only here, after the loop, because the loop flushes a run
            // only on a type change.
            string s = sb.ToString();
            if (!KjString.isNOZLS(s))
            {
                // A trailing run of spaces or tabs is discarded, so "ab  " yields just "ab"/0,
                // while whitespace runs between other runs are kept.
                if (newType != 3)//SPならば追加しない
                { dst.putNS(newType, s); }
            }
            return dst;
        }
        /// <summary>
        /// 2011/08/19
        /// splitByASCIIstringから派生させた機能
        /// 非ASCII文字列の連結を簡易化する
        /// su                    前提となるスプリッタ
        /// encType               ISO-2022-JP / US-ASCII / EUC-JP / UTF-8 など
        /// def                   追加する文字が無い場合の退避文字
        /// deleteCRLF            行を連結する為にCRLFを消す
        /// baseLeng              1行内にbaseLeng文字を越えないように各行を分割する(baseLeng <= 0は無制限)
        ///                         SP付のASCIIは先に分離; b64は3k文字で割る
        /// overAppender          基準の文字数を超えて追加した場合に追加されるCRLFの形態
        /// </summary>
        public static string connectToASCIIstring(ref StringUtil su, string encType, string def
            , bool deleteCRLF, int baseLeng, string overAppender)
        {
            // Rebuilds text from the typed pieces made by splitByASCIIstring, turning non-ASCII
            // runs into =?charset?B?...?= words and, when baseLeng is positive, starting new lines
            // by writing overAppender. curLen counts the characters on the current output line and
            // is reset whenever a break or a kept CR/LF starts a new line.
            int i, j;
            string tmp0 = null;
            string tmp1 = null;
            // A null or empty splitter returns def unchanged.
            if (su == null) { return def; }
            int n = su.Length;
            if (n < 1) { return def; }
            StringBuilder sb = new StringBuilder(512);
            int curLen = 0;
            // The loop runs at most as many times as su had pieces at the start. Each pass reads
            // one piece and its type with getTop (flag true) and stops early when getTop reports
            // NullIndex or gives no text.
            for (i = 0; i < n; i++)
            {
                int topType = su.getTop(ref tmp0, true);
                if (topType == su.NullIndex || tmp0 == null) { break; }
                if (topType == 0) {//ascii
                    // With no limit (baseLeng below 1) ASCII text is appended as it is; otherwise
                    // a piece that fits on the current line is appended directly.
                    if (baseLeng < 1) { sb.Append(tmp0); curLen += tmp0.Length; continue; }
                    if (curLen + tmp0.Length <= baseLeng)//ASCIIならベース文字列未満なら無条件で追加できる
                    { sb.Append(tmp0); curLen += tmp0.Length; continue; }
                    // A piece that does not fit but is shorter than baseLeng moves to a new line:
                    // overAppender, then one space, then the piece. Example with baseLeng 20:
                    // curLen 15 plus a 10-character piece gives 25 > 20, so the break is written
                    // and curLen becomes 11.
                    if (curLen > 1 && tmp0.Length < baseLeng)//行に元から存在した文字列がある
                    {//(単語結合ではなく行文字列追加)
                        sb.Append(overAppender); curLen = 0;
                        sb.Append(' '); curLen += 1;
                        sb.Append(tmp0);
                        curLen += tmp0.Length;
                        continue;
                    }
                    // Pieces at least baseLeng long, or ones that overflow a line holding at most
                    // one character, are cut into chunks of half of baseLeng, at least 5, and each
                    // chunk goes on its own continuation line. Example: baseLeng 76 gives 38, so a
                    // 100-character piece becomes 38, 38 and 24 characters, each preceded by
                    // overAppender and a space.
                    int chankSz_ascii = (baseLeng >> 1);//鬼割
                    if (chankSz_ascii < 5) { chankSz_ascii = 5; }
                    KjString kj = new KjString(tmp0);
                    StringUtil mm = kj.splitByLength(chankSz_ascii);
                    int m = mm.Length;
                    for (j = 0; j < m; j++)
                    {
                        tmp0 = mm[j];
                        if (KjString.isNOZLS(tmp0)) { continue; }
                        sb.Append(overAppender); curLen = 0;
                        sb.Append(' '); curLen += 1;
                        sb.Append(tmp0);
                        curLen += tmp0.Length;
                    }
                } else if (topType == 2) {//crlf
                    // CR/LF runs are copied and reset curLen unless deleteCRLF is set; in that
                    // case they vanish and the following text keeps adding to the current line
                    // count.
                    if (!deleteCRLF) { sb.Append(tmp0); curLen = 0; }
                } else if (topType == 3) {
                    // For a space or tab run, the following piece is read with the false flag so
                    // its size can be judged before the whitespace is written. The while loop runs
                    // at most once and serves only as a block that can be left with break.
                    int nextType = su.getTop(ref tmp1, false);
                    while (baseLeng > 0) {
                        // No break is forced when there is no following piece, when the limit is
                        // off, or when a CR/LF comes next.
                        if (    nextType == su.NullIndex
                            ||  tmp1 == null
                            ||  nextType == 2) { break; }//SP連続の場合は追加チェックしない
                        // A following non-ASCII piece is measured in its encoded-word form, since
                        // that is the length it will take on the line.
                        if (nextType == 1) {
                            tmp1 = encodeToB64encoding(tmp1, encType);
                        }
                        // If the following piece will not fit after curLen, the break is written
                        // before the whitespace, so the whitespace starts the new line and serves
                        // as its leading space.
                        if (tmp1.Length + curLen <= baseLeng) { break; }
                        sb.Append(overAppender); curLen = 0;
                        break;
                    }
                    sb.Append(tmp0); curLen += tmp0.Length;
                } else if (topType == 1) {
                    //単語で割ることもできるが、実装複雑化のため
                    //単語の有無は考慮せずマルチバイトと見なして文字列で割る
                    string asciistr = encodeToB64encoding(tmp0, encType);
                    // If encoding in encType gives an empty word, UTF-8 is tried; if that also
                    // fails, the literal "(?)" with us-ascii is used. The changed encType stays in
                    // effect for every later non-ASCII piece in this call.
                    if (KjString.isNOZLS(asciistr)) {
                        encType = "UTF-8";
                        asciistr = encodeToB64encoding(tmp0, encType);
                        if (KjString.isNOZLS(asciistr)) {//ユニコード見つからず
                            asciistr = "(?)";
                            encType = "us-ascii";
                        }
                    }
                    // As with ASCII pieces, no limit or a word that fits on the current line means
                    // a direct append.
                    if (baseLeng < 1) { sb.Append(asciistr); curLen += asciistr.Length; continue; }
                    if (curLen + asciistr.Length <= baseLeng)//では無条件で追加できる
                    { sb.Append(asciistr); curLen += asciistr.Length; continue; }
                    // An encoded word that would overflow is rebuilt from the original text in
                    // chunks of baseLeng/4 - 4 characters, at least 2, each encoded on its own.
                    // Example: baseLeng 76 gives 15 characters; in UTF-8 these take at most 45
                    // bytes, which are 60 Base64 characters, plus 12 for =?UTF-8?B? and ?=, for 72
                    // in all, within 76.
                    int chankSz_mb = (baseLeng >> 2) - 4;//鬼割
                    if (chankSz_mb < 2) { chankSz_mb = 2; }
                    KjString kj = new KjString(tmp0);//tmp0が入る前提に値が入っているのは注意
                    StringUtil mm = kj.splitByLength(chankSz_mb);
                    int m = mm.Length;
                    for (j = 0; j < m; j++)
                    {
                        // Before each chunk, a line that already holds more than one character is
                        // ended with overAppender, and a space starts the continuation; a line
                        // that is still nearly empty takes the chunk directly.
                        if (curLen > 1) { sb.Append(overAppender); curLen = 0; sb.Append(' '); curLen += 1; }
                        asciistr = encodeToB64encoding(mm[j], encType);
                        sb.Append(asciistr);
                        curLen += asciistr.Length;
                    }
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// 2006/11/06
        /// 制御文字を？に置換する
        /// src_unicode     unicode文字列(要素が0-255の文字列であること)
        /// </summary>
        public static string convToPrintable(string src_unicode)
        {
            // A null input makes ToCharArray throw; the catch leaves tmpChar null and the method
            // returns an empty string, as it does for an empty input.
            int i; char[] tmpChar = null;
            try { tmpChar = src_unicode.ToCharArray(); }
            catch { }
            if (tmpChar == null || tmpChar.Length == 0) { return ""; }
            StringBuilder sb = new StringBuilder(1024);
            for (i = 0; i < tmpChar.Length; ++i)
            {
                int j = -1;
                try { j = System.Convert.ToInt32(tmpChar[i]); }
                catch { j = -1; }
                // Only code points below 32 other than tab become '?'; DEL (127) and everything
                // above it pass through unchanged, so the result is not limited to ASCII.
                if (j == 9) { sb.Append('\t'); }//水平TABは表示可能
                else if (j < 32) { sb.Append('?'); }//水平TAB以外の制御文字はASCII化する
                else{ sb.Append(tmpChar[i]); }
            }
            return sb.ToString();
        }

        /// <summary>
        /// ASCII判定をする(true = ASCII範囲内の文字のみで構成される)
        /// src_unicode           Unicode文字列(要素が0-255の文字列であること)
        /// allowZLS              空文字列の場合にtrueを返す
        /// exceps                例外扱い文字リスト
        /// </summary>
        public static bool isASCII(string src_unicode
            , bool allowZLS
            , params char[] exceps)
        {
            try
            {
                // An empty string returns allowZLS; anything else goes to the overload that takes
                // an exception list, which itself answers false for empty strings.
                if (src_unicode.Length == 0) { return allowZLS; }
                return isASCII(src_unicode, exceps);
            }
            catch { }
            return true;
        }

        /// <summary>
        /// ASCII判定をする(true = ASCII範囲内の文字のみで構成される)
        /// str                   Unicode文字列(要素が0-255の文字列であること)
        /// exceps                例外扱い文字リスト
        /// </summary>
        public static bool isASCII(string str, params char[] exceps)
        {
            try
            {
                // Each character is first checked against exceps, so a listed character fails even
                // if it is printable ASCII; example: "a-b" with exceps '-' is false. A null exceps
                // array throws inside the loop, and the catch returns false.
                if (str.Length == 0) { return false; }
                int i; int j;
                char[] c_ary = str.ToCharArray();
                for (i = 0; i < c_ary.Length; ++i)
                {
                    for (j = 0; j < exceps.Length; ++j)
                    {
                        if (c_ary[i] == exceps[j])
                        { return false; }
                    }
                    if (!isASCII(c_ary[i])) { return false; }
                }
                return true;
            }
            catch { }
            return false; 
        }

        /// <summary>
        /// ASCII判定(0x09, 0x20～0x7E のみ true)
        /// ch                    判定する文字
        /// </summary>
        public static bool isASCII(char ch)
        {
            int j = -1;
            try { j = System.Convert.ToInt32(ch); }
            catch { return false; }
            // Accepts tab and 32 through 126 only; CR, LF, other control characters, DEL and all
            // non-ASCII characters give false.
            if (j == 9) { return true; }//水平タブを許容
            if (j < 32) { return false; }
            if (j > 126) { return false; }
            return true;
        }

        /// <summary>
        /// 2011/08/16
        /// ascii文字列＋latin文字列のフィルタを行う
        /// str                   フィルタされる文字列
        /// nStdAllow             0x7F-0x9Fをtrueとするオプション
        /// exceps                その他不許可文字リスト
        /// </summary>
        public static bool isLatin(string str
            , bool nStdAllow
            , params char[] exceps)
        {
            // Unlike isASCII, this overload has no try block; characters listed in exceps are
            // rejected before the range test of isLatin(char, bool).
            if (KjString.isNOZLS(str)) { return false; }
            int i; int j;
            char[] c_ary = str.ToCharArray();
            for (i = 0; i < c_ary.Length; ++i)
            {
                for (j = 0; j < exceps.Length; ++j)
                {
                    if (c_ary[i] == exceps[j])
                    { return false; }
                }
                if (!isLatin(c_ary[i], nStdAllow)) { return false; }
            }
            return true;
        }

        /// <summary>
        /// 2011/08/16
        /// ascii+latinフィルタ(0x09, 0x20～0x7E, 
        /// (0x9F以下はnStdAllow指定) 0xA0～0xFF のみ true)
        /// ch                    判定する文字
        /// nStdAllow             0x7F-0x9Fをtrueとするオプション
        /// </summary>
        public static bool isLatin(char ch, bool nStdAllow)
        {
            int j = -1;
            try { j = System.Convert.ToInt32(ch); }
            catch { return false; }
            // The ranges are tested in order: tab and 32-126 pass, other control characters and
            // DEL fail, 128-159 pass only with nStdAllow, 160-255 pass and anything above 255
            // fails. Example: 'é' (233) is true and '€' (8364) is false.
            if (j == 9) { return true; }//水平タブを許容
            if (j < 32) { return false; }
            if (j <= 126) { return true; }//ascii範囲内
            if (j == 127) { return false; }//DELは例外
            if (j < 160) { if (nStdAllow) { return true; } return false; }//拡張部
            if (j <= 255) { return true; }//latin1範囲
            return false;
        }

        /// <summary>
        /// 2011/08/19
        /// ユニコード文字が空白/CRLF/それ以外(非ASCIIを含む)内のどれに入るかを検査する
        /// ch                    文字
        /// </summary>
        public static int typeOfChar(char ch)
        {
            // The order of the tests sets the codes: CR and LF are checked before the control
            // range, so they give 2 rather than 4; tab gives 3 together with space; DEL is caught
            // as 4 before the test for values above 126.
            int j = -1;
            try { j = System.Convert.ToInt32(ch); }
            catch { return -1; }
            if (j == 13 || j == 10) { return 2; }//CRLF
            if (j == 32 || j == 9) { return 3; }//TAB/SP
            if (j < 32 || j == 127) { return 4; }//DEL&水平TAB以外の制御文字
            if (j > 126) { return 1; }//ASCII外
            return 0;//(ASCII内)
        }

        /// <summary>
        /// 2011/08/19
        /// ユニコード文字が空白/CRLF/かな/かな半角/漢字/選拡漢字等内のどれに入るかを検査する
        /// ch                    文字
        /// </summary>
        public static int typeOfChar2(char ch)
        {
            int j = -1;
            try { j = System.Convert.ToInt32(ch); }
            catch { return -1; }
            if (j == 13 || j == 10) { return 2; }//CRLF
            if (j == 32 || j == 9) { return 3; }//TAB/SP
            if (j < 32 || j == 127) { return 4; }//DEL&水平TAB以外の制御文字
            // Adds script codes to the typeOfChar scheme. The hiragana block 0x3041-0x309F gives
            // 6, except the voiced sound marks 0x3099-0x309C, which give 5. Katakana 0x30A0-0x30FF
            // gives 7, except 0x30A0 and the long-vowel mark 0x30FC, which give 5. 0x31F0-0x31FF
            // gives 7.
            if (j >= 0x3041 && j <= 0x309F)//かな
            {
                if (j >= 0x3099 && j <= 0x309C) { return 5; }//濁点/半濁点
                return 6;
            }
            if (j >= 0x30A0 && j <= 0x30FF)//カタカナ
            {
                if (j == 0x30A0) { return 5; }//「=」と同形
                if (j == 0x30FC) { return 5; }//伸ばし棒「ー」
                return 7;//カタカナ
            }
            if (j >= 0x31F0 && j <= 0x31FF) { return 7; }//かな拡張

            if (j >= 0x3130 && j <= 0x318F) { return 100; }//以下朝鮮語
            if (j >= 0x1100 && j <= 0x11FF) { return 101; }//以下朝鮮語
            if (j >= 0xAC00 && j <= 0xD7A3) { return 102; }//以下朝鮮語

            if (j >= 0x0400 && j <= 0x050F) { return 1024; }//キリル文字(ロシア語等)

            // All script ranges, including the Korean ranges (100-102) and Cyrillic (1024) above,
            // are tested before this catch-all, so any other character above 126 still gives 1 and
            // printable ASCII gives 0.
            if (j > 126) { return 1; }//ASCII外
            return 0;//(ASCII内)
        }

        /// <summary>
        /// 2006/10/27
        /// ASCII変換可能な文字の個数を返す(制御文字は全てアウト)
        /// しかしCRLF/TABを変換対象とかにするかどうかは別途判定しようね
        /// UTF-8フォーマットチェックも別途行おうね
        /// src_unicode           チェックするunicode文字列(char配列化)
        /// </summary>
        public static int getLength_convertableToASCII(string src_unicode)
        {
            // Returns the length of the leading stretch of tab or 32-126 characters and stops at
            // the first other character; example: "ab\ncd" gives 2 because the LF ends the scan.
            // Null or empty input gives 0.
            bool ng;
            char[] tmpChar = null;
            try { tmpChar = src_unicode.ToCharArray(); }
            catch { }
            if (tmpChar == null) { return 0; }
            if (tmpChar.Length == 0) { return 0; }
            int i = 0;
            for (; i < tmpChar.Length; ++i)
            {
                ng = false;
                int j = -1;
                try { j = System.Convert.ToInt32(tmpChar[i]); }
                catch { }
                if (j != 9)
                {
                    if (j < 32) { ng = true; }//制御文字
                    else if (j > 126) { ng = true; }//alpha超過
                }
                if (ng) { break; }//不適切文字検出で終了
            }
            return i;
        }

        /// <summary>
        /// 2006/10/27 2009/11/13
        /// フィルタする。
        /// フィルタとは？
        /// CRLF/CR/LF/TAB/制御文字を？に置換する
        /// src_ascii       ASCIIならこの関数で？挿入が完了する文字列
        ///                 (unicode文字列(要素が0-255の文字列)でも良い)
        /// flags           +1=TAB/+2=CR/+4=LF
        ///                 (フラグを立てると対象がフィルタ対象になる)
        /// </summary>
        public static string convInvalidChars(string src_ascii, int flags, string def)
        {
            // A null string returns def, an empty one returns "", and when nothing is replaced the
            // original instance is returned; otherwise a new string is built from the edited
            // array.
            int i; char[] tmpChar = null;
            try { tmpChar = src_ascii.ToCharArray(); }
            catch { }
            if (tmpChar == null) { return def; }
            if (tmpChar.Length == 0) { return ""; }
            bool ng = false;
            for (i = 0; i < tmpChar.Length; ++i)
            {
                int j = -1;
                try { j = System.Convert.ToInt32(tmpChar[i]); }
                catch { }
                // The bits of flags choose which of tab (1), CR (2) and LF (4) become '?'; other
                // control characters and every character above 126 are always replaced. Example:
                // flags 5 turns "a\tb\r\nc" into "a?b\r?c".
                if (j == 9) { if ((flags & 1) == 1) { tmpChar[i] = '?'; ng = true; } }
                else if (j == 13) { if ((flags & 2) == 2) { tmpChar[i] = '?'; ng = true; } }
                else if (j == 10) { if ((flags & 4) == 4) { tmpChar[i] = '?'; ng = true; } }
                else if (j < 32) { tmpChar[i] = '?'; ng = true; }//制御文字
                else if (j > 126) { tmpChar[i] = '?'; ng = true; }//alpha超過
            }
            if (!ng) { return src_ascii; }
            StringBuilder sb = new StringBuilder(512);
            for (i = 0; i < tmpChar.Length; ++i) { sb.Append(tmpChar[i]); }
            return sb.ToString();
        }

        /// <summary>
        ///  Base64を使用してエンコードする. (nullを返すことがある)
        ///	 src		エンコードしたい文字列
        /// </summary>
        public static string convToBase64str_fromStr(string src, string encType)
        {
            try
            {
                // Empty input or any failure gives null. The encoding name is copied into enc
                // because getEncoding takes it by reference.
                if (KjString.isNOZLS(src)) { return null; }
                string enc = encType;
                System.Text.Encoding encoding = TextEnc.getEncoding(ref enc);
                byte[] byte_src = encoding.GetBytes(src);
                string ret = System.Convert.ToBase64String(byte_src);
                if (KjString.isNOZLS(ret)) { return null; }
                return ret;
            }
            catch { return null; }
        }

        /// <summary>
        ///  Base64を使用してエンコードする.
        ///	 dat		エンコードしたいバイナリーデータ
        ///	 datLen		エンコードしたいバイナリーの長さ
        /// </summary>
        public static string convToBase64str_fromByte(byte[] dat, int datLen)
        {
            // Encodes the first datLen bytes of dat in 6000-byte slices and joins the text.
            // Because 6000 is a multiple of 3, every full slice ends without padding and the
            // joined text equals a one-pass encoding. Example: 13000 bytes give two 8000-character
            // slices plus a 1000-byte tail of 1336 characters ending in "==". datLen must not
            // exceed dat.Length, since ToBase64String throws for a range past the array and
            // nothing here catches it.
            string tmp1;
            int datLen2 = datLen; int  datLenNum = 0;
            StringBuilder tmp0 = new StringBuilder(6000);
            for (; datLen2 >= 6000; datLen2 -= 6000)
            {
                //必ず6k塊毎に処理を行うべき
                //それがbase64の仕様であって、きっちりとパディングを付けてはいけないのだ
                //こうしないと 6k単位のファイルを分割してBase64エンコードすると得られる
                //文字列が1byte/2byteズレてしまうのだ
                tmp1 = System.Convert.ToBase64String(dat, datLenNum, 6000);//3の倍数とならなければならない
                if (!KjString.isNOZLS(tmp1)) { tmp0.Append(tmp1); }
                datLenNum += 6000;
            }
            if (datLen2 > 0)
            {
                tmp1 = System.Convert.ToBase64String(dat, datLenNum, datLen2);
                if (!KjString.isNOZLS(tmp1)) { tmp0.Append(tmp1); }
            }
            return tmp0.ToString();
        }

        /// <summary>
        /// 2011/08/23
        /// バイナリファイルをBASE64形式を用いて指定文字数で改行を行いつつ出力する。
        /// 分割済みの文字列を引っ付けて30文字毎に改行するようなケースでは、削除可能な
        /// 改行を考慮する必要がある。
        /// binfile               暗号化対象ファイル
        /// b64file               出力先テキストファイル
        /// splitSize             最終的にファイル内に存在するsplitSize単位で分離可能
        ///                       な形でファイルを分割する(クリップボード用は76)
        /// separator             分割した文字列の間に挿入される文字列
        /// filePrefix            スプリッタとエンコードの間に挿入される文字列
        /// needSeparatorAtLast   最後のるのseparatorを出力するかどうかの指定
        /// cancel                trueで途中終了されたかのチェックに使用する
        /// </summary>
        public static int convToBase64file_fromFile(string binfile, string b64file
            , int splitSize, string separator, string filePrefix
            , bool needSeparatorAtLast, ref MonitoredInt cancel)
        {
            // Return codes: -1 when the input cannot be opened or nothing was written, -2 or -3
            // when the output or the prefix cannot be written, and -4 after cancellation.
            // Otherwise the result is 2 if the last thing written was Base64 text and 1 if it was
            // a separator.
            string tmp; int rem;
            int rc = -1;
            FileStream fsr = null;
            try { fsr = new FileStream(binfile, System.IO.FileMode.Open, FileAccess.Read); }
            catch { fsr = null; }
            if (fsr == null) { return -1; }
            KjLog kjl = new KjLog(b64file, true);
            if (!kjl.writeBin_open(true)) { return -2; }
            if (KjString.notNOZLS(filePrefix)) { if (kjl.writeBin_asUtf8(filePrefix) == 0) { return -3; } }
            // ofst_file holds how many Base64 characters the current segment still needs. It
            // carries over between 6000-byte blocks, so segments of splitSize characters run
            // across block boundaries.
            int ofst_file = splitSize;//splitSizeずつ増やしたいが、BASE64は3倍に増えるので無理
            bool needSP = false;
            try
            {
                // Reading 6000 bytes at a time lets each full block encode to exactly 8000
                // unpadded characters, so the blocks join into one continuous Base64 stream.
                byte[] raw_dat = new byte[6000];//6k単位で読まないとbase64がおかしい
                // Cancellation is checked once per block, so at most one more block is written
                // after the flag changes.
                while (cancel.isFalse)
                {
                    int n = fsr.Read(raw_dat, 0, 6000);
                    if (n < 1) { break; }//本来ここで読み込みは終端したことになる
                    tmp = convToBase64str_fromByte(raw_dat, n);
                    if (KjString.isNOZLS(tmp)) { break; }
                    // Separators are written lazily: needSP is set after a full segment, and the
                    // separator goes out only before the next text, so the output ends with one
                    // only when needSeparatorAtLast asks for it. Example with splitSize 76: an
                    // 8000-character block gives 105 full segments (7980 characters), then 20
                    // characters that leave ofst_file at 56 for the next block.
                    for (int p = 0; p < tmp.Length; )
                    {
                        // The last piece of a block that is too short to finish the segment is
                        // written without setting needSP, and ofst_file shrinks by its length.
                        if (p + ofst_file > tmp.Length)//ファイル的には終端を迎えた
                        {
                            rem = tmp.Length - p;
                            if (needSP) { kjl.writeBin_asASCII(separator); needSP = false; rc = 1; }
                            kjl.writeBin_asASCII(tmp.Substring(p, rem)); rc = 2;
                            ofst_file -= rem;
                            break;
                        }
                        else if (p + ofst_file == tmp.Length)
                        {
                            // A piece that finishes the segment exactly at the end of the block
                            // completes it, so a separator becomes due and ofst_file goes back to
                            // splitSize.
                            rem = tmp.Length - p;
                            if (needSP) { kjl.writeBin_asASCII(separator); needSP = false; rc = 1; }
                            kjl.writeBin_asASCII(tmp.Substring(p, rem)); rc = 2;
                            needSP = true; ofst_file = splitSize;
                            break;
                        }
                        else
                        {
                            if (needSP) { kjl.writeBin_asASCII(separator); needSP = false; rc = 1; }
                            kjl.writeBin_asASCII(tmp.Substring(p, ofst_file)); rc = 2;
                            needSP = true; p += ofst_file; ofst_file = splitSize;
                        }
                    }
                    // Thread.Sleep(0) gives up the rest of the time slice between blocks so other
                    // threads can run while a long file is converted.
                    Thread.Sleep(0);
                }
                // rc == 2 means text was written last, so the closing separator is added only when
                // some text followed the previous separator.
                if (needSeparatorAtLast && rc == 2) { kjl.writeBin_asASCII(separator); rc = 1; }
            }
            catch { }
            try { fsr.Close(); }
            catch { }
            kjl.Close();
            // Both files are closed before either result is returned; cancellation gives -4 even
            // if part of the output was already written.
            if (cancel.isTrue) { return -4; }
            return rc;
        }

        /// <summary>
        /// 2011/08/22
        /// 指定文字列をbase64にしてASCII形式の時にそのままreturn_text、UNICODE形式の
        /// 時にreturn_bin.type=UTF-8のBASE64形式に変換して返す。
        /// base64Su              base64文字列のスプリッタ
        /// base64bin             base64バイナリ(base64Suが無い2バイト文字が存在する時はこっち)
        /// </summary>
        public static int convertToBase64ascii(string src, string encType
            , out StringUtil base64Su, out byte[] base64bin)
        {
            // The out parameters are cleared first, so the early returns (-1 when encoding fails,
            // -2 when the split yields nothing) leave both null.
            base64Su = null; base64bin = null;
            string line;
            string b64500 = convToBase64str_fromStr(src, encType);
            if (b64500 == null) { return -1; }
            KjString kjb64 = new KjString(b64500);
            base64Su = kjb64.splitByLength(76);//改行入れとかないとメールクライアントの誤動作の元
            if (base64Su == null || base64Su.Length < 1) { return -2; }//登録に失敗
            System.Text.Encoding asciiEnc = System.Text.Encoding.ASCII;
            BindataUtil kjb64bin = new BindataUtil(null, 0);
            int fetchNum = 0; int[] targetLine = null;
            byte[] b = null;
            // Each 76-character line from the split is turned into ASCII bytes with CRLF added and
            // stored under the index fetchNextLine reports; base64bin is then the joined byte form
            // of all lines.
            while (true) {
                fetchNum = base64Su.fetchNextLine(ref targetLine, out line);
                if (fetchNum == base64Su.NullIndex) { break; }
                try { b = asciiEnc.GetBytes(line + "\r\n"); } catch { }
                if (b == null || b.Length < 1) { break; }
                kjb64bin.putDirectNS_nM(fetchNum, b);
            }
            base64bin = kjb64bin.connectedData;
            return 0;
        }

        /// <summary>
        /// 2005/04/01
        /// バイナリファイルをBASE64文字列に変換する。nullを返すことがある(変換に失敗する)
        /// 基本的にbase64は、6kで分割すると、APIによってパディングやらヘッダやらが挿入される
        /// 厄介な作法を実装しているし(APIとしてはそれが一般的な動作だろう)。
        /// 1byte/2byteが多い漢字文章を6kで分割しようとした時に、3k漢字がとぎれて変換
        /// できん。というか、そんなことやっている使い道がない。
        ///                       (1～3バイト全角文字なので単に6000で割った塊とはならない)
        /// binfile               エンコードするファイルを指定する
        /// </summary>
        public static string convertFileToBase64str(string binfile)
        {
            // Reads the whole file into one array of the file's length with a single Read call and
            // encodes it in one pass, so memory use grows with the file; an open failure or any
            // exception returns null.
            FileStream fsr = null;
            string base64 = null;

            try { fsr = new FileStream(binfile, System.IO.FileMode.Open, FileAccess.Read); }
            catch { return null; }

            if (fsr == null) { return null; }

            Byte[] binary_data = new Byte[fsr.Length];

            try
            {
                fsr.Read(binary_data, 0, (Int32)(fsr.Length));
                fsr.Close();
                base64 = Convert.ToBase64String(binary_data);
            }
            catch { return null; }
            return base64;
        }

        /// <summary>
        /// BASE64 MIMEフィールド形式のデコードを行う(MIMEデコードした部分もデコードをして行を削除する)
        /// </summary>
        public static string decodeBase64Z_multiLine(string src)//(メモリ食うのは注意だ)
        {
            // A line that starts with " =?" right after a line ending in "?=" is treated as the
            // continuation of a folded encoded word and rewritten with subString(i, 1, null,
            // true). Then all lines are connected with a null separator and handed to
            // decodeBase64Z.
            int i;
            StringUtil temp = new StringUtil(null, 0);
            temp.split_byLine(src);
            int n = temp.Length;
            for (i = 0; i < n; i++)
            {
                if (    temp.isStartsWith(i, " =?")//1字下げ行を連結対象とする
                    &&  temp.isEndsWith(i - 1, "?=")) { temp.subString(i, 1, null, true); }//行連結
            }
            string sp2 = temp.get_connectedValue(null);
            return decodeBase64Z(sp2);
        }

        /// <summary>
        /// BASE64 MIMEフィールド形式のデコードを行う
        /// src                   BASE64化された文字列
        /// </summary>
        public static string decodeBase64Z(string src) { return decodeBase64Z(src, null, null); }

        /// <summary>
        /// BASE64 MIMEフィールド形式のデコードを行う
        /// src                   BASE64化された文字列
        /// swp0/swp1             BASE64デコード中に実行する文字列置換(apptype2gokan等)
        /// </summary>
        public static string decodeBase64Z(string src, string[] swp0, string[] swp1)
        {
            // Null input gives null; otherwise the text is split around the =? and ?= markers and
            // rebuilt piece by piece.
            if (src == null) { return null; }
            int i;
            StringUtil splitter = KjString.split_by_embracingString(src, "=?", "?=", '?', 2);
            StringUtil dst = new StringUtil(null, 0);
            while (true)
            {
                string sp = splitter.getTop(true);
                if (sp == null) { break; }
                // Pieces that are not a complete =?...?= word, or that hold fewer than four '?',
                // are copied unchanged, so plain text and malformed words are kept as they are. A
                // word such as =?UTF-8?B?44GC?= has exactly four.
                if (!sp.StartsWith("=?")) { dst.put(sp); continue; }
                if (!sp.EndsWith("?=")) { dst.put(sp); continue; }
                KjString kjstr1 = new KjString(sp);
                if (kjstr1.countChars('?') < 4) { dst.put(sp); continue; }
                // Only words that pass these checks are decoded by KjString.decodeBase64. Then
                // each swp0[i] to swp1[i] replacement is applied to the decoded text in array
                // order; swp1 must be at least as long as swp0, or the indexer throws.
                kjstr1.decodeBase64();
                if (swp0 != null && swp1 != null)
                {
                    for (i = 0; i < swp0.Length; i++)
                    { kjstr1.Replace(swp0[i], swp1[i], true); }
                }
                dst.put(kjstr1.String);
            }
            return dst.get_connectedValue(null);
        }

        /// <summary>
        /// 2005/04/01
        /// hex文字列をuintで読む
        /// str                   hex文字列を含んだ文字列
        /// pos                   読み込み開始位置(0スタート)
        /// length                読み込み文字列長
        /// uint32                結果を受けるポインタ
        /// </summary>
        public static bool readAsHex(string str, int pos, int length, out uint uint32)
        {
            // The digit string lists 0-9, A-F, then a-f, so an index above 15 is a lowercase
            // letter, and subtracting 6 maps it to 10-15. Example: "1f" gives 1, then (1 << 4) |
            // 15 = 31.
            string hex16 = "0123456789ABCDEFabcdef";
            try
            {
                // Each digit shifts the accumulator left by 4 bits, so more than 8 digits push the
                // earliest ones out of the 32-bit value. A non-hex character returns false with
                // the digits read so far left in uint32; reading past the end of the string
                // throws, and the catch returns false with 0.
                uint32 = 0;
                length += pos;
                for (int i = pos; i < length; ++i)
                {
                    uint32 = uint32 << 4;
                    int n = hex16.IndexOf(str[i]);
                    if (n < 0) { return false; }
                    if (n > 15) { n -= 6; }
                    uint32 = uint32 | (uint)n;
                }
                return true;
            }
            catch { }
            uint32 = 0;
            return false;
        }

        /// <summary>
        /// 2005/04/01
        /// UTF-8の文字列(2byte以内の奴)を含んだ文字列からバイト列にして返す(nullチェックに注意)
        /// unicode_str           UTF-8の文字列
        /// </summary>
        public static byte[] convFromQencodeString(string unicode_str)
        {
            // Decodes Q-encoded text: underscores become spaces first, "=XX" becomes the byte
            // 0xXX, and any other character becomes a byte with its own code. Example: "a_b=41"
            // gives 'a', ' ', 'b', 0x41.
            int i;
            byte[] src = null;
            if (unicode_str == null || unicode_str.Length < 1) { src = new byte[0]; return src; }
            // The buffer is as long as the input string, which is enough because each character,
            // or each "=XX" triple, yields at most one byte; resizeData trims it to dstOffset at
            // the end.
            src = new byte[unicode_str.Length];
            int dstOffset = 0;
            KjString kjUni = new KjString(unicode_str);
            kjUni.Replace("_", " ", true);
            string src_str = kjUni.ToString();
            for (i = 0; i < src_str.Length; ++i)
            {
                if (src_str[i] == '=')//QP-hexコード
                {
                    uint hex;
                    // An '=' without two following hex digits ends decoding, so "ab=4" yields only
                    // "ab".
                    if (i + 2 >= src_str.Length
                        || !readAsHex(src_str, i + 1, 2, out hex))
                    { break; }
                    src[dstOffset] = System.Convert.ToByte(hex);
                    dstOffset++;
                    i += 2;
                }
                else
                {
                    // Convert.ToByte throws OverflowException for characters above 255, and
                    // nothing in this method catches it, so the exception reaches the caller.
                    src[dstOffset] = System.Convert.ToByte(src_str[i]);
                    dstOffset++;
                }
            }
            return KjByte.resizeData(src, dstOffset, false);
        }

        /// <summary>
        /// 2006/11/25
        /// QP-encodingされたByte列(QP-hex令)からバイナリを取得する
        /// src                 ASCII文字列でQP-Encodingされた文字列が格納されたByte列
        /// </summary>
        public static byte[] convFromQprintableBytes(byte[] src, int len)
        {
            // Decodes quoted-printable bytes: "=XX" in upper- or lowercase hex becomes one byte,
            // "=\r\n" and "=\n" are soft line breaks that produce nothing, and other bytes are
            // copied. Example: "A=3D=\r\nB" gives "A=B".
            int i;
            string hex16_ = "0123456789ABCDEF";
            string hex16 = "0123456789abcdef";
            byte[] dst = null;
            if (src == null || len < 1) { dst = new byte[0]; return dst; }
            // The output buffer is four times len, although decoding never makes the data longer;
            // resizeData trims it to outp.
            dst = new byte[len << 2];
            int outp = 0;
            for (i = 0; i < len; ++i)
            {
                if (src[i] == '=')//QP-hexコード
                {
                    // An '=' in one of the last two positions of the array stops decoding and
                    // drops the rest.
                    if (i + 2 >= src.Length) { break; }
                    char c0 = System.Convert.ToChar(src[i + 1]);
                    char c1 = System.Convert.ToChar(src[i + 2]);
                    if (c0 == '\r' && c1 == '\n') { i += 2; continue; }//改行
                    if (c0 == '\n') { i += 1; continue; }//改行
                    int h0 = hex16_.IndexOf(c0);
                    if (h0 < 0) { h0 = hex16.IndexOf(c0); }
                    // When either character after '=' is not a hex digit, the '=' is dropped and
                    // the following characters are handled as ordinary bytes.
                    if (h0 >= 0)
                    {
                        h0 <<= 4;
                        int h1 = hex16_.IndexOf(c1);
                        if (h1 < 0) { h1 = hex16.IndexOf(c1); }
                        if (h1 >= 0)
                        {
                            int ch = h0 | h1;
                            dst[outp] = System.Convert.ToByte(ch);
                            ++outp;
                            i += 2;
                        }
                    }
                }
                else
                {
                    dst[outp] = src[i];
                    ++outp;
                }
            }

            return KjByte.resizeData(dst, outp, false);
        }

        /// <summary>
        /// 2006/11/25 2008/01/20
        /// byte列をQP-encodingされるbyte列(QP-hex令)に変換する
        /// src                 
        /// remainCRLF          CRLFは、そのまま出力するかを指定
        /// </summary>
        public static byte[] convToQprintableBytes(byte[] src, int len
            , bool remainCRLF)
        {
            // Bytes 32-126 other than '=' are copied, CR and LF are copied only when remainCRLF is
            // set, and every other byte becomes '=' plus two uppercase hex digits. Example: 0x0A
            // without remainCRLF gives "=0A", 0xE3 gives "=E3" and '=' gives "=3D". No soft line
            // breaks are added, so long input stays on one line.
            if (src == null || src.Length < 1 || len < 1) { return new byte[0]; }
            // At most three output bytes are produced per input byte, so a buffer of four times
            // len always has room before resizeData trims it.
            int i; byte[] dst = new byte[len << 2];
            int outp = 0;
            for (i = 0; i < len; ++i)
            {
                int c = src[i]; c &= 255;
                if (c >= 32 && c <= 126 && c != '=' )//32～126のASCII範囲はそのまま通過
                {
                    dst[outp] = src[i];++outp;continue;
                }
                if ((c == 13 || c == 10) && remainCRLF) { dst[outp] = src[i]; ++outp; continue; }//CRLFはOPTIONで決定
                dst[outp] = 0x3D;//=
                ++outp;
                // Values below 16 still get two digits, a leading '0' and then 0-9 or A-F,
                // matching the two-digit form of the other branch.
                if (c < 16)
                {
                    dst[outp] = 0x30;//ゼロ
                    ++outp;
                    if (c < 10) { dst[outp] = (byte)(0x30 + c); ++outp; }
                    else { c -= 10; dst[outp] = (byte)(0x41 + c); ++outp; }//A
                }
                else
                {
                    int h = c & 0xF0;
                    h >>= 4;
                    if (h < 10) { dst[outp] = (byte)(0x30 + h); ++outp; }
                    else { h -= 10; dst[outp] = (byte)(0x41 + h); ++outp; }//A
                    c &= 0xF;
                    if (c < 10) { dst[outp] = (byte)(0x30 + c); ++outp; }
                    else { c -= 10; dst[outp] = (byte)(0x41 + c); ++outp; }//A
                }
            }
            return KjByte.resizeData(dst, outp, false);
        }

        /// <summary>
        /// uniocde文字列をqp文字列に変換するs
        /// </summary>
        public static byte[] convToQprintableBytes_fromStr(string src, ref string encType
            , bool remainCRLF)
        {
            // Empty input, or an encoding step that throws or gives no bytes, returns null;
            // encType is passed by reference, so whatever getEncoding leaves in it goes back to
            // the caller.
            if (KjString.isNOZLS(src)) { return null; }
            System.Text.Encoding encoding = TextEnc.getEncoding(ref encType);
            byte[] bin;
            try { bin = encoding.GetBytes(src); }
            catch { bin = null; }
            if (bin == null || bin.Length < 1) { return null; }
            return convToQprintableBytes(bin, bin.Length, remainCRLF);
        }

        /// <summary>
        /// uniocde文字列をqp文字列に変換するs
        /// </summary>
        public static string convToQprintableStr_fromStr(string src, ref string encType
            , bool remainCRLF)
        {
            byte[] tmp = convToQprintableBytes_fromStr(src, ref encType, remainCRLF);
            if (tmp == null || tmp.Length < 1) { return null; }
            // The quoted-printable output holds only bytes 32-126 and optionally CR/LF, so
            // decoding it as ASCII loses nothing.
            System.Text.Encoding latin1 = System.Text.Encoding.ASCII;
            string dst = latin1.GetString(tmp);
            if (KjString.isNOZLS(dst)) { return null; }
            return dst;
        }

        /// <summary>
        /// 2004/12/06
        /// UTF-8の文字列をエンコードする
        /// src_unicode           UTF-8文字列
        /// </summary>
        public static string encodeToB64encoding(string src_unicode, string charset)
        {
            byte[] src = null;
            // Returns "" for empty input or when the encoding throws; otherwise it returns
            // =?charset?B?base64?=, with the charset name being whatever getEncoding leaves in
            // charset. Example with UTF-8: 'あ' is the bytes E3 81 82, Base64 44GC, so the word
            // ends ?B?44GC?=.
            if (src_unicode == null || src_unicode.Length < 1) { return ""; }
            System.Text.Encoding encoding = TextEnc.getEncoding(ref charset);
            try { src = encoding.GetBytes(src_unicode); }
            catch { return ""; }
            string src_b64 = Convert.ToBase64String(src);
            StringBuilder sb = new StringBuilder(512);
            sb.Append("=?");
            sb.Append(charset);
            sb.Append("?");
            sb.Append('B');
            sb.Append("?");
            sb.Append(src_b64);
            sb.Append("?=");
            return sb.ToString();
        }

        //
        // 指定ファイルをDES暗号化をして、ファイルに出力します
        //
        public static void EncryptFile(string sInputFilename, string sOutputFilename, string sKey_8chars, byte[] sKey_8bytes = null)
        {
            // Uses DES with the same 8 bytes as key and IV: an 8-byte sKey_8bytes takes priority,
            // otherwise the first 8 characters of sKey_8chars as ASCII. A key string shorter than
            // 8 characters makes Substring throw out of the method, after both files have been
            // opened.
            CryptoStream cs1 = null;

            FileStream fsread = new FileStream(sInputFilename, FileMode.Open, FileAccess.Read);
            FileStream fswrite = new FileStream(sOutputFilename, FileMode.Create, FileAccess.Write);

            DESCryptoServiceProvider des = new DESCryptoServiceProvider();
            if (sKey_8bytes != null && sKey_8bytes.Length == 8)
            {
                des.Key = sKey_8bytes;
                des.IV = sKey_8bytes;
            }
            else
            {
                des.Key = System.Text.Encoding.ASCII.GetBytes(sKey_8chars.Substring(0, 8));
                des.IV = System.Text.Encoding.ASCII.GetBytes(sKey_8chars.Substring(0, 8));
            }

            try
            {
                ICryptoTransform desencrypt = des.CreateEncryptor();
                cs1 = new CryptoStream(fswrite, desencrypt, CryptoStreamMode.Write);
            }
            catch { }

            try
            {
                // The whole input is read into memory with one Read call and passed through the
                // CryptoStream in one Write.
                byte[] bytearrayinput = new byte[fsread.Length];

                fsread.Read(bytearrayinput, 0, bytearrayinput.Length);

                cs1.Write(bytearrayinput, 0, bytearrayinput.Length);
            }
            catch { }

            // The CryptoStream must be closed before the output file, because closing it writes
            // the final padded block, which would be lost if the file were closed first.
            try { cs1.Close(); }
            catch { }
            try { fsread.Close(); }
            catch { }
            try { fswrite.Close(); }
            catch { }
        }

        /// <summary>
        /// 指定ファイルをDES復号化して、鍵は必ずvoid DesBase64は8文字です。
        /// sInputFilename        復号化するファイル名を指定
        /// sKey_8chars           8文字なら使用する暗号キー
        /// sKey_8bytes           8文字キーを有効にしていない時、且つsKey_8bytesが8バイト
        ///                       なら強制的にこっちの鍵を使用する
        /// </summary>
        public static BindataUtil DecryptFile(string sInputFilename
            , string sKey_8chars, byte[] sKey_8bytes)
        {
            // Any failure while setting the key, opening the file or building the CryptoStream
            // returns null after closing the input. The key rule is the same as in EncryptFile.
            FileStream fsRead = null; CryptoStream cs1 = null;
            bool decPoss = false;
            try
            {
                sInputFilename = KjLog.convert_Keywords(sInputFilename);
                DESCryptoServiceProvider des = new DESCryptoServiceProvider();
                if (sKey_8bytes != null && sKey_8bytes.Length == 8)
                {
                    des.Key = sKey_8bytes;
                    des.IV = sKey_8bytes;
                }
                else
                {
                    des.Key = System.Text.Encoding.ASCII.GetBytes(sKey_8chars.Substring(0, 8));
                    des.IV = System.Text.Encoding.ASCII.GetBytes(sKey_8chars.Substring(0, 8));
                }

                fsRead = new FileStream(sInputFilename, FileMode.Open,FileAccess.Read);
                ICryptoTransform desencrypt = des.CreateDecryptor();
                cs1 = new CryptoStream(fsRead, desencrypt, CryptoStreamMode.Read);
                decPoss = true;
            }
            catch { }
            if (cs1 == null) { decPoss = false; }
            if (!decPoss)
            {
                try { fsRead.Close(); }
                catch { }
                return null;
            }
            BindataUtil dst = new BindataUtil(null, 0);
            while (true)
            { 
                // Decrypted data is pulled in 4096-byte reads and appended to dst until Read
                // returns 0; if a read throws, dst becomes null and n stays 0, so the loop ends
                // and null is returned.
                byte[] tmp = new byte[4096];
                int n = 0;
                try { n = cs1.Read(tmp, 0, 4096); }
                catch { dst = null; }//a wrong key or a corrupt file (bad padding) fails
                if (n < 1) { break; }
                dst.AddDirect(tmp, n);
            }

            // Closing the CryptoStream also closes the file stream under it.
            try { cs1.Close(); }
            catch { }
            cs1 = null;
            return dst;
        }

        /// <summary>
        /// 2008/03/20
        /// 指定ファイルをDES復号化して、鍵は必ずvoid DesBase64は8文字です。
        /// </summary>
        public static bool DecryptFile(string sInputFilename, string sOutputFilename, string sKey_8chars, byte[] sKey_8bytes)
        {
            // Returns false when decryption fails or the output cannot be opened; otherwise every
            // decrypted byte is written and the result is true.
            BindataUtil tmp = DecryptFile(sInputFilename, sKey_8chars, sKey_8bytes);
            if (tmp == null) { return false; }
            KjLog tmpKjl = new KjLog(sOutputFilename, true);
            if (!tmpKjl.writeBin_open(true)) { return false; }
            tmpKjl.writeBin(tmp, null);
            tmpKjl.Close();
            return true;
        }

        /// <summary>
        /// 2008/03/20
        /// 指定ファイルをDES復号化してデータをasciiオブジェクト化して返す
        /// </summary>
        public static StringUtil DecryptTextFile(string sInputFilename, string sKey_8chars)
        {
            // Decrypts with the string key only, then reads the first line as ASCII and uses it as
            // the name of the text encoding for the rest; that line itself is not added to the
            // result. Later lines are decoded with that encoding and added while blockN stays
            // non-negative. Empty decrypted data gives null.
            BindataUtil tmpBin = DecryptFile(sInputFilename, sKey_8chars, null);
            if (tmpBin == null) { return null; }
            byte[] tmp = tmpBin.connectedData;
            if (tmp.Length < 1) { return null; }
            StringUtil sp = new StringUtil(null, 0);
            KjByte kjb = new KjByte(tmp, tmp.Length);
            int blockN;
            string fb = kjb.getTopLineAsAscii(true, out blockN);
            System.Text.Encoding encoding = TextEnc.getEncoding(fb);
            string s1;
            while (blockN >= 0)
            {
                s1 = kjb.getTopLineAs(encoding, true, out blockN);
                sp.add(s1);
            }
            return sp;
        }

        /// <summary>
        /// 2007/07/06 2007/09/21
        /// ファイルをMD5でハッシュする
        /// strImage              X2なら16進大文字/x2なら16進小文字(変更して返される)
        /// </summary>
        public static byte[] get_MD5hash_ofFile(string fname, ref string strImage)
        {
            // Hashes the file in reads of 524288 bytes (512 KiB), and the last read is clamped to
            // what remains. Example: a 1,200,000-byte file is read as 524288, 524288 and 151424
            // bytes.
            int bSize = 524288;
            try
            {
                MD5CryptoServiceProvider md5
                    = new MD5CryptoServiceProvider();
                md5.Initialize();
                long fSize = KjFile.Size(fname);
                // A size below 1 returns null and clears strImage instead of giving the hash of
                // zero bytes.
                if (fSize < 1) { strImage = null; return null; }
                KjLog kjl = new KjLog(fname, false);
                while (fSize > 0)
                {
                    byte[] data = null; int dataSz; int loadSz = 0;
                    if (fSize >= bSize)
                    {
                        loadSz = bSize;
                    }
                    else
                    {
                        loadSz = (int)fSize;
                    }
                    if (!kjl.readBinData(loadSz, ref data, out dataSz))
                    { strImage = null; return null; }
                    if (dataSz < 1) { break; }
                    // Each block goes through TransformBlock, and TransformFinalBlock with an
                    // empty array completes the hash so md5.Hash can be read.
                    md5.TransformBlock(data, 0, dataSz, data, 0);
                    fSize -= dataSz;
                }
                md5.TransformFinalBlock(new byte[0], 0, 0);
                kjl.Close();
                byte[] result = md5.Hash;
                if (result == null) { strImage = null; return null; }
                // strImage is both input and output: "X2" or "x2" is replaced by the hash in
                // upper- or lowercase hex, any other value is left as it is, and every failure
                // sets it to null.
                if (strImage != null)
                {
                    if (strImage.Equals("X2")) { strImage = ByteConv.toStr_X2(result); }
                    if (strImage.Equals("x2")) { strImage = ByteConv.toStr_x2(result); }
                }
                return result;
            }
            catch { }
            strImage = null; return null;
        }

        /// <summary>
        /// MD5ハッシュ値を作る。
        /// src                   ハッシュ対象のbyte列
        /// strImage              string型だった場合にどの形式で32文字の文字列を作るか
        /// (X2は16進大文字、x2は16進小文字、それ以外は戻り値をstring型として使えない)
        /// </summary>
        public static byte[] get_MD5hash(byte[] src, ref string strImage)
        {
            byte[] result = null;
            try
            { 
                // A null src makes ComputeHash throw; the catch returns null and sets strImage to
                // null.
                MD5 md5 = new MD5CryptoServiceProvider();
                result = md5.ComputeHash(src);
                if (strImage != null)
                {
                    if (strImage.Equals("X2")) { strImage = ByteConv.toStr_X2(result); }
                    if (strImage.Equals("x2")) { strImage = ByteConv.toStr_x2(result); }
                }
            }
            catch
            {
                strImage = null;
                return null;
            }
            return result;
        }

        /// <summary>
        /// MD5ハッシュ値を作る。
        /// src                   ハッシュ対象の文字列
        /// encType               ハッシュ対象の文字列をどのencingにするか
        /// strImage              型が "X2"時に16進大文字で、"x2"時に16進小文字で16バイトの
        ///                       戻り値の文字列を作る
        /// </summary>
        public static byte[] get_MD5hash(string src
            , string encType, ref string strImage)
        {
            byte[] result = null;
            try
            {
                // The string is turned into bytes with the encoding named by encType before
                // hashing, so the same text gives different hashes under different encodings.
                System.Text.Encoding enc = TextEnc.getEncoding(ref encType);
                byte[] src_byte = enc.GetBytes(src);
                MD5 md5 = new MD5CryptoServiceProvider();
                result = md5.ComputeHash(src_byte);

                if (strImage != null)
                {
                    if (strImage.Equals("X2")) { strImage = ByteConv.toStr_X2(result); }
                    if (strImage.Equals("x2")) { strImage = ByteConv.toStr_x2(result); }
                }
            }
            catch
            {
                strImage = null;
                return null;
            }
            return result;
        }

        /// <summary>
        /// src                   文字列
        /// encType               ASCII / ISO-2022-JP / JIS / UTF-8等
        /// def                   処理に失敗した場合に返す文字列
        /// return                16進X2(8文字)の文字列
        /// </summary>
        public static string get_MD5hash8char(string src, string encType = "UTF-8", string def = null)
        {
            // Asks for the uppercase hex form and keeps its first 8 characters. A failed hash
            // leaves type null, so def is returned; a form shorter than 8 characters would be
            // padded with '*'.
            string type = "X2";
            get_MD5hash(src, encType, ref type);
            if (KjString.isNOZLS(type)) { return def; }
            if (type.Length < 8)
            {
                type = type.PadRight(8, '*');
                return type;
            }
            return type.Substring(0, 8);
        }

        /// <summary>
        /// byte単位でnibble部分をswapした上位/下位swapを添えた情報を返す
        /// 16進で見た時にそのまま2文字づつ入れ替わったデータが返る
        /// 丁度&0xF0/&0x0F/&0xF0/&0x0F/・・・みたいに交互に処理する感じ
        /// src                   src
        /// </summary>
        public static byte[] nibbleSwap(byte[] src)
        { 
            // Works in place on each pair of bytes and swaps their low nibbles: 0x12, 0x34 becomes
            // 0x14, 0x32, so the hex "1234" reads "1432". A trailing odd byte is left alone and
            // arrays under 2 bytes come back untouched. Applying it twice restores the input,
            // which simpleDecrypt relies on.
            if (src == null) { return null; }
            if (src.Length < 2) { return src; }
            int i;
            for (i = 0; i < src.Length; i += 2)
            {
                if ((i + 1) >= src.Length) { break; }
                byte tmp = src[i]; tmp &= 0xF0;
                byte tmpB = src[i + 1]; tmpB &= 0x0F;
                byte tmpA = (byte)(tmp | tmpB);
                tmp = src[i]; tmp &= 0x0F;
                tmpB = src[i + 1]; tmpB &= 0xF0;
                byte tmpC = (byte)(tmp | tmpB);
                src[i] = tmpA; src[i + 1] = tmpC;
            }
            return src;
        }

        /// <summary>
        /// 簡易暗号化
        /// </summary>
        public static string simpleEncrypt(string src)
        {
            // Each step is undone in reverse order by simpleDecrypt: UTF-8 bytes, bitwise
            // complement of each byte, nibbleSwap, Base64, oneTwoSwapper, then noizeMix with the
            // unswapped Base64 text as noise. Example: "A" is 0x41, complemented to 0xBE, Base64
            // "vg==", swapped to "gv==", mixed to "gvv==g".
            int i; int j;
            string base64Unicode64 = null;
            try
            {
                // Empty input, or any failure up to and including Base64, returns null.
                if (KjString.isNOZLS(src)) { return null; }
                string encTypeUTF8 = "UTF-8";
                System.Text.Encoding utf8 = TextEnc.getEncoding(ref encTypeUTF8);
                byte[] tmpB = utf8.GetBytes(src);
                for (i = 0; i < tmpB.Length; ++i)
                {
                    j = tmpB[i];
                    // Complementing the int and masking with 255 gives the byte's bitwise inverse,
                    // e.g. 0x41 becomes 0xBE.
                    j = ~j;//Javaの「~」
                    tmpB[i] = (byte)(j & 255);//Javaの「~と&」
                }
                tmpB = nibbleSwap(tmpB);
                base64Unicode64 = Convert.ToBase64String(tmpB);
                if (KjString.isNOZLS(base64Unicode64)) { return null; }
            }
            catch { return null; }
            string dst = oneTwoSwapper(base64Unicode64);
            dst = noizeMix(dst, base64Unicode64);
            return dst;
        }

        /// <summary>
        ///  簡易暗号化のOne Two Swapper(偶数文字目と奇数文字目の入れ替え処理)
        /// </summary>
        public static string oneTwoSwapper(string src)
        {
            // Swaps each adjacent pair of characters and keeps an odd last character in place:
            // "abcde" becomes "badce". The method is its own inverse. A null src throws from
            // ToCharArray.
            int i;char[] src_a = src.ToCharArray();
            StringBuilder dst = new StringBuilder(512);
            for (i = 0; i < src_a.Length; i += 2)
            {
                if ((i + 1) >= src_a.Length) { dst.Append(src_a[i]); break; }
                dst.Append(src_a[i + 1]);
                dst.Append(src_a[i]);
            }
            return dst.ToString();
        }

        /// <summary>
        /// 簡易暗号化のノイズ組込
        /// src                   取り込み先文字列(奇数文字目以下の文字が侵される
        /// noize                 侵食している段階では認識したくない文字列
        /// </summary>
        public static string noizeMix(string src, string noize)
        {
            // After every second character, one character of noize is inserted, cycling from the
            // start of noize, so the output is n + n/2 characters long. noize must be non-empty
            // when src has two or more characters, or indexing it throws.
            if (src == null) { return null; }
            if (src.Length < 1) { return src; }
            int i; int cn; int ni;
            char[] src_a = src.ToCharArray();
            StringBuilder dst = new StringBuilder(512);
            cn = 0; ni = 0;//cn=文字列カウンター/ni=ノイズ文字列カウンター
            for (i = 0; i < src_a.Length; ++i)
            {
                dst.Append(src_a[i]);
                ++cn;
                if (cn >= 2)
                {
                    dst.Append(noize[ni]);
                    ++ni;
                    if (ni >= noize.Length) { ni = 0; }
                    cn = 0;
                }
            }
            return dst.ToString();
        }

        /// <summary>
        /// 簡易暗号解除のノイズ分離
        /// </summary>
        public static string noizeCut(string src)
        {
            // Keeps two characters and drops the third, over and over, which removes exactly the
            // characters noizeMix inserted, including one after a final pair: "gvv==g" becomes
            // "gv==".
            if (src == null) { return null; }
            if (src.Length < 1) { return src; }
            int i; int c;
            char[] src_a = src.ToCharArray();
            StringBuilder dst = new StringBuilder(512);
            c = 0;//c=文字列カウンター
            for (i = 0; i < src_a.Length; ++i)
            {
                if (c < 2)
                {
                    dst.Append(src_a[i]);
                    ++c;
                }
                else
                {
                    c = 0;
                }
            }
            return dst.ToString();
        }

        /// <summary>
        /// 簡易暗号化の解除
        /// </summary>
        public static string simpleDecrypt(string str)
        {
            int i; int j;
            byte[] source = null;
            string encTypeUTF8 = "UTF-8";
            // Reverses simpleEncrypt: noizeCut, oneTwoSwapper, Base64 decoding, nibbleSwap, then
            // the complement of each byte and UTF-8 decoding. Text that is not valid Base64 after
            // the first two steps, or that decodes to no bytes, returns null.
            System.Text.Encoding utf8 = TextEnc.getEncoding(ref encTypeUTF8);
            // noizeCut and oneTwoSwapper run outside the try, so a null str makes oneTwoSwapper
            // throw to the caller.
            string st = noizeCut(str);
            st = oneTwoSwapper(st);
            try
            {
                source = Convert.FromBase64String(st);
            }
            catch
            {
                source = null;
            }
            if (source == null || source.Length < 1) { return null; }
            source = nibbleSwap(source);
            for (i = 0; i < source.Length; ++i)
            {
                j = source[i];
                j = ~j;
                source[i] = (byte)(j & 255);//Javaの「~と&」
            }
            return utf8.GetString(source);
        }

        /// <summary>
        /// Both public entry points share _isAZaz09ASCII; this one also accepts the Latin-1 letter
        /// ranges, while isAZaz09ASCII accepts only ASCII letters and digits.
        /// </summary>
        public static bool isAZaz09Latin(string str, params char[] extend_str)
        { return _isAZaz09ASCII(str, true, extend_str); }

        public static bool isAZaz09ASCII(string str, params char[] extend_str)
        { return _isAZaz09ASCII(str, false, extend_str); }

        /// <summary>
        /// 2011/08/16
        /// A-Z/a-zで構成されている文字列かどうか判定する
        /// str                   フィルタ対象文字列
        /// latinExtension        Latin拡張コードもA-Z扱い/a-z扱いに追加
        /// </summary>
        private static bool _isAZaz09ASCII(string str, bool latinExtension
            , params char[] extend_str)
        {
            // Empty input gives false. Characters listed in extend_str are accepted before any
            // range test.
            if (KjString.isNOZLS(str)) { return false; }
            int i; int j;
            char[] c_ary = str.ToCharArray();
            for (i = 0; i < c_ary.Length; ++i)
            {
                int code = Convert.ToInt32(c_ary[i]);
                bool extFlag = false;
                if (extend_str != null && extend_str.Length > 0)
                {
                    for (j = 0; j < extend_str.Length; ++j)
                    {
                        if (extend_str[j] == c_ary[i]) { extFlag = true; break; }
                    }
                    if (extFlag) { continue; }
                }
                if (code < 48 || code > 57)//0-9
                {
                    if (code < 65 || code > 90)//A-Z
                    {
                        if (code < 97 || code > 122)//a-z
                        {
                            // Without latinExtension, any character outside 0-9, A-Z and a-z
                            // fails. With it, 192-214, 216-246 and 248-255 also pass, which leaves
                            // out 215 and 247. Example: "Café" passes only with latinExtension,
                            // since 'é' is 233.
                            if (!latinExtension)//Latin段階で拡張していない状態
                            { return false; }
                            if ((code < 192 || code > 214)//Latin拡張A-Z
                                && (code < 216 || code > 246)//Latin拡張a-z
                                && (code < 248 || code > 255))//Latin拡張a-z2
                            { return false; }
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// The byte and char versions accept the same 62 codes, 48-57, 65-90 and 97-122, so no
        /// Latin-1 letter passes either one.
        /// </summary>
        public static bool isAZaz09ASCIIcode(byte code)
        {
            int c = code;
            if (c >= 48 && c <= 57) { return true; }//0-9
            if (c >= 65 && c <= 90) { return true; }//A-Z
            if (c >= 97 && c <= 122) { return true; }//a-z
            return false;
        }
        public static bool isAZaz09ASCIIcode(char c)
        {
            int c2 = Convert.ToInt32(c);
            if (c2 >= 48 && c2 <= 57) { return true; }//0-9
            if (c2 >= 65 && c2 <= 90) { return true; }//A-Z
            if (c2 >= 97 && c2 <= 122) { return true; }//a-z
            return false;
        }
    }
}
