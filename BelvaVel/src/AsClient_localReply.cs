/*
 * Builds HTTP replies that the proxy makes up itself instead of forwarding: control-command pages,
 * a view of the stored request-header log, error pages, a page for a blocked host and files from
 * the control folder. Each public reply method fills a body buffer through proxyLocalReply (a top
 * template, its own text, then a bottom template). It then writes a "200 OK" header whose
 * Content-Length is the body length, and returns 25. Settings changed here are static fields on
 * ElvaTo and the AntiAd object of the main instance. Reading the shared AsClient.HttpHeaderLog
 * happens only while its lock is held.
 */
using System;

namespace BelvaVel
{
	class AsClient_localReply
	{
		/// <summary>
		/// Main instance; it supplies the logger, the AntiAd object and the UDP sender used below.
		/// </summary>
		ElvaTo _main;
		TorveNix.DbgLog _log;
		string logMarker;

		/// <summary>
		/// Does nothing when no logger is set, and swallows logger exceptions so a logging failure
		/// never breaks a reply.
		/// </summary>
		void log( string str )
		{
			if( _log == null ) return;
			try
			{
				_log.wLog( logMarker + str );
			}
			catch { }
		}
		/// <summary>
		/// Same as log, but prefixes "[!]" to mark error lines.
		/// </summary>
		void eLog( string str )
		{
			if( _log == null ) return;
			try
			{
				_log.wLog( "[!]" + logMarker + str );
			}
			catch { }
		}

		public AsClient_localReply( ElvaTo gtmal)
		{
			_main = gtmal;
			_log = gtmal.Log;
			logMarker = "[AsClient_localReply]";
		}


