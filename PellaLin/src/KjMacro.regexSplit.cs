/*
 * Macro commands that work on files, directories, regular expressions, string splitting, string
 * joining and random numbers. Every command takes the text after the first ':' in its line and
 * parses it into a TripleStr of attributes, which it reads case-insensitively. Results go into
 * macro variables through get_varHashkey and the setValue_* helpers. Array-like results use two
 * shared helpers. get_varPrefix_and_targetType picks the variable prefix and storage type from the
 * attribute name. set_prefixedValue then stores successive values under keys such as "prefix.0",
 * "prefix.1" or numeric keys counted up from the prefix. Most handlers return false only when the
 * line cannot be parsed or a required attribute is missing; other failures are reported through a
 * result variable or the log.
 */
using System;
using System.Collections.Generic;		//List<T>
//
using TorveNix;							//KjString,KjFile,KjDir,KjLog,EncDec

namespace PellaLin {
	public partial class KjMacro {

		/// <summary>
		/// Encrypts the source file, or decrypts it when decMode is true. The outcome goes into the
		/// variable named by O:result as "OK:" or an "NG: ..." message. After parsing succeeds,
		/// every outcome returns true, so a script sees failures only through that variable.
		/// </summary>
		private bool command_file_encDec(KjString lin, bool decMode) {
			const string F="[command_file_encDec]";
			try {
				if(_userDebug) { uLog(F+KjString.str_Enter); }
				string lin_key;
				TripleStr tStr=null;
				if(lin != null) {
					if(lin.useLatter(':')) {
						tStr=lin.get_elementValue_bsEsc(true);
					}
				}
				if(tStr == null) {
					uLogError(F+" lin empty");
					return false;
				}
				// The result variable is resolved before any check, so later NG paths can write
				// their message into it.
				lin_key="O:result";
				string resultAttrib=tStr.get2ndString_igC(lin_key);
				varType resultVarType;
				object htab=get_varHashkey(resultAttrib,out resultVarType);
				// A null path means the "file" attribute could not be resolved to an existing
				// file; this is reported through the result variable rather than by returning
				// false.
				string fullpath_src=get_filenameFullpath(tStr,true);
				if(fullpath_src == null) {
					lin_key="NG: file NotFound";
					uLogError(F+lin_key);
					setValue_fromString(lin_key,htab,resultVarType);
					return true;
				}
				string fullpath_dst=null;
				lin_key=tStr.get2ndString_igC("to");
				// The while loop serves only as a breakable block; it runs when "to" yields no
				// value. Encoding then defaults to source+".enc". Decoding strips a trailing
				// ".enc", so "a.txt.enc" becomes "a.txt". Decoding any other name without "to" is
				// an NG result.
				while (!getStringValue(lin_key,ref fullpath_dst)) {
					if(decMode == false) {
						fullpath_dst=fullpath_src+".enc"; break;
					}
					//-- decMode
					if(fullpath_src.EndsWith(".enc") == true) {
						// Removes the four characters of ".enc".
						fullpath_dst=fullpath_src.Substring(0,fullpath_src.Length-4); break;
					}
					lin_key="NG: ? to=";
					uLogError(F+lin_key);
					setValue_fromString(lin_key,htab,resultVarType);
					return true;
				}
				string key_in=null;
				lin_key=tStr.get2ndString_igC("key");
				getStringValue(lin_key,ref key_in);
				if(KjString.isNOZLS(key_in)) {
					lin_key="NG: key is NOZLS, "+lin.String;
					uLogError(F+lin_key);
					setValue_fromString(lin_key,htab,resultVarType);
					return true;
				}
				lin_key=null;
				// The key is hashed as UTF-8 text with MD5, which gives 16 bytes. Only the first 8
				// bytes are handed to EncDec as the key material.
				byte[] md5_hash=EncDec.get_MD5hash(key_in,"UTF-8",ref lin_key);
				byte[] md5_hash_half8=new byte[8];
				Array.Copy(md5_hash,0,md5_hash_half8,0,8);
				bool done=true;
				if(decMode == true) {
					if(_userDebug) { uLog(F+" Decode \""+fullpath_src+"\""); }
					done=EncDec.DecryptFile(fullpath_src,fullpath_dst,null,md5_hash_half8);
				}
				else {
					if(_userDebug) { uLog(F+" Encode \""+fullpath_src+"\""); }
					EncDec.EncryptFile(fullpath_src,fullpath_dst,null,md5_hash_half8);
				}
				// Success is judged by whether the destination file exists afterwards. In decode
				// mode the DecryptFile return value also counts.
				if(done == false || KjFile.Exists(fullpath_dst,true) == false) {
					lin_key="NG: file Not Created, to="+fullpath_dst;
					uLogError(F+lin_key);
					setValue_fromString(lin_key,htab,resultVarType);
					return true;
				}
				setValue_fromString("OK:",htab,resultVarType);
				if(_userDebug) { uLog(F+KjString.str_End); }
				return true;
			}
			catch(Exception e) {
				uLogError(F+e.ToString());
				return false;
			}
		}

