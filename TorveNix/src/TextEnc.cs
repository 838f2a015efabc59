using System;
using System.Text;

namespace TorveNix
{
  /// <summary>
  /// Names and code pages of text encodings, over System.Text.Encoding.
  /// A null or unknown name resolves to UTF-8 (no BOM), the suite's default.
  /// </summary>
public static class TextEnc{
  /// <summary>
  /// Kind of an encoding name. Style_KJS: the whole string is one encoding name, as KjLog writes it
  /// on the top line of a file (writeText_open with writeEncYes).
  /// </summary>
  public enum EncodingDefinication : int {
    None=0,
    Style_KJS=1,
  }

  /// Charsets offered for choice, as KjSelectForm reads its rows: label, value (IANA name), comment.
  public static readonly string[] IANAcharSetTable={
    "UTF-8", "UTF-8", "Unicode",  "Shift_JIS", "Shift_JIS", "日本語",
    "EUC-JP", "EUC-JP", "日本語 (UNIX)",  "ISO-2022-JP", "ISO-2022-JP", "日本語 (JIS)",
    "US-ASCII", "US-ASCII", "英数字",  "ISO-8859-1", "ISO-8859-1", "西欧 (Latin-1)",
  };
  /// IANAcharSetTable, and the less common ones (the same rows).
  public static readonly string[] IANAcharSetTableEx={
    "UTF-8", "UTF-8", "Unicode",  "Shift_JIS", "Shift_JIS", "日本語",
    "EUC-JP", "EUC-JP", "日本語 (UNIX)",  "ISO-2022-JP", "ISO-2022-JP", "日本語 (JIS)",
    "US-ASCII", "US-ASCII", "英数字",  "ISO-8859-1", "ISO-8859-1", "西欧 (Latin-1)",
    "UTF-16", "UTF-16", "Unicode",  "UTF-16BE", "UTF-16BE", "Unicode",  "UTF-16LE", "UTF-16LE", "Unicode",
    "UTF-7", "UTF-7", "Unicode",  "windows-1252", "windows-1252", "西欧 (Windows)",  "ISO-8859-15", "ISO-8859-15", "西欧 (Latin-9)",
    "Big5", "Big5", "中国語 (繁体字)",  "GB2312", "GB2312", "中国語 (簡体字)",  "EUC-KR", "EUC-KR", "韓国語",
    "ISO-2022-KR", "ISO-2022-KR", "韓国語 (メール)",  "KOI8-R", "KOI8-R", "ロシア語",  "windows-1251", "windows-1251", "キリル文字 (Windows)",
  };

  /// alias (lower case) -> {name, code page}
  private static readonly string[][] _aliases={
    new string[]{"utf-8", "UTF-8", "65001"}, new string[]{"utf8", "UTF-8", "65001"},
    new string[]{"utf-8n", "UTF-8", "65001"}, new string[]{"x-utf8", "UTF-8", "65001"},
    new string[]{"shift_jis", "Shift_JIS", "932"}, new string[]{"shift-jis", "Shift_JIS", "932"},
    new string[]{"sjis", "Shift_JIS", "932"}, new string[]{"x-sjis", "Shift_JIS", "932"},
    new string[]{"ms_kanji", "Shift_JIS", "932"}, new string[]{"cp932", "Shift_JIS", "932"},
    new string[]{"ms932", "Shift_JIS", "932"}, new string[]{"windows-31j", "Shift_JIS", "932"},
    new string[]{"euc-jp", "EUC-JP", "51932"}, new string[]{"eucjp", "EUC-JP", "51932"},
    new string[]{"euc", "EUC-JP", "51932"}, new string[]{"x-euc-jp", "EUC-JP", "51932"},
    new string[]{"iso-2022-jp", "ISO-2022-JP", "50220"}, new string[]{"jis", "ISO-2022-JP", "50220"},
    new string[]{"csiso2022jp", "ISO-2022-JP", "50220"},
    new string[]{"us-ascii", "US-ASCII", "20127"}, new string[]{"ascii", "US-ASCII", "20127"},
    new string[]{"iso-8859-1", "ISO-8859-1", "28591"}, new string[]{"latin1", "ISO-8859-1", "28591"},
    new string[]{"utf-16", "UTF-16", "1200"}, new string[]{"utf-16le", "UTF-16LE", "1200"},
    new string[]{"unicode", "UTF-16", "1200"}, new string[]{"utf-16be", "UTF-16BE", "1201"},
    new string[]{"utf-7", "UTF-7", "65000"}, new string[]{"utf-32", "UTF-32", "12000"},
  };

