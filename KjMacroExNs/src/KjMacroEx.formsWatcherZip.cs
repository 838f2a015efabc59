using System;
using System.Collections.Generic;
using System.Windows.Forms;
using TorveNix;
using PellaLin;
using KjFormClassNs;
using KjTcpIp;

namespace KjMacroExNs {
	public partial class KjMacroEx {
	// The members below are those of 005 RenvoTix Downloader (its twin), used here by the same commands;
	// Downloader hands FileSystemWatcher, HttpHeader.Default, SelectForm, IsIpv4AddressNumeric, Mail.Analyze
	// and Zip over to them (plugIn), and reaches clearHtmlTags here.
		/// <summary>
		/// ダイアログの入力完了結果の待機の起点設定。
		/// </summary>
		/// <param name="waitId">待ちあわせ用のID</param>
		/// <returns>放り込んだインデクス。(waitIdは存在する限りユニーク)</returns>
		int inpWaitSetStart(string waitId)
		{
			// The waitId is the key. Relaunching with an id that is still present reuses its index
			// and only resets the time and result, so the index stays stable for a pending Wait.
			// "IVK:" means launched, no outcome yet. Wait ignores it and keeps polling.
			int ret;
			lock(_inpWaitLocker){
				int ix = _inpWaitId.getIndex(waitId);
				if (ix == _inpWaitId.NullIndex){
					ix = _inpWaitId.add(waitId); //追加する
					_inpWaitTicks.putTimeNow_nM(ix);
					_inpWaitRslt.putNS(ix, "IVK:");
					ret = ix;
				}else{  //あ右場合は、時刻と結果だけクリアする
					_inpWaitTicks.putTimeNow_nM(ix);
					_inpWaitRslt.replaceOne(ix, "IVK:");
					ret = ix;
				}
			}
			return ret;
		}

		/// <summary>
		/// waitIdのインデクスを取る。
		/// </summary>
		/// <returns>waitIdのインデクス</returns>
		int inpWaitIndex(string waitId)
		{
			int ret;
			lock (_inpWaitLocker) {
				ret = _inpWaitId.getIndex(waitId);
			}
			return ret;
		}

		/// <summary>
		/// 結果取得(中で排他処理)。
		/// </summary>
		/// <returns>結果</returns>
		string inpWaitResult(int index)
		{
			string ret;
			lock (_inpWaitLocker) {
				ret = _inpWaitRslt[index];
			}
			return ret;
		}


int inpWaitSetResult(string waitId,string rslt)
{
	// All three parallel lists (_inpWaitId, _inpWaitRslt, _inpWaitTicks) share one index per wait,
	// so every change to them happens under this one lock; touching one list outside it would let
	// the indexes drift apart.
	lock(_inpWaitLocker)
	{
		int selfIndex;
		// A null result means the wait is finished. The id is removed and the same index is then
		// removed from the result and tick lists, so the three stay aligned. The removed index is
		// returned to the caller.
		if(rslt == null)
		{
			selfIndex = _inpWaitId.deleteOne_ssC(waitId);
			_inpWaitRslt.delete(selfIndex);
			_inpWaitTicks.delete(selfIndex,true);
			return selfIndex;
		}

		// A non-null result for an unknown id adds a new entry. For a known id it overwrites the
		// stored answer, so a repeated answer replaces the earlier one rather than adding a
		// duplicate.
		selfIndex=_inpWaitId.getIndex(waitId);
		if(selfIndex==_inpWaitId.NullIndex)
		{
			selfIndex=_inpWaitId.add(waitId);
			_inpWaitRslt.putNS(selfIndex,rslt);
		}
		else
		{
			_inpWaitRslt.replaceOne(selfIndex,rslt);
		}
		return selfIndex;
	}
}

