/*
 * Runs script commands that read and write files, join values into strings, decrypt a CMS message
 * and start an external process. Each command takes the text after the first ':' and parses it
 * into key/value pairs in a TripleStr. It resolves values through command_set_var or getStrValue,
 * and writes results into script variables through get_varHashkey and the setValue_/setString_
 * helpers. Open file handles live in the shared 16-slot _fpwX array of KjLog objects, indexed by
 * "id". A slot must be filled by command_readOpen or command_write_openClose before
 * command_readText, command_write or command_write0 can use it. Reading to end of file, or an
 * explicit close, empties the slot again.
 */
using System;
using System.Text;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using TorveNix;

namespace PellaLin
{
    public partial class KjMacro
    {
        #region [READ/WRITE & A FILE]
        //------
        private bool command_readOpen(KjString lin, bool open)
        {
            // Log prefix for this command; the chosen slot number is appended further down, so
            // later messages show which slot failed.
            string stage = "[command_readOpen]";

            // The pairs come only from the text after ':'. When there is no ':' or parsing gives
            // null, an empty TripleStr is used, so every later key lookup returns null and the
            // defaults apply.
            TripleStr ts = null;
            if( lin != null && lin.useLatter(':') )
                ts = lin.get_elementValue_bsEsc(true);
            if( ts == null )
                ts = new TripleStr(0); //For no error.

            string lin0 = lin.String;

            long int64 = 0;

            // "id" is optional and defaults to slot 0. A value that conv_typedInteger cannot
            // convert ends the command with false.
            string varName = ts.get2ndString_igC("id");
            if( varName != null ) if( conv_typedInteger(varName, out int64) == false ) {
                uLogError(stage+" ? "+varName);
                return false;
            }
            stage = string.Concat(stage, "[fileId=", int64, "]");
            // Valid slots are 0..15, matching the 16 entries that _fpwX is created with below.
            if( int64 < 0 || int64 > 15 ) {
                uLogError(stage+" ? fileId");
                return false;
            }

            uLog(stage+" Got fileId");

            //-空-//
            while( open == false ) { //open=false
                // This loop runs only when closing and always leaves on its first pass. Before the
                // slot is closed, it reports the slot's current file path into the "o:name"
                // variable. Without that variable the loop breaks at once and nothing is reported.
                varName = ts.get2ndString_igC("o:name");
                object varHashkey = get_varHashkey(varName, out varType varTyped);
                if( varHashkey == null )
                    break;

                // An empty or never-created slot reports an empty string rather than failing, so
                // closing an unused slot is harmless.
                if( _fpwX == null || _fpwX[int64] == null ) {
                    if( varTyped == varType.bit_isString )
                        setString_str(varHashkey, "");
                    else if( varTyped == varType.strLocal )
                        setString_strl(varHashkey, "");
                    break;
                }

                string filePath = _fpwX[int64].FileName;

                // A slot whose file no longer exists logs an error and also reports an empty
                // string.
                if( KjFile.Exists(ref filePath, true) == false ) {
                    uLogError(stage+" No file \""+filePath+"\"");
                    if( varTyped == varType.bit_isString )
                        setString_str(varHashkey, "");
                    else if( varTyped == varType.strLocal )
                        setString_strl(varHashkey, "");
                    break;
                }
                // Only string variables, global (bit_isString) or local (strLocal), receive the
                // name; a variable of any other type is silently left unchanged.
                if( varTyped == varType.bit_isString )
                    setString_str(varHashkey, filePath);
                else if( varTyped == varType.strLocal )
                    setString_strl(varHashkey, filePath);
                // Closing continues below, where the slot's KjLog is actually closed and cleared.
                break;
            }

            //-掃除-//  _fpwX と KjLog:RW を初期化
            if( _fpwX == null ) {
                // _fpwX is created on first use by whichever command gets here first, with all 16
                // entries null.
                _fpwX = new KjLog[16];
                for(int jx=0; jx < 16; jx++)
                    _fpwX[jx] = null;
            }
            // Any handle already in the slot is closed first. On close this is the real close; on
            // open it means reopening a slot drops the file it held.
            if( _fpwX[int64] != null ) {
                _fpwX[int64].Close();
                _fpwX[int64] = null;
            }

            // A close request ends here with true, whether or not the slot held a file.
            if( open == false )
                return true; //Done.

            //-ファイル存在チェック-//
            string fname = get_filenameFullpath(ts, false);
            // get_filenameFullpath was called with checkExists false, so existence is tested here
            // instead; this lets "igError" turn a missing file into a logged no-op.
            if( KjFile.Exists(ref fname, true) == false ) {
                // With the "igError" flag a missing file still returns true, but the slot stays
                // empty, so a later readText on it fails with "file is NOT opened".
                if( isFlagged(ts, "igError") ) {
                    uLog(stage+" NotFound (igError): "+fname);
                    return true; //No next step.
                }
                uLogError(stage+" NotFound: "+fname);
                return false;
            }

            //-エンコーディングの取得-//
            string encodingKeyword = ts.get2ndString_igC("enc");
            // "enc" goes through command_set_var, so it may be a literal or a variable; only its
            // string output is used and the number and bytes are discarded.
            long tmpNumber = 0;
            byte[] tmpBin;
            command_set_var(encodingKeyword, out tmpNumber, out string encoding, out tmpBin);

            // A null or empty encoding defaults to "UTF-8".
            if( KjString.isNOZLS(encoding) )
                encoding = "UTF-8";

            bool success = false;

            //-RW開いて検査-//
            _fpwX[int64] = new KjLog(fname, true); //rwMode=true
            // "bin" (any case) opens a binary reader. A value starting with '*' passes a null
            // encoding to readText_open. Anything else is passed as the encoding name, e.g.
            // enc:"Shift_JIS".
            if( encoding.Equals("bin", StringComparison.OrdinalIgnoreCase) ) {
                success = _fpwX[int64].readBin_open();
            } else if( encoding[0] == '*' ) { //明示的に、テキストで読む。
                success = _fpwX[int64].readText_open(null);
            } else {
                success = _fpwX[int64].readText_open(encoding);
            }
            // The new KjLog stays in the slot even when its open call fails, so command_fileStatus
            // reports "open" for it until it is closed.
            uLog(stage+" readOpen: fileName=\""+fname+"\" enc="+encoding+" result="+success);

            return success;
        }
        private bool command_write_openClose(KjString lin, bool open)
        {
            // The log prefix carries the open flag, so open and close calls can be told apart in
            // the log.
            string stage = "[command_write_openClose]"+" open="+open;

            TripleStr ts = null;
            if( lin != null && lin.useLatter(':') )
                ts = lin.get_elementValue_bsEsc(true);
            if( ts == null )
                ts = new TripleStr(0); //For no error.

            string lin0 = lin.String;

            long int64 = 0;
            string varName;

            varName = ts.get2ndString_igC("id");
            // Same "id" handling as command_readOpen: default 0, a non-integer fails, and the
            // range 0..15 is checked next.
            if( varName != null ) if( conv_typedInteger(varName, out int64) == false ) {
                uLogError(stage+" ? "+varName);
                return false;
            }
            stage = string.Concat(stage, "[fileId=", int64, "]");
            if( int64 < 0 || int64 > 15 ) {
                uLogError(stage+" Bad 'id' \""+lin0+"\"");
                return false;
            }

            uLog(stage+" Got fileId");

            //-空-//
            while( open == false ) { //open=false
                //-掃除-//  _fpwX と KjLog:RW を初期化
                if( _fpwX == null ) {
                    _fpwX = new KjLog[16];
                    for(int jx=0; jx < 16; jx++)
                        _fpwX[jx] = null;
                }
                // A missing slot is only logged. The try below then throws on the null entry and
                // swallows it, so fname stays "" and the reporting steps work with an empty name.
                if( _fpwX[int64] == null )
                    uLogError(stage+" _fpwX["+int64+"] is null");

                string fname = ""; //For no error.
                // FileName is read before Close, so the path is still available to the hash and
                // name outputs after the handle is gone.
                try {
                    fname = _fpwX[int64].FileName;
                    _fpwX[int64].Close();
                } catch {}
                _fpwX[int64] = null;

                // "O:md5Hash" hashes the file just closed. Binary targets get the returned bytes.
                // String targets get whatever get_MD5hash_ofFile leaves in the ref argument, which
                // starts as the .NET hex format string "X2".
                varName = ts.get2ndString_igC("O:md5Hash");
                if( varName != null ) {
                    string hashEncoding = "X2";
                    byte[] buf = EncDec.get_MD5hash_ofFile(fname, ref hashEncoding);
                    object varHashkey = get_varHashkey(varName, out varType varTyped);
                    if( varTyped == varType.bit_isBinary || varTyped == varType.binLocal )
                        setValue_fromBinary(varTyped, varHashkey, buf);
                    else if( varTyped == varType.bit_isString || varTyped == varType.strLocal )
                        setValue_fromString(hashEncoding, varHashkey, varTyped);
                }
                // "O:name" reports the closed file's path, or "" when that path no longer exists
                // on disk.
                varName = ts.get2ndString_igC("O:name");
                if( varName != null ) {
                    object varHashkey = get_varHashkey(varName, out varType varTyped);
                    if( KjFile.Exists(ref fname, true) == false ) {
                        uLogError(stage+" NoFile \""+fname+"\"");
                        fname = "";
                    }
                    if( varTyped == varType.bit_isString )
                        setString_str(varHashkey, fname);
                    else if( varTyped == varType.strLocal )
                        setString_strl(varHashkey, fname);
                }
                // Closing always returns true, including when the slot was empty or the close
                // threw.
                return true; //Done.
            }

            //-掃除-//  _fpwX と KjLog:RW を初期化
            if( _fpwX == null ) {
                // On the open path the array is also created on first use, and any file already in
                // the slot is closed before a new one is stored.
                _fpwX = new KjLog[16];
                for(int jx=0; jx < 16; jx++)
                    _fpwX[jx] = null;
            }
            if( _fpwX[int64] != null ) {
                _fpwX[int64].Close();
                _fpwX[int64] = null;
            }

            if( open == false )
                return true; //Done.

            //-ファイル名、エンコーディングを取得-//
            string fileName = get_filenameFullpath(ts, false);
            // The encoding is resolved like in command_readOpen: literal or variable, with "UTF-8"
            // when null or empty.
            string encodingKeyword = ts.get2ndString_igC("enc");
            long tmpNumber = 0;
            byte[] tmpBin;
            command_set_var(encodingKeyword, out tmpNumber, out string encoding, out tmpBin);

            if( KjString.isNOZLS(encoding) )
                encoding = "UTF-8";
            uLog(stage+" enc=\""+encoding+"\"");

            //-すでに在るならすでに在る。append対象判定用。-//
            bool newlyCreate = true;
            // "append" is parsed with readAsBool, defaulting to false. Appending happens only when
            // it is true and the file already exists. For example, append:1 on a missing file
            // still creates it afresh.
            string keyword = ts.get2ndString_igC("append");
            bool tmpBool = false;
            readAsBool(keyword, ref tmpBool);
            if( tmpBool && KjFile.Exists(fileName, true) ) {
                newlyCreate = false;
            }
            uLog(stage+" fname=\""+fileName+"\", newlyCreate="+newlyCreate);

            bool success = false;

            //-WRITE開く-//
            _fpwX[int64] = new KjLog(fileName, true); //rwMode=true
            // "bin" opens for binary writing, passing newlyCreate so an existing file is appended
            // when requested. Text either appends to the existing file or creates a new one.
            if( encoding.Equals("bin", StringComparison.OrdinalIgnoreCase) ) {
                success = _fpwX[int64].writeBin_open(newlyCreate); //append mode or not
            } else if( newlyCreate == false ) { //Existing. Keep the encoding.
                success = _fpwX[int64].writeText_openAppend(encoding, false); //without BOM
            } else { //newly create or NOT exists.
                success = _fpwX[int64].writeText_openAfresh(encoding, false); //without BOM
            }
            uLog(stage+" writeOpen: fileName=\""+fileName+"\", result="+success);

            // On failure the parsed arguments are dumped twice, first to the internal _log and
            // then to _userLog, leaving ts.Log pointing at _userLog.
            if( success == false ) {
                //use original log (Not by config).
                ts.Log = _log;
                ts.dump();
                ts.Log = _userLog;
                ts.dump();
            }
            // When "O:result" names a variable, it receives "OK: <path>" or "NG: <path>" and the
            // command returns true even on failure, so the script decides what to do. Without it,
            // a failed open returns false.
            varName = ts.get2ndString_igC("O:result");
            object varHashkey2 = get_varHashkey(varName, out varType varTyped2);
            if( varHashkey2 != null ) {
                string tmpStr = "OK: " + fileName;
                if( success == false )
                    tmpStr = "NG: " + fileName;
                setValue_fromString(tmpStr, varHashkey2, varTyped2);
                return true;
            }
            return success;
        }
        private bool command_readText(KjString lin)
        {
            string stage = "[command_readText]";

            TripleStr ts = null;
            if( lin != null && lin.useLatter(':') )
                ts = lin.get_elementValue_bsEsc(true);
            // Unlike the open commands, a line with no ':' part is an error here, since a target
            // variable is required.
            if( ts == null ) {
                uLogError(stage+" ? "+lin.String);
                return false;
            }

            string lin0 = lin.String;

            long int64 = 0;

            string varName;
            // A failed "id" conversion is not reported; only the 0..15 range check below guards
            // the slot number.
            varName = ts.get2ndString_igC("id");
            if( varName != null )
                conv_typedInteger(varName, out int64);
            stage = string.Concat(stage, "[fileId=", int64, "]");
            if( int64 < 0 || int64 > 15 ) {
                uLogError(stage+" ? fileId");
                return false;
            }

            uLog(stage+" Got fileId");

            //-ファイルはオープンされてる?-//
            if( _fpwX == null || _fpwX[int64] == null ) {
                uLogError(stage+" ? file is NOT opened");
                return false;
            }

            //-read先の変数全部(NULL=空)-//
            varName = ts.get2ndString_igC("O:string");
            if( varName == null )
                varName = ts.get2ndString_igC("O:bin");
            object varHashkey = get_varHashkey(varName, out varType varTyped);
            // An "index" argument selects list mode, where every remaining line is stored as a
            // separate element.
            object varIndex = get_varPrefix_and_targetType(ts, "index", out varType varAever, out varKind varRever, true);

            //-読み込むサイズ-//
            long readByteLen = 4096;
            // "rCount" limits a binary read and is capped at 1 MiB, e.g. rCount:2000000 becomes
            // 1048576. Without it 4096 bytes are read. Text modes ignore it.
            varName = ts.get2ndString_igC("rCount"); //読み取り上限（とりあえず0でも可）
            if( varName != null ) {
                conv_typedInteger(varName, out readByteLen);
                if( readByteLen > 1048576L )
                    readByteLen = 1048576;
                uLog(stage+" rCount="+readByteLen);
            }

            string str = "";
            byte[] binData = null;

            // Binary mode is chosen by the bit_isBinary flag in the variable type. It reads up to
            // readByteLen bytes into a fresh buffer and gets back the number actually read.
            if( (varTyped & varType.bit_isBinary) == varType.bit_isBinary ) { //Binary data.
                binData = new byte[readByteLen];
                int readTotalByte = _fpwX[int64].readBin_read((int)readByteLen, ref binData);

                // Zero bytes read means end of file: the slot is closed and emptied, the target
                // receives null, and O:count receives the count that was read.
                if( readTotalByte < 1 ) {
                    _fpwX[int64].Close();
                    _fpwX[int64] = null;
                    uLog(stage+" End of File, closed");
                    binData = null;
                }
                setValue_fromBinary(varTyped, varHashkey, binData);
                setValue_fromLong(ts, "O:count", readTotalByte);

            } else if( varIndex != null ) { //Stored in List.
                // List mode reads lines until end of file or until set_prefixedValue refuses a
                // store, which also advances readerIndex. The slot is closed afterwards in either
                // case, so one call consumes the whole file.
                long readerIndex = 0;
                int readLineCount = 0;
                for(;;) {
                    str = _fpwX[int64].ReadLine();
                    if( str == null )
                        break;
                    if( set_prefixedValue(varRever, varIndex, ref readerIndex, null, null, varAever, str) == false )
                        break;
                    readLineCount++;
                }
                setValue_fromLong(ts, "O:count", readLineCount);

                //-EOF-//
                _fpwX[int64].Close();
                _fpwX[int64] = null;
                uLog(stage+" End of File, closed");
            } else { //単一文字列
                // Single-string mode reads one line per call. At end of file the slot is closed
                // and "" is stored with O:count 0. Since an empty line also gives "" and 0, only
                // the closed slot (see command_fileStatus) tells end of file apart.
                str = _fpwX[int64].ReadLine();
                if( str == null ) {
                    _fpwX[int64].Close();
                    _fpwX[int64] = null;
                    uLog(stage+" End of File, closed");
                    str = "";
                }
                setValue_fromString(str, varHashkey, varTyped);
                setValue_fromLong(ts, "O:count", str.Length);
            }
            // Once the slot is open, the result is always true, even at end of file.
            return true;
        }
        private bool command_write(KjString lin, bool ln) //Return LN(with CRLF) or not.
        {
            string stage = "[command_write]";

            TripleStr ts = null;
            if( lin != null && lin.useLatter(':') )
                ts = lin.get_elementValue_bsEsc(true);
            if( ts == null ) {
                uLogError(stage+" ? "+lin.String);
                return false;
            }

            //-ファイル番号-//
            long int64 = 0;

            string varName;
            // A negative "id" is clamped to slot 0 rather than rejected, e.g. id:-3 writes to slot
            // 0; only values above 15 fail the check below.
            varName = ts.get2ndString_igC("id");
            if( varName != null ) {
                conv_typedInteger(varName, out int64);
                if( int64 < 0 ) //I set default as 0.
                    int64 = 0;
            }
            stage = string.Concat(stage, "[fileId=", int64, "]");
            if( int64 < 0 || int64 > 15 ) {
                uLogError(stage+" ? fileId");
                return false;
            }

            uLog(stage+" Got fileId");

            //-0	長整数	P	書き込みバイト数(-1なら線形書込)-//
            long writeByteLen = -1;
            // "count" matters only for binary data; the default -1 means write the whole array.
            varName = ts.get2ndString_igC("count");
            if( varName != null ) {
                conv_typedInteger(varName, out writeByteLen);
                uLog(stage+" write count="+writeByteLen);
            }

            //-書き込むデータ-//
            string strWrite = ts.get2ndString_igC("w");
            // "w" is resolved by command_set_var, and the returned kind decides whether a number,
            // a string or bytes are written.
            long longWrite;
            string strWrite2;
            byte[] binWrite2;
            varKind tmpKind;
            tmpKind = command_set_var(strWrite, out longWrite, out strWrite2, out binWrite2);

            //-書き込み-//
            if( _fpwX == null || _fpwX[int64] == null ) {
                uLogError(stage+" ? file is NOT opened");
                return false;
            }
            // A number is written as its decimal text. ln chooses between writeText_one and
            // writeText_noCRLF.
            if( tmpKind == varKind.LONG ) {
                if( ln )
                    _fpwX[int64].writeText_one(longWrite.ToString());
                else
                    _fpwX[int64].writeText_noCRLF(longWrite.ToString());
            } else if( tmpKind == varKind.STR ) {
                if( ln )
                    _fpwX[int64].writeText_one(strWrite2);
                else
                    _fpwX[int64].writeText_noCRLF(strWrite2);
            } else if( tmpKind == varKind.BIN ) {
                // With no usable count, the binary write length is the array length, or 0 for a
                // null array. For example, a 10-byte value without "count" writes 10 bytes.
                if( writeByteLen < 0 ) {
                    if( binWrite2 != null ) //== varKind.BIN
                        writeByteLen = binWrite2.Length;
                    else
                        writeByteLen = 0;
                }
                // A count larger than the array is passed through unchanged to writeBin_one.
                _fpwX[(int)int64].writeBin_one(binWrite2, (int)writeByteLen); //Auto append.
            } else {
                // An unresolvable "w" is only logged; the command still returns true.
                uLogError(stage+" error \""+strWrite+"\"");
            }
            return true;
        }
        private bool command_write0(KjString lin, bool crlf)
        {
            string stage = "[command_write0]";
            try {
                if( lin == null )
                    return false;

                // command_write0 always writes to slot 0 and has no "id" key. Slot 0 must already
                // be open, otherwise the resulting exception is caught and logged below and false
                // is returned.
                lin.useLatter(':');

                // The text after ':' is evaluated as a '+' or space separated expression by
                // convToPlaneStr and written as one plain string.
                string str = convToPlaneStr(lin.String, false);

                if( crlf ) {
                    // A negative return from the write call counts as failure.
                    if( _fpwX[0].writeText_one(str) < 0 )
                        return false;
                } else {
                    if( _fpwX[0].writeText_noCRLF(str) < 0 )
                        return false;
                }
                return true;
            } catch(Exception exc) {
                uLogError(stage+lin.String+"\r\n"+exc.ToString());
            }
            return false;
        }
        #endregion

