/*
 * Runs one RSS title command on a low-priority background thread and passes the results to the
 * form's title loop. The worker reads a keyword from the access-file entry named by command item
 * 4. It then loads the feed's items and collects the titles that match that keyword. It also
 * writes the matching contents to files under the work directory. The titles and the first file go
 * to the title loop, and the second file is sent by FTP when FTP settings are present. Exceptions
 * from the worker are reported through the form instead of escaping the thread.
 */
using System;
using System.Threading;
using TorveNix;
using KjTcpIp;

namespace RenvoTix
{
	/// <summary>
	/// RenvoTix_udpHttpRcv の概要の説明です。
	/// </summary>
	public class RenvoTix_udpHttpRcv
	{
		//--------------------
		private Form1 _form1;

		private StringUtil _comd;
		private StringUtil _cfg;
		private Thread _t;
		private DbgLog _log;
		private string _workDir;

		//----------
		private void log( string mess )
		{
			// Logging is optional: when the form supplied no log, messages are dropped.
			if ( _log == null )	return;
			_log.wLog( "[udpHttpRcv]" + mess );
		}
		//----------
		private void eLog( string str )
		{
			if ( _log == null )	return;
			_log.wLog( "[!][udpHttpRcv]" + str );
		}

		//----------
		public RenvoTix_udpHttpRcv( Form1 f1, TorveNix.StringUtil comd )
		{
			// Config, log and work directory are taken from the form once here, so replacing them
			// on the form later does not affect this instance.
			_form1 = f1;
			_comd = comd;
			_cfg = f1.get_cfg();
			_log = f1.Log;
			_workDir = f1.WorkDir;
		}
		//-----
		public bool go()
		{
			// Returns true as soon as the thread starts, without waiting for the command; any
			// exception while creating or starting it gives false.
			try {
				_t = new System.Threading.Thread( new System.Threading.ThreadStart( cmd_httpReceived_th ) );
				if ( _t == null )	return	false;
				// A background thread does not keep the process alive at exit.
				_t.IsBackground = true;
				_t.Priority = System.Threading.ThreadPriority.Lowest;
				_t.Start();
				return true;
			} catch	( Exception ) {
			}
			return false;
		}
		//-----
		private void cmd_httpReceived_th()
		{
			string emsg = "[cmd_httpReceived]";
			try {
				cmd_httpReceived_inside( _comd );
			} catch ( Exception e ) {
				_form1.Henrietta.add_wM( emsg + " " + e.ToString() );
			}
		}
		//----------
		private void cmd_httpReceived_inside( StringUtil comd )
		{
			string	wMessage = null;
			string	file, targetString = null;
			SSSutil	ss = null;
			string	accessFile = _cfg.getValue_wM( "http.access.file", "{{ELVATO_HOME}}\\ctrl\\httpGet.txt" );

			// When no matching line is found or it parses to nothing, an empty SSSutil is used, so
			// the keyword lookup still runs with its null default.
			file = KjLog.getValue_wholeLine( accessFile, comd.get_Item( 4 ) + ".info" );
			if ( file != null ) {
				KjString	kp = new KjString( file );
				ss = kp.get_elementValue( true, false );
			}
			if ( ss == null )
				ss = new SSSutil();
			targetString = ss.getV1_nMssC( "keyword", null );
			KjString s = new KjString( targetString );
			// Keywords stored with "&quot;" are turned back into double quotes before matching, so
			// quoted phrases survive the settings file format.
			s.swap_str( "&quot;", '"', true );
			targetString = s.ToString();

			string		cm = comd.getString( 1 );
			string		emsg = "[cmd_httpReceived_inside][" + cm + "]";

			// Item 2 names the feed, item 3 goes to the title loop, items 5 to 7 and 10 go to
			// FtpUpload, and item 8 is the upload target.
			if ( cm.Equals( "RSStitleLoop" ) ) {
				RSSanalyze	rss = new RSSanalyze( comd.get_Item( 2 ), _workDir );
				rss.set_log(_log);
				if ( rss.readXmlFile( RSSanalyze.ITEM ) == false ) {
					log( emsg + " readXmlFile() error! " + rss.errorCause );
					return;
				}
				log( emsg + " readXmlFile() OK!" );
				int	items = 0;
				if ( targetString != null ) {
					// A keyword is split into keys plus a multi-key flag; with no keyword, the
					// overload taking the null string is used.
					StringUtil	t = rss.get_Keys( targetString, out bool t_multi );
					wMessage = rss.getTitles( t, t_multi, out items );
				} else
					wMessage = rss.getTitles( targetString, out items );
				// With no matching item the command stops here, so nothing reaches the title loop
				// and nothing is uploaded.
				if ( items < 1 ) {
					log( emsg + " No keyword matching contents." );
					return;
				}
				log( emsg + " Items=" + items );
				string[] fs = rss.getContents_byFile( _workDir, "RSScontents", null, targetString, RSSanalyze.PUB_DATE, RSSanalyze.LINK );
				// fs[0] is passed by ref, so the path checked and later used may be rewritten by
				// Exists; fs[1] is the file uploaded.
				if ( KjFile.Exists( ref fs[0], true ) == false ) {
					log( emsg + " Keyword Not in rss." );
					return;
				}
				log( emsg + " Got titleLine=\"" + wMessage + "\" file=\"" + fs[0] + "\"" );
				_form1._TtlLoop.setTitleLoopMessage( comd.get_Item( 3 ), wMessage, fs[0], "titleLoop" );

				// Upload happens only when item 5 is non-empty; passive mode is the default unless
				// item 9 is "no-pasv".
				if ( KjString.notNOZLS( comd.get_Item( 5 ) ) ) {
					bool	passive = true;
					if ( comd.isEquals( 9, "no-pasv" ) == true )
						passive = false;
					FtpUpload	ftpUpload = new FtpUpload( _form1, comd.get_Item( 5 ), comd.get_Item( 6 ), comd.get_Item( 7 ), passive, comd.get_Item( 10 ) );
					ftpUpload.upload( fs[1], comd.get_Item( 8 ) );
				}
			} else if ( cm.Equals( "RSStitleView" ) ) {
				// Same steps as RSStitleLoop, but items are read with getString, no success line
				// is logged and the title loop gets "viewOnly".
				RSSanalyze	rss = new RSSanalyze( comd.getString( 2 ), _workDir );
				rss.set_log(_log);
				if ( rss.readXmlFile( RSSanalyze.ITEM ) == false ) {
					log( emsg + " readXmlFile() error! " + rss.errorCause );
					return;
				}
				int	items = 0;
				if ( targetString != null ) {
					StringUtil	t = rss.get_Keys( targetString, out bool t_multi );
					wMessage = rss.getTitles( t, t_multi, out items );
				} else
					wMessage = rss.getTitles( targetString, out items );
				if ( items < 1 ) {
					log( emsg + " No keyword matching contents." );
					return;
				}
				string[] fs = rss.getContents_byFile( _workDir, "RSScontents", null, targetString, RSSanalyze.PUB_DATE, RSSanalyze.LINK );
				if ( KjFile.Exists( ref fs[0], true ) == false ) {
					log( emsg + " Keyword Not in rss." );
					return;
				}
				log( emsg + " Got titleLine=\"" + wMessage + "\" file=\"" + fs[0] + "\"" );
				_form1._TtlLoop.setTitleLoopMessage( comd.getString( 3 ), wMessage, fs[0], "viewOnly" );

				if ( KjString.notNOZLS( comd.get_Item( 5 ) ) ) {
					bool	passive = true;
					if ( comd.isEquals( 9, "no-pasv" ) == true )
						passive = false;
					FtpUpload	ftpUpload = new FtpUpload( _form1, comd.get_Item( 5 ), comd.get_Item( 6 ), comd.get_Item( 7 ), passive, comd.get_Item( 10 ) );
					ftpUpload.upload( fs[1], comd.get_Item( 8 ) );
				}
			}
		}

	}
}
