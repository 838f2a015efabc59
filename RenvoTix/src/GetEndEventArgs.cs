/*
 * Carries the result of a fetch run to event handlers: a success flag, the starting URL and three
 * SSSutil tables of fetched files, image links and page links. outputFile looks up the starting
 * URL's row in the file table and returns its path only when the status and the file both check
 * out. outputFileList formats every file row as a numbered report. The two URL-list methods join
 * the chosen URLs with CRLF and copy those rows into a new SSSutil handed back through an out
 * parameter.
 */
using System;
using TorveNix;

namespace RenvoTix
{
	public class GetEndEventArgs : EventArgs
	{
		protected bool		_okng;
		protected SSSutil	_files;
		protected string	_initialURL;
		protected SSSutil	_images;
		protected SSSutil	_hrefs;
		public string		SaveDir;



		public GetEndEventArgs(bool OkNg, string initialURL, SSSutil files, SSSutil imgs, SSSutil hrefs)
		{
			_okng = OkNg;
			_files = files;	// clone をしてもよい
			_images = imgs;
			_hrefs = hrefs;
			_initialURL = initialURL;
		}
		public bool result
		{
			get { return _okng; }
		}
		public SSSutil files
		{
			get { return _files; }
		}
		public string initialURL
		{
			get { return _initialURL; }
		}
		public SSSutil Hrefs
		{
			get { return _hrefs; }
		}

		/// <summary>
		/// htmlファイル生成ができたら結果を返す.
		/// </summary>
		/// <returns>htmlファイルのパス</returns>
		public string outputFile()
		{
			if(_files == null)
				return null;

			string file;
			string[] relationndArray = null;
			// A negative index or a null row means the starting URL was never recorded, so there
			// is no output file.
			int i = _files.get_byV0_nM(_initialURL, ref relationndArray);
			if(i<0 || relationndArray == null)
				return null;

// string[] = {URLorFile, ファイル名(フルパス), 状態文字列(OK:...またはNG:...)};

			if(relationndArray[2].StartsWith("NG:"))
				return null;

			// The lowercased copy is used only for the scheme test; the path returned keeps its
			// original case.
			file = relationndArray[1].ToLower();
			if(file.StartsWith("http://") || file.StartsWith("https://"))
				return relationndArray[1];

			// The path is passed by ref, so the value returned below is whatever it holds after
			// this check.
			if(KjFile.Exists(ref relationndArray[1], true) == false)
				return null;

			return relationndArray[1];
		}

		/// <summary>
		/// 取得リスト
		/// </summary>
		public string outputFileList()
		{
			int		i;
			int		num;
			// Numbering starts at 1 and skips null rows, so three usable rows print as [01], [02],
			// [03] and the total line shows cnt - 1 = 3.
			int		cnt = 1;
			if(_files == null)
				return null;

			num = _files.Length;

			System.Text.StringBuilder	sb = new System.Text.StringBuilder(1024);

			for(i=0;i<num;i++){
				string[] ar = _files.get_nM(i);
				if(ar != null){
					sb.Append("[");
					sb.Append(cnt.ToString().PadLeft(2, '0'));
					sb.Append("]  ");
					sb.Append("URL=");
					sb.Append(ar[0]);
					sb.Append("  LocalFile=");
					sb.Append(ar[1]);
					sb.Append("  status=");
					sb.Append(ar[2]);
					sb.Append("\r\n");
					cnt ++;
				}
			}
			sb.Append("\r\n");
			sb.Append(" Total ");
			sb.Append(cnt - 1);
			sb.Append(" files. \r\n");

			return sb.ToString();
		}

		/// <summary>
		/// 画像ファイルURLを改行区切りで返す
		/// </summary>
		public string get_imageUrlList(out SSSutil images)
		{
			// The out table is created before the early returns, so callers get an empty table
			// even when null is returned.
			images = new SSSutil();

			if(_images == null)
				return null;
			int		i;
			int		num;
			if((num = _images.Length) < 1)
				return null;

			System.Text.StringBuilder	sb = new System.Text.StringBuilder(1024);

			for(i=0;i<num;i++){
				if(i != 0)
					sb.Append("\r\n");
				sb.Append(_images.Su0.getString(i));

				images.put_nM(_images.Su0[i], _images.Su1[i], null);
			}

			return sb.ToString();
		}

		/// <summary>
		/// htmlファイルURLを改行区切りで返す
		/// </summary>
		public string get_htmlUrlList(int collectFlags, out SSSutil htmls)
		{
			htmls = new SSSutil();

			if(_hrefs == null)
				return null;
			int		i;
			int		num;
			if((num = _hrefs.Length) < 1)
				return null;

			string	sh;
			System.Text.StringBuilder	sb = new System.Text.StringBuilder(1024);

			for(i=0;i<num;i++){
				bool putEn = false;

				// The extension test runs on a copy cut at '#' and '?', while the unmodified href
				// is what gets listed.
				KjString	ss = new KjString(_hrefs.Su0[i]);
				ss.useFormer('#');
				ss.useFormer('?');

				if(ss.EndsWith_igC(".cgi")){
					// .cgi, .php and all other links are each gated by their own CollectFlags bit,
					// and a link is kept only when its bit is set.
					if((collectFlags & (int)EnumMailViewApp.CollectFlags.cgiHtml) != (int)EnumMailViewApp.CollectFlags.cgiHtml)
						continue;
					putEn = true;
				}
				else if(ss.EndsWith_igC(".php")){
					if((collectFlags & (int)EnumMailViewApp.CollectFlags.phpHtml) != (int)EnumMailViewApp.CollectFlags.phpHtml)
						continue;
					putEn = true;
				}
				else{
					if((collectFlags & (int)EnumMailViewApp.CollectFlags.htmlHtml) != (int)EnumMailViewApp.CollectFlags.htmlHtml)
						continue;
					putEn = true;
				}

				if(putEn == false)
					continue;

				sh = _hrefs.Su0[i];
				if(sh == null)
					continue;
				// The separator depends on how many links were kept, not on i, so skipped links
				// never cause a leading CRLF.
				if(htmls.Length != 0)
					sb.Append(KjString.CrLf);
				sb.Append(sh);
				htmls.putAtLast_nM(sh, _hrefs.Su1[i], null);
			}

			return sb.ToString();
		}
	}	// class GetEndEventArgs
}	// namespace RenvoTix