		/// <summary>
		/// Mode 0 creates the directory named by "dir"; any other mode deletes it. Either way the
		/// boolean outcome goes to O:rslt.
		/// </summary>
		private bool command_file_dir(KjString lin,int mode) {
			const string F="[command_file_dir]";
TripleStr tStr=null;
if(lin != null) {
if(lin.useLatter(':')) {
tStr=lin.get_elementValue_bsEsc(true);
}
}
if(tStr == null) {
uLogError(F+" lin empty");
return false;
}
string file_dir=getStrValue(tStr,"dir");
if(KjString.isNOZLS(file_dir)) {
uLogError(F+" \"dir\" NotFound");
return false;
}
// "ifExists" is optional and defaults to true. A value that readAsBool cannot read aborts the
// command.
if(mode == 0) {
bool ifExists=true;
string lin_key="ifExists";
string attribus=tStr.get2ndString_igC(lin_key);
varKind ifExists_kind;
if(attribus != null) {
ifExists_kind=readAsBool(attribus,ref ifExists);
if(ifExists_kind == varKind.error) {
uLogError(F+" ? ifExists, "+lin.String);
return false;
}
}
// The ifExists flag is passed through to KjDir.createDir unchanged.
bool rslt=KjDir.createDir(file_dir,ifExists);
setValue_fromObject(tStr,"O:rslt",rslt);
}
else {
//delete
bool subTree=false;
if(isFlagged(tStr,"subDir")) {
subTree=true;
}
// The "subDir" flag lets the delete remove a whole tree. The stored result comes from checking
// whether the directory still exists, not from deleteDirectory's return value.
bool rslt=KjDir.deleteDirectory(file_dir,subTree);
if(KjDir.Exists(file_dir,false) == true) {
rslt=false;
}
else {
rslt=true;
}
setValue_fromObject(tStr,"O:rslt",rslt);
}
return true;		//支障が無いから常にtrueを戻す
}

/// <summary>
/// Resolves "file" to a full path and stores up to three kinds of information about it. The index
/// attribute gets three info strings, O:size gets the byte size, and O:md5Hash gets the MD5 hash.
/// Attributes that are absent are skipped.
/// </summary>
private bool command_file_pathInfo(KjString lin) {
	const string F="[command_file_pathInfo]";
	TripleStr tStr=null;
	if(lin != null) {
		if(lin.useLatter(':')) {
			tStr=lin.get_elementValue_bsEsc(true);
		}
	}
	if(tStr == null) {
		uLogError(F+" lin empty");
		return false;
	}
	string fullpath=get_filenameFullpath(tStr,true);
	if(fullpath == null) {
		uLogError(F+" \"file\" NotFound: \""+fullpath+"\"");
		return false;
	}
	string attribName;
	varKind prefix_kind;
	varType targetType;
	object prefix;
	attribName="index";
	// When an index prefix such as str.index=info is given, the three strings from get_fInfStrings
	// are stored as info.0, info.1 and info.2 through the shared counter.
	prefix=get_varPrefix_and_targetType(tStr,attribName,out targetType,out prefix_kind);
	if(prefix != null) {
		long suffixCounter=0;
		string[] info=KjFile.get_fInfStrings(fullpath);
		set_prefixedValue(prefix_kind,prefix,ref suffixCounter,null,null,targetType,info[0]);
		set_prefixedValue(prefix_kind,prefix,ref suffixCounter,null,null,targetType,info[1]);
		set_prefixedValue(prefix_kind,prefix,ref suffixCounter,null,null,targetType,info[2]);
	}
	string attrib=tStr.get2ndString_igC("O:size");
	if(attrib != null) {
		long src_size=KjFile.Size(fullpath);
		varType htabType;
		object htab=get_varHashkey(attrib,out htabType);
		setValue_fromLong(src_size,htab,htabType);
	}
	attrib=tStr.get2ndString_igC("O:md5Hash");
	if(attrib != null) {
		// attrMd5Hash goes in as the "X2" format. Because it is passed by ref, its value after the
		// call is what gets stored in the string case.
		string attrMd5Hash="X2";
		byte[] source_md5_hash=EncDec.get_MD5hash_ofFile(fullpath,ref attrMd5Hash);
		varType htabType;
		object htab=get_varHashkey(attrib,out htabType);
		// A binary target receives the raw hash bytes and a string target receives the text form.
		// A long target is left unset.
		if(htabType == varType.bit_isBinary || htabType == varType.binLocal) {
			setValue_fromBinary(htabType,htab,source_md5_hash);
		}
		else if(htabType == varType.bit_isString || htabType == varType.strLocal) {
			setValue_fromString(attrMd5Hash,htab,htabType);
		}
	}
	return true;
}

