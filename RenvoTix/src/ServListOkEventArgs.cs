/*
 * Carries two strings, fixed at construction, from the code that raises a confirmation event to
 * its handlers, which read them back through read-only properties.
 */
using System;
using System.Windows.Forms;
using System.IO.Pipes;
using System.Security.Permissions;
using KjCrypt;
using KjPunycode;
using TorveNix;
using SecBase;
using AntiAdAmz;

namespace RenvoTix {
	/// <summary>
	/// フォーム入力データ(送信サーバ)が確定したときのイベントに使うイベント引数クラス
	/// </summary>
	public class ServListOkEventArgs : System.EventArgs {

		/// <summary>
		/// Protected, so subclasses could still change these after construction.
		/// </summary>
		protected string _listv;
		protected string _selecv;

		/// <summary>
		/// Stores both arguments unchecked, so null passes through.
		/// </summary>
		public ServListOkEventArgs(string listv, string selecv) {
			_listv = listv;
			_selecv = selecv;
		}

		/// <summary>
		/// 中継サーバ
		/// </summary>
		public string listValue {
			get {
				return _listv;
			}
		}

		/// <summary>
		/// 送信サーバ
		/// </summary>
		public string selectedValue {
			get {
				return _selecv;
			}
		}


	}

}
