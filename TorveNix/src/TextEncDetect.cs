using System;

namespace TorveNix
{
  /// <summary>
  /// Guesses the encoding of raw bytes: a BOM, ISO-2022-JP escapes, plain ASCII, valid UTF-8, then
  /// Shift_JIS against EUC-JP by their byte patterns.
  /// </summary>
public static class TextEncDetect{
  /// Code page of the first len bytes, -1 when unknown or plain ASCII; enc is its name (null when
  /// unknown).
  public static int get_codePage(byte[] buf, int len, out string enc){
    return get_codePage(buf, 0, len, true, out enc);
  }
  public static int get_codePage(byte[] buf, int off, int len, bool japanese, out string enc){
    enc=null;
    if(buf==null || off<0 || len<1){ return -1; }
    if(off+len>buf.Length){ len=buf.Length-off; }
    if(len<1){ return -1; }
    int end=off+len;
    //--BOM
    if(len>=3 && buf[off]==0xEF && buf[off+1]==0xBB && buf[off+2]==0xBF){ enc="UTF-8"; return 65001; }
    if(len>=2 && buf[off]==0xFF && buf[off+1]==0xFE){ enc="UTF-16"; return 1200; }
    if(len>=2 && buf[off]==0xFE && buf[off+1]==0xFF){ enc="UTF-16BE"; return 1201; }
    //--7bit
    bool high=false, esc=false;
    for(int i=off; i<end; i++){
      if(buf[i]>=0x80){ high=true; break; }
      if(buf[i]==0x1B && i+2<end
	&& ((buf[i+1]==(byte)'$' && (buf[i+2]==(byte)'@' || buf[i+2]==(byte)'B' || buf[i+2]==(byte)'('))
	  || (buf[i+1]==(byte)'(' && (buf[i+2]==(byte)'J' || buf[i+2]==(byte)'I')))
      ){ esc=true; }
    }
    if(! high){
      if(esc){ enc="ISO-2022-JP"; return 50220; }
      // Plain ASCII fits most charsets, so it tells nothing.
      return -1;
    }
    //--UTF-8 (a sequence cut by the end of the buffer still counts)
    if(utf8Errors(buf, off, end)==0){ enc="UTF-8"; return 65001; }
    if(! japanese){ return -1; }
    int sjisHit, eucHit;
    int sjisErr=sjisErrors(buf, off, end, out sjisHit);
    int eucErr=eucErrors(buf, off, end, out eucHit);
    if(sjisErr<eucErr || (sjisErr==eucErr && sjisHit>eucHit)){
      enc="Shift_JIS"; return 932;
    }
    if(eucErr<sjisErr || (eucErr==sjisErr && eucHit>sjisHit)){
      enc="EUC-JP"; return 51932;
    }
    return -1;
  }
  private static int utf8Errors(byte[] b, int i, int end){
    int err=0;
    while(i<end){
      byte c=b[i];
      int n;
      if(c<0x80){ i++; continue; }
      else if(c>=0xC2 && c<=0xDF){ n=1; }
      else if(c>=0xE0 && c<=0xEF){ n=2; }
      else if(c>=0xF0 && c<=0xF4){ n=3; }
      else{ err++; i++; continue; }
      int j=1;
      for(; j<=n && i+j<end; j++){
	if((b[i+j]&0xC0)!=0x80){ break; }
      }
      if(j<=n && i+j<end){ err++; i++; continue; }
      i+=j;
    }
    return err;
  }
  /// hit counts the pairs of hiragana/katakana (lead 0x82, 0x83), the commonest in Japanese text.
  private static int sjisErrors(byte[] b, int i, int end, out int hit){
    int err=0; hit=0;
    while(i<end){
      byte c=b[i];
      if(c<0x80 || (c>=0xA1 && c<=0xDF)){ i++; continue; }
      if((c>=0x81 && c<=0x9F) || (c>=0xE0 && c<=0xFC)){
	if(i+1>=end){ break; }
	byte d=b[i+1];
	if(d>=0x40 && d<=0xFC && d!=0x7F){
	  if(c==0x82 || c==0x83){ hit++; }
	  i+=2; continue;
	}
      }
      err++; i++;
    }
    return err;
  }
  /// hit counts the pairs of hiragana/katakana (lead 0xA4, 0xA5).
  private static int eucErrors(byte[] b, int i, int end, out int hit){
    int err=0; hit=0;
    while(i<end){
      byte c=b[i];
      if(c<0x80){ i++; continue; }
      if(c>=0xA1 && c<=0xFE){
	if(i+1>=end){ break; }
	if(b[i+1]>=0xA1 && b[i+1]<=0xFE){
	  if(c==0xA4 || c==0xA5){ hit++; }
	  i+=2; continue;
	}
      }
      else if(c==0x8E){
	if(i+1>=end){ break; }
	if(b[i+1]>=0xA1 && b[i+1]<=0xDF){ i+=2; continue; }
      }
      else if(c==0x8F){
	if(i+2>=end){ break; }
	if(b[i+1]>=0xA1 && b[i+2]>=0xA1){ i+=3; continue; }
      }
      err++; i++;
    }
    return err;
  }
}//end of class
}//end of namespace