		//Searches the contents of the file and stores the whole string it hits.
		private bool command_file_regexFilter(KjString lin) {
			// Reads the file line by line and keeps the lines that match "regex". When
			// "regex.replace" is given, every line is written after Regex.Replace instead; a line
			// with no match passes through unchanged. Output goes to "output.file" when it opens,
			// and otherwise to _output.
			const string F="[command_file_regexFilter]";
TripleStr tStr=null;
if(lin != null) {
if(lin.useLatter(':')) {
tStr=lin.get_elementValue_bsEsc(true);
}
}
if(tStr == null) {
uLogError(F+" lin empty");
return false;
}
string src=get_filenameFullpath(tStr,true);
if(src == null) {
uLogError(F+" \"file\" NotFound: "+lin.String);
return false;
}
string match;
string input;
match=tStr.get2ndString_igC("regex");
// Attributes pass through conv_typedString before use. An empty result is treated as absent for
// replace, encode and output settings.
match=conv_typedString(match);
if(KjString.isNOZLS(match)) {
uLogError(F+" \"regex\" NotFound: "+lin.String);
return false;
}
string replace=tStr.get2ndString_igC("regex.replace");
if(replace != null) {
replace=conv_typedString(replace);
if(replace.Length < 1) {
replace=null;
}
}
input=tStr.get2ndString_igC("encode");
if(input != null) {
input=conv_typedString(input);
if(input.Length < 1) {
input=null;
}
}
//output
bool outFile_encode_append=false;
string output_encode=tStr.get2ndString_igC("output.encode");
if(output_encode != null) {
output_encode=conv_typedString(output_encode);
if(output_encode.Length < 1) {
output_encode=null;
}
}
// The output encoding falls back to the input encoding. Naming an explicit output.encode switches
// the append flag on, and "output.encode.write" overrides that flag afterwards.
if(output_encode == null) {
output_encode=input;
}
else {
outFile_encode_append=true;
}
string attrib=tStr.get2ndString_igC("output.encode.write");
if(attrib != null) {
readAsBool(attrib,ref outFile_encode_append);
}
KjLog plug_log=null;
string outFile=tStr.get2ndString_igC("output.file");
if(outFile != null) {
outFile=conv_typedString(outFile);
if(outFile.Length < 1) {
outFile=null;
}
}
// If the output file cannot be opened, plug_log is nulled and the matching lines go to _output
// instead of aborting.
if(outFile != null) {
plug_log=new KjLog(outFile,true);
bool bRslt=plug_log.writeText_openAfresh(output_encode,outFile_encode_append);
if(bRslt == false) {
uLogError(F+" file couldnot write-open: "+outFile);
plug_log=null;
}
}
KjLog klog=new KjLog(src,false);
bool isOpend=klog.readText_open(input);
if(isOpend == false) {
uLogError(F+" file couldnot read-open: "+src);
if(plug_log != null) {
plug_log.Close();
}
return false;
}
// A pattern that fails to compile leaves reg null. Both readers are then closed before returning
// false.
System.Text.RegularExpressions.Regex reg=null;
try {
reg=new System.Text.RegularExpressions.Regex(match);
}
catch {
}
if(reg == null) {
uLogError(F+" Bad RegularExpression: "+match);
klog.Close();
if(plug_log != null) {
plug_log.Close();
}
return false;
}
// input is reused here for each line read; the encoding name it held has already been used to open
// the reader.
while((input=klog.ReadLine()) != null) {
// Replace mode writes each line and skips the match tests below. An exception from Replace drops
// only that line.
if(replace != null) {
string rxRslt=null;
try {
rxRslt=reg.Replace(input,replace);
}
catch {
}
if(rxRslt != null) {
if(plug_log != null) {
plug_log.writeText_one(rxRslt);
}
else {
_output.add(rxRslt);
}
}
continue;
}
// With an output file, only matching lines are written; with no output file, the block below sends
// them to _output.
if(plug_log != null) {
System.Text.RegularExpressions.Match rxRslt=null;
try {
rxRslt=reg.Match(input);
}
catch {
}
if(rxRslt != null && rxRslt.Success == true) {
plug_log.writeText_one(input);
}
continue;
}
System.Text.RegularExpressions.Match result=null;
try {
result=reg.Match(input);
}
catch {
}
if(result != null && result.Success == true) {
_output.add(input);
}
}
klog.Close();
if(plug_log != null) {
plug_log.Close();
}
return true;
}

