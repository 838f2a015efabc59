using System;

namespace TorveNix
{
  /// <summary>
  /// The out-parameter forms of methods declared with ref (C# cannot overload on ref against out).
  /// Each starts the ref value from its default and calls the declared method.
  /// </summary>
public static class OutForms{
  public static int getTop_wM(this StringUtil su, out string dest, bool deleteYes){
    dest=null;
    return su.getTop_wM(ref dest, deleteYes);
  }
  public static int fetchNext(this StringUtil su, ref int prevLocalIndex, ref string str, out StringUtil checkedPage){
    checkedPage=null;
    return su.fetchNext(ref prevLocalIndex, ref str, ref checkedPage);
  }
  public static bool convertToInt32_hyper(this KjString ks, out int val){
    val=0;
    return ks.convertToInt32_hyper(ref val);
  }
  public static TextEnc.EncodingDefinication readFileContents(this KjLog kl, out string contents, out string encType, out int codePage){
    contents=null; encType=null; codePage=-1;
    return kl.readFileContents(ref contents, ref encType, ref codePage);
  }
}//end of class
}//end of namespace