        //
        #region [YINYANG PACK]
        private bool command_yinyangPack(KjString lin)
        {
            string stage = "[command_yinyangPack]";
            try {
                if( lin == null )
                    return false;

                lin.useLatter(':');

                // The same expression is evaluated, but each token becomes a separate element
                // packed by KjString.yinyangPack instead of being concatenated; null becomes "".
                string str = convToPlaneStr(lin.String, true);

                if( str == null )
                    str = "";

                //対象str変数はstring[0]であると決めうち。
                long int64 = 0;
                // The key is a boxed long 0, so the packed string always lands in string variable
                // 0, overwriting its previous value.
                setString_str(int64, str);
                return true;
            } catch(Exception exc) {
                uLogError(stage+lin.String+"\r\n"+exc.ToString());
            }
            return false;
        }
        private bool command_yinyangPackAppend(KjString lin, bool removeMode)
        {
            string stage = "[command_yinyangPackAppend]";
            uLog(stage + KjString.str_Enter);

            TripleStr ts = null;
            if( lin != null ) {
                // A line without ':' returns false without logging, whereas a null line is logged
                // as empty below.
                if( lin.useLatter(':') == false )
                    return false;
                ts = lin.get_elementValue_bsEsc(true);
            }
            if( ts == null ) {
                uLogError(stage+" lin empty");
                return false;
            }

            // A missing "src" is treated as an empty packed string.
            string strSrc = getStrValue(ts, "src");
            if( strSrc == null )
                strSrc = "";

            string strX = strSrc;
            // In both modes a missing "remove" or "append" value leaves the source unchanged, and
            // that unchanged source is still stored in "O:str".
            if( removeMode ) { //-remove-//
                string removeVal = getStrValue(ts, "remove");
                if( removeVal != null )
                    strX = KjString.yinyangPackRemove(strSrc, removeVal);
            } else { //-append-//
                // Duplicates are allowed only when the "allowDup" flag is set; the check itself is
                // done by KjString.yinyangPackAppend.
                string appendVal = getStrValue(ts, "append");
                if( appendVal != null ) {
                    bool allowDup = false;
                    if( isFlagged(ts, "allowDup") )
                        allowDup = true;
                    strX = KjString.yinyangPackAppend(strSrc, appendVal, allowDup);
                }
            }

            //create => "O:str=string.new_combined"
            setValue_fromString(ts, "O:str", strX);

            // Always returns true after storing, whether or not anything was added or removed.
            uLog(stage + KjString.str_End);
            return true;
        }
        #endregion

