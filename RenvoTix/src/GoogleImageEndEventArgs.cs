/*
 * Carries the results of an image search to event handlers and turns them into HTML table cells,
 * one result per call to getTdTag.
 */
using System;
using System.Text;
using System.Net;
using TorveNix;			//  StringUtil

namespace RenvoTix {
	public class GoogleImageEndEventArgs: EventArgs {
		protected TorveNix.TripleStr _images;
		protected TorveNix.TripleStr _subInfo;
		protected string _keyword;
		/// <summary>
		/// _pPos is the iteration cursor into _images; each getTdTag call advances it to the next
		/// entry, and nothing resets it.
		/// </summary>
		private int[] _pPos = null;
		protected object _userInfo;
		protected TorveNix.SSSutil _collectInfo;
		public GoogleImageEndEventArgs(TorveNix.TripleStr images, TorveNix.SSSutil collectInfo,
										TorveNix.TripleStr subInfo, string keyword, object userInfo) {
			_images = images;
			_collectInfo = collectInfo;
			_subInfo = subInfo;
			_keyword = keyword;
			_userInfo = userInfo;
		}
		public TorveNix.TripleStr ImageInfo { get { return _images; } }
		public TorveNix.SSSutil CollectInfo { get { return _collectInfo; } }
		public string Keyword { get { return _keyword; } }
		public object UserInfo { get { return _userInfo; } }
		public string getTdTag() {
			// Missing data yields an "NG:" text instead of an exception; null means every entry
			// has been returned.
			if( _images==null ) return "NG: _images null";
			if( _subInfo==null ) return "NG: _subInfo null";
			int tabI;
			string htmlDoc;
			object[] obj = _images.getNext_nM(ref _pPos, out tabI);
			if( obj==null ) return null;
			// The _subInfo row with the same table index tabI supplies the extra HTML for this
			// cell.
			string[] subs = _subInfo.getStrings(tabI);
			string snlUrl = null;
			string srcPageUrl = null;
			string clsUrl = null;
			try {
				snlUrl = obj[0] as string;
				srcPageUrl = obj[1] as string;
				clsUrl = obj[2] as string;
			}
			catch( Exception e ) {
				return "NG:? obj[] "+e.ToString();
			}
			StringBuilder td = new StringBuilder(512);
			td.Append("<TD><A href=\"");
			td.Append(WebUtility.HtmlEncode(snlUrl));
			td.Append("\">");
			string cls = clsUrl;
			// An img tag is emitted only for a clsUrl of 12 or more characters. If it starts with
			// a quote, that quote character is trimmed from both ends, so 'abc.jpg' becomes
			// abc.jpg. A shorter or null value gives the text "Image".
			if( cls!=null && cls.Length>=12 ) {
				td.Append("<img src=");
				string clsVal = cls;
				if( cls[0]=='"' || cls[0]=='\'' ) clsVal = cls.Trim(cls[0]);
				td.Append('"'); td.Append(WebUtility.HtmlEncode(clsVal)); td.Append('"');
				td.Append('>');
			}
			else
				td.Append("Image");
			td.Append("</A><BR>");
			td.Append("<A href=\"");
			td.Append(WebUtility.HtmlEncode(srcPageUrl));
			td.Append("\">URL</A>");
			try {
				htmlDoc = subs[0];
			}
			catch {
				htmlDoc = "Bad info[0]";
			}
			// subs[0] is appended as raw HTML after a <BR>, and only when it is non-empty; a
			// missing entry shows "Bad info[0]".
			if( KjString.notNOZLS(htmlDoc) ) {
				td.Append("<BR>");
				td.Append(htmlDoc);
			}
			td.Append("</TD>");
			return td.ToString();
		}
	}
}
