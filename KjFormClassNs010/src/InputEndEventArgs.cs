/*
 * Carries the result of an input step as event data: an OK/NG flag and three selection strings
 * fixed at construction, plus optional slots set afterwards for two integer/string pairs, an
 * object, trackbar value and maximum, a check state and three selection indexes. The integer
 * fields start at -1 and keep it until a setter runs. The index getters use separate validity
 * flags and return a caller-supplied default until the matching setter has been called.
 */
using System;
using System.Windows.Forms;

namespace KjFormClassNs {
  public class InputEndEventArgs : EventArgs  {
    protected bool _okng;
    protected string _select1;
    protected string _select2;
    protected string _select3;
    /// <summary>
    /// Stays -1 unless set_user_values0 runs, and the same -1 start applies to the other integer
    /// slots below.
    /// </summary>
    protected int _user_int0=-1;
    protected string _user_str0;
    protected int _user_int1=-1;
    protected string _user_str1;
    protected object _user_obj0;
    protected int _check1=-1;
    protected int _trackBarValue=-1;
    protected int _trackBarMaxim = -1;
    protected int _sel1index=-1, _sel2index=-1, _sel3index=-1;
    /// <summary>
    /// These flags, not the -1 starts, decide what the index getters return, so an index explicitly
    /// set to -1 still counts as set.
    /// </summary>
    protected bool _sel1indexValid, _sel2indexValid, _sel3indexValid;

    public InputEndEventArgs(bool OkNg, string select1, string select2, string select3) {
      _okng = OkNg;
      _select1 = select1;
      _select2 = select2;
      _select3 = select3;
    }
    /// <summary>
    /// Sets the integer and the string together, overwriting both.
    /// </summary>
    public void set_user_values0(int i, string str) {
      _user_int0 = i;
      _user_str0 = str;
    }
    public void set_user_values1(int i, string str) {
      _user_int1 = i;
      _user_str1 = str;
    }
    public void set_user_values(object obj) {
      _user_obj0 = obj;
    }
    public bool result { get { return _okng; }  }
    public string Select1 { get { return _select1; } set { _select1 = value; } }
    public string Select2 { get { return _select2; } set { _select2 = value; } }
    public string Select3 { get { return _select3; } set { _select3 = value; } }
    public int UserInt0 { get { return _user_int0; } }
    public string UserStr0 { get { return _user_str0; } }
    public int UserInt1 { get { return _user_int1; } }
    public string UserStr1 { get { return _user_str1; } }
    public object UserObj { get { return _user_obj0; } }
    public int trackBarValue { get { return _trackBarValue; } set { _trackBarValue = value; } }
    public int trackBarMaxim { get { return _trackBarMaxim; } set { _trackBarMaxim = value; } }
    public int check1 { get { return _check1; } set { _check1=value; } }
    /// <summary>
    /// True only when check1 is exactly 1, so the -1 start, 0 or any other value gives false.
    /// </summary>
    public bool isCheck1Yes { get { if( _check1==1 )return true; return false; } }

    public void set_select1index(int sel1index) { _sel1indexValid = true; _sel1index = sel1index; }
    /// <summary>
    /// Example: before set_select1index, get_select1index(0) returns 0, and after
    /// set_select1index(2) it returns 2 whatever def is.
    /// </summary>
    public int get_select1index(int def) {
      if (_sel1indexValid) return _sel1index;
      return def;
    }
    public void set_select2index(int sel2index) { _sel2indexValid = true; _sel2index = sel2index; }
    public int get_select2index(int def) {
      if (_sel2indexValid) return _sel2index;
      return def;
    }
    public void set_select3index(int sel3index) { _sel3indexValid = true; _sel3index = sel3index; }
    public int get_select3index(int def) {
      if (_sel3indexValid) return _sel3index;
      return def;
    }

  } //InputEndEventArgs
}