		/// <summary>
		///    Ex:UI.InputForm(
		///	        waitId: <変数名~>,
		///	        outfile: <変数名~>,
		///	        message: <変数名|文字列>,
		///	        helpPage: <変数名|文字列>,
		///	        title: <変数名|文字列>,
		///	        inp1: left_label=<文字列>,
		///	        inp1.value: <変数名|文字列>,
		///	        inp1.type:<タイプ(o)>,
		///	        picture.message: <変数名|文字列>,
		///	        form.width:  <変数名~>,
		///	        form.height: <変数名~>,
		///	        cBox: <変数名~|文字列>, 
		///	        result.prefix: <変数名|文字列>,
		///	        onChange.prefix: <変数名|文字列>,
		///         Checker.prefix: <変数名|文字列>,
		///	        outfile: <変数名~>,
		///	        cBox.relation: <変数名~>,
		///	        waitSec: <変数名~>,
		///	        cBox.value: <変数名~>
		///     )
		/// </summary>
		/// <param name="mother"></param>
		/// <param name="comm"></param>
		/// <returns></returns>
		int comm_inputForm(KjMacro mother, KjString comm)
		{
			string rPfx = "[comm_inputForm][Id=" + mother.ExecId + "]";
			string myStatus;
			// "*" is the shared default waitId. Launches without an explicit waitId all share one
			// slot, so two open forms without ids would overwrite each other's result.
			string rslt = "*";

			try {
				myStatus = rPfx + KjString.str_Enter;
				log(myStatus);
				TorveNix.TripleStr inp = null;

				if (comm != null && comm.useLatter(':')) {
					inp = comm.get_elementValue_bsEsc();
				}
				// If comm is null here, reading comm.String throws. The catch below logs it and
				// returns 0, not 2.
				if (inp == null) {
					myStatus = rPfx + " ? " + comm.String;
					eLog(myStatus); goto toErr;
				}

				string argV;
				//引数の取得

				argV = null;
				mother.getStringValue(inp.get2ndString_igC("waitId"), ref argV);
				if (KjString.notNOZLS(argV)) {
					rslt = argV;  //指定があればそれを渡す。
				}

				// If the execution entry is already gone, the wait slot is marked "CCL:" without
				// opening any form. Wait then stops at once instead of running until timeout. The
				// return value 3 separates this case from a parse error, which returns 2.
				if (read_IdTable(mother.ExecId) == null) {
					eLog(rPfx + " Canceled. ExecId=" + mother.ExecId);
					inpWaitSetResult(rslt, "CCL:");
					return 3;
				}

				string outfile;
				argV = inp.get2ndString_igC("outfile");
				outfile = null;
				if (!mother.getStringValue(argV, ref outfile)) {
					myStatus = rPfx + " outfile ? " + comm.String;
					eLog(myStatus);
				} //false でも気にせず
				string picture;
				argV = inp.get2ndString_igC("picture");
				picture = null;
				if (!mother.getStringValue(argV, ref picture)) {
					myStatus = rPfx + " picture ? " + comm.String;
					eLog(myStatus);
				} //false でも気にせず
				string pMsg;
				argV = inp.get2ndString_igC("picture.message");
				pMsg = null;
				if (!mother.getStringValue(argV, ref pMsg)) {
					myStatus = rPfx + " picture ? " + comm.String;
					eLog(myStatus);
				} //false でも気にせず
				string message;
				argV = inp.get2ndString_igC("message");
				message = null;
				if (!mother.getStringValue(argV, ref message)) {
					myStatus = rPfx + " msg ? " + comm.String;
					eLog(myStatus);
				} //false でも気にせず

				string title;
				argV = inp.get2ndString_igC("title");
				title = null;
				if (!mother.getStringValue(argV, ref title)) title = null; //false でも気にせず
				if (KjString.isNOZLS(title)) title = "Input Form";

				string inp1;
				argV = inp.get2ndString_igC("inp1");
				inp1 = null;
				mother.getStringValue(argV, ref inp1); //falseでも気にしない
				string inp1val;
				argV = inp.get2ndString_igC("inp1.value");
				inp1val = null;
				mother.getStringValue(argV, ref inp1val);//falseでも気にしない
				//
				string inp2;
				argV = inp.get2ndString_igC("inp2");
				inp2 = null;
				mother.getStringValue(argV, ref inp2);//falseでも気にしない
				string inp2val;
				argV = inp.get2ndString_igC("inp2.value");
				inp2val = null;
				mother.getStringValue(argV, ref inp2val);//falseでも気にしない
				//
				string inp3;
				argV = inp.get2ndString_igC("inp3");
				inp3 = null;
				mother.getStringValue(argV, ref inp3); //falseでも気にしない
				string inp3val;
				argV = inp.get2ndString_igC("inp3.value");
				inp3val = null;
				mother.getStringValue(argV, ref inp3val);//falseでも気にしない
				//
				string helpPage;
				argV = inp.get2ndString_igC("helpPage");
				helpPage = null;
				mother.getStringValue(argV, ref helpPage);//falseでも気にしない

				string inp1type; argV = inp.get2ndString_igC("inp1.type");
				inp1type = null;//デフォルト
				mother.getStringValue(argV, ref inp1type); //falseでも気にしない
				string inp2type;
				argV = inp.get2ndString_igC("inp2.type");
				inp2type = null;
				mother.getStringValue(argV, ref inp2type);//falseでも気にしない
				string inp3type;
				argV = inp.get2ndString_igC("inp3.type");
				inp3type = null;                //デフォルト
				mother.getStringValue(argV, ref inp3type);//falseでも気にしない

				string cBox;
				argV = inp.get2ndString_igC("cBox");
				cBox = null;
				mother.getStringValue(argV, ref cBox);
				bool cBoxVal = mother.readAsBool(inp, "cBox.value");
				long cBoxRelVal = 0;
				argV = inp.get2ndString_igC("cBox.relation");
				mother.getLongValue(argV, ref cBoxRelVal);

				string resultPrefix = null;
				argV = inp.get2ndString_igC("result.prefix");
				mother.getStringValue(argV, ref resultPrefix);
				// A dot is appended so result names become "<prefix>.<name>". An empty prefix
				// leaves names unprefixed.
				if (KjString.notNOZLS(resultPrefix)) resultPrefix += ".";//falseでも気にしない

				KjMacro.varType vtNone;
				KjMacro.varKind vkNone;
				object onChangePfx = mother.get_varPrefix_and_targetType(inp, "onChange.prefix", out vtNone, out vkNone);

				KjMacro.varType vtChecker;
				KjMacro.varKind vkChecker;
				object checkerPfx = mother.get_varPrefix_and_targetType(inp, "Checker.prefix", out vtChecker, out vkChecker);
				long tmpWaitSec = 0;
				argV = inp.get2ndString_igC("waitSec");
				mother.getLongValue(argV, ref tmpWaitSec);
				int wSec = (int)tmpWaitSec;
				// Only the low 20 bits carry seconds, so the limit is 1048575 s. Bits 0x00800000,
				// 0x00400000, 0x00200000 and 0x00100000 carry the dialog, topmost, toplevel and
				// alone flags. dlg_inputForm strips them with the same mask. Example: waitSec 10
				// with dialog and topmost gives 0x00C0000A.
				wSec &= 0x000fffff;  //1048575sec以下に制限
				// Window flags are packed whatever the wait time, since the form reads them apart
				// from the seconds. The seconds must be masked
				// before the flags are ORed in, or a large waitSec would spill into the flag bits.
				{//boolの前でやらないと死ぬので注意してね
					if (mother.isFlagged(inp, "dialog")) wSec |= 0x00800000;
					if (mother.isFlagged(inp, "topmost")) wSec |= 0x00400000;
					if (mother.isFlagged(inp, "toplevel")) wSec |= 0x00200000;
					if (mother.isFlagged(inp, "alone")) wSec |= 0x00100000;
				}
				tmpWaitSec = 0;
				argV = inp.get2ndString_igC("form.width");
				mother.getLongValue(argV, ref tmpWaitSec);
				// Width goes in the high 16 bits and height in the low 16, each cut to 0..65535.
				// Example: width 400, height 300 gives 0x0190012C. dlg_inputForm splits it back
				// with >>16 and &0xffff.
				uint wPack = (uint)(tmpWaitSec & 0x0000ffff);
				wPack <<= 16;
				tmpWaitSec = 0;
				argV = inp.get2ndString_igC("form.height");
				mother.getLongValue(argV, ref tmpWaitSec);
				wPack |= (uint)(tmpWaitSec & 0x0000ffff);

				//asciiMode
				string[] mode_ascii = new string[4];
				for (int i = 1; i <= 3; ++i) {
					string pfx = "inp" + i;
					if (mother.isFlagged(inp, pfx + ".asciiMode")) {
						argV = mother.getStrValue(inp, pfx + ".asciimode.ex");
						// An asciiMode flag with no .asciimode.ex gives "" rather than null. ""
						// means ASCII mode on with no extra characters; null means off.
						if (KjString.isNOZLS(argV)) mode_ascii[i] = "";
						else mode_ascii[i] = argV;
					}
				}

				//trim
				string[] mode_trim = new string[4];
				for (int i = 1; i <= 3; ++i) {
					string pfx = "inp" + i;
					argV = mother.getStrValue(inp, pfx + ".Trim");
					if (KjString.notNOZLS(argV)) {
						mode_trim[i] = argV;
					}
				}

				//文字列の長さ制限
				int[] str_len = new int[4];
				for (int i = 1; i <= 3; ++i) {
					string pfx = "inp" + i;
					// The default maximum input length is 2048 characters. A long value outside
					// the int range wraps when cast to int.
					long ltmp = mother.getLongValue(inp, pfx + ".Length", 2048);
					str_len[i] = (int)ltmp;
				}

				// The order of this array is a contract with dlg_inputForm, which reads it by
				// position. Indexes 21 and 22 are placeholders and are not read there. Adding or
				// moving an element means changing both sides, and the unboxing casts there (bool,
				// long, int, uint, varType, varKind) must match the boxed types here.
				object[] argVs = new object[] {
					rslt, //0
					outfile,
					inp1, inp2, inp3,
					picture,
					message, //6
					helpPage,
					title,
					inp1val, inp2val, //10
					inp3val,
					pMsg,
					inp1type, inp2type, inp3type,
					mother, //16
					cBox,
					cBoxVal,
					cBoxRelVal,
					resultPrefix, //20
					null, // List<string[]>          selList1,
					null, // List<string[]>          selList2,
					wSec,
					wPack,
					mode_ascii[1], //25
					mode_ascii[2],
					mode_ascii[3],
					mode_trim[1],
					mode_trim[2],
					mode_trim[3], //30
					str_len[1],
					str_len[2],
					str_len[3],
					onChangePfx, //34
					vtNone,
					vkNone, //36
					checkerPfx,
					vtChecker,
					vkChecker
				};//要素数 40

				//メインForm(GT)ではなく一時BGWで実行。
				DLG_p1 cbEx = new DLG_p1(dlg_inputForm);
				// The wait slot is reset to "IVK:" before the dialog is queued. That way a prompt
				// confirm or cancel from the UI thread always finds the slot already present and
				// cannot be overwritten by this reset.
				int waitIndex = inpWaitSetStart(rslt);
				// BeginInvoke returns at once, so this command does not block the macro. The
				// outcome arrives later through inputForm_Ev into the wait slot, and
				// comm_inputFormWait polls for it.
				_form.BeginInvoke(cbEx, new object[] { argVs });

				log(rPfx + " ivkIdx=" + waitIndex + ", waitId=" + rslt + ", title=" + title);


				//この段階で制御を返せば、Ex:InputForm.Wait で制御を受けることが出来る。
				//片方が終わるまで終わらないので、結局連結する必要はあるが
				log(rPfx + KjString.str_End);
			} catch (Exception e) {
				myStatus = rPfx + e.ToString();
				eLog(myStatus);
				inpWaitSetResult(rslt, KjString.NG_PREFIX + myStatus);
			}
			return 0;

		toErr:
			return 2;
		}


