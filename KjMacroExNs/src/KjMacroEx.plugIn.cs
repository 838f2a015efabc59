using System;
using System.Drawing;
using PellaLin;
using TorveNix;
using KjTcpIp;

namespace KjMacroExNs {
	public partial class KjMacroEx {
		public delegate void DLG_endNotice(string macroFile,StringUtil output,int endCode);
		public delegate int DLG_plugInCommEx(KjMacro mother,string command);
		private delegate void DLG_p1(object p1);

		/// <summary>
		/// 005 RenvoTix Downloader (the twin) hands over the commands that the two share: they run on
		/// its macro, form, debug mode and dialog wait table (which its InputForm.Wait reads), and the
		/// job table (Ids, Id) is one for both.
		/// </summary>
		public int plugIn(KjMacro mac,KjMacro mother,string command,System.Windows.Forms.Form form,bool debugNow,
				object inpWaitLocker,StringUtil inpWaitId,LongUtil inpWaitTicks,StringUtil inpWaitRslt) {
			_mac=mac;
			_form=form;
			DebugNow=debugNow;
			_inpWaitLocker=inpWaitLocker;
			_inpWaitId=inpWaitId;
			_inpWaitTicks=inpWaitTicks;
			_inpWaitRslt=inpWaitRslt;
			return macroPlugin(mother,command);
		}

		/// <summary>
		/// Ex:ShowRss:(src:&lt;rss file&gt;, keys:&lt;titles filter&gt;, sec:&lt;seconds shown&gt;, O:result)
		/// Shows the item titles of an RSS file in a popup and returns them in O:result.
		/// </summary>
		private int comm_showRss(KjMacro mother,KjString comm) {
			string ss="[comm_showRss][Id="+mother.ExecId+"]";
			TripleStr ts;
			object hkey;
			KjMacro.varType vType;
			try {
				mother.uLog(ss+KjString.str_Enter);
				int ret=get_hkey_rslt(mother,comm,ss,out ts,out hkey,out vType);
				if(ret!=0) return ret;
				string src=KjLog.convert_Keywords(mother.getStrValue(ts,"src"));
				RSSanalyze rss=new RSSanalyze(src,Env.WorkDir);
				rss.set_log(_log);
				if(!rss.readXmlFile(RSSanalyze.ITEM)) {
					if(hkey!=null) mother.setValue_fromString(KjString.NG_PREFIX+" Not RSS, "+src,hkey,vType);
					return 0;
				}
				int count;
				string titles=rss.getTitles(mother.getStrValue(ts,"keys"),out count);
				string message=rss.get_channelTitle()+KjString.CrLf+titles;
				if(hkey!=null) mother.setValue_fromString(titles,hkey,vType);
				long sec=mother.getLongValue(ts,"sec",20);
				object[] parm=new object[10];
				parm[0]=message;
				parm[3]=(uint)0;
				parm[5]=(int)(sec&0xFFFFF);
				parm[6]=(uint)0;
				parm[7]=Color.Empty;
				_form.BeginInvoke(new DLG_p1(dlg_popup2),new object[]{parm});
				mother.uLog(ss+KjString.str_End+", count="+count);
				return 0;
			} catch(Exception ex) {
				mother.uLogError(ss+ex.ToString());
			}
			return 2;
		}

		/// <summary>
		/// Ex:Rijn.Decrypt:(src:&lt;file or text&gt;, key:&lt;passphrase, key file or key URL&gt;, url, O:result)
		/// Decrypts the "Encryption:" block of src (see Rijn) and returns the plain text in O:result.
		/// </summary>
		private int comm_rijnDecrypt(KjMacro mother,KjString comm,string tZone) {
			string ss="[comm_rijnDecrypt][Id="+mother.ExecId+"]";
			TripleStr ts;
			object hkey;
			KjMacro.varType vType;
			try {
				mother.uLog(ss+KjString.str_Enter);
				int ret=get_hkey_rslt(mother,comm,ss,out ts,out hkey,out vType);
				if(ret!=0) return ret;
				string src=mother.getStrValue(ts,"src");
				string file=KjLog.convert_Keywords(src);
				if(KjFile.Exists(file,false)) src=System.IO.File.ReadAllText(file);
				Rijn rijn=new Rijn(src,Config,Env,_PROXY,tZone,_form,null,_log);
				string rslt;
				if(!rijn.get_encryptedContents()) {
					rslt=KjString.NG_PREFIX+" No encrypted contents";
				} else {
					string error;
					rslt=rijn.decrypt_auto(mother.getStrValue(ts,"key"),mother.isFlagged(ts,"url"),tZone,out error);
					if(rslt==null) rslt=KjString.NG_PREFIX+error;
				}
				if(hkey!=null) mother.setValue_fromString(rslt,hkey,vType);
				mother.uLog(ss+KjString.str_End);
				return 0;
			} catch(Exception ex) {
				mother.uLogError(ss+ex.ToString());
			}
			return 2;
		}

		/// <summary>
		/// FTP progress (the twin of 021 ftpUpload's): a one-line summary, logged in debug mode.
		/// </summary>
		private void dlg_FtpTxNotice(int id, Ftp.NoticeType status, long txrxSize, long totalSize, long startTicks, string localFilename)
		{
			string fn_ahead = "[dlg_FtpTxNotice]";
			try
			{
				string s;
				string[] inf = KjFile.get_fInfStrings(localFilename);
				if (totalSize > 0)
				{
					s = (txrxSize * 100L / totalSize) + "[%] (Sent " + txrxSize + "[byte], Total=" + totalSize + "[byte], File=" + inf[1] + "." + inf[2];
				} else {
					s = "Sent " + txrxSize + "[bytes], File=" + inf[1] + "." + inf[2];
				}
				if(DebugNow) log(fn_ahead + " " + s);
			}
			catch (Exception ex)
			{
				eLog(fn_ahead + ex.ToString());
			}
		}
	}
}
