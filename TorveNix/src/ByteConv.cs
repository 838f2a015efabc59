using System;
using System.Text;

namespace TorveNix
{
  /// <summary>
  /// Conversions between strings and bytes. "Ascii" maps each byte to the char of the same value
  /// and back (so byte positions and char positions agree); other encodings go through TextEnc.
  /// A conversion that fails returns null.
  /// </summary>
public static class ByteConv{
  public static string Ascii2Uni(byte[] src){
    if(src==null){ return null; }
    return Ascii2Uni(src, src.Length);
  }
  public static string Ascii2Uni(byte[] src, int len){
    if(src==null){ return null; }
    if(len<0 || len>src.Length){ len=src.Length; }
    char[] c=new char[len];
    for(int i=0; i<len; i++){ c[i]=(char)src[i]; }
    return new string(c);
  }
  /// <summary>
  /// Ascii2Uni as a KjString. mode bit 2 drops trailing CRs, bit 4 trailing LFs.
  /// </summary>
  public static KjString Ascii2UniStr(int mode, byte[] src, int len){
    if(src==null){ return null; }
    if(len<0 || len>src.Length){ len=src.Length; }
    while(len>0 && (((mode&2)==2 && src[len-1]==0x0d) || ((mode&4)==4 && src[len-1]==0x0a))){
      len--;
    }
    return new KjString(Ascii2Uni(src, len));
  }
  /// Each char becomes one byte; chars above 0xFF become '?'.
  public static byte[] ToAscii(string src){
    if(src==null){ return null; }
    byte[] b=new byte[src.Length];
    for(int i=0; i<b.Length; i++){
      char c=src[i];
      b[i]=(c<=0xFF) ? (byte)c : (byte)'?';
    }
    return b;
  }
  public static byte[] ToUtf8(string src){
    if(src==null){ return null; }
    return Encoding.UTF8.GetBytes(src);
  }
  public static byte[] ToUtf8(char c){
    return Encoding.UTF8.GetBytes(new char[]{c});
  }
  /// <summary>
  /// The string in the named charset. charset becomes the name used; null when the name is
  /// unknown (a null name means UTF-8).
  /// </summary>
  public static byte[] Uni2Other(string src, ref string charset){
    if(src==null){ return null; }
    if(charset!=null){
      int cp;
      string n=charset;
      TextEnc.getEncodeInt(ref n, out cp, false);
      if(cp<0){ return null; }
    }
    try{
      return TextEnc.getEncoding(ref charset).GetBytes(src);
    }catch{}
    return null;
  }
  public static string other2Uni(string enc, byte[] src){
    if(src==null){ return null; }
    return other2Uni_byCount(enc, src, 0, src.Length);
  }
  /// len bytes from the top; a negative len means all.
  public static string other2Uni(string enc, byte[] src, int len){
    if(src==null){ return null; }
    if(len<0 || len>src.Length){ len=src.Length; }
    return other2Uni_byCount(enc, src, 0, len);
  }
  /// The bytes from offset up to (not including) endPos.
  public static string other2Uni(string enc, byte[] src, int offset, int endPos){
    return other2Uni_byCount(enc, src, offset, endPos-offset);
  }
  public static string other2Uni_byCount(string enc, byte[] src, int offset, int count){
    return other2Uni_byCount(TextEnc.getEncoding(enc), src, offset, count);
  }
  public static string other2Uni_byCount(Encoding enc, byte[] src, int offset, int count){
    if(src==null || enc==null){ return null; }
    if(offset<0 || count<0 || offset+count>src.Length){ return null; }
    //--a UTF-8 BOM is not text
    if(enc.CodePage==65001 && count>=3 && src[offset]==0xEF && src[offset+1]==0xBB && src[offset+2]==0xBF){
      offset+=3; count-=3;
    }
    try{
      return enc.GetString(src, offset, count);
    }catch{}
    return null;
  }
  /// "0a1B ff" -> {0x0a, 0x1b, 0xff}: pairs of hex digits, other chars skipped; null on an odd digit.
  public static byte[] toBin_fromHexDump(string src){
    if(src==null){ return null; }
    byte[] b=new byte[src.Length/2];
    int n=0, hi=-1;
    foreach(char c in src){
      int v=Uri.IsHexDigit(c) ? Uri.FromHex(c) : -1;
      if(v<0){ continue; }
      if(hi<0){ hi=v; continue; }
      b[n++]=(byte)((hi<<4)|v);
      hi=-1;
    }
    if(hi>=0){ return null; }
    Array.Resize(ref b, n);
    return b;
  }
  public static string toStr_X2(byte[] src){
    return toHex(src, "X2");
  }
  public static string toStr_x2(byte[] src){
    return toHex(src, "x2");
  }
  private static string toHex(byte[] src, string fmt){
    if(src==null){ return null; }
    StringBuilder sb=new StringBuilder(src.Length*2);
    foreach(byte b in src){ sb.Append(b.ToString(fmt)); }
    return sb.ToString();
  }
}//end of class
}//end of namespace