        //
        #region [FILE READ]
        //------
        private bool command_readBinfile(KjString lin)
        {
            string stage = "[command_readBinfile]";

            TripleStr ts = null;
            if( lin != null && lin.useLatter(':') )
                ts = lin.get_elementValue_bsEsc(true);
            if( ts == null ) {
                uLogError(stage+" ? "+lin.String);
                return false;
            }

            string lin0 = lin.String;

            //-Fileフル・パス名-//
            string fileName = get_filenameFullpath(ts, true);
            // checkExists is true here, so any path that does not resolve to an existing file ends
            // up here as null.
            if( fileName == null ) {
                uLogError(stage+" NoFile");
                return false;
            }

            // A file that readBinFile cannot read becomes an empty array, so the target still
            // receives a zero-length KjByte.
            byte[] buf = KjLog.readBinFile(fileName);

            if( buf == null )
                buf = new byte[0];
            // The whole file is wrapped with its full length as the used size.
            KjByte ctx = new KjByte(buf, buf.Length);

            // "o:data" must name a global (bit_isBinary) or local (binLocal) binary variable. The
            // KjByte object is assigned straight into _bin or _binl, replacing the previous value.
            string varName = ts.get2ndString_igC("o:data");
            object varHashkey = get_varHashkey(varName, out varType varTyped);
            if( varHashkey == null ) {
                uLogError(stage+" ? "+varName);
                return false;
            }

            if( varTyped == varType.bit_isBinary ) //Assume array.
                _bin[varHashkey] = ctx;
            else if( varTyped == varType.binLocal ) //Assume array.
                _binl[varHashkey] = ctx;
            else {
                uLogError(stage+" varType? "+lin.String);
                return false;
            }
            return true;
        }
        private bool command_readTextfile(KjString lin)
        {
            string stage = "[command_readTextfile]";

            TripleStr ts = null;
            if( lin != null && lin.useLatter(':') )
                ts = lin.get_elementValue_bsEsc(true);
            if( ts == null ) {
                uLogError(stage+" ? "+lin.String);
                return false;
            }

            string lin0 = lin.String;

            //-Fileフル・パス名-//
            string fileName = get_filenameFullpath(ts, true);
            if( fileName == null ) {
                // With the "allow_NoFile" flag, a missing file yields "" in "O:str" and success
                // instead of an error.
                if( isFlagged(ts, "allow_NoFile") ) {
                    setValue_fromString(ts, "O:str", "");
                    return true;
                }
                uLogError(stage+" NoFile");
                return false;
            }
            //-エンコーディング-//
            string encoding = getStrValue(ts, "enc");

            //-文字列として読み込み-//
            string str;
            // A given encoding is passed to KjLog.readFile2 with a last argument of false. With no
            // encoding, null and true are passed instead. Both calls pass KjString.CrLf.
            if( KjString.notNOZLS(encoding) ) {
                str = KjLog.readFile2(fileName, encoding, KjString.CrLf, false);
                setValue_fromString(ts, "O:str", str);

            } else { //nullOrEmpty => "*auto*"
                // The whole file goes into "O:str" in a single call; no slot in _fpwX is used.
                str = KjLog.readFile2(fileName, null, KjString.CrLf, true);
                setValue_fromString(ts, "O:str", str);
            }
            return true;
        }
        //----(FILE Info)----//
        private bool command_fileStatus(KjString lin) //get status
        {
            string stage = "[command_fileStatus]";

            TripleStr ts = null;
            if( lin != null && lin.useLatter(':') )
                ts = lin.get_elementValue_bsEsc(true);
            if( ts == null ) {
                uLogError(stage+" ? "+lin.String);
                return false;
            }

            string lin0 = lin.String;

            long int64 = 0;
            string varName;
            varName = ts.get2ndString_igC("id");
            if( varName != null ) {
                conv_typedInteger(varName, out int64);
                if( int64 < 0 )
                    int64 = 0;
            }
            stage = string.Concat(stage, "[fileId=", int64, "]");
            if( int64 < 0 || int64 > 15 ) {
                uLogError(stage+" ? fileId");
                return false;
            }
            uLog(stage+" Got fileId");

            // "open" only means the slot holds a KjLog. That includes one whose open call failed,
            // because both open commands store the object before opening it.
            string str = "close";
            if( _fpwX != null && _fpwX[int64] != null )
                str = "open";

            // The status goes only into string variables, written directly into _str or _strl; any
            // other type is an error.
            varName = ts.get2ndString_igC("O:status");
            object varHashkey = get_varHashkey(varName, out varType varTyped);
            if( varHashkey == null ) {
                uLogError(stage+" ? "+varName);
                return false;
            }
            if( varTyped == varType.bit_isString )
                _str[varHashkey] = str;
            else if( varTyped == varType.strLocal )
                _strl[varHashkey] = str;
            else {
                uLogError(stage+" varType? "+lin.String);
                return false;
            }
            return true;
        }
        #endregion