		/// <summary>
		/// Runs "regex" over the "src" string and stores each group of each match as a string
		/// variable. The number of matches goes to O:count. A missing src or regex stores 0 and
		/// still returns true; a pattern that will not compile returns false.
		/// </summary>
		private bool command_regex(KjString lin) {
			const string F="[command_regex]";
TripleStr tStr=null;
if(lin != null) {
if(lin.useLatter(':')) {
tStr=lin.get_elementValue_bsEsc(true);
}
}
if(tStr == null) {
uLogError(F+" lin empty");
return false;
}
if(_userDebug) {
tStr.Log=_userLog;
tStr.dump();
}
varType htabType=varType.error;
object htab=null;
string lin_key;
// O:count is optional. When it is absent, htab stays null and htabType stays error for the
// setValue_fromLong calls.
lin_key=tStr.get2ndString_igC("O:count");
if(lin_key != null) {
htab=get_varHashkey(lin_key,out htabType);
}
string s1=tStr.get2ndString_igC("src");
s1=conv_typedString(s1);
if(KjString.isNOZLS(s1)) {
uLogError(F+" \"src\" NotFound: "+lin.String);
setValue_fromLong(0,htab,htabType);		//マッチ数0にする
return true;
}
if(_userDebug) {
uLog(F+" src="+s1);
}
string s2=tStr.get2ndString_igC("regex");
s2=conv_typedString(s2);
if(KjString.isNOZLS(s2)) {
uLogError(F+" \"regex\" NotFound: "+lin.String);
setValue_fromLong(0,htab,htabType);		//マッチ数0にする
return true;
}
if(_userDebug) {
uLog(F+" regex="+s2);
}
//Match, Success, Groups
string varPrefix=null;
bool usingStrl=false;
// Prefix lookup order is "prefix", then "strl.prefix", then "str.prefix", and the default is
// "Groups". Only strl.prefix stores into the local string table.
varPrefix=tStr.get2ndString_igC("prefix");
if(varPrefix != null) {
varPrefix=conv_typedString(varPrefix);
}
if(!KjString.notNOZLS(varPrefix)) {
varPrefix=tStr.get2ndString_igC("strl.prefix");
if(varPrefix != null) {
varPrefix=conv_typedString(varPrefix);
}
if(KjString.notNOZLS(varPrefix)) {
usingStrl=true;
}
else {
varPrefix=tStr.get2ndString_igC("str.prefix");
if(varPrefix != null) {
varPrefix=conv_typedString(varPrefix);
}
if(!KjString.notNOZLS(varPrefix)) {
varPrefix="Groups";
}
}
}
if(_userDebug) {
uLog(F+" pref=\""+varPrefix+"\", strl-mode="+usingStrl);
}
// At most 4096 matches are read unless "limit" gives another count.
long fromMatchCount=4096;
lin_key=tStr.get2ndString_igC("limit");
if(lin_key != null) {
conv_typedInteger(lin_key,out fromMatchCount);
}
System.Text.RegularExpressions.Regex reg=null;
try {
reg=new System.Text.RegularExpressions.Regex(s2);
}
catch {
}
if(reg == null) {
uLogError(F+" Bad RegularExpression: "+s2);
return false;
}
System.Text.RegularExpressions.Match match=null;
int count;
// The first pass calls Match and later passes call NextMatch. The loop stops at the first failed
// match, and count ends as the number of successful matches.
for(count=0; count < fromMatchCount; count=count + 1) {
if(count == 0) {
//初回
try {
match=reg.Match(s1);
}
catch {
}
}
else {
try {
match=match.NextMatch();
}
catch {
}
}
if(match == null || match.Success == false) {
break;
}
for(int m=0; m < match.Groups.Count; m=m + 1) {
// The key is prefix.matchIndex.groupIndex, so with the default prefix the second match's first
// capture group is stored as "Groups.1.1". Group 0 is the whole match.
string glHKey=varPrefix+"."+count+"."+m;
if(usingStrl == true) {
setString_strl(glHKey,match.Groups[m].Value);
}
else {
setString_str(glHKey,match.Groups[m].Value);
}
}
}
// When O:count was not given, htab is null here.
setValue_fromLong(count,htab,htabType);
return true;
}

/// <summary>
/// Finds the attribute for key under one of seven names and returns its resolved value as the
/// variable prefix. targetType tells callers which variable table to use, and retvKind tells
/// whether the prefix is a string or a long. Null is returned with both outs set to error when none
/// is present, the value resolves to neither string nor long, binary is refused, or an exception
/// occurs.
/// </summary>
public object get_varPrefix_and_targetType(TripleStr tStr,string key,out varType targetType,out varKind retvKind,bool error_if_bin=true) {
	targetType=varType.error;
	retvKind=varKind.error;
	try {
		string result_attrib;
		// The first name present wins, in this order: bare key, strl., str., int., intl., bin.,
		// binl. A bare key means a string target.
		if((result_attrib=tStr.get2ndString_igC(key)) != null) {
			targetType=varType.bit_isString;
		}
		else if((result_attrib=tStr.get2ndString_igC("strl."+key)) != null) {
			targetType=varType.strLocal;
		}
		else if((result_attrib=tStr.get2ndString_igC("str."+key)) != null) {
			targetType=varType.bit_isString;
		}
		else if((result_attrib=tStr.get2ndString_igC("int."+key)) != null) {
			targetType=varType.bit_isLong;
		}
		else if((result_attrib=tStr.get2ndString_igC("intl."+key)) != null) {
			targetType=varType.intLocal;
		}
		else if((result_attrib=tStr.get2ndString_igC("bin."+key)) != null) {
			targetType=varType.bit_isBinary;
		}
		else if((result_attrib=tStr.get2ndString_igC("binl."+key)) != null) {
			targetType=varType.binLocal;
		}
		else {
			return null;
		}
		long fix_val;
		string fix_str;
		byte[] fix_bin;
		// command_set_var resolves the attribute text to a string, long or binary value, and
		// retvKind reports which one. A LONG result is returned boxed.
		retvKind=command_set_var(result_attrib,out fix_val,out fix_str,out fix_bin);
		if(retvKind == varKind.STR) {
			return fix_str;
		}
		else if(retvKind == varKind.LONG) {
			return fix_val;
		}
		else if(retvKind == varKind.BIN) {
			// Binary prefixes are refused by default; callers must pass error_if_bin=false to
			// receive the byte array.
			if(error_if_bin == true) {
				targetType=varType.error;
				retvKind=varKind.error;
				return null;
			}
			return fix_bin;
		}
		targetType=varType.error;
		retvKind=varKind.error;
		return null;
	}
	catch {
		//停止しても困る
	}
	targetType=varType.error;
	retvKind=varKind.error;
	return null;
}

