using System;
using System.Threading;
using TorveNix;

namespace KjTcpIp
{
	/// <summary>
	/// URL 一覧(行: URL, 参照元 URL)を複数スレッド(HttpMultiCollectThread)で saveDir に取得する。
	/// 1 件ごとに OnDownloadEnd、全部終われば OnCollectEnd を起こす。結果は _files (行番号は URL と同じ)。
	/// </summary>
	public class HttpMultiCollector
	{
		public delegate void CollectEndEventHandler(object sender, CollectEndEventArgs e);
		public delegate void DownloadEndEventHandler(object sender, DownloadEndEventArgs e);
		private event CollectEndEventHandler OnCollectEnd;
		private event DownloadEndEventHandler OnDownloadEnd;
		public void addEv_OnCollectEnd(CollectEndEventHandler h) { OnCollectEnd += h; }
		public void addEv_OnDownloadEnd(DownloadEndEventHandler h) { OnDownloadEnd += h; }

		private SSSutil _urls;
		private bool _imgMode;
		private int _waitMsec;
		private int _total, _done, _running;
		public DbgLog log;
		public string workDir;
		public SSSutil _files = new SSSutil();
		public ProxySet _prxSet;
		public ThreadBinder _tBind;

		public HttpMultiCollector(SSSutil urls, bool imgMode, int waitMsec, string saveDir, ProxySet prxSet)
		{
			_urls = urls;
			_imgMode = imgMode;
			_waitMsec = waitMsec;
			workDir = saveDir;
			_prxSet = prxSet ?? new ProxySet(false, false, "", -1, "", -1, null);
		}

		public DbgLog get_log() { return log; }
		private void wlog(string s) { if (log != null) log.wLog("[HttpMultiCollector]" + s); }

		/// <summary>URL の数から 1 件の待ち時間(ミリ秒)を決める: 1 件 2 秒、minSec～maxSec。</summary>
		public static int waitMsecHint(SSSutil urls, int minSec, int maxSec)
		{
			int sec = (urls == null ? 0 : urls.Length) * 2;
			return Math.Max(minSec, Math.Min(maxSec, sec)) * 1000;
		}

		public void thread_start(int idx)
		{
			Interlocked.Increment(ref _running);
		}

		public void thread_setNull(int idx, bool rslt)
		{
			Interlocked.Decrement(ref _running);
			int count = Interlocked.Increment(ref _done);
			string[] f = _files.get_wM(idx);
			string[] u = _urls.get_wM(idx);
			if (OnDownloadEnd != null) OnDownloadEnd(this, new DownloadEndEventArgs(rslt, u == null ? null : u[0], f == null ? null : f[0], workDir, _total, count));
		}

		/// <summary>threads 本まで並行に取得を始める(裏で動き、すぐ戻る)。</summary>
		public bool goCollect(int threads, int sleepMsec)
		{
			if (_urls == null || _urls.Length < 1) return false;
			_total = _urls.Length;
			_tBind = new ThreadBinder(Math.Max(1, threads));
			Thread th = new Thread(() => collect(sleepMsec));
			th.IsBackground = true;
			th.Start();
			return true;
		}

		private void collect(int sleepMsec)
		{
			bool ok = true;
			try {
				SSSutil todo = _urls.duplicate();
				int idx = -1;
				string[] row;
				while ((row = todo.getTop_nM(true, ref idx)) != null && idx != -1) {
					HttpMultiCollectThread t = new HttpMultiCollectThread(_imgMode, idx, row[0], row[1], _waitMsec, this, 2, sleepMsec);
					while (_tBind.GoThread(new ThreadStart(t.exec_thread), _waitMsec) < 0) Thread.Sleep(50);
					if (sleepMsec > 0) Thread.Sleep(sleepMsec);
				}
				while (_done < _total) Thread.Sleep(100);
			} catch (Exception ex) {
				wlog("[collect][!] " + ex);
				ok = false;
			}
			if (OnCollectEnd != null) OnCollectEnd(this, new CollectEndEventArgs(ok, _urls, _files, workDir));
		}
	}
}
