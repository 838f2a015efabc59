/*
 * Holds one operation entry: a string and integer key, an fPart value with a flag, case and
 * directory settings, and a case-insensitive check against a fixed command list.
 */
namespace RenvoTix
{
  public class OperSet
  {
    public string oper;

    /// <summary>
    /// isCommand matches against these names, ignoring case.
    /// </summary>
    public static string[] Commands = new string[] {
      "*",// ALL
      "Bayesian",
      "SPAM",
      "DNSBL",
      "ReplyRecent",
      "UntrustedSite",
      "File",
    };

    public string key;
    private int _intkey;
    public int intKey
    {
      get { return _intkey; }
      set
      {
        // Setting intKey also rewrites key as its decimal text. Assigning key directly leaves
        // _intkey unchanged.
        _intkey = value;
        key = _intkey.ToString();
      }
    }

    private string _fPart = "";
    public string fPart { get { return _fPart; } }
    private bool _fPartIsComm = true;
    public void set_fPart(string str, bool isComm)
    {
      // Null is stored as an empty string, so fPart never returns null.
      if (str == null) str = "";
      _fPart = str;
      _fPartIsComm = isComm;
    }
    public bool isCommand(string metaDef)
    {
      for (int i = 0; i < Commands.Length; i++)
      {
        if (TorveNix.KjString.isEquals_igC(metaDef, Commands[i]))
        {
          return true;
        }
      }
      return false;
    }
    public bool fPartIsComm { get { return _fPartIsComm; } }

    public bool igC;
    public string Dir;

  }
}
