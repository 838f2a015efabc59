/*
 * Carries the outcome of a confirmation prompt to event handlers. The constructor stores a
 * confirmation code, an extra string, an integer check-box state and any user object, and
 * read-only properties return them. The code can be tested with the boolean helpers or turned into
 * a lowercase word by ResultString.
 */
using System;

namespace KjFormClassNs
{
    public class MessageConfEventArgs : EventArgs
    {
        // Confirmation code
        public enum ConfirmCode
        {
            NotDefined = -1,
            OK = 1,
            Yes = 2,
            No = 3,
            /// <summary>
            /// Cancel is 0, which is also default(ConfirmCode), so a code that was never set reads
            /// as Cancel rather than NotDefined.
            /// </summary>
            Cancel = 0,
            /// <summary>
            /// The remaining members are aliases with no value of their own: waited_NG equals No
            /// and waitCheckYesNo equals Cancel, so no comparison can tell an alias from the member
            /// it repeats.
            /// </summary>
            Non = NotDefined,
            Ok = OK, waited_OK = OK,
            YES = Yes, waited_Yes = Yes,
            waited_NG = No,
            Cnl = Cancel, waitCheckYesNo = Cancel
        };

        // result
        protected ConfirmCode _confCode;

        // Additional string
        protected string _additional;

        // UserObject
        protected object _userObject;

        /// <summary>
        /// Holds the check-box state as an int; the constructor stores whatever it is given without
        /// a range check.
        /// </summary>
        protected int _checkBox1;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="confCode"></param>
        /// <param name="additional"></param>
        /// <param name="chkBox1"></param>
        /// <param name="userObject"></param>
        public MessageConfEventArgs(ConfirmCode confCode, string additional,int chkBox1, object userObject)
        {
            // All four values are stored as passed, so additional and userObject may be null.
            _confCode = confCode;
            _additional = additional;
            _checkBox1 = chkBox1;
            _userObject = userObject;
        }

        /// <summary>
        /// カージョンコード
        /// </summary>
        public ConfirmCode Result { get { return _confCode; } }

        /// <summary>
        /// カージョンコード（文字列）
        /// </summary>
        public String ResultString
        {
            get 
            {
                // Aliases reach the same cases, so Ok or waited_OK gives "ok"; NotDefined, or any
                // other int cast to the enum, falls to the empty string.
                switch (_confCode)
                {
                    case ConfirmCode.Cancel:
                        return "cancel";
                    case ConfirmCode.Yes:
                        return "yes";
                    case ConfirmCode.No:
                        return "no";
                    case ConfirmCode.OK:
                        return "ok";
                    default:
                        return "";
                }
            }
        } //  ResultString

        /// <summary>
        /// OKが選択されたか
        /// </summary>
        public Boolean isOK
        {
            get
            {
                // Also true for Ok and waited_OK, since they share the value 1.
                if (_confCode == ConfirmCode.OK)
                {
                    return true;
                }
                return false;
            }
        } // function isOK

        /// <summary>
        /// Yesが選択されたか
        /// </summary>
        public Boolean isYes
        {
            get
            {
                if (_confCode == ConfirmCode.Yes)
                {
                    return true;
                }
                return false;
            }
        } // function isYes

        /// <summary>
        /// Noが選択されたか
        /// </summary>
        public Boolean isNo
        {
            get
            {
                if (_confCode == ConfirmCode.No)
                {
                    return true;
                }
                return false;
            }
        } // end of function isNo

        /// <summary>
        /// Cancelが選択された場合に true
        /// </summary>
        public Boolean isCancel
        {
            get
            {
                // Also true for Cnl, waitCheckYesNo and a default-valued code, all of which are 0.
                if (_confCode == ConfirmCode.Cancel)
                {
                    return true;
                }
                return false;
            }
        } // end of function isCancel

        /// <summary>
        /// 追加文字列
        /// </summary>
        public String additional { get { return _additional; } }

        /// <summary>
        /// チェックBoxの状態
        /// </summary>
        public int checkBox1 { get { return _checkBox1; } }

        /// <summary>
        /// UserObject
        /// </summary>
        public object UserObject { get { return _userObject; } }


    } // end of class
}