		#region comm_fileSystemWatcher
		private int comm_fileSystemWatcher(KjMacro mother, TorveNix.KjString comm)
		{
			string LogPrefix = "[comm_fileSystemWatcher][Id=" + mother.ExecId + "]";
			string kStr;
			TorveNix.TripleStr ts = null;
			object objRslt = null;
			KjMacro.varType varTypeRslt = KjMacro.varType.unknown;

			try
			{
				mother.uLog(LogPrefix + KjString.str_Enter);

				int ret = get_hkey_rslt(mother, comm, LogPrefix, out ts, out objRslt, out varTypeRslt);
				if (ret != 0)
				{
					return ret;
				}

				KjMacro.varKind vk;
				// The table id goes into a field because the watcher event handlers read it later.
				// A new call replaces the table that earlier events were written to.
				_fileWatcher_tableId = mother.getObjectValue(ts, "table.Id", out vk);
				if (_fileWatcher_tableId == null)
				{
					kStr = LogPrefix + " ? table.Id=";
					mother.setValue_fromString(KjString.NG_PREFIX + kStr, objRslt, varTypeRslt);
					mother.uLogError(kStr);
					return 0;
				}

				string  filter = mother.getStrValue(ts, "filter");
				// With an empty filter, FileSystemWatcher reports events for every file.
				if (KjString.isNOZLS(filter))
				{
					filter = "";
				}
				
				// ----

				if (_fileWatcher != null)
				{
					_fileWatcher.EnableRaisingEvents = false;
					_fileWatcher.Dispose();
					_fileWatcher = null;
					System.Threading.Thread.Sleep(100);
				}

				// The "Dispose" flag only tears down the current watcher. It returns before the
				// directory is read, so no dir argument is needed.
				if (mother.isFlagged(ts, "Dispose"))
				{
					kStr = KjString.OK_PREFIX + "Disposed:";
					mother.setValue_fromString(kStr, objRslt, varTypeRslt);
					mother.uLog(kStr);
					return 0;
				}

				
				string dirname = mother.getStrValue(ts, "dir");            
				// A missing directory leaves no watcher at all, because the previous one was
				// already disposed above.
				if (!KjDir.Exists(dirname, false))
				{
					kStr = LogPrefix + " ? dir=";
					mother.setValue_fromString(KjString.NG_PREFIX + kStr, objRslt, varTypeRslt);
					mother.uLogError(kStr);
					return 0;
				}

		        // ----

				_fileWatcher = new System.IO.FileSystemWatcher();

				// path
				_fileWatcher.Path = dirname;

				// screening subdir
				if (mother.isFlagged(ts, "SubDir"))
				{
					_fileWatcher.IncludeSubdirectories = true;
				}

				// what events to watch
				_fileWatcher.NotifyFilter = System.IO.NotifyFilters.FileName;
				if (mother.isFlagged(ts, "watch.Size"))
				{
					_fileWatcher.NotifyFilter |= System.IO.NotifyFilters.Size;
				}
				if (mother.isFlagged(ts, "watch.LastWrite"))
				{
					_fileWatcher.NotifyFilter |= System.IO.NotifyFilters.LastWrite;
				}
				if (mother.isFlagged(ts, "watch.Attributes"))
				{
					_fileWatcher.NotifyFilter |= System.IO.NotifyFilters.Attributes;
				}
				if (mother.isFlagged(ts, "watch.LastAccess"))
				{
					_fileWatcher.NotifyFilter |= System.IO.NotifyFilters.LastAccess;
				}
				if (mother.isFlagged(ts, "watch.CreationTime"))
				{
					_fileWatcher.NotifyFilter |= System.IO.NotifyFilters.CreationTime;
				}
				if (mother.isFlagged(ts, "watch.DirectoryName"))
				{
					_fileWatcher.NotifyFilter |= System.IO.NotifyFilters.DirectoryName;
				}

				// filter
				_fileWatcher.Filter = filter;

				// synchronizing object
				_fileWatcher.SynchronizingObject = _form;

				// event handler
				if (mother.isFlagged(ts, "Ev.ifCreated"))
				{
					_fileWatcher.Created += new System.IO.FileSystemEventHandler(watcher_Changed);
				}
				if (mother.isFlagged(ts, "Ev.ifChanged"))
				{
					_fileWatcher.Changed += new System.IO.FileSystemEventHandler(watcher_Changed);
				}
				if (mother.isFlagged(ts, "Ev.ifDeleted"))
				{
					_fileWatcher.Deleted += new System.IO.FileSystemEventHandler(watcher_Changed);
				}
				if (mother.isFlagged(ts, "Ev.ifRenamed"))
				{
					_fileWatcher.Renamed += new System.IO.RenamedEventHandler(watcher_Renamed);
				}

				// start watching
				_fileWatcher.EnableRaisingEvents = true;

				// --------
				kStr = KjString.OK_PREFIX + "Started: dir=" + dirname;
				mother.setValue_fromString(kStr, objRslt, varTypeRslt);
				mother.uLog(LogPrefix + kStr);

				return 0;
			}
			catch (System.Exception e)
			{
				kStr = KjString.NG_PREFIX + LogPrefix + e.ToString();
				mother.setValue_fromString(kStr, objRslt, varTypeRslt);
				mother.uLogError(kStr);
			}
			return 0;
		}
		/// <summary>
		/// Each event is stored in the macro hash table with the change type and full path as the
		/// key and the current time as the value, for example "Created:C:\dir\a.txt". A repeated
		/// event on the same path is stored under the same key.
		/// </summary>
		private void watcher_Changed(object source, System.IO.FileSystemEventArgs e)
		{
			const string LogPrefix = "[watcher_Changed]";
			try
			{
				if (DebugNow)
				{
					log(LogPrefix + KjString.str_Enter);
				}

				string  s;
				switch (e.ChangeType)
				{
					case System.IO.WatcherChangeTypes.Changed:
						s = "Changed:" + e.FullPath;
						_mother.hashTable_addValue(_fileWatcher_tableId, s, KjTime.Now);
						log(LogPrefix + s);
						break;
					case System.IO.WatcherChangeTypes.Created:
						s = "Created:" + e.FullPath;
						log(LogPrefix + s);
						// Only a failed add for Created is logged as an error. Failed adds for
						// Changed and Deleted are ignored.
						if (!_mother.hashTable_addValue(_fileWatcher_tableId, s, KjTime.Now))
						{
							eLog(LogPrefix + " hashTable_addValue() returned false");
						}
						break;
					case System.IO.WatcherChangeTypes.Deleted:
						s = "Deleted:" + e.FullPath;
						_mother.hashTable_addValue(_fileWatcher_tableId, s, KjTime.Now);
						log(LogPrefix + s);
						break;
				}
			}
			catch (System.Exception ee)
			{
				eLog(LogPrefix + ee.ToString());
			}
		}
		/// <summary>
		/// A rename records only the new path, under the "RenamedTo:" key. Any exception is
		/// swallowed so the event thread is not disturbed.
		/// </summary>
		private void watcher_Renamed(object source, System.IO.RenamedEventArgs e)
		{
			try
			{
				_mother.hashTable_addValue(_fileWatcher_tableId, "RenamedTo:" + e.FullPath, KjTime.Now);
			}
			catch
			{
			}
		}