		/// <summary>
		/// Runs a control command taken from the request path. The options are cut at a slash, and
		/// the remainder is split on '?' and '&amp;'. Item 0 is the command, such as
		/// "header/keep-alive", and item 1 is its first parameter, such as "set=delete".
		/// </summary>
		public long replyCtrlLocally( out TorveNix.KjByte head, out TorveNix.KjByte tImg, TorveNix.KjString options )
		{
			string methodName = "[replyCtrlLocally]";
			head = null;
			tImg = null;
			if( options.Divide( "/" )) options.useLatter();
			TorveNix.StringUtil options_split = options.split( "?&", 128, false, false );

			// Header commands change static settings. An unrecognised or missing "set=" value
			// leaves the setting as it is, and the page only reports the current value.
			if( options_split.isStartsWith( 0, "header/" ))
			{
				proxyLocalReply( ref tImg, 0, "Header Control" );

				if( options_split.isEquals( 0, "header/keep-alive" ))
				{
					if( options_split.isEquals( 1, "set=delete" )) ElvaTo.proxy_deleteHeader_keepAlive = true;
					else if( options_split.isEquals( 1, "set=pass" )) ElvaTo.proxy_deleteHeader_keepAlive = false;
					tImg.append( "UTF-8", "Delete Keep-Alive Header: " + ElvaTo.proxy_deleteHeader_keepAlive );
				}
				else if( options_split.isEquals( 0, "header/proxy-connection" ))
				{
					// Case-insensitive prefix match, so "set=delete" and "set=DEL" both select
					// mode 1.
					if( options_split.isStartsWith_igC( 1, "set=del" )) ElvaTo.proxy_deleteHeader_proxyConnection = 1;
					else if( options_split.isStartsWith_igC( 1, "set=pas" )) ElvaTo.proxy_deleteHeader_proxyConnection = 0;
					else if( options_split.isStartsWith_igC( 1, "set=alt" )) ElvaTo.proxy_deleteHeader_proxyConnection = 2;
					tImg.append( "UTF-8", "Proxy-Connection Header: mode=" + ElvaTo.proxy_deleteHeader_proxyConnection + "<br />" );
					tImg.append( "UTF-8", "mode: 0=Pass, 1=Delete, 2=Alter" );
				}

				proxyLocalReply( ref tImg, 1, "Header Control" );
			}
			else if( options_split.isStartsWith( 0, "antiad/" ))
			{
				proxyLocalReply( ref tImg, 0, "AntiAd Control" );

				// When command-URL control is disabled, no AntiAd command runs and only the error
				// text is returned.
				if( !_main.AntiAd.CUC_Enable )
				{
					tImg.append( "UTF-8", "Error: ブラウザからのAntiAd操作は「無効」に設定されています。<br />" );
					tImg.append( "UTF-8", "CUC(Command-URL Control) is DISABLE.<br />" );
				}
				else if( options_split.isEquals( 0, "antiad/start" ))
				{
					_main.AntiAd.Enable = true;
					ElvaTo.bannedLog_write( ElvaTo.LogType.Start, "[CUC] AntiAdは再開されました" );
					tImg.append( "UTF-8", "AntiAd: Enable (有効)<br />" );
				}
				else if( options_split.isEquals( 0, "antiad/stop" ))
				{
					_main.AntiAd.Enable = false;
					// Stopping also clears the image reply URL list kept by AsClient.
					AsClient.antiad_clearImageReplyUrlList();
					ElvaTo.bannedLog_write( ElvaTo.LogType.Stop, "[CUC] AntiAdは一時的に停止されました" );
					tImg.append( "UTF-8", "AntiAd: Disable (無効)<br />" );
				}
				else if( options_split.isEquals( 0, "antiad/reload" ))
				{
					AsClient.antiad_clearImageReplyUrlList();
					_main.AntiAd.clear_AntiAdList( true );
					ElvaTo.bannedLog_write( ElvaTo.LogType.Reload, "[CUC] AntiAdフィルタはリロードされました" );
					tImg.append( "UTF-8", "AntiAd: Reloaded<br />" );
				}

				proxyLocalReply( ref tImg, 1, "AntiAd Control" );
			}
			else if( options_split.isStartsWith( 0, "localfile/" ))
			{
				// Item 0 is, for example, "localfile/style%2Ecss". Cutting at '/' and
				// percent-decoding it as UTF-8 hex gives the local path "style.css".
				TorveNix.KjString argUrl = options_split.getAsKjString( 0 );
				argUrl.useLatter( '/' );
				if( _log != null ){ argUrl.log = _log; log( methodName + " prev=" + argUrl.String ); }
				argUrl.UrlDecode( "utf-8", '%', 16, true );
				if( _log != null ){ log( methodName + " after=" + argUrl.String ); }
				// only files of the control folder (the pages' {{CTRL_DIR}}) are served
				string localPath = argUrl.String;
				// The trailing separator keeps a sibling folder with the same prefix (for example
				// "ctrl2" beside "ctrl") from passing the StartsWith test. The ordinal comparison
				// is case-sensitive.
				string ctrlPath = System.IO.Path.GetFullPath( ElvaTo.CtrlDir.Replace( '\\', '/' ) + "/" );
				// localPath is passed by ref, so the containment check uses whatever path Exists
				// leaves in it.
				if( TorveNix.KjFile.Exists( ref localPath, true ) == false
					|| !System.IO.Path.GetFullPath( localPath.Replace( '\\', '/' )).StartsWith( ctrlPath, StringComparison.Ordinal ))
				{
					proxyLocalReply( ref tImg, 0, "File Not Found" );
					tImg.append( "UTF-8", "Localfile NotFound: " + argUrl.String );
					proxyLocalReply( ref tImg, 1, "File Not Found" );
				}
				else
				{
					// Mode 2 replaces tImg with the raw bytes of the file. If the file cannot be
					// read, a plain text body and its own header are returned instead.
					if( !proxyLocalReply( ref tImg, 2, argUrl.String ))
					{
						tImg = new TorveNix.KjByte( "Localfile Read Error: " + argUrl.String );
						head = new TorveNix.KjByte( "HTTP/1.1 200 OK\r\nAccept-Ranges: bytes\r\nContent-Length: " );
						head.append( tImg.Length.ToString() );
						head.append( "\r\nConnection: close\r\nContent-Type: text/html\r\n\r\n" );
						return 25;
					}
					string contentType = null;
					// The content type comes from the text after the last dot; for example
					// "style.css" looks up "css". If there is no dot, the text/html default below
					// applies.
					if( argUrl.LastDivide( "." ))
					{
						contentType = KjTcpIp.MailAnalyze.getContentType_byExtension( argUrl.DivLatter, "text/html" );
					}
					if( TorveNix.KjString.isNOZLS( contentType ))
					{
						contentType = "text/html";
					}
					head = new TorveNix.KjByte( "HTTP/1.1 200 OK\r\nAccept-Ranges: bytes\r\nContent-Length: " );
					head.append( tImg.Length.ToString() );
					head.append( "\r\nConnection: close\r\nContent-Type: " + contentType + "\r\n\r\n" );
					return 25;
				}
			}
			else
			{
				// Unknown commands echo the options back inside the standard page.
				proxyLocalReply( ref tImg, 0, "Proxy Control" );
				tImg.append( "UTF-8", "NotFound: " + options );
				proxyLocalReply( ref tImg, 1, "Proxy Control" );
			}

			// Content-Length is the byte length of the finished body. With Connection: close the
			// client does not reuse the socket.
			head = new TorveNix.KjByte( "HTTP/1.1 200 OK\r\nAccept-Ranges: bytes\r\nContent-Length: " );
			head.append( tImg.Length.ToString() );
			head.append( "\r\nConnection: close\r\nContent-Type: text/html\r\n\r\n" );
			return 25;
		}




		
		/// <summary>
		/// Renders the stored request headers as HTML. The option "clear" empties the log first.
		/// "resp-off" hides entries whose first line starts with "HTTP/". "&lt;ext&gt;-off" (such
		/// as "gif-off") hides GET requests whose path ends in that extension.
		/// </summary>
		public long replyLogLocally( out TorveNix.KjByte head, out TorveNix.KjByte tImg, TorveNix.KjString options )
		{
			head = null;
			tImg = null;
			
			if( options.Divide( "/" )) options.useLatter();
			TorveNix.StringUtil options_split = options.split( "?&", 128, false, false );

			// Despite its name, true means response entries are shown; the "resp-off" option
			// switches it to false.
			bool resp_off = true;
			if( options_split.Contains( "resp-off" )) resp_off = false;

			proxyLocalReply( ref tImg, 0, "HTTP Access Log" );

			string httpHeaderString;
			// The log stays locked for the whole walk, and finally releases it even if rendering
			// throws.
			AsClient.HttpHeaderLog.mLock();
			try
			{

			if( options_split.Contains( "clear" ))
			{
				AsClient.HttpHeaderLog.deleteAll();
				tImg.append( "log cleared<br />\r\n" );
			}
			else tImg.append( "log count=" + AsClient.HttpHeaderLog.Length + "<br />\r\n" );

			TorveNix.BindataUtil temp1 = AsClient.HttpHeaderLog;
			TorveNix.BindataUtil temp2 = null;
			int fetchInESIT = -1;
			byte[] fetchiBin = null;
			int fetchiBinLength = -1;

			while( temp1 != null )
			{
				// fetchNext returns the entry's time value, fills the bytes and their length, and
				// sets temp2 to the next node. The walk ends at NullIndex or when temp2 is null.
				int time_i32 = temp1.fetchNext( ref fetchInESIT, ref fetchiBin, ref fetchiBinLength, ref temp2 );
				if( time_i32 == temp1.NullIndex ) break;

				if( fetchiBin == null || fetchiBin.Length < 1 || fetchiBinLength < 1 ) httpHeaderString = "";
				else
				{
					TorveNix.KjByte.swapChar( fetchiBin, 0, 32 );
					httpHeaderString = TorveNix.ByteConv.Ascii2Uni( fetchiBin, fetchiBinLength );
				}

				// Angle brackets are escaped so header text shows as text rather than markup.
				httpHeaderString = httpHeaderString.Replace( "<", "&lt;" );
				httpHeaderString = httpHeaderString.Replace( ">", "&gt;" );

				string httpRequest = null;
				string httpRequest_2nd = null;
				TorveNix.StringUtil tempHeaderLineArray = new TorveNix.StringUtil( null, 0 );
				tempHeaderLineArray.split_byLine( httpHeaderString );

				TorveNix.KjString tempHeaderLine = tempHeaderLineArray.getAsKjString( 0 );
				// The loop runs at most once and serves as a block that can be left early with
				// break.
				while( tempHeaderLine != null )
				{
					if( !tempHeaderLine.StartsWith_igC( "get " ))
					{
						// A first line starting with "HTTP/" is a response status line. It is kept
						// so the resp-off filter can drop it.
						if( !tempHeaderLine.StartsWith_igC( "http/" )) break;
						httpRequest_2nd = tempHeaderLine.String;
						break;
					}

					// Takes the path after "GET " up to a space or tab; "GET /a/b.gif?x=1
					// HTTP/1.1" gives "/a/b.gif?x=1".
					httpRequest = tempHeaderLine.substringUntil( 4, " \t", null, false );
					if( httpRequest == null ) break;

					string hostname = tempHeaderLineArray.getValue_igC( "host", null );
					if( hostname == null ) break;

					string urlstr = "http://" + hostname + httpRequest;

					httpHeaderString = "<a href=\"" + urlstr + "\">" + tempHeaderLineArray.get_Item( 0 ) + "</a>";
					tempHeaderLineArray.set_Item( 0, httpHeaderString );
					break;
				}
				string httpHeaderTop = tempHeaderLineArray.getTop( true );
				httpHeaderString = tempHeaderLineArray.get_connectedValue( "<br />" );

				httpHeaderString = httpHeaderTop + "<br /><em class=\"s\">" + httpHeaderString + "</em>";

				// -off付き出力チェック
				bool write_log = true;
				// "/a/b.gif?x=1" loses its query and becomes "gif", then "gif-off". A path with no
				// dot keeps the whole path, so "/index" is compared as "/index-off".
				while( httpRequest != null )
				{
					TorveNix.KjString r_temp = new TorveNix.KjString( httpRequest );
					if( r_temp.Divide( "?" )) r_temp.useFormer();
					if( r_temp.LastDivide( "." )) r_temp.useLatter();
					if( r_temp.NOZLS ) break;

					r_temp.append( "-off" );
					if( !options_split.Contains( r_temp.String )) break;
					write_log = false;
					break;
				}

				if( !resp_off && httpRequest_2nd != null ) write_log = false;

				if( write_log )
				{
					string tempString = "<p><em class=\"s\">"
					+ "[" + TorveNix.KjTime.hmsmOptionalValue( time_i32 ) + "] " + TorveNix.KjTime.hmsmTimeString( time_i32 )
					+ "</em><br />" + httpHeaderString + "</p><br />\r\n";

					tImg.append( tempString );
				}

				temp1 = temp2;
			}
			}
			finally
			{
				AsClient.HttpHeaderLog.mUnlock();
			}

			proxyLocalReply( ref tImg, 1, "HTTP Access Log" );

			head = new TorveNix.KjByte( "HTTP/1.1 200 OK\r\nAccept-Ranges: bytes\r\nContent-Length: " );
			head.append( tImg.Length.ToString() );
			head.append( "\r\nConnection: close\r\nContent-Type: text/html\r\n\r\n" );
			return 25;
		}