		//HashTalbeからString[,]配列を作成して戻す作業関数
		//戻り値は1次元．COLUMNを分けて返す
		public string[] get_stringMatrix(TripleStr tStr,string attrib,string attrib_length,string[] columns) {
			// Rows are read from keys of the form prefix.row.column. The row count comes from
			// attrib_length and the column names from columns. The result is flattened row by row.
			// For example, with 2 rows and columns {"a","b"}, cell (1,"b") sits at index 1*2+1=3.
			const string F="[get_stringMatrix]";
			try {
				long longVal=getLongValue(tStr,attrib_length,0);
				// A row count below 1 returns null rather than an empty array.
				int nRows=(int)longVal;
				if(nRows < 1) {
					return null;
				}
				string cWord;
				varKind getKind;
				varType getType;
				object getHKey=get_varPrefix_and_targetType(tStr,attrib,out getType,out getKind);
				string get_hkeyComp=null;
				if(getKind == varKind.STR) {
					get_hkeyComp=getHKey as string;
				}
				else if(getKind == varKind.LONG) {
					long longVal1=(long)getHKey;
					get_hkeyComp=longVal1.ToString();
				}
				uLog(F+" length="+nRows+", attrib="+get_hkeyComp+", tgType="+getType);
				// Cells whose target type is not one of the four handled types keep the
				// placeholder "?".
				string[] matrix=new String[nRows * columns.Length];
				for(int n=0; n < nRows; n=n + 1) {
					for(int m=0; m < columns.Length; m=m + 1) {
						// A long prefix is used here in its decimal text form, so prefix 10 gives
						// keys like "10.0.a".
						string castKey=get_hkeyComp+"."+n+"."+columns[m];		//"自分.行.列"キー先を作る
						cWord="?";
						if(getType == varType.strLocal) {
							cWord=getString_strl(castKey);
						}
						else if(getType == varType.bit_isString) {
							cWord=getString_str(castKey);
						}
						else if(getType == varType.bit_isLong) {
							long longValue=getLong_int(castKey);
							cWord=longValue.ToString();
						}
						else if(getType == varType.intLocal) {
							longVal=getLong_intl(castKey);
							cWord=longVal.ToString();
						}
						matrix[n * columns.Length + m]=cWord;
					}
				}
				return matrix;
			}
			catch {
				//停止しても困る
			}
			return null;
		}

