/*
 * Defines the event arguments for the end of a multi-URL collection run and for the end of a
 * single download. CollectEndEventArgs holds a URL table and a file table that share record
 * indexes. getTop reads one file record at a time and pairs it with the URL record at the same
 * index, and count totals file records by mode. DownloadEndEventArgs only carries the outcome and
 * progress counters of one saved file.
 */
using System;

namespace KjTcpIp
{
	//収集終了通知イベント＠Collector.
	//--------------------------------------
	public class CollectEndEventArgs : EventArgs
	{
		protected bool _okng;
		protected TorveNix.SSSutil _urls, _files;
		protected string _saveDir;
		protected int _total;
		public int totalNum	{get {return _total;}}
		public bool result	{get {return _okng;}}
		public TorveNix.SSSutil Files {get {return _files;}}
		public TorveNix.SSSutil URLs {get {return _urls;}}
		public string saveDir {get {return _saveDir;}}

		//該当のイベント発生時に生成され、Hot着信メソッド(ここではHMC_CollectEnd)に渡される。
		public CollectEndEventArgs(bool OkNg, TorveNix.SSSutil urls, TorveNix.SSSutil files, string saveDirBase)
		{
			_okng = OkNg;
			_urls = urls;
			if (_urls != null)
				_total = _urls.Length;
			else
				_total = 0;
			_files = files;
			_saveDir = saveDirBase;
		}

		/// <summary>
		/// Mode is "empty" when either table is null and "end" when no file record is returned.
		/// Otherwise localfile and mode come from the record. The url comes from the URL table,
		/// falling back to the record's packed pair, then to "Unknown". The baseUrl comes from the
		/// packed pair when it unpacks to exactly two strings, and otherwise from the URL table.
		/// </summary>
		public bool getTop(out string url, out string baseUrl, out string localfile, out string mode)
		{
			url= null;
			baseUrl = null;
			localfile = null;
			mode = "empty";
			if (_urls == null || _files == null)
				return false;
			int tIdx = -1;
			string[] bi = _files.getTop_nM(true, ref tIdx);
			if (bi == null || tIdx == -1)
			{	//モードがend
				mode = "end";
				return false;
			}
			string[] urlInf = _urls.get_nM(tIdx);
			if (urlInf == null)
				urlInf = new string[]{null, null};
			else
				_urls.delete_nM(tIdx);
			url = urlInf[0];
			localfile = bi[0];
			mode = bi[1];
			if (bi[2] != null)
			{
				string[] unpacked = TorveNix.KjString.yinyangUnpack(bi[2]);
				if (unpacked != null && unpacked.Length == 2)
				{
					if (url == null)
						url = unpacked[0];
					baseUrl = unpacked[1];
					return true;
					}
			}
			if (url == null)
				url = "Unknown";
			// When the URL table had no entry, urlInf is {null, null}, so baseUrl ends up null.
			baseUrl = urlInf[1];	//_filesにbaseUrlが記録されていなかった場合には_urlsから取ってくる
			return true;
		}

		public int count(string mode)
		{
			if (_files == null)
				return 0;
			if (mode == null)
				return _files.Length;

			// Column 1 is the field that getTop returns as the mode, so this counts the records
			// saved with the given mode.
			TorveNix.SSSutil collects = _files.collectMembers_nM(1, mode);
			if (collects == null)
				return 0;
			else
				return collects.Length;
		}
	}

	//保存終了通知イベント＠EventWatchr.
	//--------------------------------------
	public class DownloadEndEventArgs : EventArgs
	{
		protected bool _okng;
		protected string _url, _file, _saveDir;
		protected int _total, _count;
		public bool result	{get {return _okng;}}
		public string localFile	{get {return _file;}}
		public string url	{get {return _url;}}
		public string saveDir {get {return _saveDir;}}
		public int totalNum {get {return _total;}}
		public int thisNum {get {return _count;}}

		//該当のイベント発生時に生成され、Hot着信メソッドに渡される。
		public DownloadEndEventArgs(bool OkNg, string url, string file, string saveDirBase, int total, int count)
		{
			_okng = OkNg;
			_url = url;
			_file = file;
			_saveDir = saveDirBase;
			_total = total;
			_count = count;
		}
	}
}