		#endregion

		#region comm_httpHeaderDefault
		// HttpHeaderDefault(b, v, ?, <set v or x>)
		private int comm_httpHeaderDefault(KjMacro mother, TorveNix.KjString comm)
		{
			string LogPrefix = "[comm_httpHeaderDefault][Id=" + mother.ExecId + "]";
			string kStr;
			TripleStr ts = null;
			object objO;
			KjMacro.varType varTypeO = KjMacro.varType.unknown;

			try
			{
				mother.uLog(LogPrefix + KjString.str_Enter);

				int ret = get_hkey_rslt(mother, comm, LogPrefix, out ts, out objO, out varTypeO);
				if (ret != 0)
				{
					return ret;
				}

				// name
				kStr = null;
				mother.getStringValue(ts.get2ndString_igC("name"), ref kStr);
				if (KjString.isNOZLS(kStr))
				{
					mother.setValue_fromString(KjString.NG_PREFIX + " ? name=", objO, varTypeO);
					return 0;
				}
				string hdrName = kStr;

				// set
				string setStr = null;
				mother.getStringValue(ts.get2ndString_igC("set"), ref setStr);
				if (KjString.isNOZLS(setStr))
				{
					setStr = null;
				}

				// get:
				object objX = null;
				KjMacro.varType varTypeX = KjMacro.varType.unknown;
				// "O:get" is optional. When it is present, the current default user agent is
				// written to it before any new value from "set" is applied.
				if ((kStr = ts.get2ndString_igC("O:get")) != null)
				{
					objX = mother.get_varHashkey(kStr, out varTypeX);
				}

				if (hdrName.Equals("UserAgent", StringComparison.OrdinalIgnoreCase))
				{
					if (objX != null)
					{
						kStr = HttpAccess.Header_UserAgent_Default.Value;
						// A null default user agent is reported as an empty string.
						if (kStr == null)
						{
							kStr = "";
						}
						mother.setValue_fromString(kStr, objX, varTypeX);
					}

					// setStr
					while (setStr != null)
					{
						// Leading and trailing spaces and line breaks are trimmed. A value that is
						// blank after trimming changes nothing.
						setStr = setStr.Trim(KjString.SpCrLfChars);
						if (setStr.Length < 1)
						{
							break;
						}
						// Text starting with "(" clears the override so the built-in default
						// applies again. "(default)" is stored in the registry instead of the
						// text.
						if (setStr[0] == '(')
						{
							HttpAccess.Header_UserAgent_Default.Value = null;
							Env.Reg.setString("Hd_userAgent", "(default)");
							break;
						}

						// A new value is applied at once, saved as the current setting, and
						// appended to a history list. The append call passes 32 as its limit.
						HttpAccess.Header_UserAgent_Default.Value = setStr;
						Env.Reg.setString("Hd_userAgent", setStr);
						Env.Reg.setAppend("Hd_userAgent.collection", setStr, false, 32);
						break;
					}

					// --------
					mother.setValue_fromString(KjString.OK_PREFIX, objO, varTypeO);
					mother.uLog(LogPrefix + KjString.str_End);

					return 0;
				}

				mother.setValue_fromString(KjString.NG_PREFIX + " ? name=" + hdrName, objO, varTypeO);
				mother.uLog(LogPrefix + KjString.str_End);
				return 0;
			}
			catch (System.Exception e)
			{
				mother.uLogError(LogPrefix + e.ToString());
				// An exception here returns 2 to the engine, unlike the argument errors above,
				// which return 0 with an NG result.
				return 2;
			}
		}
		#endregion