		//9.3. 配列 の分割
		private bool command_split(KjString lin) {
			// Splits "src" into parts and stores them under the "index" prefix. The part count
			// goes to O:length. Split rules are tried in order: "key" splits by a string,
			// "key_chars" splits on any of its characters, and the "yinyangPacked" flag unpacks a
			// packed array. Optional "regex", "regex.match", "max" and "removeEmpty" shape the
			// result.
			const int do_cStrings=0;
			const int do_cChars=1;
			const int do_yinyangPacked=2;
			int i;
			const string F="[command_split]";
			uLog(F+KjString.str_Enter);
TripleStr tStr=null;
if(lin != null) {
if(lin.useLatter(':')) {
tStr=lin.get_elementValue_bsEsc(true);
}
}
if(tStr == null) {
uLogError(F+" ? tStr");
return false;
}
string lin_key=null;
string src=null;
lin_key=tStr.get2ndString_igC("src");
if(!getStringValue(lin_key,ref src)) {
src=null;
}
if(KjString.isNOZLS(src)) {
uLogErrorPrm(F,"src"); return false;
}
// Only one split mode is used. key takes priority over key_chars, and key_chars over the
// yinyangPacked flag.
int doSplit_mode=do_cStrings;
lin_key=tStr.get2ndString_igC("key");
if(KjString.notNOZLS(lin_key)) {
doSplit_mode=do_cStrings;
}
else {
lin_key=tStr.get2ndString_igC("key_chars");
if(KjString.notNOZLS(lin_key)) {
doSplit_mode=do_cChars;
}
else {
if(isFlagged(tStr,"yinyangPacked") == true) {
doSplit_mode=do_yinyangPacked;
}
else {
uLogErrorPrm(F,"key -or- key_chars -or- yinyangPacked"); return false;
}
}
}
string key=null;
if(doSplit_mode == do_cStrings || doSplit_mode == do_cChars) {
if(!getStringValue(lin_key,ref key)) {
key=null;
}
if(KjString.isNOZLS(key)) {
uLogErrorPrm(F,"key -or- key_chars");
return false;
}
}
varKind index_kind;
varType index_type;
object index=get_varPrefix_and_targetType(tStr,"index",out index_type,out index_kind);
if(index == null) {
uLogErrorPrm(F,"index");
tStr.Log=_log;
tStr.dump();
tStr.Log=_userLog;
tStr.dump();
return false;
}
// The default mode is OnRemoveMatch. Setting regex.match to "remove" (case-insensitive) selects
// OnLeaveMatch. Both modes are passed to the regex filter of the chosen split.
string regexFilter=null;
StringUtil.RemoveMode removeExpect;
removeExpect=StringUtil.RemoveMode.OnRemoveMatch;
lin_key=tStr.get2ndString_igC("regex");
getStringValue(lin_key,ref regexFilter);
if(KjString.notNOZLS(regexFilter)) {
string rx_removeFlag="remove";
lin_key=tStr.get2ndString_igC("regex.match");
string attrib=null;
getStringValue(lin_key,ref attrib);
if(KjString.isEquals_igC(attrib,rx_removeFlag) == true) {
removeExpect=StringUtil.RemoveMode.OnLeaveMatch;
}
}
// max defaults to int.MaxValue. In character mode it is the count limit given to String.Split; in
// the other modes it caps how many parts are stored.
long max=2147483647;
lin_key=tStr.get2ndString_igC("max");
if(lin_key != null) {
getLongValue(lin_key,ref max);
}
var SplitOptions_stringCut0=System.StringSplitOptions.None;
string param_removeEmpty=tStr.get2ndString_igC("removeEmpty");
bool do_removeEmpty=false;
varKind rmvEmpty_kind=readAsBool(param_removeEmpty,ref do_removeEmpty);
if(rmvEmpty_kind != varKind.error) {
if(do_removeEmpty == true) {
SplitOptions_stringCut0=System.StringSplitOptions.RemoveEmptyEntries;
}
}
// removeEmpty maps onto StringSplitOptions here. The other modes read do_removeEmpty directly.
if(doSplit_mode == do_cChars) {
//一文字毎に分割/キー文字列に含まれる文字で分割
try {
// String.Split with a count puts the unsplit remainder in the last element. With max=2,
// key_chars=",", "a,b,c" gives "a" and "b,c".
string[] result_slice=src.Split(key.ToCharArray(),(int)max,SplitOptions_stringCut0);
if(regexFilter != null) {
result_slice=KjString.applyRegex(result_slice,regexFilter,removeExpect);
if(result_slice == null) {
result_slice=new String[0];
}
}
setValue_fromLong(tStr,"O:length",result_slice.Length);
long suffixCounter=0;
for(i=0; i < result_slice.Length; i=i + 1) {
set_prefixedValue(index_kind,index,ref suffixCounter,null,null,index_type,result_slice[i]);
}
}
catch(Exception e) {
uLogError(F+e.ToString());
}
}
else if(doSplit_mode == do_cStrings) {
//文字列で分割
StringUtil mlTable=new StringUtil(null,0);
if(do_removeEmpty == true) {
mlTable.split_byString(src,key,false,null);
}
else {
mlTable.split_byString(src,key,true,"");
}
if(regexFilter != null) {
System.Text.RegularExpressions.Regex tgReg=new System.Text.RegularExpressions.Regex(regexFilter);
mlTable.applyRegex(tgReg,removeExpect);
}
setValue_fromLong(tStr,"O:length",mlTable.Length);
long suffixCounter=0;
// getTop(true) is called until it returns null or max parts have been stored.
for(int cl=0; cl < max; cl=cl + 1) {
string cWord=mlTable.getTop(true);
if(cWord == null) {
break;
}
set_prefixedValue(index_kind,index,ref suffixCounter,null,null,index_type,cWord);
}
}
else {
int s;
// Entries from the unpacked array are copied into a StringUtil table. When removeEmpty is set,
// empty entries are skipped, so the filtering and storing below match the string-split path.
string[] ary_slice=KjString.yinyangUnpack(src);
StringUtil mlTable=new StringUtil(null,0);
if(ary_slice != null) {
for(s=0; s < ary_slice.Length; s=s + 1) {
if(do_removeEmpty == true) {
if(KjString.notNOZLS(ary_slice[s]) == true) {
mlTable.add(ary_slice[s]);
}
}
else {
mlTable.add(ary_slice[s]);
}
}
}
if(regexFilter != null) {
System.Text.RegularExpressions.Regex tgReg=new System.Text.RegularExpressions.Regex(regexFilter);
mlTable.applyRegex(tgReg,removeExpect);
}
setValue_fromLong(tStr,"O:length",mlTable.Length);
long suffixCounter=0;
for(int cl=0; cl < max; cl=cl + 1) {
string cWord=mlTable.getTop(true);
if(cWord == null) {
break;
}
set_prefixedValue(index_kind,index,ref suffixCounter,null,null,index_type,cWord);
}
}
uLog(F+" End, key="+key);
	return true;
}

/// <summary>
/// Stores one value under a key built from prefix and the running suffixCounter, and advances the
/// counter only when the store succeeds. A string prefix "arr" with counter 2 gives "arr.2". When
/// suffix is given, the counter indexes it instead, so "arr."+suffix[2]. A non-empty suffix_tail
/// adds "."+tail. A long prefix 10 with counter 2 gives numeric key 12.
/// </summary>
public bool set_prefixedValue(varKind prefix_kind,object prefix,ref long suffixCounter,string[] suffix,string suffix_tail,varType store_value_type,object store_value) {
	const string F="[set_prefixedValue]";
	try {
		if(UserDebug == true) {
			uLog(F+" Enter, prefix_type="+prefix_kind+", store_value_type="+store_value_type);
		}
		string suffixed_key=null;
		object htab=null;
		// A prefix of any other kind leaves htab null and the call fails.
		if(prefix_kind == varKind.STR) {
			if(suffix == null) {
				suffixed_key=(prefix as string)+"."+suffixCounter;
			}
			else {
				suffixed_key=(prefix as string)+"."+suffix[suffixCounter];
			}
			if(KjString.notNOZLS(suffix_tail)) {
				suffixed_key=suffixed_key+"."+suffix_tail;
			}
			htab=suffixed_key;
		}
		else if(prefix_kind == varKind.LONG) {
			htab=(long)prefix + suffixCounter;
		}
		if(htab == null) {
			uLogError(F+" hkey null");
			return false;
		}
		// Long targets cast store_value to long. String values passed with a long target type
		// therefore throw, and the exception is caught and logged below.
		if(store_value_type == varType.bit_isString) {
				setString_str(htab,store_value as string);
				suffixCounter=suffixCounter + 1;
				return true;
		}
		else if(store_value_type == varType.strLocal) {
				setString_strl(htab,store_value as string);
				suffixCounter=suffixCounter + 1;
				return true;
		}
		else if(store_value_type == varType.bit_isLong) {
				setLong_int(htab,(long)store_value);
				suffixCounter=suffixCounter + 1;
				return true;
		}
		else if(store_value_type == varType.intLocal) {
				setLong_intl(htab,(long)store_value);
				suffixCounter=suffixCounter + 1;
				return true;
		}
		uLogError(F+" store_value_type error, "+store_value_type);
		return false;
	}
	catch(Exception e) {
		uLogError(F+e.ToString());
	}
	return false;
}

