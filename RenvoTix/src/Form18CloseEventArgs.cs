/*
 * Carries a text, a cancel flag and any caller object to the handlers of a form's close event; all
 * three are set once in the constructor and then only read.
 */
using System;
using System.Windows.Forms;
using System.Threading;		// 子スレッド

using System.Text;			// 追加

using System.Net.Sockets;


namespace RenvoTix
{
	public class Form18CloseEventArgs:EventArgs{ 
		protected string _str;
		protected bool _isCanceled;
		protected object _userObject;
		public Form18CloseEventArgs(string str, bool iscanceled, object userObj){
			_str=str;
			_isCanceled=iscanceled;
			_userObject=userObj;
		}
		public string Contents{
			get{return _str;}
		}
		public object UserObj{
			get{return _userObject;}
		}
		public bool isCanceled{
			get{return _isCanceled;}
		}
	}
}