		#region  comm_selectForm
		private int comm_selectForm(KjMacro mother, TorveNix.KjString comm)
		{
			string LogPrefix = "[comm_selectForm][Id=" + mother.ExecId + "]";
			string kStr;

			string      waitId = mother.ExecId + "_" + KjTime.Now.ToString();
			TorveNix.TripleStr ts = null;
			object      objRslt = null;
			KjMacro.varType varTypeRslt = KjMacro.varType.unknown;

			try
			{
				// (_Id),SelectForm,source,selected,InputDirect.Value,form.width, form.height, message, title

				mother.uLog(LogPrefix + KjString.str_Enter);

				int ret = get_hkey_rslt(mother, comm, LogPrefix, out ts, out objRslt, out varTypeRslt);
				if (ret != 0)
				{
					return ret;
				}

				if ((kStr = ts.get2ndString_igC("O:waitId")) != null)
				{
					KjMacro.varType vt = KjMacro.varType.unknown;
					object objVal = mother.get_varHashkey(kStr, out vt);
					mother.setValue_fromString(waitId, objVal, vt);
				}

				// get source

				string[]  sarr = null;
				kStr = mother.getStrValue(ts, "source");

				// The source is chosen by a case-insensitive prefix: "ext", "HostAppR" and
				// "WebAppKey" select built-in lists. Any other value reads a table from macro
				// variables.
				if (KjString.StartsWith_igC(kStr, 0, "ext"))
				{
					sarr = Env.plMngr.ExtRel.extensions;
				}
				else if (KjString.StartsWith_igC(kStr, 0, "HostAppR"))
				{
					sarr = Env.plMngr.HstRel.create_selectFormData();
				}
				else if (KjString.StartsWith_igC(kStr, 0, "WebAppKey"))
				{
					sarr = Env.plMngr.AppInf.create_selectFormData();
				}
				else
				{
					// table.origin

					kStr = mother.getStrValue(ts, "columns");
					// The column list must split into exactly three names. Any other count falls
					// back to "name,key,value".
					if (KjString.isNOZLS(kStr))
					{
						kStr = "name,key,value";
					}
					char[] seps = { ',' };
					string[]    ssa = kStr.Split(seps, 10, StringSplitOptions.None);
					if (ssa == null || ssa.Length != 3)
					{
						ssa = new string[3];
						ssa[0] = "name";
						ssa[1] = "key"; 
						ssa[2] = "value";
					}
					
					sarr = mother.get_stringMatrix(ts, "prefix", "count",
												   ssa);
				}

				// A null list, for example when prefix or count is missing, ends the command with
				// an NG result and no dialog.
				if (sarr == null)
				{
					mother.setValue_fromString(KjString.NG_PREFIX + " ? prefix= -or- count=",
											   objRslt, varTypeRslt);
					return 0;
				}
				// ----

				string  msg = mother.getStrValue(ts, "message");
				if (msg == null)
				{
					msg = "";
				}

				string  title = mother.getStrValue(ts, "title");
				if (title == null)
				{
					title = "";
				}

				string helpPage = mother.getStrValue(ts, "help");

				// "help" takes priority. "helpPage" is read only when "help" is absent.
				if (helpPage == null)
					helpPage = mother.getStrValue (ts, "helpPage");

				mother.uLog(LogPrefix + " msg=\"" + msg + "\", title=\"" + title + "\", helpPage=\"" + helpPage + "\"");

				// ----

				string inp = mother.getStrValue(ts, "InputDirect.Value");
				if (inp == null)
				{
					inp = "";
				}

				// ----
				long lngVal;

				lngVal = mother.getLongValue(ts, "selected", 0L);
				int selInit = (int)lngVal;

				KjMacro.varType varTypeSelected;
				KjMacro.varKind varKindSelected;

				object objSelected = mother.get_varPrefix_and_targetType(ts,
										"selected.prefix",
										out varTypeSelected,
										out varKindSelected,
										true);


				// waitSec packs the timeout and the option flags into one int for the dialog. The
				// low 20 bits hold the seconds, up to 1048575, and bits 20 to 24 hold the flags.
				lngVal = mother.getLongValue(ts, "waitSec", 0L);
				int waitSec = (int)lngVal;

				waitSec &= 0x000fffff;
				// The option flags are packed only when the timeout is at least 3 seconds. With a
				// shorter or zero wait, InputDirect, dialog, topmost, toplevel and alone are all
				// ignored.
				if (waitSec >= 3)
				{
					if (mother.isFlagged(ts, "InputDirect.Enable") == true)
					{
						waitSec |= 0x01000000;
					}

					if (mother.isFlagged(ts, "dialog") == true)
					{
						waitSec |= 0x00800000;
					}

					if (mother.isFlagged(ts, "topmost") == true)
					{
						waitSec |= 0x00400000;
					}

					if (mother.isFlagged(ts, "toplevel") == true)
					{
						waitSec |= 0x00200000;
					}

					if (mother.isFlagged(ts, "alone") == true)
					{
						waitSec |= 0x00100000;
					}
				}

				// get form size
				UInt32  n = 0;
				lngVal = mother.getLongValue(ts, "form.width", 0L);
				n = (UInt32)(lngVal & 0xffff);
				n <<= 16;
				lngVal = mother.getLongValue(ts, "form.height", 0L);
				n |= (UInt32)(lngVal & 0xffff);

				// The twelve slots are read back by index in dlg_selectForm, so their order must
				// match there.
				object[] dlgParms;
				dlgParms = new object[12];
				dlgParms[0] = waitId;
				dlgParms[1] = sarr;
				dlgParms[2] = msg;
				dlgParms[3] = title;
				dlgParms[4] = waitSec;
				dlgParms[5] = n;
				dlgParms[6] = helpPage;
				dlgParms[7] = selInit;
				dlgParms[8] = objSelected;
				dlgParms[9] = varTypeSelected;
				dlgParms[10] = varKindSelected;
				dlgParms[11] = inp;

				DLG_p1 dlg = new DLG_p1(dlg_selectForm);
				Object[] objs = new Object[1];
				objs[0] = dlgParms;
				// Here the wait slot is created after the arguments are built but still before
				// BeginInvoke, so the dialog's result always has a slot.
				int ivkIdx = inpWaitSetStart(waitId);
				_form.BeginInvoke(dlg, objs);

				log(LogPrefix + " ivkIdx=" + ivkIdx + ", waitId=" + waitId + ", title=" + title);

				mother.setValue_fromString(KjString.OK_PREFIX, objRslt, varTypeRslt);
				log(LogPrefix + KjString.str_End);
			}
			catch (System.Exception e)
			{
				kStr = LogPrefix + e.ToString();
				eLog(kStr);
				// Unlike the image dialog, the NG result is always posted to waitId, even when the
				// exception came before the slot was created.
				inpWaitSetResult(waitId, KjString.NG_PREFIX + kStr);
				mother.setValue_fromString(KjString.NG_PREFIX + kStr, objRslt, varTypeRslt);
			}
			return 0;
		}