  /// <summary>
  /// Looks the name up. On success name becomes the canonical name and codePage the code page;
  /// otherwise codePage is -1 and name is kept. token: name is one word cut out of free text or a
  /// file name, and only the names of the table above count. Otherwise the first line of name
  /// (a charset name, or a file's top line) is taken, and every name the framework knows counts.
  /// </summary>
  public static EncodingDefinication getEncodeInt(ref string name, out int codePage, bool token){
    codePage=-1;
    if(name==null){ return EncodingDefinication.None; }
    string t=name;
    if(! token){
      int eol=t.IndexOfAny(new char[]{'\r', '\n'});
      if(eol>=0){ t=t.Substring(0, eol); }
      if(t.Length>64){ return EncodingDefinication.None; }
    }
    t=t.Trim(' ', '\t', '\r', '\n', '"', '\'', '\u3000');
    if(t.Length<1){ return EncodingDefinication.None; }
    string lo=t.ToLowerInvariant();
    for(int i=0; i<_aliases.Length; i++){
      if(_aliases[i][0]==lo){
	name=_aliases[i][1];
	codePage=int.Parse(_aliases[i][2]);
	return EncodingDefinication.Style_KJS;
      }
    }
    if(token){ return EncodingDefinication.None; }
    try{
      Encoding e=Encoding.GetEncoding(t);
      name=e.WebName;
      codePage=e.CodePage;
      return EncodingDefinication.Style_KJS;
    }catch{}
    return EncodingDefinication.None;
  }
  /// <summary>
  /// Encoding of the name; null or unknown gives UTF-8 and the name is set to the one used.
  /// </summary>
  public static Encoding getEncoding(ref string name){
    int cp;
    string n=name;
    getEncodeInt(ref n, out cp, false);
    try{
      if(cp>=0 && cp!=65001){
	Encoding e;
	if(n=="UTF-16BE"){ e=new UnicodeEncoding(true, false); }
	else if(n=="UTF-16" || n=="UTF-16LE"){ e=new UnicodeEncoding(false, false); }
	else{ e=Encoding.GetEncoding(cp); }
	name=n;
	return e;
      }
    }catch{}
    name="UTF-8";
    return new UTF8Encoding(false);
  }
  public static Encoding getEncoding(string name){
    return getEncoding(ref name);
  }

  /// <summary>
  /// Guesses the charset of the bytes (see TextEncDetect); def when nothing fits or the text is
  /// plain ASCII. japanese also weighs Shift_JIS and EUC-JP against each other.
  /// </summary>
  public static string encTypeAutoDetect(byte[] bin, int offset, int len, bool japanese, string def){
    if(bin==null){ return def; }
    if(offset<0){ offset=0; }
    if(len<0 || offset+len>bin.Length){ len=bin.Length-offset; }
    if(len<1){ return def; }
    string enc;
    int cp=TextEncDetect.get_codePage(bin, offset, len, japanese, out enc);
    if(cp<0){ return def; }
    return enc;
  }
  public static string encTypeAutoDetect(KjByte kjb, bool japanese, string def){
    if(kjb==null){ return def; }
    return encTypeAutoDetect(kjb.Buffer, kjb.StartPos, kjb.Length, japanese, def);
  }
  /// ISO-2022-JP: 7-bit data holding a JIS escape (ESC $ @, ESC $ B, ESC ( J ...).
  public static bool isIso2022jp(byte[] bin){
    if(bin==null){ return false; }
    return TextEncDetect.get_codePage(bin, 0, bin.Length, true, out string enc)==50220;
  }

  /// <summary>
  /// Content-Transfer-Encoding as a number: 7bit 7, 8bit 8, binary 9, quoted-printable 16,
  /// x-uuencode 22, base64 64; 0 when absent or unknown.
  /// </summary>
  public static int ctEncCode(string ctEnc){
    if(ctEnc==null){ return 0; }
    switch(ctEnc.Trim(' ', '\t', '"').ToLowerInvariant()){
      case "7bit": return 7;
      case "8bit": return 8;
      case "binary": return 9;
      case "quoted-printable": return 16;
      case "x-uuencode": case "uuencode": case "x-uue": return 22;
      case "base64": return 64;
    }
    return 0;
  }
  /// <summary>
  /// The Content-Transfer-Encoding under which text of the charset can go as it is: 7 for 7-bit
  /// charsets (US-ASCII, ISO-2022-*, UTF-7), 9 for UTF-16/32 (NUL bytes), 8 for the others, -1 for
  /// an unknown charset.
  /// </summary>
  public static int getRecommendableCtEncInt(string charset){
    int cp;
    getEncodeInt(ref charset, out cp, false);
    if(cp<0){ return -1; }
    if(cp==20127 || cp==65000 || (cp>=50220 && cp<=50229)){ return 7; }
    if(cp==1200 || cp==1201 || cp==12000 || cp==12001){ return 9; }
    return 8;
  }
  public static string getRecommendableCtEncStr(string charset){
    int i=getRecommendableCtEncInt(charset);
    if(i==7){ return "7bit"; }
    if(i==9){ return "binary"; }
    return "8bit";
  }
}//end of class
}//end of namespace
