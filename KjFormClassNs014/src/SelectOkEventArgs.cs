/*
 * Two event-argument types carry values out of a selection. SelectOkEventArgs holds a list value,
 * selected value, comment, string array, separator and user object fixed at construction, plus an
 * int and string that can be attached later. SelectNgEventArgs carries only the array and user
 * object.
 */
using System;
namespace KjFormClassNs {
    public class SelectOkEventArgs : EventArgs {
#region bbb_Private_Constructors_010
        /// <summary>
        /// Arguments are stored exactly as passed, with no null checks or copying of the array.
        /// </summary>
        public SelectOkEventArgs(string listv, string selecv, string commentv, string[] neta, string multiSelectSeparator, object usrObj) {
            _listv = listv;
            _selecv = selecv;
            _commentv = commentv;
            _neta = neta;
            _multiSelectSeparator = multiSelectSeparator;
            _userObject = usrObj;
        }

#endregion
#region bbb_Private_Fields_010
        protected string _listv;

        protected string _selecv;

        protected string _commentv;

        /// <summary>
        /// Starts at -1, so user_int reads -1 until set_user_values is called.
        /// </summary>
        protected int _user_int0 = -1;

        protected string _user_str0;

        protected string[] _neta;

        protected string _multiSelectSeparator;

        protected object _userObject;

#endregion

#region bbb_Public_Properties_010
        /// <summary>
        /// The only way to change the user int and string after construction; each call overwrites
        /// both values.
        /// </summary>
        public void set_user_values(int i, string str) {
            _user_int0 = i;
            _user_str0 = str;
        }

        public string listValue {
            get { return _listv; }
        }
        public string selectedValue {
            get { return _selecv; }
        }
        public string commentValue {
            get { return _commentv; }
        }
        public int user_int {
            get { return _user_int0; }
        }

        public string user_str {
            get { return _user_str0; }
        }
        public object UserObject {
            get { return _userObject; }
        }
        /// <summary>
        /// Returns the array reference held in the field, so changes to its elements are seen by
        /// every holder.
        /// </summary>
        public string[] neta {
            get { return _neta; }
        }
        /// <summary>
        /// Returned as given; nothing in this class splits values by it.
        /// </summary>
        public string Separator {
            get { return _multiSelectSeparator; }
        }

#endregion
#region bbb_Private_Methods_010

#endregion
    }


    public class SelectNgEventArgs : EventArgs {
#region bbb_Private_Constructors_020
        public SelectNgEventArgs(string[] neta, object usrObj) {
            _neta = neta;
            _userObject = usrObj;
        }

#endregion
#region bbb_Private_Fields_020
        protected string[] _neta;
        protected object _userObject;

#endregion
#region bbb_Public_Properties_020
        public object UserObject {
            get { return _userObject; }
        }
        public string[] neta {
            get { return _neta; }
        }

#endregion
#region bbb_Private_Methods_020

#endregion

    }
}