		//[NEW]配列の与えられたkeys(部分指定)・内容を設定に使用
		//-2:Error: exception
		//0: error or info: length <= 0
		//int Length: SUCCEED: Length >= 1
		public int set_strArray(TripleStr tStr,string attrib,string[] skeys) {
			try {
if(skeys == null) {
return 0;
}
if(skeys.Length < 1) {
return 0;
}
int i;
varKind getKind;
varType getType;
object getHKey=get_varPrefix_and_targetType(tStr,attrib,out getType,out getKind);
if(getHKey == null) {
return 0;
}
// Each key is stored through set_prefixedValue in order. The returned count is skeys.Length even
// if some stores fail.
long suffixCounter=0;
for(i=0; i < skeys.Length; i=i + 1) {
set_prefixedValue(getKind,getHKey,ref suffixCounter,null,null,getType,skeys[i]);
}
return skeys.Length;
}
catch {}
//停止しても困る
return -2;
}

		/// <summary>
		/// Joins kcount stored values into one string, puts "key" between neighbours, and writes it
		/// to O:str. A source prefix that is a string reads keys "prefix.0" to "prefix.(kcount-1)".
		/// A long prefix reads the numeric keys counted up from it.
		/// </summary>
		private bool command_strcat(KjString lin) {
			const string F="[command_strcat]";
			uLog(F+KjString.str_Enter);
TripleStr tStr=null;
if(lin != null) {
if(lin.useLatter(':')) {
tStr=lin.get_elementValue_bsEsc(true);
}
}
if(tStr == null) {
uLogError(F+" ? tStr");
return false;
}
varType htabType=varType.error;
// O:str is optional. When it is absent, the join still runs but nothing is stored.
string lin_key=tStr.get2ndString_igC("O:str");
object htabKey=get_varHashkey(lin_key,out htabType);
long kcount=0;
lin_key=tStr.get2ndString_igC("length");
if(!getLongValue(lin_key,ref kcount)) {
kcount=0;
}
// The separator defaults to the empty string, so values are joined directly when "key" is missing
// or unreadable.
string cat_forNext=null;		//sep=
lin_key=tStr.get2ndString_igC("key");
if(lin_key != null && !getStringValue(lin_key,ref cat_forNext)) {
cat_forNext="";
}
if(cat_forNext == null) {
cat_forNext="";
}
varType src_htabKind;
varKind src_kind;
object src_val=get_varPrefix_and_targetType(tStr,"index",out src_htabKind,out src_kind);
if(src_val == null) {
uLogErrorPrm(F,"index");
tStr.Log=_log;
tStr.dump();
tStr.Log=_userLog;
tStr.dump();
return false;
}
System.Text.RegularExpressions.Regex regexp=null;
StringUtil.RemoveMode reg_method=StringUtil.RemoveMode.OnRemoveMatch;
// The default mode keeps only values that match. With regex.match="remove", matching values are
// dropped instead. A pattern that does not compile disables filtering.
if((lin_key=tStr.get2ndString_igC("regex")) != null) {
string _regexFilter=null;
if(getStringValue(lin_key,ref _regexFilter) && !KjString.isNOZLS(_regexFilter)) {
try {
regexp=new System.Text.RegularExpressions.Regex(_regexFilter);
}
catch {
}
if(regexp != null) {
lin_key=tStr.get2ndString_igC("regex.match");
string attrib_method=null;
getStringValue(lin_key,ref attrib_method);
if(KjString.isEquals_igC(attrib_method,"remove") == true) {
reg_method=StringUtil.RemoveMode.OnLeaveMatch;
}
}
}
}
var SplitOptions_stringCut0=System.StringSplitOptions.None;
string param_removeEmpty=tStr.get2ndString_igC("removeEmpty");
bool do_removeEmpty=false;
varKind rmvEmpty_kind=readAsBool(param_removeEmpty,ref do_removeEmpty);
if(rmvEmpty_kind != varKind.error) {
if(do_removeEmpty == true) {
SplitOptions_stringCut0=System.StringSplitOptions.RemoveEmptyEntries;
}
}
System.Text.StringBuilder work=null;
string attrib;
// The separator goes in before every kept value except the first. With values "a", "" and "b" and
// key ",", the result is "a,,b", or "a,b" when removeEmpty is set.
if(src_kind == varKind.STR) {
string strAry=src_val as string;
for(long i=0; i < kcount; i=i + 1) {
string cattxt=strAry+"."+i;
attrib=getStoredValue_asString(src_htabKind,cattxt);
if(regexp != null) {
try {
System.Text.RegularExpressions.Match result=regexp.Match(attrib);
if(result.Success == true) {
if(reg_method == StringUtil.RemoveMode.OnLeaveMatch) {
attrib=null;
}
}
else if(reg_method == StringUtil.RemoveMode.OnRemoveMatch) {
attrib=null;
}
}
catch {
}
}
if(attrib != null) {
if(attrib.Length >= 1 || SplitOptions_stringCut0 != System.StringSplitOptions.RemoveEmptyEntries) {
if(work == null) {
work=new System.Text.StringBuilder();
}
else {
work.Append(cat_forNext);
}
work.Append(attrib);
}
}
}
}
else {
// A prefix that cannot be unboxed as long starts the numeric range at 0.
long src_idx=0;
try {
src_idx=(long)src_val;
}
catch {
}
for(long i=src_idx; i < src_idx + kcount; i=i + 1) {
attrib=getStoredValue_asString(src_htabKind,i);
if(regexp != null) {
try {
System.Text.RegularExpressions.Match result=regexp.Match(attrib);
if(result.Success == true) {
if(reg_method == StringUtil.RemoveMode.OnLeaveMatch) {
attrib=null;
}
}
else if(reg_method == StringUtil.RemoveMode.OnRemoveMatch) {
attrib=null;
}
}
catch {
}
}
if(attrib != null) {
if(attrib.Length >= 1 || SplitOptions_stringCut0 != System.StringSplitOptions.RemoveEmptyEntries) {
if(work == null) {
work=new System.Text.StringBuilder();
}
else {
work.Append(cat_forNext);
}
work.Append(attrib);
}
}
}
}
// No kept values still stores an empty string.
if(htabKey != null) {
if(work == null) {
work=new System.Text.StringBuilder();
}
if(setValue_fromString(work.ToString(),htabKey,htabType) == false) {
uLogError(F+" End, setStringValue() returned false");
}
}
uLog(F+KjString.str_End);
return true;
}