        //
        #region [PARSERs]
        public string get_filenameFullpath(TripleStr tStr, bool checkExists = true)
        {
            string stage = "[get_filenameFullpath]";

            //-フル・パス-//
            string src = tStr.get2ndString_igC("file");
            long tmpLong;
            byte[] tmpBin;
            varKind kind = command_set_var(src, out tmpLong, out string file, out tmpBin);
            // "file" must resolve to a string through command_set_var; a number, bytes or a
            // missing key return null after logging.
            if( kind != varKind.STR || file == null ) {
                uLogError(stage+" ? file= , file_src=\"" +src+ "\", file=\"" +file+ "\", tmp="+kind);
                return null;
            }
            // Leading and trailing spaces and tabs are trimmed, so a name made only of blanks
            // counts as empty.
            file = file.Trim(' ', '\t');
            if( file.Length < 1 ) {
                uLogError(stage+" ? file= , file_src=\"" +src+ "\", file=\"" +file+ "\"");
                return null;
            }
            // Keywords in the name are expanded by KjLog.convert_Keywords before the path form is
            // checked.
            file = KjLog.convert_Keywords(file);
            //フル・パスならば即座に戻る。
            while( file.Length > 2 ) { //Match X:
                // This one-pass loop treats the name as absolute when it has more than two
                // characters and its second character is ':' or '\'. For example, "C:\a.txt" and
                // "\\srv\x" return at once, while "data.txt" breaks out to the directory logic
                // below.
                if( file[1] != ':' && file[1] != '\\' ) //C:Match or \\LAN-server\...
                    break; //負のマッチ
                // An absolute path skips "dir" entirely; with checkExists, a missing file returns
                // null.
                if( checkExists ) {
                    if( KjFile.Exists(file, true) == false )
                        return null;
                    return file;
                }
                return file;
            }

            //-作業ディレクトリ-//
            string dir;
            string value = tStr.get2ndString_igC("dir");
            // Without "dir", a relative name fails when checkExists is true, even if the file
            // exists in _workDir. Otherwise it is resolved against _workDir.
            if( value == null ) {
                if( checkExists )
                    return null; //エラーになる。
                dir = _workDir;
            } else {
                // A given "dir" must also resolve to a string through command_set_var, or null is
                // returned.
                kind = command_set_var(value, out tmpLong, out dir, out tmpBin);
                if( kind != varKind.STR )
                    return null; //error.
            }

            // The directory and the relative name are joined by KjDir.createFullPath, and
            // existence is checked again when required.
            file = KjDir.createFullPath(dir, file);
            if( checkExists ) {
                if( KjFile.Exists(file, true) == false )
                    return null;
            }
            return file;
        }
        public string convToPlaneStr(string src, bool yinyangPack)
        {
            string stage = "[convToPlaneStr]";

            // Quoted segments are first swapped for placeholders and saved in sss, so separators
            // inside quotes survive the split below.
            KjString sb = new KjString(src);
            SSSutil sss = null;

            //-一時的に退避("で囲まれた文字列)-//
            sb.embracingReplacer('"', '"', true, ref sss, "$$$TPS$$$");

            //-いったん分割-//
            StringUtil splited = sb.splitBy_chars(true, false, ' ', '\t', '\u3000', '+');

            // The text is split on space, tab, ideographic space (U+3000) and '+'. For example, "a
            // b" + x gives the two tokens "a b" (still quoted) and x. A null result logs and
            // returns "".
            if( splited == null ) {
                log(stage+" Empty: "+src);
                return "";
            }

            // Exactly one accumulator is used: a StringUtil list for packing or a StringBuilder
            // for plain concatenation.
            StringBuilder sbx = null;
            StringUtil sul = null;
            if( yinyangPack )
                sul = new StringUtil(null, 0);
            else
                sbx = new StringBuilder(256);

            // Tokens are taken from the front, so the output keeps their original order.
            while( splited.Length > 0 ) {
                string strD;
                if( (strD = splited.getTop(true)) == null )
                    break;

                KjString klin = new KjString(strD);

                // The saved quoted text is put back into this token before it is examined.
                klin.embracingReplacer_reverse(sss); //退避した文字列を元に戻す
                // A quoted token is unwrapped, has its escapes rewritten and is wrapped in quotes
                // again; this rewrapped form is what command_set_var receives.
                if( klin.isEmbracedBy('"', '"') ) {
                    //次にカスタム文字列の「外側の」ダブルクォートを取り除く
                    klin.Trim_byPairOnce('"', '"', "");
                    //次に「"」と「\」をエスケープし、エスケープ文字列に「"」で変換する
                    klin.escapeOff();
                    klin.escapeQuote();
                    //次にカスタム文字列を「"」で囲む
                    klin.prepend("\"");
                    klin.append("\"");
                }

                //変数を解釈して、型を割り出しておく
                varKind kind = command_set_var(klin.String, out long longVal, out string strVal, out byte[] binVal);

                // Numbers are added as decimal text and strings as they are. Kinds other than
                // these three are dropped without a message. For example, 12 + "ab" gives "12ab",
                // or a pack of "12" and "ab".
                if( kind == varKind.LONG ) {
                    if( yinyangPack )
                        sul.add(longVal.ToString());
                    else
                        sbx.Append(longVal);
                } else if( kind == varKind.STR ) {
                    if( yinyangPack )
                        sul.add(strVal);
                    else
                        sbx.Append(strVal);
                } else if( kind == varKind.BIN ) {
                    // Binary values are decoded as UTF-8 text before they are added.
                    strVal = ByteConv.other2Uni("UTF-8", binVal);
                    if( yinyangPack )
                        sul.add(strVal);
                    else
                        sbx.Append(strVal);
                }
            }
            // The result is the packed list or the joined string, depending on the mode chosen
            // above.
            if( yinyangPack )
                return KjString.yinyangPack(sul);
            return sbx.ToString();
        }
        #endregion

