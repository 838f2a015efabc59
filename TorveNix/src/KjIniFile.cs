namespace TorveNix
{
  /// <summary>
  /// INI file and section. Callers only name these through using-aliases; no member is used.
  /// </summary>
public class KjIniFile{
}
public class KjIniSec{
}
  /// <summary>
  /// Named through a using-alias only; no member is used.
  /// </summary>
public class KjTimeEventClass{
}
}//end of namespace