		/// <summary>
		/// Each CRLF in the message becomes a line break in the page.
		/// </summary>
		public long replyErrorLocally( out TorveNix.KjByte head, out TorveNix.KjByte tImg, string ng_string )
		{
			head = null;
			tImg = null;

			proxyLocalReply( ref tImg, 0, "Error" );
			ng_string = ng_string.Replace( "\r\n", "<br />" );
			tImg.append( "UTF-8", ng_string );
			proxyLocalReply( ref tImg, 1, "Error" );

			head = new TorveNix.KjByte( "HTTP/1.1 200 OK\r\nAccept-Ranges: bytes\r\nContent-Length: " );
			head.append( tImg.Length.ToString() );
			head.append( "\r\nConnection: close\r\nContent-Type: text/html\r\n\r\n" );
			return 25;
		}

		/// <summary>
		/// Builds the page shown when the content filter blocks a host. It also sends a "caution"
		/// notice naming the host to the viewer's UDP address and, when enabled, writes the URL to
		/// the banned log.
		/// </summary>
		public long replyLocally_0611RH( out TorveNix.KjByte head, out TorveNix.KjByte tImg, TorveNix.KjString requested_url, string hostname )
		{
			head = null;
			tImg = null;

			long rltv;
			try
			{
				proxyLocalReply( ref tImg, 0, "Contents Filter" );
				tImg.append( "UTF-8", "コンテンツフィルタによりアクセスがブロックされました (許可されないホスト)<br />\r\n" );
				tImg.append( "UTF-8", "Host: " + hostname + "<br />\r\n" );
				tImg.append( "UTF-8", "URL: " + requested_url.String + "<br />\r\n" );
				proxyLocalReply( ref tImg, 1, "Contents Filter" );

				_main.UDPr.putMessage( "caution+++0611RH+++" + hostname + "+++", 3,
					ElvaTo.ViewUdpAddr, ElvaTo.ViewUdpPort );
				if( ElvaTo.BannedUrlLogUse )
					ElvaTo.bannedLog_write( ElvaTo.LogType.RH0611, requested_url.String );

				head = new TorveNix.KjByte( "HTTP/1.1 200 OK\r\nAccept-Ranges: bytes\r\nContent-Length: " );
				head.append( tImg.Length.ToString() );
				head.append( "\r\nConnection: close\r\nContent-Type: text/html\r\n\r\n" );

				rltv = 25;
			}
			catch { return 25; }
			return rltv;
		}