		private void dlg_selectForm(Object objx)
		{
			string waitId = "*";
			try
			{
				Object[] objs = objx as Object[];

				waitId = objs[0] as string;

				string[]  sarr = objs[1] as string[];

				string  msg = objs[2] as string;

				string  title = objs[3] as string;

				bool inpEn = false, dialog = false, topmost = false, toplevel = false;
				bool alone = false;
				// The flag bits are taken off first. The mask then leaves only the seconds,
				// mirroring the packing in comm_selectForm.
				int waitSec = (int)objs[4];
				if ((waitSec & 0x01000000) == 0x01000000)
				{
					inpEn = true;
				}
				if ((waitSec & 0x00800000) == 0x00800000)
				{
					dialog = true;
				}
				if ((waitSec & 0x00400000) == 0x00400000)
				{
					topmost = true;
				}
				if ((waitSec & 0x00200000) == 0x00200000)
				{
					toplevel = true;
				}
				if ((waitSec & 0x00100000) == 0x00100000)
				{
					alone = true;
				}
				waitSec &= 0x000fffff;


				// The packed size is split back into the high 16 bits for width and the low 16
				// bits for height.
				UInt32  wh = (UInt32)objs[5];
				UInt32  formWidth = wh;
				formWidth >>= 16;
				wh &= 0xffff;
				UInt32  formHeight = wh;

				string helpPage = objs[6] as string;

				int selectedInit = (int)objs[7];

				object  selectedAddrTo = objs[8] as string;
				KjMacro.varType mT = (KjMacro.varType)objs[9];
				KjMacro.varKind kT = (KjMacro.varKind)objs[10];

				StringUtil  ss = new StringUtil((StringUtil)null, 0);
				// The InputDirect value holds several entries separated by ";;".
				ss.split_byString(objs[11] as string, ";;", true, "");

				string[]  inpForms = ss.asStringArray;

				KjSelectForm    f = new KjSelectForm(
												this._form.Left + 10,
												this._form.Top + 10,
												Env,
												sarr,
												selectedInit,
												title);
				if (inpEn)
				{
					f.enableInputDirect(inpForms);
				}

				KjSelectForm.SelectOkEventHandler onOkEvent
					= new KjSelectForm.SelectOkEventHandler(selectForm_OkEv);
				f.addEv_OnSelectOk(onOkEvent);

				KjSelectForm.SelectNgEventHandler onNgEvent
						= new KjSelectForm.SelectNgEventHandler(selectForm_NgEv);
				f.addEv_OnSelectNg(onNgEvent);

				if (KjString.notNOZLS(helpPage))
				{
					f.HelpPage = helpPage;
				}

				if (KjString.notNOZLS(msg))
				{
					f.OnLoadPopupMessage = msg;
				}

				// This array reaches the OK and NG handlers through UserObject. Index 0 is the
				// wait id, followed by the target, type and kind used to store the choice.
				object[] userObject = new object[4];
				userObject[0] = waitId;
				userObject[1] = selectedAddrTo;
				userObject[2] = mT;
				userObject[3] = kT;

				f.UserObject = userObject;

				// Auto-close takes milliseconds, so 5 seconds becomes 5000. Waits under 3 seconds
				// leave the form without auto-close.
				if (waitSec >= 3)
				{
					f.autoClose = waitSec * 1000;
				}

				f.FormWidth = (int)formWidth;
				f.FormHeight = (int)formHeight;

				if (toplevel == true)
				{
					f.TopLevel = true;
				}
				if (topmost == true)
				{
					f.TopMost = true;
				}
				// ShowDialog blocks this UI callback until the form closes, while Show returns at
				// once. "alone" drops the owner form in both cases.
				if (dialog == true)
				{
					if (alone)
					{
						f.ShowDialog();
					}
					else
					{
						f.ShowDialog(this._form);
					}
					f.Dispose();
				}
				else
				{
					if (alone)
					{
						f.Show();
					}
					else
					{
						f.Show(this._form);
					}
				}
			}
			catch (System.Exception e)
			{
				inpWaitSetResult(waitId, KjString.NG_PREFIX + e.ToString());
			}
		}

		/// <summary>
		/// A cancel posts "CCL:". selectForm_OkEv checks for that prefix later.
		/// </summary>
		private void selectForm_NgEv(object s, SelectNgEventArgs ev)
		{
			string waitId = "*";
			try
			{
				Object[] objs = ev.UserObject as Object[];

				waitId = objs[0] as string;
				// Any exception here is swallowed, so a failed cancel leaves the wait slot unset.
				inpWaitSetResult(waitId, "CCL:");
			}
			catch
			{
			}
		}

		private void selectForm_OkEv(object s, SelectOkEventArgs ev)
		{
			const string LogPrefix = "[selectForm_OkEv]";
			string waitId = "*";
			try
			{
				Object[] objs = ev.UserObject as Object[];

				waitId = objs[0] as string;

				object objVal = objs[1];
				KjMacro.varType vt = (KjMacro.varType)objs[2];
				KjMacro.varKind vk = (KjMacro.varKind)objs[3];


				int ivk = inpWaitIndex(waitId);
				string  res = inpWaitResult(ivk);
				// If the slot already holds NG or a cancel, no selection is stored. The result is
				// cleared to null and a popup says the macro was stopped.
				if (res.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal) ||
					res.StartsWith("CCL:", StringComparison.Ordinal))
				{
					// no result
					inpWaitSetResult(waitId, null);

					PopupMessage    pu = new PopupMessage(this._form.Left + 10, this._form.Top + 10,
												"CANCELED: マクロ「" + _mother.MacroFilenameShort + "」の処理は中断されました。\r\n" + res,
												20, Env);
					pu.TopLevel = true;
					pu.Show(this._form);

					return;
				}

				// -------------------------
				string[]  tarray = new string[3];
				tarray[0] = "name";
				tarray[1] = "value";
				tarray[2] = "comment";
				long lngVal = 0L;

				// The && chain stops at the first failed store. Any failure posts a bare NG
				// result, even if earlier values were already written.
				if (_mother.set_prefixedValue(vk, objVal, ref lngVal, tarray,
											  null, vt, ev.listValue) &&

					_mother.set_prefixedValue(vk, objVal, ref lngVal, tarray,
											  null, vt, ev.selectedValue) &&

					_mother.set_prefixedValue(vk, objVal, ref lngVal, tarray,
											  null, vt, ev.commentValue))
				{
					// no error
					inpWaitSetResult(waitId, KjString.OK_PREFIX);
				}
				else
				{
					// ERROR
					inpWaitSetResult(waitId, KjString.NG_PREFIX);
				}

			}
			catch (System.Exception e)
			{
				_mother.uLogError(LogPrefix + KjString.NG_PREFIX + e.ToString());
				inpWaitSetResult(waitId, KjString.NG_PREFIX + e.ToString());
			}

		}
		#endregion