        //
        #region «公開鍵／秘密鍵／証明書»
        //
        private bool command_pkcsEnvelopedCmsDecrypt(KjString lin)
        {
            string stage = "[command_pkcsEnvelopedCmsDecrypt]";

            try {
                // A null line is the only early failure here; later problems are reported through
                // the result variable instead.
                if( lin == null ) {
                    uLogError(stage+" lin is null!");
                    return false;
                }

                // The arguments start after the first ':' when one exists.
                if( lin.Divide(":", null) )
                    lin.useLatter();

                //-"O:command:name..."-//
                TripleStr ts = lin.get_elementValue_bsEsc(true);

                string varName;

                //-O:result=rslt-//
                varName = ts.get2ndString_igC("O:rslt");
                // "O:rslt" receives every error message, each starting with "NG:". If a step
                // fails, the message is stored and the command still returns true, so the script
                // has to check this variable.
                object varHashkey1 = get_varHashkey(varName, out varType varTyped1);

                //-暗号の復号化が失敗しても以下“処理は継続する”-//
                //-作業ディレクトリ-//
                string curDir = get_filenameFullpath(ts, true) ?? "NG: No file";
                // checkExists is true here, so a missing input file becomes the "NG: No file"
                // message.
                if( curDir.StartsWith("NG:") ) { //Error messages follows "NG:".
                    uLogError(stage+curDir);
                    setValue_fromString(curDir, varHashkey1, varTyped1);
                    return true; //Done.
                }

                //-Read input file(Note: not readTextfile::File.readlines(), simply it read bytes).-//
                byte[] rawBuf = KjLog.readBinFile(curDir);
                // A file that cannot be read is reported as "NG:Empty file" together with its
                // path.
                if( rawBuf == null ) {
                    string err = "NG:Empty file, "+curDir;
                    uLogError(stage+err);
                    setValue_fromString(err, varHashkey1, varTyped1);
                    return true; //Done.
                }

                //-Decoding...-//
                EnvelopedCms eCms = new EnvelopedCms();
                try {
                    // Decode parses the raw bytes as a CMS/PKCS#7 EnvelopedData message; malformed
                    // input throws, and the exception text goes into the result.
                    eCms.Decode(rawBuf);
                } catch(Exception exc1) {
                    string err = "NG:eCms.Decode() Error, "+exc1.ToString();
                    uLogError(stage+err);
                    setValue_fromString(err, varHashkey1, varTyped1);
                    return true; //Done.
                }
                uLog(stage+" eCms.Decode() OK");

                try {
                    // Decrypt with no arguments searches the current user's and the local
                    // machine's certificate stores for a private key matching one of the message's
                    // recipients; if none is found, it throws.
                    eCms.Decrypt();
                } catch(Exception exc2) {
                    string err = "NG:eCms.Decrypt() Error, "+exc2.ToString();
                    uLogError(stage+err);
                    setValue_fromString(err, varHashkey1, varTyped1);
                    return true; //Done.
                }
                uLog(stage+" eCms.Decrypt() OK");

                byte[] str = null;
                try {
                    // Any exception while reading the decrypted content leaves str null, which is
                    // then reported as empty content.
                    str = eCms.ContentInfo.Content;
                } catch { ; }

                // Empty content gets its own "NG:" message naming the input path.
                if( str == null ) {
                    string err = "NG: eCms.ContentInfo.Content is empty, "+curDir;
                    uLogError(stage+err);
                    setValue_fromString(err, varHashkey1, varTyped1);
                    return true; //Done.
                }

                //-Save file-//
                KjLog kLog = new KjLog( curDir+".out", false);
                // The plaintext is written to the input path plus ".out", e.g. "C:\d\msg.p7m"
                // becomes "C:\d\msg.p7m.out". On success "O:rslt" is not set; only the log shows
                // "OK:".
                kLog.writeBinData(str, true); //Existing file is allowed.
                uLog(stage+"OK: "+kLog.FileName);
                return true;
            } catch(Exception exc) {
                uLogError(stage+exc.ToString());
            }
            return false;
        }
        //
        #endregion

