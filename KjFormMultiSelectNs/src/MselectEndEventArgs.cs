/*
 * Carries the outcome of ending a multi-select to a closing-event handler: an OK/NG flag and two
 * StringUtil lists (selected and okizari) fixed by the constructor. An optional int/string pair
 * can be added later through set_user_values, and UserObject is freely settable. The count
 * properties treat a missing list as empty.
 */
using System;
using System.Windows.Forms;
using TorveNix;

namespace KjFormMultiSelectNs {
	/// <summary>
	/// 選択終了イベントのclosingイベントのパラメータ
	/// </summary>
	public class MselectEndEventArgs : EventArgs {
		protected bool _okng;
		/// <summary>
		/// Starts at -1, so user_int reads -1 until set_user_values is called.
		/// </summary>
		protected int _user_int0 = -1;
		protected string _user_str0;
		protected StringUtil _list;
		protected StringUtil _okiz;
		public object UserObject;
		/// <summary>
		/// コンストラクタ
		/// </summary>
		public MselectEndEventArgs(bool OkNg, StringUtil list, StringUtil okizari) {
			_okng = OkNg;
			_list = list;
			_okiz = okizari;
		}

		/// <summary>
		/// Sets both values together; user_str stays null until this is called.
		/// </summary>
		public void set_user_values(int i, string str) {
			_user_int0 = i;
			_user_str0 = str;
		}

		public bool result {
			get { return _okng;				}
		}

		public int user_int {
			get { return _user_int0; }
		}
		public string user_str {
			get { return _user_str0; }
		}

		public bool isListExists {
			// False when the constructor got null, in which case list also returns null.
			get { if(_list != null) return true; return false; }
		}

		public bool isOkizExists {
			get { if(_okiz != null) return true; return false; }
		}
		/// <summary>
		/// 選択されたリストを返します
		/// </summary>
		public StringUtil list {
			get { return _list; }
		}

		/// <summary>
		/// 置き去りのリストを返します
		/// </summary>
		public StringUtil okiz {
			get { return _okiz; }
		}

		/// <summary>
		/// 選択された個数を返します
		/// </summary>
		public int CountSelected {
			get{
				// A null list counts as zero instead of throwing, so handlers need not check
				// isListExists first.
				if(_list == null) return 0;
				return _list.Length;
			}
		}

		/// <summary>
		/// 置き去りの個数を返します
		/// </summary>
		public int CountOkiz {
			get {
				// Same null-as-zero rule as CountSelected, applied to the okizari list.
				if(_okiz == null) return 0;
				return _okiz.Length;
			}
		}
	}
}