		/// <summary>
		/// Mode 0 adds the page top and mode 1 the page bottom; both templates are read from the
		/// control folder with {{PAGE_TITLE}} and {{CTRL_DIR}} filled in. Mode 2 treats title as a
		/// file path and replaces tImg with that file's bytes. A null tImg is created from the
		/// template; otherwise the template is appended. Any exception yields false.
		/// </summary>
		bool proxyLocalReply( ref TorveNix.KjByte tImg, int mode, string title )
		{
			try
			{
				if( mode == 2 )
				{
					byte[] b = TorveNix.KjLog.readBinFile( title );
					if( b == null ) return false;
					tImg = new TorveNix.KjByte( b );
					return true;
				}
	
				string str = "proxyLocalReply_pageTop";
				if( mode == 1 ) str = "proxyLocalReply_pageBottom";
				str = TorveNix.KjLog.readFile2( ElvaTo.CtrlDir + "\\" + str + "._html", "utf-8", "\r\n", false );
				str = str.Replace( "{{PAGE_TITLE}}", title );
				str = str.Replace( "{{CTRL_DIR}}", ElvaTo.CtrlDir );

				if( tImg == null )
				{
					tImg = new TorveNix.KjByte( str );
					return true;
				}
				return tImg.append( "utf-8", str );
			}
			catch { return false; }
		}
	}
}