		/// <summary>
		/// Stores a random integer in O:value and sets the result to the OK prefix. The seed is
		/// optional; when none is given, System.Random is left unseeded.
		/// </summary>
		private bool command_random(KjString lin) {
			const string F="[command_random]";
TripleStr tStr=null;
try {
uLog(F+KjString.str_Enter);
if(lin != null) {
if(lin.useLatter(':')) {
tStr=lin.get_elementValue_bsEsc(true);
}
}
if(tStr == null) {
uLogError(F+" ? tStr");
return false;
}
// The while(true) blocks here are breakable scopes. A seed that cannot be read falls back to the
// unseeded generator.
System.Random r=null;
string lin_key="seed";
string param_val=tStr.get2ndString_igC(lin_key);
if(param_val != null && param_val.Length >= 1) {
while(true) {
long seed=0;
if(!getLongValue(param_val,ref seed)) {
break;
}
// The seed is cast to int, so values outside the int range are truncated.
r=new System.Random((int)seed);
break;
}
}
if(r == null) {
r=new System.Random();
}
//list condition to create value
bool do_created=false;
long returnVal=0;
//1.min/maxによる指定
long higher=0;
lin_key="max";
param_val=tStr.get2ndString_igC(lin_key);
// A readable, non-negative "max" selects a bounded value. A negative or unreadable max falls
// through to the unbounded Next().
if(param_val != null && param_val.Length > 0) {
while(true) {
if(!getLongValue(param_val,ref higher)) {
break;
}
if(higher < 0) {
break;
}
//min
long lower=0;
lin_key="min";
param_val=tStr.get2ndString_igC(lin_key);
if(param_val != null && param_val.Length > 0) {
while(true) {
if(!getLongValue(param_val,ref lower)) {
break;
}
// Random.Next uses an inclusive lower and exclusive upper bound, so min=5 and max=10 give 5 to 9.
// Random.Next throws when min exceeds max, and the catch below then records the NG prefix.
returnVal=r.Next((int)lower,(int)higher);
do_created=true;
break;
}
}
if(do_created == true) {
break;
}
//上限値のみ指定の場合
returnVal=r.Next((int)higher);
do_created=true;
break;
}
}
if(do_created == false) {
//完全ランダムfor Int32
returnVal=r.Next();
do_created=true;
}
setResult(tStr,KjString.OK_PREFIX);
setValue_fromLong(tStr,"O:value",returnVal);
uLog(F+KjString.str_End);
return true;
}
catch(Exception e) {
// Exceptions still return true; the failure is visible only through the NG result.
setResult(tStr,KjString.NG_PREFIX);
uLogError(F+e.ToString());
return true;
}
}

	}
}