		#region comm_isIpv4Address
		private int comm_isIpv4Address(KjMacro mother, TorveNix.KjString comm)
		{
			string LogPrefix = "[comm_isIpv4Address][Id=" + mother.ExecId + "]";
			TorveNix.TripleStr ts = null;
			object objRslt = null;
			KjMacro.varType varTypeRslt = KjMacro.varType.unknown;

			try
			{
				mother.uLog(LogPrefix + KjString.str_Enter);

				int ret = get_hkey_rslt(mother, comm, LogPrefix, out ts, out objRslt, out varTypeRslt);
				if (ret != 0)
				{
					return ret;
				}

				string src = mother.getStrValue(ts, "src");

				// The result is always one of the engine's true/false strings. Input that is not a
				// numeric IPv4 address, including a missing src, gives false.
				string  rslt = KjMacro.strFalse;
				if (TcpUdpStat.isIpv4AddressNumeric(src))
				{
					rslt = KjMacro.strTrue;
				}

				mother.setValue_fromString(rslt, objRslt, varTypeRslt);
				return 0;
			}
			catch (System.Exception e)
			{
				mother.uLogError(LogPrefix + e.ToString());
				return 2;
			}
		}
		#endregion

		//----------------------------
		// [Ex:mailAnalyze:src=mail_full_path:]
		//	O:result
		//	O:subject
		//	O:message
		//	message.type
		//	header_only
		//	O:From.addr
		//	O:From.name
		//----------------------------
		int comm_mailAnalyze(KjMacro mother,KjString comm)
		{
			string funcName = "[comm_mailAnalyze][Id=" + mother.ExecId + "]";

			mother.uLog(funcName + KjString.str_Enter);

			if(read_IdTable(mother.ExecId)==null)
			{
				mother.uLogError(funcName + " Canceled. ExecId=" + mother.ExecId);
				// Return 3 means the exec id is no longer in the id table, so the run was
				// cancelled. Return 2 means the command could not be parsed. Every other failure
				// returns 0 and reports NG through O:result.
				return 3;
			}

			string str;
			TripleStr comElmT = null;
			if((comm!=null) && comm.useLatter(':'))
			{
				comElmT = comm.get_elementValue_bsEsc(true);
			}
			if(comElmT==null)
			{
				mother.uLogError(funcName + " ? " + comm.String);
				return 2;
			}

			//----

			object resultVarHKey=null;
			KjMacro.varType resultVarType=KjMacro.varType.VT_NONE;

			if((str=comElmT.get2ndString_igC("O:result"))!=null)
			{
				resultVarHKey=mother.get_varHashkey(str,out resultVarType);
			}

			//----

			string srcFile=null;
			str=comElmT.get2ndString_igC("src");
			if(!mother.getStringValue(str,ref srcFile))
			{
				srcFile=null;
			}
			if(!KjFile.Exists(ref srcFile,true))
			{
				string rslt=KjString.NG_PREFIX+"? '"+"src"+"', "+comm.String;
				mother.uLog(funcName+rslt);
				mother.setValue_fromString(rslt,resultVarHKey,resultVarType);
				return 0;
			}

			//----

			object subjectVarHKey=null;
			KjMacro.varType subjectVarType=KjMacro.varType.VT_NONE;
			if((str=comElmT.get2ndString_igC("O:subject"))!=null)
			{
				subjectVarHKey=mother.get_varHashkey(str,out subjectVarType);
			}

			//----

			object messageVarHKey=null;
			KjMacro.varType messageVarType=KjMacro.varType.VT_NONE;
			if((str=comElmT.get2ndString_igC("O:message"))!=null)
			{
				messageVarHKey=mother.get_varHashkey(str,out messageVarType);
			}

			//----

			string messageType=null;
			str=comElmT.get2ndString_igC("message.type");
			if(!mother.getStringValue(str,ref messageType))
			{
				messageType=null;
			}
			// When no message.type is given, the body is extracted as text/plain.
			if(KjString.isNOZLS(messageType))
			{
				messageType="text/plain"; // vs. "text/html"
			}

			//----

			bool headerOnly=false;
			if(mother.isFlagged(comElmT,"header_only"))
			{
				headerOnly=true;
			}

			//----

			object fromAddrVarHKey=null;
			KjMacro.varType fromAddrVarType=KjMacro.varType.VT_NONE;
			if((str=comElmT.get2ndString_igC("O:From.addr"))!=null)
			{
				fromAddrVarHKey=mother.get_varHashkey(str,out fromAddrVarType);
			}

			object fromNameVarHKey=null;
			KjMacro.varType fromNameVarType=KjMacro.varType.VT_NONE;
			if((str=comElmT.get2ndString_igC("O:From.name"))!=null)
			{
				fromNameVarHKey=mother.get_varHashkey(str,out fromNameVarType);
			}

			//---- mail解析

			_mail=new MailAnalyze(headerOnly,
				Env.WorkDir,
				srcFile,MailAnalyze.DotMode.body);
			if(DebugNow)
			{
				_mail.set_log(_log);
			}
			if(!_mail.analyze())
			{
				string rslt = KjString.NG_PREFIX + "? Bad Mail, " + srcFile;
				mother.uLog(funcName + rslt);
				mother.setValue_fromString(
					rslt,resultVarHKey,resultVarType);
				return 0;
			}

			//---- get message-body

			if(messageVarHKey!=null)
			{
				string body=_mail.get___n7f0249944c9076548835446a(
					messageType,false);
				mother.setValue_fromString(
					body,messageVarHKey,messageVarType);
			}

			//---- get From

			string[] fromAddrName=_mail.get_From(false,"","");
			mother.setValue_fromString(
				fromAddrName[0],fromAddrVarHKey,fromAddrVarType);
			mother.setValue_fromString(
				fromAddrName[1],fromNameVarHKey,fromNameVarType);

			//---- get subject

			mother.setValue_fromString(
				_mail.get_subject(""),subjectVarHKey,subjectVarType);

			//----

			mother.setValue_fromString(
				"OK:"+srcFile,resultVarHKey,resultVarType);

			//---- 成功リターン

			return 0;
		}