        //
        #region [EXEC and PARAM]
        /// <summary>
        /// [command_exec]
        //=Lv exec>"exe:'C:\\WINDOWS\\system32\\cmd.exe' params:'/c dir' timeoutSec:5m"
        //=Lv exec>"exe:'C:\\WINDOWS\\system32\\cmd.exe' params:'/c dir' noWindow:1 timeoutSec:999"
        //=Lv exec>"exe:'C:\\temp\\WinFormsX.exe' params:'/SilentRun C:\\WINDOWS\\system32\\cmd.exe' timeoutSec:5m"
        //=Lv exec>0	文字列	変数	exe-	実行ファイル名、又はシェル
        //=Lv exec>1	文字列	変数	params-	実行パラメータ、ダブルクォートで囲める。
        //=Lv exec>2	整数	即値	timeoutSec=300	実行タイムアウト
        //=Lv exec>3	整数	即値	noWindow=1	子ウィンドウ開かない(noWindow_if_Xp, noWindow_all, showWindow)
        //=Lv exec>4	文字列	変数	rslt-	子プロセスの実行結果が返る。
        /// </summary>
        /// <param name="lin">[-exec]:"exe:'C:\\WINDOWS\\system32\\cmd.exe' params:'/c dir' timeoutSec:5m"</param>
        /// <returns></returns>
        private bool command_exec(KjString lin)
        {
            string stage = "[command_exec]";

            if( lin == null ) {
                uLogError(stage+" lin is null!");
                return false;
            }

            string lin0 = lin.String; //Preserve orginal.

            // lin0 was saved before this split, so the original text can be handed to
            // command_exec_verb unchanged.
            if( lin.Divide(":", null) ) //Normal case, but the test is also hit.
                lin.useLatter(); //[-exec]:"..."

            // The key lookups below return each pair's members, and element [1] is used as the
            // value.
            TripleStr ts = lin.get_elementValue_bsEsc(true); //bsEscape, omitTop0
            object[] tmpMems = null;

            //-exe-KEY, compatible with [-exe>0]
            long tmpIndex = ts.getIndexAndMembers_byTypeA("exe", ref tmpMems);
            // Without "exe", a "verb" key sends the command to command_exec_verb; with neither key
            // the command fails.
            if( tmpIndex == ts.NullIndex ) {
                // command_exec_verb receives the original line and the parsed pairs, and its
                // result is returned as is.
                if( ts.getIndexAndMembers_byTypeA("verb", ref tmpMems) != ts.NullIndex ) {
                    return command_exec_verb(lin0, ts); //[-exec]:"verb=openas file=\"c:\\...txt\""
                }
                uLogError(stage+" \'exe\'-or-\'verb\' is NOT found, \""+lin.String+"\"");
                return false;
            } 

            //-exe-value-//  [-exec]:"exe:'dir' params:'/c c:\\windows\\win.ini' ..."
            KjString klin = new KjString(tmpMems[1] as string);
            // A quoted exe value is normalized the same way as quoted tokens in convToPlaneStr
            // before command_set_var resolves it.
            if( klin.isEmbracedBy('"', '"') ) {
                //次にカスタム文字列の「外側の」ダブルクォートを取り除く
                klin.Trim_byPairOnce('"', '"', "");
                //次に「"」と「\」をエスケープし、エスケープ文字列に「"」で変換する
                klin.escapeOff();
                klin.escapeQuote();
                //次にカスタム文字列を「"」で囲む
                klin.prepend("\"");
                klin.append("\"");
            }
            // The executable must resolve to a string, either a literal or a string variable.
            varKind kind = command_set_var(klin.String, out long longVal9, out string strVal9, out byte[] binVal9);
            if( kind != varKind.STR ) {
                uLogError(stage+" Bad \'exe=\', \""+klin.String+"\"");
                return false;
            }

            //-Params-KEY compatible with [-exe>1]
            tmpMems = null;
            // "params" is required even when the program needs no arguments; without it the
            // command fails.
            if( ts.getIndexAndMembers_byTypeA("params", ref tmpMems) == ts.NullIndex ) {
                uLogError(stage+" \'params=\' NOT found, \""+lin.String+"\"");
                return false;
            }

            //-params-value-//
            klin = new KjString(tmpMems[1] as string);
            if( klin.isEmbracedBy('"', '"') ) {
                //次にカスタム文字列の「外側の」ダブルクォートを取り除く
                klin.Trim_byPairOnce('"', '"', "");
                //次に「"」と「\」をエスケープし、エスケープ文字列に「"」で変換する
                klin.escapeOff();
                klin.escapeQuote();
                //次にカスタム文字列を「"」で囲む
                klin.prepend("\"");
                klin.append("\"");
            }
            kind = command_set_var(klin.String, out long longVal8, out string strVal8, out byte[] binVal8);

            // A numeric params value is turned into its decimal text, e.g. params:6 becomes "6".
            if( kind == varKind.LONG ) { //[-exec]:"exe:'VER.EXE' params:6"
                strVal8 = longVal8.ToString();
                kind = varKind.STR;
            }
            if( kind != varKind.STR ) {
                uLogError(stage+" Bad \'params=\', \""+klin.String+"\"");
                return false;
            }

            //-Timeout(-sec)=300-//
            long param3SecTimeout = 300;
            // The default timeout is 300 seconds; "timeoutSec" is parsed by getLongValue.
            string keyword = ts.get2ndString_igC("timeoutSec");
            if( keyword != null )
                getLongValue(keyword, ref param3SecTimeout);
            // Values below 1 become -999, and after the multiplication by 1000 below, -999000
            // milliseconds is passed to Run2. For example, 300 becomes 300000.
            if( param3SecTimeout < 1 )
                param3SecTimeout = -999;
            //-非表示-//
            bool param4Minish = true;
            // The window flags are tested in this order and the first match wins. "noWindow_if_Xp"
            // depends on isVista. A plain "noWindow" value is read as a bool, and without any flag
            // the value stays true.
            if( ts.getIndex_igC("noWindow_if_Xp") == 0 ) { //WinXP
                if( isVista )
                    param4Minish = false;
                else
                    param4Minish = true;
            } else if( ts.getIndex_igC("noWindow_all") == 0 ) {
                param4Minish = true;
            } else if( ts.getIndex_igC("showWindow") == 0 ) { //GUI => Window to be fore.
                param4Minish = false;
            } else if( (keyword = ts.get2ndString_igC("noWindow")) != null ) { //GUI
                readAsBool(keyword, ref param4Minish); //bool
            }

            // The logged line shows the executable, the parameters and the timeout in seconds,
            // before the run starts.
            uLog(stage+" exe="+strVal9+"「"+strVal8+"」timeoutSec="+param3SecTimeout);

            //---------------NEW-ASYNC-BASED-CALL---------------//
            //strVal9 is cmd.exe or AppName.exe in env.cur.path or full-path name.
            string rslt = KjGoProcess.Run2(strVal9, strVal8, param4Minish, _workDir, (int)param3SecTimeout * 1000);
            //--------------^NEW-ASYNC-BASED-CALL^--------------//

            uLog(stage+" exe="+strVal9+"「"+strVal8+"」, result="+rslt);

            // The string returned by KjGoProcess.Run2 is stored in "O:rslt" when that variable is
            // given.
            keyword = ts.get2ndString_igC("O:rslt");
            object varHashkey1 = get_varHashkey(keyword, out varType varTyped1);
            setValue_fromString(rslt, varHashkey1, varTyped1);

            // Once the process call has returned, the command reports success regardless of what
            // the child process produced.
            return true;
        }
        //
        #endregion

        //
    }
}
