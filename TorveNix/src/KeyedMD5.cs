using System;
using System.Security.Cryptography;

namespace TorveNix
{
  /// <summary>
  /// Keyed MD5 (HMAC-MD5, RFC 2104), as CRAM-MD5 and APOP-like logins use it.
  /// </summary>
public class KeyedMD5{
  private byte[] _key;
  public KeyedMD5(byte[] key){
    _key=(key==null) ? new byte[0] : key;
  }
  public byte[] ComputeHash(byte[] data){
    using(HMACMD5 h=new HMACMD5(_key)){
      return h.ComputeHash(data==null ? new byte[0] : data);
    }
  }
  public byte[] get_keyedMD5bytes(byte[] data){
    return ComputeHash(data);
  }
  /// The text as UTF-8.
  public byte[] get_keyedMD5bytes(string text){
    return ComputeHash(ByteConv.ToUtf8(text==null ? "" : text));
  }
}//end of class
}//end of namespace
