/*
 * Re-wraps text for display, counting Latin characters as width 1 and all others as width 2. exec
 * turns every line break into a lone \n, then walks each source line character by character,
 * adding up width and inserting \n after a break character from RetChars once the width reaches
 * cChk, or forcibly at cMax. Runs of blank lines are then squeezed to one, and the text is
 * returned with CrLf breaks. Any exception is logged and gives null.
 */
using System;
using TorveNix;

namespace twitteryGirls
{
	// 各行のテキストを整形する
    public class autoAlignment
    {
        #region 従属変数
        private DbgLog _log           = null;                    // ログファイル
        #endregion

        #region 内部ルーチン

        // ログ
        private void log( string str )
        {
            // _log may be null, and then both helpers write nothing.
            if( _log == null ) { return; }
            _log.wLog( "[autoAlignment]" + str );
        }
        // エラーログ
        private void eLog( string str )
        {
            if( _log == null ) { return; }
            _log.wLog( "[!][autoAlignment]" + str );
        }
        #endregion

        #region メインルーチン
        // コンストラクタ
        public autoAlignment( DbgLog log )
        {
            _log = log;
        }

        // 整形をする
        public string exec( string str,
                                int cMax,
                                int cChk )
        {
            string ope = "[exec]";
            try
            {
                log( ope + KjString.str_Enter );

                if( str == null ) { return null; }
                
                // 改行をLfに変換しておくこと
                string strWk = str.Replace( KjString.CrLf, "\n" );
                // CrLf must be replaced before lone \r, or each CrLf pair would become two \n and
                // add a blank line.
                strWk = strWk.Replace( "\r", "\n" );

                int i;
                System.Text.StringBuilder sb =
                    new System.Text.StringBuilder();
                // まず、改行までで分割
                string[] strs = strWk.Split( KjString.CrLfChars, 50000 );

                for( i=0; i<strs.Length; i++ )
                {
                    strWk = strs[i].Trim( KjString.SpChars );
                    if( _log != null )
                    {
                        log( ope + strWk );
                    }

                    // The trim only decides whether a line is blank; the loop reads strs[i], so a
                    // non-blank line keeps its own leading and trailing spaces.
                    if( strWk.Length < 1 ) { strs[i] = ""; }
                    int len = 0;
                    int j;
                    bool retOn = false;
                    for( j=0; j<strs[i].Length; j++ )
                    {
                        // len is the width since the last inserted break, and every break resets
                        // it to 0.
                        if( EncDec.isLatin( strs[i][j], true ) )
                        {
                            len++;
                        }
                        else
                        {
                            len += 2; // マルチバイト文字は2カウント
                        }
                        sb.Append( strs[i][j] );
                        retOn = false;
                        // Soft limit: from cChk on, the first break character ends the line, and
                        // the break goes after it.
                        if( len >= cChk )
                        {
                            if( isRetChar( strs[i][j] ) )
                            {
                                sb.Append( "\n" );
                                retOn = true;
                                len = 0;
                            }
                        }
                        if( len >= cMax )
                        {
                            // Hard limit: a break character one or two places ahead is pulled onto
                            // this line so the break still follows it, and j+2 is tried first.
                            // With cMax 10, "abcdefghij, x" emits "abcdefghij, " and then a break.
                            // Pulled characters are not added to len.
                            if( j+2 < strs[i].Length &&
                                    isRetChar( strs[i][j+2] ) )
                            {
                                sb.Append( strs[i][j+1] );
                                sb.Append( strs[i][j+2] );
                                j += 2;
                                sb.Append( "\n" );
                                retOn = true;
                                len = 0;
                                continue;
                            }
                            if( j+1 < strs[i].Length &&
                                    isRetChar( strs[i][j+1] ) )
                            {
                                sb.Append( strs[i][j+1] );
                                j++;
                                sb.Append( "\n" );
                                retOn = true;
                                len = 0;
                                continue;
                            }
                            sb.Append( "\n" );
                            retOn = true;
                            len = 0;
                        }
                    }
                    // retOn is true only if the last character already added a break, so no second
                    // \n follows; an empty line adds just this \n, which keeps blank lines.
                    if( !retOn )
                    {
                        sb.Append( "\n" );
                    }
                }

                // 余計な空白行を削除
                KjString ks = new KjString( sb.ToString() );
                // Looping until no triple remains leaves at most one blank line between
                // paragraphs, however many were in a row.
                while( ks.indexOf( "\n\n\n" ) >= 0 )
                {
                    // 改行が3連続したのがあったら、2連続に置き換える
                    ks.Replace( "\n\n\n", "\n\n", true );
                }
                // 改行をCr+Lf改行に戻す
                ks.Replace( "\n", KjString.CrLf, true );
                log( ope + KjString.str_End );
                return ks.String;
            }
            catch( Exception e )
            {
                eLog( ope + e.ToString() );
                return null;
            }
        }
        /// <summary>
        /// Break points are ASCII, full-width and no-break spaces, tab, and ASCII and Japanese
        /// punctuation.
        /// </summary>
        private static char[] RetChars = { ' ', '\t', '　', '\xa0',
                                            '.',  ',',  ';', '。', '、', '」',
                                            '！', '!' };
        // 改行すべき文字かどうかを調べる
        private bool isRetChar( char ch )
        {
            try
            {
                int i = 0;
                for( i=0; i<RetChars.Length; i++ )
                {
                    if( RetChars[i] == ch ) { return true; }
                }
            }
            catch {}
            return false;
        }
        
        #endregion
    }
}