		//----------------------------
		// [Ex:zip:]
		//	O:result
		//	folder
		//	src
		//	pathMode=normal|normal+d|inner|inner+d|standalone
		//	zip
		//	entryEnc
		//	passw
		//	passwEnc
		//	comment
		//----------------------------
		int comm_zip(KjMacro mother,KjString comm)
		{
			string funcName = "[comm_zip][Id=" + mother.ExecId + "]";

			mother.uLog(funcName+KjString.str_Enter);

			if(read_IdTable(mother.ExecId)==null)
			{
				mother.uLogError(funcName + " Canceled. ExecId=" + mother.ExecId);
				return 3;
			}

			string str;
			TripleStr comElmT = null;
			if((comm!=null) && comm.useLatter(':'))
			{
				comElmT = comm.get_elementValue_bsEsc(true);
			}
			if(comElmT==null)
			{
				mother.uLogError(funcName + " ? " + comm.String);
				return 2;
			}

			//----

			object resultVarHKey=null;
			KjMacro.varType resultVarType=KjMacro.varType.VT_NONE;

			if((str=comElmT.get2ndString_igC("O:result"))!=null)
			{
				resultVarHKey=mother.get_varHashkey(str,out resultVarType);
			}

			//---- "folder"

			string folder=null;
			str=comElmT.get2ndString_igC("folder");
			if(!mother.getStringValue(str,ref folder))
			{
				folder=null;
			}
			//---- folder==null なら、src を見る。
			if(!KjDir.Exists(folder,false))
			{
				//---- "src"

				str=comElmT.get2ndString_igC("src");
				if(!mother.getStringValue(str,ref folder))
				{
					folder=null;
				}
				if(!KjFile.Exists(ref folder,true))
				{
					string rslt = KjString.NG_PREFIX + " folder= -nor- "
						+ "src= both NotFound, " + comm.String;

					mother.uLog(funcName+rslt);
					mother.setValue_fromString(rslt,resultVarHKey,resultVarType);
					return 0;
				}
			}

			//----

			string pathMode=null;
			str=comElmT.get2ndString_igC("pathMode");
			if(!mother.getStringValue(str,ref pathMode))
			{
				pathMode=null;
			}
			// An empty pathMode defaults to "normal". This also ensures pathMode is not null
			// before EndsWith is called on it below.
			if(KjString.isNOZLS(pathMode))
			{
				pathMode="normal";
			}
			mother.uLog(funcName + " pathMode=" + pathMode);
			//----

			string m_zip=null;
			str=comElmT.get2ndString_igC("zip");
			if(!mother.getStringValue(str,ref m_zip))
			{
				m_zip=null;
			}

			//----

			System.Text.Encoding entryEnc=null;
			str=mother.getStrValue(comElmT,"entryEnc");
			if(str!=null)
			{
				entryEnc=TextEnc.getEncoding(str);
			}

			//----

			string passw=mother.getStrValue(comElmT,"passw");
			if(KjString.isNOZLS(passw))
			{
				passw=null;
			}

			//----

			System.Text.Encoding passwEnc=null;
			str=mother.getStrValue(comElmT,"passwEnc");
			if(str!=null)
			{
				passwEnc=TextEnc.getEncoding(str);
			}

			//----

			string comment=mother.getStrValue(comElmT,"comment");

			//---- Zip

			replace_IdTable(mother.ExecId,
				_mac.MacroFilenameShort + ": Ex:Zip",
				m_zip + " Archiving...");

			bool dPath=false;
			// A pathMode ending in "+d" sets dPath. The base name picks the entry root: "normal"
			// uses the folder's parent, "inner" uses the folder itself, and anything else falls
			// through to the standalone form.
			if(pathMode.EndsWith("+d",System.StringComparison.OrdinalIgnoreCase))
			{
				dPath=true;
			}
			if(pathMode.StartsWith("normal",System.StringComparison.OrdinalIgnoreCase))
			{
				// folder:	/tmp/img2
				// workDir:	/tmp/
				// entry:	img2/a.xml /img2/xmlData/b.xml
				string un08=KjDir.dirUp(folder);
				str=KjZip.zipIt(entryEnc,folder,dPath,
					un08,null,m_zip,passw,passwEnc,comment,
					_log);
			}
			else if(pathMode.StartsWith("inner",System.StringComparison.OrdinalIgnoreCase))
			{
				// folder:	/tmp/img2
				// workDir:	/tmp/img2
				// entry:	a.xml /xmlData/b.xml
				str=KjZip.zipIt(entryEnc,folder,dPath,
					folder,null,m_zip,passw,passwEnc,comment,
					_log);
			}
			else //(pathMode="standalone")
			{
				// folder:	/tmp/img2
				// workDir:	null
				// entry:	img2/a.xml /img2/xmlData/b.xml
				str=KjZip.zipIt(entryEnc,folder,dPath,
					null,null,m_zip,passw,passwEnc,comment,
					_log);
			}
			mother.setValue_fromString(
				str,resultVarHKey,resultVarType);

			//----

			replace_IdTable(mother.ExecId,
				_mac.MacroFilenameShort + ": Ex:Zip",
				str+", "+m_zip);

			//----

			return 0;
		}

		//--------
		public static string clearHtmlTags(string str)
		{
			KjString kS=new KjString(str);

			// The existing line breaks are removed first, so that only <br>, <br /> and </tr>
			// decide where lines break in the output. The HTML source's own wrapping is dropped.
			kS.swap_chars("\r\n","",true);

			kS.Replace("<br>","\r\n",true);
			kS.Replace("<br />","\r\n",true);
			kS.Replace("</tr>","\r\n",true);
			kS.Replace("<BR>","\r\n",true);


			StringUtil divided = kS.splitBy_embracingChar(
				'<',		// charBegin
				'>',		// charEnd
					false	// stripEmbracing
			);

			// After splitting at the angle brackets, every piece that starts with "<" is a tag and
			// is deleted, leaving only the text between tags.
			divided.deleteALL_if("<",StringUtil.cmpMode.startsWith);

			kS.String = divided.get_connectedValue(null);

			kS.swap_str("&nbsp;",' ',true);
			kS.swap_str("&gt;",'>',true);
			kS.swap_str("&lt;",'<',true);
			kS.swap_str("&mdash;",'—',true);
			kS.swap_str("&ndash;",'–',true);
			kS.swap_str("&rsaquo;",'›',true);
			kS.swap_str("&lsaquo;",'‹',true);
			kS.swap_str("&rsquo;",'’',true);
			kS.swap_str("&lsquo;",'‘',true);
			kS.swap_str("&quot;",'"',true);
			// &amp; is decoded after the other entities. That way "&amp;lt;" becomes the literal
			// "&lt;" and is not decoded a second time into "<".
			kS.swap_str("&amp;",'&',true);
			kS.swap_str('\t'," ",true);

			// Each of these replacements is repeated until no match is left, because a single pass
			// can leave new runs behind. For example, four spaces become two and then one, and
			// four blank-line breaks collapse to at most one empty line.
			while(kS.indexOf("  ")>=0)
			{
				kS.Replace("  "," ",true);
			}

			while(kS.indexOf(" \r\n")>=0)
			{
				kS.Replace(" \r\n","\r\n",true);
			}

			while(kS.indexOf("\r\n\r\n\r\n")>=0)
			{
				kS.Replace("\r\n\r\n\r\n","\r\n\r\n",true);
			}

			return kS.String;
		}

	}
}
