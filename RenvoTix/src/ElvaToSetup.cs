/*
 * Sets up the application's home folder and its Windows service. It finds or asks for the data
 * folder, unpacks bundled zip archives into the ctrl tree, and writes the macro text files that
 * install, uninstall, start and stop the service, which it runs through proserpineMacro.exe.
 * get_ELVATO_HOME resolves the home path from a .cfg file in the user app-data folder, and each
 * instance takes its base directory from Form1. unzipProserpineFiles drives unzip_configZip and
 * checkDir, which start extraction on a worker thread and poll the shared _unzipNow flag until it
 * clears. initialMessage creates missing service macros and installs the service when it is not
 * listed, and urlStart launches files from a url folder and can keep watching it.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Windows.Forms;
using Microsoft.Win32;
using System.ServiceProcess;
using TorveNix;
using KjFormClassNs;
using PellaLin;
using twitteryGirls;

namespace RenvoTix {
/// <summary>
/// Every instance method builds its paths from _baseDir, which is copied from Form1 at
/// construction, or from Form1's CtrlDir, WorkDir and HelpDir properties.
/// </summary>
public class ElvaToSetup {
	private string _baseDir;
	private Form1  _form1;
	/// <summary>
	/// Set by unzipProserpineFiles before any extraction and read by chk_ctrlDir. True means
	/// ElvaTo.cfg was missing, and only then may a zip be restored from its .bak or copied from the
	/// exe folder.
	/// </summary>
	private bool   _NoConfig_atUnzipProserpineFiles;

	/// <summary>
	/// Set to true by initialMessage when it had to run the install macro because no service with
	/// the expected display name was listed.
	/// </summary>
	public static bool serviceIsInstalledAtStart;
	/// <summary>
	/// Cache for isElevatedPrivileges: 0 means not yet checked, 1 means elevated and -1 means not
	/// elevated.
	/// </summary>
	private static int _isElevatedPrivileges;

	/// <summary>
	/// True while a worker started by chk_ctrlDir is extracting. checkDir polls it, and
	/// chk_ctrlDir_th clears it on each of its exit paths.
	/// </summary>
	private MonitoredInt _unzipNow = new MonitoredInt(false);

	/// <summary>
	/// Created once by start_urlFileWatch. The folder it watches, _urlDirWatcher_dir, is assigned
	/// only when urlStart is called with startWatcher true.
	/// </summary>
	private System.IO.FileSystemWatcher _urlDirWatcher;
	private string _urlDirWatcher_dir;

	public ElvaToSetup(Form1 form1) {
		_form1 = form1;
		_baseDir = _form1.BaseDir;
	}

	/// <summary>
	/// Returns the home folder named in ELVATO_HOME.cfg when that folder exists and passes the
	/// write test. Otherwise it asks with a folder dialog, creates the desktop shortcuts and saves
	/// the choice to the .cfg. It returns null when the result is not an existing folder. With log
	/// true, each step is appended to the aLog file on the desktop.
	/// </summary>
	public static string get_ELVATO_HOME(bool log) {
		const string funcName  ="[get_ELVATO_HOME]";

		// プロファイルにGTMAIL_HOMEがあればそれを返す.
		string cfgFname = ViewUtil.UserAppDataDir + @"\ELVATO_HOME.cfg";

		string elvatoHome = KjLog.readFile2(cfgFname, "UTF-8", null, true);
		if(KjDir.Exists(elvatoHome, true)  &&  isWritableDir(elvatoHome)) {
		  if(log) ayumiLog(funcName + " cfg=\"" + cfgFname + "\", ELVATO_HOME=" + elvatoHome);
		  return elvatoHome;
		}

		//
		//「プロセルピナ」データフォルダ Proserpine/ctrl を新規作成、又は既存のフォルダからセットアップする。
		//
		string newBaseDir = null;
		int    n;
		KjFormCls fc = new KjFormCls();
		// Allows at most 32 dialog rounds. A round that reaches no break shows an error and asks
		// again, so after 32 failures newBaseDir keeps the last choice and is tested after the
		// loop.
		for(n = 0;  n < 32;  n++) {
		  if(log) ayumiLog(funcName + " Show Dialog...");
		  newBaseDir = fc.folderBrowserDialog(
	  "[Create Folder] "
	+ "『プロセルピナ』の設定（及びメール）を保存するフォルダを作成 (または既存のフォルダを指定) してください。 "
	+ "(作成は [新しいフォルダの作成]ボタン を使用します)\r\n",
		  KjDir.myDocDir, true);
		  if(log) ayumiLog(funcName + " Dialog returned " + newBaseDir);
		  // An empty choice (dialog cancelled) ends the loop, as does a folder that already holds
		  // ctrl\ElvaTo.cfg, which is taken as an existing data folder.
		  if(KjString.isNOZLS(newBaseDir) || KjFile.Exists(newBaseDir + @"\ctrl\ElvaTo.cfg", false)) break;

		  // Choosing the desktop or Documents folder itself appends a fixed subfolder, e.g.
		  // Documents becomes Documents\Proserpine. Both inner branches break, so the loop ends
		  // whether or not that subfolder already holds ctrl\ElvaTo.cfg.
		  if(KjDir.isSameDirDir(newBaseDir, KjDir.DesktopDirectory)) {
			newBaseDir += @"\Proserpine";
			if(!KjFile.Exists(newBaseDir + @"\ctrl\ElvaTo.cfg", false)) break;
			break;
		  }
		  if(KjDir.isSameDirDir(newBaseDir, KjDir.myDocDir)) {
			newBaseDir += @"\Proserpine";
			if(!KjFile.Exists(newBaseDir + @"\ctrl\ElvaTo.cfg", false)) break;
			break;
		  }
		  // Picking the ctrl folder itself is mapped up to its parent when ElvaTo.cfg is inside
		  // it; otherwise the ctrl path is kept as chosen.
		  if(newBaseDir.EndsWith(@"\ctrl", StringComparison.Ordinal)) {
			if(!KjFile.Exists(newBaseDir + @"\ElvaTo.cfg", false)) break;
			newBaseDir = KjDir.dirUp(newBaseDir);
			break;
		  }
		  // Any other choice is accepted only when it exists and isWritableDir can write, read
		  // back and delete a file in it.
		  if(KjDir.Exists(newBaseDir, true)  &&  isWritableDir(newBaseDir)) break;
		  MessageBox.Show("フォルダ \"" + newBaseDir + "\" は作成できません。他のフォルダを選択してください。");
		}
		// A cancelled dialog gives an empty path, which fails this test, so setup ends with null
		// and no .cfg file is written.
		if(!KjDir.Exists(newBaseDir, true)) {
		  MessageBox.Show("終了します...\r\n(フォルダ \"" + newBaseDir + "\" がありません)");
		  return null;
		}

// とりあえず、先にショートカット作成する事に変更。
if(log) ayumiLog(funcName + "[Shortcut] creating...");
		// The shortcuts are made before the .cfg is written, so they are already in place if
		// writing the .cfg fails.
		createShortcut(true);
if(log) ayumiLog(funcName + "[Shortcut] created.");

		// ELVATO_HOME.cfgを作成する。
if(log) ayumiLog(funcName + " \"" + cfgFname + "\" creating...");
		// The .cfg file is rewritten from scratch and holds only the chosen path. The next call
		// reads it back at the top and skips the dialog.
		KjLog sw = new KjLog(cfgFname, false);
		sw.writeText_openAfresh("UTF-8", true);
		sw.writeText_one(newBaseDir);
		sw.Close();
if(log) ayumiLog(funcName + " \"" + cfgFname + "\" created.");
if(log) ayumiLog(funcName + " newBaseDir=" + newBaseDir);

		return newBaseDir;
	}

	// isWritableDirのエラー時にayumiLog出力してしまうと、再帰ハマリループに陥る。
	// そのためayumiLog()では例外処理でisWritableDir()を呼ばない事。
	private static bool isWritableDir(string dir) {
		//  ファイルがWriteできるかテストする。
		try {
		  // Writes a marker line to a temporary file in dir and waits for the file to appear. It
		  // then reads the file back and deletes it. It returns true only when the text matched
		  // and the file is gone, and any exception gives false.
		  KjLog kL = new KjLog(dir, "isWritableDir", 0, "tmp");
		  if(kL.writeText_openAfresh(null, false) == false) return false;
		  if(kL.writeText_one("PROSERPINE") < 0) {
			kL.Close(); return false; 
		  }
		  kL.Close();

		  // テスト終了までのwaitはせず、リトライしながら待つ。
		  System.Threading.Thread.Sleep(0);
		  // Each of the three retry loops makes up to five tries. Between tries it forces a
		  // garbage collection and sleeps 200 ms, so each phase waits about one second at most.
		  for(int i = 0;  i < 5;  i++) {
			if(KjFile.Exists(kL.FileName, true)) break;
			System.GC.Collect();
			System.Threading.Thread.Sleep(200);
		  }
		  if(!KjFile.Exists(kL.FileName, true)) return false;

		  bool matching = false;
		  for(int i = 0;  i < 5;  i++) {
			string text = KjLog.readFile2(kL.FileName, "UTF-8", KjString.CrLf, false);
			if(text != null  && text.StartsWith("PROSERPINE", StringComparison.Ordinal)) {
			  matching = true;
			  break;
			}
			System.GC.Collect();
			System.Threading.Thread.Sleep(200);
		  }

		  for(int i = 0;  i < 5;  i++) {
			if(KjFile.Delete(kL.FileName, 0) == true) break;
			System.GC.Collect();
			System.Threading.Thread.Sleep(200);
		  }
		  // A temporary file left behind counts as not writable even when its content matched.
		  if(KjFile.Exists(kL.FileName, true)) return false;
		  return matching;
		} catch { /* ignore */ }
		return false;
	}

	private static void ayumiLog(string mess) {
		// Opens, appends one UTF-8 line and closes the file on every call, so no handle stays open
		// between messages.
		KjLog ayumiLog = new KjLog(false, KjDir.DesktopDirectory, "aLog", "log");
		ayumiLog.writeText_openAppend("UTF-8", true);
		ayumiLog.writeText_one(mess);
		ayumiLog.Close();
	}

	/// <summary>
	/// Writes the install and uninstall macros into _baseDir, and sc_start.txt and sc_stop.txt when
	/// they are absent, reporting progress through Henrietta. It returns without writing when
	/// windir or _baseDir is null, when the user declines a prompt, or when no framework subfolders
	/// are found.
	/// </summary>
	public void create_serviceInstallBatFile() {
		// 2014.04.09 サービスインストールのバッチファイル、移動

		// 環境変数 windir（例 C:\Windows）が存在することを確認
		string envWinDir = KjDir.WinDir;
		if(envWinDir == null) {
		  MessageBox.Show("環境変数 windir が設定されていません! "
		    + "\r\n\r\nWindowsが正しくインストールされていない可能性もあります.",
		    "[!] env error, windir is NOT defined.", MessageBoxButtons.OK, MessageBoxIcon.Error);
		  return;
		}
		// The service executable is expected beside this assembly. If it is missing the user may
		// still go on, and that same path is written into the macros.
		string win2exeWildPath = KjDir.AssemblyDir + @"\ElvaTo.exe";
		if(!KjFile.Exists(win2exeWildPath, false)) {
		  DialogResult dr = MessageBox.Show(
				    "RenvoTixフォルダ\r\n \"" +  KjDir.AssemblyDir +
				    "\"\r\n には ElvaTo.exe がありません! \r\n\r\n"
		   + "ElvaTo.exeは、SetUpで指定したフォルダに配置されています.\r\n"
		   + "後で手動で修正する場合は「はい(Yes)」を、\r\n"
		   + "インストーラ作成を中断する場合は「いいえ(No)」を\r\n選択してください。"
		   + "\r\n続行しますか？\r\n", 
		    "[!] Service Process ElvaTo.exe is NOT found.", 
		    MessageBoxButtons.YesNo, MessageBoxIcon.Error);
		  if(dr == DialogResult.No) return;
		  win2exeWildPath = KjDir.AssemblyDir + @"\ElvaTo.exe";
		}
		// Backslashes are doubled because the path is embedded inside macro string literals, e.g.
		// C:\a\ElvaTo.exe becomes C:\\a\\ElvaTo.exe.
		win2exeWildPath = win2exeWildPath.Replace("\\", "\\\\");

		_form1.Henrietta.add_wM("\r\n\r\n");
		_form1.Henrietta.add_wM("Windowsサービス インストール/アンインストール用 プロセルピナマクロ作成...\r\n");
		if(_baseDir == null) {
		  MessageBox.Show("環境変数 ELVATO_HOME が設定されていません! "
		    + "\r\n\r\n環境変数を設定してから起動してください.",
		    "[!] env error, ELVATO_HOME is NOT defined.", MessageBoxButtons.OK, MessageBoxIcon.Error);
		  return;
		}

		// もし ElvaTo_install.txt が存在したら、確認の上消す。
		string install_txt     = _baseDir + @"\" + "ElvaTo_install.txt";
		string unInstall_txt   = _baseDir + @"\" + "ElvaTo_unInstall.txt";
		string serviceStart_ps = _baseDir + @"\" + "sc_start.txt";
		string serviceStop_ps  = _baseDir + @"\" + "sc_stop.txt";
		// When the install macro exists, answering No keeps every file and returns. Answering Yes
		// deletes both the install and the uninstall macros before they are recreated.
		if(KjFile.Exists(install_txt, false)) {
		  DialogResult dr = MessageBox.Show(
				    "既存のインストールファイル\r\n\"" + install_txt +
				    "\" \r\nが存在します。\r\n\r\n"
		   + "これを消去し、新しく作成する場合は「はい(Yes)」、\r\n"
		   + "既存を残す場合は「いいえ(No)」を選択してください。"
		   , "[?] File exists. ReCreate?", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
		  if(dr == DialogResult.No) return;

		  KjFile.Delete(install_txt);
		  KjFile.Delete(unInstall_txt);
		  // sc_start.txt, sc_stop.txt は消さない。ユーザが編集しているかもしれないので。
		}

		//
		// インストール/アンインストール用 txt を作成する。
		//   .NET framework の installUtil.exe のパスは自動取得する。
		//
		string winDir = KjDir.WinDir;
		string dotNetPath = winDir + @"\Microsoft.NET\Framework";

		// Each subfolder of Framework is a candidate. Those holding installUtil.exe are collected,
		// and each one's last-write time is shown.
		StringUtil infoUtil = KjDir.get_dirList(dotNetPath);
		int num = 0;
		if(infoUtil == null  ||  (num = infoUtil.Length) < 1) {
		  MessageBox.Show(".NETのパス \"" + dotNetPath + "\" が正しくありません. "
		    + "\r\n\r\n.NETが別の場所にインストールされている場合は "
		    + "\r\n手動で \"" + install_txt + "\" を設定してください。"
		    , "[!] .NET path is NOT found.", MessageBoxButtons.OK, MessageBoxIcon.Error);
		  return;
		}
		StringUtil installUtilUtil = new StringUtil(null, 0);
		for(int i = 0;  i < num;  i++) {
		  string installUtilPath = infoUtil.getString(i) + @"\installUtil.exe";
		  if(KjFile.Exists(installUtilPath, false)) {
		    _form1.Henrietta.put_wM("インストーラがあります: \"" + installUtilPath + "\" ");
		    long lwt = KjTime.getTicks_fileLastWrite(installUtilPath);
		    string[] st = KjTime.convTicksToString(lwt, "//", "::");
		    _form1.Henrietta.put_wM(st[0] + " " + st[1] + " \r\n");
		    installUtilUtil.put(installUtilPath);
		  }
		}
		int count = installUtilUtil.Length;
		  _form1.Henrietta.add_wM("\r\n合計" + count + "個のサービスインストーラがあります.\r\n");
		// Picks the installUtil.exe with the largest last-write tick. A later entry must be
		// strictly newer to replace an earlier one, so on a tie the first one found is kept.
		long newestWtime = 0;
		int newestNo = -1;
		for(int i = 0;  i < count;  i++) {
		  long wTime = KjTime.getTicks_fileLastWrite(installUtilUtil.getString(i));
		  if(newestWtime < wTime) {
		    newestWtime = wTime;
		    newestNo = i;
		  }
		}
		_form1.Henrietta.add_wM("\r\nこのインストーラを使用します. (tick=" + newestWtime + ")\r\n");
		_form1.Henrietta.add_wM("Use this; \"" + installUtilUtil.getString(newestNo) + "\" \r\n");
		string sc_path     = winDir + @"\" + @"system32\sc.exe";
		string sc_path_esc = sc_path.Replace("\\", "\\\\");

		StringUtil content;
		string str;
		KjLog klog;

		// Install macro: it copies the home .cfg from the app-data folder next to the macro and
		// runs the chosen installUtil on the service exe. It then starts and queries the service
		// by its display name and prints each result.
		content = new StringUtil(null, 0);
		content.put("UTF-8\r\n:Start {");
		content.put(" str[1]=Dir.AppData;  str[1]+=\"\\\\LORROFEN\\\\Proserpine\\\\ELVATO_HOME.cfg\"");
		content.put(" file copy: src=str[1] to=Dir.This ov=true");
		content.put("console: \"「プロセルピナ」Windowsサービス部 ElvaTo.exe をインストールします.\"");
		for(int i = 0;  i < count;  i++) {
		  string path = installUtilUtil.get_Item(i).Replace("\\", "\\\\");
		  // Every other installUtil is written as a line commented out with //, so the version
		  // used can be switched by editing the macro.
		  if(i != newestNo) {
			content.put(" //exec: exe=\"" + path + "\" params=\"\\\"" + win2exeWildPath + "\\\"\"");
		  }
		  else {
			content.put(" exec: exe=\"" + path + "\" params=\"\\\"" + win2exeWildPath + "\\\"\"");
		  }
		}
		content.put("");
		content.put(" // インストールと同時にサービス開始");
		content.put(" exec: exe=\"" + sc_path_esc + "\" params=\"start \\\"PROSERPINE Service\\\"\" O:rslt=str[1];");
		content.put(" put: value=str[1];");
		content.put(" exec: exe=\"" + sc_path_esc + "\" params=\"query \\\"PROSERPINE Service\\\"\" O:rslt=str[1];");
		content.put(" put: value=str[1];");
		content.put("}");
		klog = new KjLog(install_txt, true);
		klog.writeText_open("UTF-8", true, "\r\n", false);
		klog.writeStringUtil(content, null);
		klog.Close();
		_form1.Henrietta.add_wM("\r\n[1] \"" + klog.FileName + "\" created.\r\n");

		// Uninstall macro: it stops the service and runs the chosen installUtil with /u. The other
		// versions appear commented out, as in the install macro.
		content = new StringUtil(null, 0);
		content.put("UTF-8\r\n:Start {");
		content.put("console: \"Windowsサービス部を停止中です...\"");
		content.put("exec: exe=\"" + sc_path_esc + "\" params=\"stop \\\"PROSERPINE Service\\\"\"");
		content.put("");
		content.put("console: \"Windowsサービス部 ElvaTo.exe をアンインストールしています...\"");
		for(int i = 0;  i < count;  i++) {
		  string path = installUtilUtil.get_Item(i).Replace("\\", "\\\\");
		  if(i != newestNo) {
			content.put("//exec: exe=\"" + path + "\"  params=\"/u \\\"" + win2exeWildPath + "\\\"\"");
		  }
		  else {
			content.put("exec: exe=\"" + path + "\"  params=\"/u \\\"" + win2exeWildPath + "\\\"\"");
		  }
		}
		content.put("");
		// Uninstall removes the ELVATO_HOME.cfg copy that install placed beside the macro.
		content.put("file delete: dir=Dir.This file=\"ELVATO_HOME.cfg\"");
		content.put("}");
		klog = new KjLog(unInstall_txt, true);
		klog.writeText_open("UTF-8", true, "\r\n", false);
		klog.writeStringUtil(content, null);
		klog.Close();
		_form1.Henrietta.add_wM("[2] \"" + klog.FileName + "\" created.\r\n");

		//
		// 名称はsc_start.txt, sc_stop.txt になっているが中身はプロセルピナマクロ。
		// exe側にあれば複写し、無ければ作成する。
		//
		if(KjFile.Exists(serviceStart_ps, false)) {
		  // An existing sc_start.txt is never replaced. Otherwise the copy from the exe folder is
		  // tried, and only when that copy returns null is a default macro written.
		  _form1.Henrietta.add_wM("[3] \"" + serviceStart_ps + "\" kept.\r\n");
		}
		else if(KjFile.copyFileAtoB(KjDir.AssemblyDir + @"\sc_start.txt", serviceStart_ps, true) == null) {
		  content = new StringUtil(null, 0);
		  content.put("UTF-8\r\n:Start {");
		  // Default start macro: when the first input is a folder, the .cfg file is taken from
		  // that folder, otherwise from app data. The .cfg is copied beside the macro before sc
		  // start runs.
		  content.put(" if (input[0].isDir == \"false\") { str[1]=Dir.AppData; }");
		  content.put("  else { str[1]=input[0]; }");
		  content.put(" str[1]+=\"\\\\LORROFEN\\\\Proserpine\\\\ELVATO_HOME.cfg\"");
		  content.put(" file copy: src=str[1] to=Dir.This ov=true");
		  content.put(" exec: exe=\"" + sc_path_esc + "\" params=\"start \\\"PROSERPINE Service\\\"\" O:rslt=str[1];");
		  content.put(" put: value=str[1];");
		  content.put("}");
		  klog = new KjLog(serviceStart_ps, true);
		  klog.writeText_open("UTF-8", true, "\r\n", false);
		  klog.writeStringUtil(content, null);
		  klog.Close();
		  _form1.Henrietta.add_wM("\r\n[3] \"" + klog.FileName + "\" created.\r\n");
		}
		else {
		  _form1.Henrietta.add_wM("[4] \"" + serviceStart_ps + "\" copied.\r\n");
		}

		if(KjFile.Exists(serviceStop_ps, false)) {
		  _form1.Henrietta.add_wM("[4] \"" + serviceStop_ps + "\" kept.\r\n");
		}
		else if(KjFile.copyFileAtoB(KjDir.AssemblyDir + @"\sc_stop.txt", serviceStop_ps, true) == null) {
		  // Default stop macro: it stops the service and deletes the .cfg copy that the start
		  // macro placed beside it.
		  content = new StringUtil(null, 0);
		  content.put("UTF-8\r\n:Start {");
		  content.put("exec: exe=\"" + sc_path_esc + "\" params=\"stop \\\"PROSERPINE Service\\\"\"");
		  content.put("file delete: dir=Dir.This file=\"ELVATO_HOME.cfg\"");
		  content.put("}");
		  klog = new KjLog(serviceStop_ps, true);
		  klog.writeText_open("UTF-8", true, "\r\n", false);
		  klog.writeStringUtil(content, null);
		  klog.Close();
		  _form1.Henrietta.add_wM("[4] \"" + klog.FileName + "\" created.\r\n");
		}
		else {
		  _form1.Henrietta.add_wM("[4] \"" + serviceStop_ps + "\" copied.\r\n");
		}
		_form1.Henrietta.add_wM("完了.\r\n");
	}
	//-- create_serviceInstallBatFile()  終り. 2004.8.18

	// ControlFile
	//  .zipファイルかフォルダ、どちらかでセットアップする。
	//
	// 2014.05.01 NGの場合は false を返して終了するようにした。
	//
	public bool unzipProserpineFiles() {
		// Sets up each folder in turn. It returns false at the first failing step or on any
		// exception, and later folders are then left untouched.
		try {

		//
		// ElvaTo.cfg が存在するかを記憶しておく。
		//
		string configFile = _form1.CtrlDir + @"\ElvaTo.cfg";
		// Remembered before unpacking; only when ElvaTo.cfg is missing will chk_ctrlDir restore a
		// zip from .bak or from the exe folder.
		if(KjFile.Exists(configFile, true) == false) _NoConfig_atUnzipProserpineFiles = true;
		else _NoConfig_atUnzipProserpineFiles = false;

		//
		// フォルダツリーにファイルをセットアップ
		//
		if(unzip_configZip("configZip",    "config.zip", _form1.CtrlDir, false) == false) return false;            // ctrlの直下
		// mailHelp.zip, images.zip and shopDirect.zip go through checkDir alone, so they are
		// extracted straight into their folders with no staging and no comparison with existing
		// files.
		if(checkDir(_form1.HelpDir, "mailHelp.zip", null) == false) return false;
		if(unzip_configZip("filterZip",    "filtering.zip", _form1.CtrlDir + @"\filtering", true) == false) return false;
		if(unzip_configZip("macroZip",     "macro.zip",     _form1.CtrlDir + @"\macro",     true) == false) return false;
		if(unzip_configZip("antiAdZip",    "antiAdList.zip", _form1.CtrlDir + @"\antiAdList", true) == false) return false;
		if(checkDir(_form1.CtrlDir + @"\images", "images.zip", null) == false) return false;
		if(checkDir(_form1.BaseDir + @"\shopDirect", "shopDirect.zip", null) == false) return false;

		if(unzip_configZip("dlMacroZip",   "downloadMacro.zip", _form1.BaseDir + @"\downloadMacro", true) == false) return false;

		return true;
		}
		catch {}
		return false;
	}
	//-- unzipProserpineFiles()  終り. 2004.8.18

	public bool initialMessage() {
		// Returns false only when no base directory is known. Otherwise it prints the header,
		// makes sure the service macros exist, installs the service when it is not listed and
		// writes version.html. It returns true even when a macro is still missing.
		if(_baseDir == null) {
		  _form1.cannotStart();
		  return false;
		}
		_form1.Henrietta.add_wM(System.DateTime.Now.ToLongDateString() + "\r\n\r\n");
		_form1.Henrietta.add_wM("PROSERPINE(プロセルピナ) version " + _form1.const_Version + "\r\n");
		_form1.Henrietta.add_wM("[ベースポジション] ELVATO_HOME=\"" + _baseDir + "\"\r\n");

		bool rc = true;

		string serviceFile = _baseDir + @"\ElvaTo_install.txt";
		string serviceUnFile = _baseDir + @"\ElvaTo_unInstall.txt";
		// create_serviceInstallBatFile is tried once, and rc then records whether both macro files
		// exist.
		if(KjFile.Exists(serviceFile, false) == false) {
		  create_serviceInstallBatFile();
		  if(KjFile.Exists(serviceFile, false) == false) {
		    _form1.Henrietta.add_wM("[!] プロセルピナWindowsサービス部の "
		      + "インストール用マクロファイル \"" + serviceFile + "\" が未作成です.\r\n");
		    rc = false;
		  }
		}
		if(KjFile.Exists(serviceUnFile, false) == false) {
		  _form1.Henrietta.add_wM("[!] プロセルピナWindowsサービス部の "
		    + "アンインストール用マクロファイル \"" + serviceUnFile + "\" が未作成です.\r\n");
		  rc = false;
		}

		if(rc == false) {
		  _form1.Henrietta.add_wM("\r\n[Info] プロセルピナ・Windowsサービス部の "
		    + "インストール/アンインストール用マクロファイル "
		    + "の作成は、\r\nメニューの「環境設定(Env)」から、「Windowsサービス部のインストール...」、"
		    + "「Windowsサービス部インストーラの作成」\r\nを選択してください。\r\n\r\n");
		}
		else {
		  string tick;
		  // tick receives the lowercase status of the service whose display name matches, or null
		  // when no service matches.
		  get_serviceList("PROSERPINE Service", out tick);
		  if(tick == null) {    // このケースでもサービスが起動していたらそのままで良い。
		    _form1.Visible = false;
		    serviceInstallExecutor(true);
		    serviceIsInstalledAtStart = true;
		    // After installing, the form is hidden and the service list is polled every 200 ms
		    // until the service appears. The wait lasts up to 15000 ms, which is 75 polls.
		    for(int i = 0;  i < 15000;  i += 200) {
		      System.Threading.Thread.Sleep(200);
		      get_serviceList("PROSERPINE Service", out tick);
		      if(tick != null) break;
		    }
		    _form1.Visible = true;  // もう操作は可能になっているが、念のため。
		  }
		}
		// version.html is refreshed whatever rc is.
		wriVersion();
		return true;
	}

	// 2014.05.01
	private bool unzip_configZip(/*1*/ string tmpDir, /*2*/ string zipFile, /*3*/ string destDir, /*4*/ bool overwrite) {
		// Extracts zipFile into the staging folder WorkDir\tmpDir through checkDir, merges each
		// staged file into destDir, then deletes the staging folder. A new file is copied. A
		// changed file listed in destDir's 00 exceptionals is kept, and the zip copy is saved as
		// 最新版.name. With overwrite false, a changed file not named in the zip's 01 exceptionals is
		// kept, and the zip copy is saved as 初期ファイル.name. A local file more than 2 s newer is
		// kept, and the zip copy is saved as 古いタイムスタンプ.name. Any other changed file is renamed to
		// .bak and replaced.
		string line;
		string tempDir = _form1.WorkDir + @"\" + tmpDir;
		if(checkDir(tempDir, zipFile, null) == false) return false;

		// 更新対象外とするファイルの例外リスト
		KjLog exceptionLogFile = new KjLog(true, destDir, "00 exceptionals", "txt");
		// The code below treats a null list as empty, so every name counts as unlisted when a list
		// cannot be read.
		StringUtil text00 = exceptionLogFile.readFile_flags(KjLog.rMode.AutoEncode, 0);

		KjLog exceptionLogFile01 = new KjLog(true, tempDir, "01 exceptionals", "txt");
		StringUtil text01 = exceptionLogFile01.readFile_flags(KjLog.rMode.AutoEncode, 0);

		StringUtil sU = KjDir.get_fileList(tempDir, null, -1);
		while(sU.Length > 0) {
		  // The loop ends when the list is empty or getTop returns null, and each staged file is
		  // deleted once it is handled.
		  if((line = sU.getTop(true)) == null) break;
		  string[] qN = KjFile.get_fInfStrings(line); 
		  // The target is named from elements 1 and 2 of get_fInfStrings, e.g. a staged macro.txt
		  // maps to destDir\macro.txt.
		  string scrFile = destDir + @"\" + qN[1] + "." + qN[2]; 
		  // The zip's own 01 exceptionals list is only used to steer this merge and is never
		  // copied into destDir.
		  if(KjString.isEquals_igC(qN[1], "01 exceptionals")) {
			if(_form1.DebugNow) _form1.Henrietta.add_wM("Update対象外: " + line + KjString.CrLf);
		    KjFile.Delete(line);
			continue;
		  }

		  // ファイルをコピー
		  FileInfo distFile;
		  // A non-null result is logged as a created file. A null result falls through to the
		  // later checks, which handle an existing target.
		  if((distFile = KjFile.copyFileAtoB(line, scrFile, false)) != null) {
		    if(_form1.DebugNow) _form1.Henrietta.add_wM("Created: " + scrFile + KjString.CrLf);
		    KjFile.Delete(line);
			continue;
		  }
		  // target:exe-temp(Old)
		  if(KjString.isEquals_igC(qN[1], "00 exceptionals")) {
		    // The zip's copy of 00 exceptionals never replaces the one already in destDir.
		    if(_form1.DebugNow) _form1.Henrietta.add_wM("Update対象外: " + scrFile + KjString.CrLf);
		    KjFile.Delete(line);
		    continue;
		  }

		  // ファイルが同一内容か比較
		  if(KjFile.isSameContents(line, scrFile) == false) {
		    //	target:different from exe-temp(Old)
		    if(text00 != null  &&  text00.Contains_igC(qN[1] + "." + qN[2]) == true) {
		      _form1.Henrietta.add_wM("Update対象外: " + scrFile + "\r\n");
		      // exe側の物は、記憶に残して置くだけ。
		      string temp = destDir + @"\" + "最新版." + qN[1] + "." + qN[2];
		      distFile = KjFile.copyFileAtoB(line, temp, true);
		      if(distFile != null) _form1.Henrietta.add_wM(" 参考: " + temp + "\r\n");
		      KjFile.Delete(line);
			  continue;
			}

			// With overwrite false, only names listed in 01 exceptionals reach the timestamp check
			// and may be updated. Any other changed file is kept, and the zip version is saved
			// next to it with the 初期ファイル prefix.
			if(overwrite == false) {
		      string fileName = qN[1] + "." + qN[2];
		      if(text01 != null  &&  text01.Contains_igC(fileName)) {
		        _form1.Henrietta.add_wM("Update対象ファイルです: " + scrFile + "\r\n");
			  }
			  else {	//
				// target:update-list hit
			    string temp = destDir + @"\" + "初期ファイル." + fileName;
			    string tt = KjFile.Rename(line, temp, true);
			    if(_form1.DebugNow) _form1.Henrietta.add_wM("Created: " + tt + "\r\n");
			    KjFile.Delete(line);
			    continue;
			  }
		    }

		    // ファイルのタイムスタンプを比較（Config側のファイルが zip元より新しい場合）
		    bool updFile = false;
		    long bwtime = KjTime.getTicks_fileLastWrite(line);          // Zip内ファイル
		    long cwtime = KjTime.getTicks_fileLastWrite(scrFile);       // Config側ファイル
		    // 2秒程度の誤差は直接比較せずに、太っ腹で持たせる。  '14.04.03
		    long bTimeSec = KjTime.convTicksToSec(bwtime);
		    long cTimeSec = KjTime.convTicksToSec(cwtime);
		    // Times are compared in whole seconds with 2 s of slack, e.g. zip 100 and local 102
		    // updates the file, while zip 100 and local 103 keeps the local file.
		    if(bTimeSec + 2 < cTimeSec) updFile = true;
		    if(updFile == true) {
			  // target:skip(bak copy left)
		      _form1.Henrietta.add_wM("より新しいタイムスタンプ: " + scrFile + KjString.CrLf);
		      if(_form1.DebugNow) {
				_form1.Henrietta.add_wM(" zip内旧ファイル: " + line + KjString.CrLf);
				_form1.Henrietta.add_wM(" tmp=" + KjTime.convTicksToString(KjTime.getTicks_fileLastWrite(line), "?") 
				  + " Size=" + KjFile.Size(line) + " ticks=" + KjTime.getTicks_fileLastWrite(line) + KjString.CrLf);
				_form1.Henrietta.add_wM(" now=" + KjTime.convTicksToString(KjTime.getTicks_fileLastWrite(scrFile), "?") 
				  + " Size=" + KjFile.Size(scrFile) + " ticks=" + KjTime.getTicks_fileLastWrite(scrFile) + KjString.CrLf);
			  }
		      string temp = destDir + @"\" + "古いタイムスタンプ." + qN[1] + "." + qN[2];
		      distFile = KjFile.copyFileAtoB(line, temp, true);
		      if(distFile != null) _form1.Henrietta.add_wM(" 参考: " + temp + KjString.CrLf);
		      KjFile.Delete(line);
		      continue;
		    }
		    // target:update and bak copy created left
		    string renamed2Bak = KjFile.Rename(scrFile, scrFile + ".bak", true);
		    distFile = KjFile.copyFileAtoB(line, scrFile, true);
		    if(distFile != null) _form1.Henrietta.add_wM("更新しました: " + scrFile + KjString.CrLf);
		    else _form1.Henrietta.add_wM("更新失敗: " + scrFile + KjString.CrLf);
		    _form1.Henrietta.add_wM(" (旧ファイルバックアップ: " + renamed2Bak + ")" + KjString.CrLf);
		  }

		// target:remove
		  KjFile.Delete(line);
		}
		//終わり
		KjDir.deleteDirectory(tempDir, true);
		return true;
	}
	//-- unzip_configZip()  終り. 2014.05.01

	/*  登録・削除コマンド   create_serviceInstallBatFile()でインストーラ作成 */
	// 2014.04.09 サービスインストールのバッチファイル、移動
	public void serviceInstallExecutor(bool doInstall) {
		// Runs the install or uninstall macro through proserpineMacro.exe from the assembly
		// folder, with WorkDir as the working folder, then adds or removes the desktop shortcuts.
		// A missing macro or a result starting with NG: stops before the shortcut step.
		_form1.Henrietta.add_wM("\r\n\r\n");
		string install_unInstall;
		string montine;
		if(doInstall) {
		  install_unInstall = _baseDir + @"\" + "ElvaTo_install.txt";
		  montine = "インストール";
		}
		else {
		  install_unInstall = _baseDir + @"\" + "ElvaTo_unInstall.txt";
		  montine = "アンインストール";
		}
		if(KjFile.Exists(install_unInstall, false) == false) {
		  _form1.Henrietta.add_wM("[NG] " + montine + "用ファイル "
		    + "\"" + install_unInstall + "\" がありません.\r\n"
		    + "先に「serviceインストーラの作成」を行ってください");
		  return;
		}

		// Vista の場合は UseShellExecute を false にする。
		bool flagVista = true;
		if(KjMacro.isVista) flagVista = false;

		_form1.Henrietta.add_wM(montine + "を実行しています...\r\n");
		string rslt = KjGoProcess.Run2(
				  KjDir.AssemblyDir + @"\" + "proserpineMacro.exe", 
				  "\"" +  install_unInstall + "\"", 
				  flagVista, _form1.WorkDir, -999);

		if(rslt.StartsWith("NG:")) {
		  MessageBox.Show("Error, \"" + install_unInstall + "\" " + rslt + " \r\n\r\n", 
				  "[!] proserpineMacro.exe Process.Start() Error", 
				  MessageBoxButtons.OK, MessageBoxIcon.Error);
		  return;
		}
		createShortcut(doInstall);
		_form1.Henrietta.add_wM(montine + "しました。\r\n"
		  + "結果はメニューの 「環境設定(Env) > Windowsサービスの一覧」 等で確認してください。\r\n");
	
		return;
	}
	//-- serviceInstallExecutor()  終り. 2004.8.18

	// chkしつつ待つ
	private bool checkDir(string dir, string zipFile, string passw) {
		// Returns true when nothing needed extracting, or when a started extraction cleared
		// _unzipNow within 60 s, polled every 250 ms, about 240 polls. A negative code calls
		// cannotStart and returns false, as does a timeout. A failed extraction on the worker also
		// clears the flag, so the result is still true in that case.
		int rc = chk_ctrlDir(dir, zipFile, passw);
		if(rc == 0) return true;
		if(rc <  0) {
		  _form1.cannotStart();
		  return false;
		}
		// 解凍が始まった場合
		int tc = 0;
		System.Threading.Thread.Sleep(0);
		while(_unzipNow.isTrue) {
		  System.Threading.Thread.Sleep(250);
		  tc += 250;
		  if(tc > 60000) return false;
		}
		return true;
	}
	//-- checkDir()  終り. 2004.5.23

	// ローカルアプリフォルダに、destDirに置くファイルのzipファイルを作成しておいて、
	// ここに渡す。
	//  戻り値：0; 解凍の必要なし。 -2, -3; 失敗。 1; 解凍を開始した。
	private int chk_ctrlDir(string destDir, string zipFile_shortName, string passw) {
		// The zip is looked up in the user app-data folder. A missing zip means there is nothing
		// to do and gives 0. The exception is when ElvaTo.cfg was missing at start: then the .bak
		// or the copy beside the exe is restored first, and extraction goes on if one is found.
		string zipFile = ViewUtil.UserAppDataDir + @"\" + zipFile_shortName;
		// This loop runs at most once: it either breaks with a restored zip or returns 0.
		while(KjFile.Exists(ref zipFile, true) == false) {  //<---- ここと下←←
		  if(_NoConfig_atUnzipProserpineFiles) {
		    // .bakがあれば、それを戻す
		    KjFile.Rename(zipFile + ".bak", zipFile, true);
		    if(KjFile.Exists(zipFile, true)) break;

		    // exeフォルダから複写。
		    KjFile.copyFileAtoB(KjDir.AssemblyDir + @"\" + zipFile_shortName, zipFile, true);
		    if(KjFile.Exists(zipFile, true)) break;
		  }
		  return 0;							// ---- ここと上 →→
		}

		_form1.Henrietta.add_wM("Checking folder \"" + destDir + "\" ...\r\n");

		if(KjDir.Exists(destDir, true) == false) {
		    MessageBox.Show("フォルダ \"" + destDir + "\" の作成ができません。\r\n"
		      + "ELVATO_HOME の設定から見直してください。\r\nELVATO_HOME=\"" + _baseDir + "\"", 
		      "[!] Folder \"" + destDir + "\" couldnot create", MessageBoxButtons.OK, MessageBoxIcon.Error);
		    _form1.Henrietta.add_wM("[NG] フォルダ作成失敗 : \"" + destDir + "\"\r\n");
		    return -2;
		}

		// zipファイルを展開
		_unzipNow.setTrue();
		Threader.X cx = new Threader.X(chk_ctrlDir_th);
		Object[] obj = { zipFile, destDir, passw };
		Threader ch = new Threader(cx, obj);
		// The flag is raised before the worker is created and lowered again when it cannot start,
		// so checkDir never waits on a thread that did not run.
		if(ch.go() == false) {
		  _unzipNow.setFalse();
		  return -3;
		}
		return 1;
	}
	//-- chk_ctrlDir()  終り. 2004.5.23

	private void chk_ctrlDir_th(Object[] prm) {
		// Runs on the worker started by chk_ctrlDir. It shows a timed popup, extracts every entry,
		// passing Shift_JIS for both encoding arguments, and reports an NG: result in a dialog. On
		// success it renames the zip to .bak, so a later run with ElvaTo.cfg present finds no zip
		// and skips extraction.
		string  funcN = "[chk_ctrlDir_th]";
		DbgLog log = null;
	try {
		string zipFile   = prm[0] as string; 
		string destDir   = prm[1] as string;
		string targetPassw = prm[2] as string;

		System.Threading.Thread.Sleep(0);

		// 展開中ダイアログを表示する。
		PopupMessage.execBy_DLG(_form1, "【展開中】 Unzipping setting files to" + KjString.CrLf + "　\"" + destDir + "\" ...",
		  5, PopupMessage.DispMode.AfterLimit | PopupMessage.DispMode.OffBtn, new ColorPack("white", (DbgLog)null));
		ElvaToUnzip gU = new ElvaToUnzip(zipFile, "Shift_JIS", targetPassw, "Shift_JIS");
		if(_form1.DebugNow) {
		  string[] ss = KjFile.get_fInfStrings(zipFile);
		  // With DebugNow, a log named after the zip's name and extension is written to the
		  // desktop, with MaxSize set to 1536000.
		  log = new DbgLog(KjDir.DesktopDirectory + @"\" + "chk_ctrlDir_th " + ss[1] + "_" + ss[2] + ".log", false);
		  log.encoding = "UTF-8";
		  log.MaxSize  = 1536000;
		  gU.set_log(log); 
		  log.wLog(" zipFile=" + zipFile + " destDir=" + destDir);
		}
		string rc = gU.extractALL_nonTh(destDir);
		if(log != null) log.wLog(funcN + " extractALL_nonTh() returned " + rc);
		if(rc.StartsWith("NG:", StringComparison.Ordinal)) {
		  _form1.Henrietta.add_wM(rc + "\r\n");

		  KjMessageBox.execBy_DLG(_form1,
		    new ColorPack("white", (DbgLog)null), "ok",
		    "Unzip error \"" + zipFile + "\"", "File: \"" + zipFile + "\"\r\nDestDir: \"" + destDir + "\"" , "Details", 
		    rc, null, PopupMessage.DispMode.DispMinutes, null 
		  );
		  if(log != null) {
		    log.wLog(funcN + " Error End");
		    log.Close();
		  }
		  _unzipNow.setFalse();
		  return; 
		}

		// Rename is retried while it returns NG:, up to 16 tries one second apart, with a garbage
		// collection before each wait.
		for(int i = 0;  i < 16;  i++) {
		  rc = KjFile.Rename(zipFile, zipFile + ".bak", true);
		  if(log != null) log.wLog(funcN + " Rename() returned: " + rc);
		  if(rc.StartsWith("NG:", StringComparison.Ordinal) == false) break;
		  System.GC.Collect();
		  System.Threading.Thread.Sleep(1000);
		}
		} catch { /* ignore */ }
		// Reached after success, after the rename loop and after any swallowed exception. Only the
		// NG: branch returns earlier, and it clears the flag itself, so _unzipNow never stays
		// true.
		_unzipNow.setFalse();
		if(log != null) {
		  log.wLog(funcN + KjString.str_End);
		  log.Close();
		}
	}
	//-- chk_ctrlDir_th()  終り. 2004.

	// 14.04.18 インストール、アンインストールを指定する機能を付けた。
	public static bool createShortcut(bool install) {
	  // Passes install to Link.Update for two desktop shortcuts: one to this executable and one to
	  // the help HTML in the executable's folder. It returns false on any exception.
	  try {
		string itemPath;
	
		itemPath = Application.ExecutablePath; 
		string[] baseD = KjFile.get_fInfStrings(Application.ExecutablePath);
		Link.Update(Environment.SpecialFolder.DesktopDirectory, itemPath, "PROSERPINE", install);

		// [ネットにつながらない場合は…(Help)] のショートカット
		itemPath = baseD[0] + @"\" + "ネットにつながらない場合は…(Help).html";
		Link.Update(Environment.SpecialFolder.DesktopDirectory, itemPath, "ネットにつながらない場合は…(Help)", install);
        return true;
	  } catch { /* ignore */ }
      return false;
	}
	//-- createShortcut()  終り. 2004.08.23

	// searchForと表示名が一致するサービスが見つかったら、
	// そのstatus（running, stopped 等）をrsltに渡す。
	// 全サービスの一覧をSSSutilで返す。
	public static SSSutil get_serviceList(string searchFor, out string rslt) {
		// Lists each service with a non-empty name, storing its display name (empty when null),
		// lowercase status and service name. rslt gets the lowercase status, e.g. running or
		// stopped, of the service whose display name equals searchFor exactly, case-sensitive.
		ServiceController[] controllers;
		rslt = null;
		SSSutil sU = new SSSutil();	// 14.12.20 SSSutilクラス更新
		try {
		  controllers = ServiceController.GetServices();
		}
		catch { 
		  // No service manager (Mono on Linux, the service under mono-service): it counts as running
		  // while its UDP port file, which it writes into ELVATO_HOME and deletes at exit, is there.
		  string home = get_ELVATO_HOME(false);
		  // Without a home folder rslt stays null. In this branch the method returns null rather
		  // than an empty list.
		  if(home != null) rslt = (KjUdp.UdpRecv.portInfoFile_Read(home, "SERV") > 0) ? "running" : "stopped";
		  return null;
		}
		for(int i = 0;  i < controllers.Length;  i++) {
		  string sn = controllers[i].ServiceName;
		  if(KjString.notNOZLS(sn)) {
		    string dn = controllers[i].DisplayName;
		    // 14.12.20 SSSutilにDisplayNameがnullでも格納できるように更新。     
		    if(dn == null) dn = "";
		    sU.put_nM(dn, controllers[i].Status.ToString().ToLower(), sn);
		    if(searchFor != null  &&  searchFor.Equals(dn)) {
			  rslt = controllers[i].Status.ToString().ToLower();
		    }
		  }
		}
		return	sU;
	}
	//-- get_serviceList()  終り. 2004.12.10

	private void wriVersion() {
		// version._htm の ##version## を置き換えて version.html を出力する。
		string verSion_htmPath = _form1.CtrlDir + @"\" + "version._htm";
		// A missing template or an output file that cannot be opened makes this return silently,
		// with a popup only in debug mode. Each line has ##version## replaced, e.g. v##version##
		// becomes v followed by const_Version.
		KjLog verSion_htm = new KjLog(verSion_htmPath, true);
		StringUtil fulltextVT = verSion_htm.readFile("UTF-8", false, null);
		if(fulltextVT == null) {
		  if(_form1.DebugNow) PopupMessage.execBy_DLG(_form1, "!No File " + verSion_htmPath, 30, 
		    PopupMessage.DispMode.DispMinutes, _form1.Colors);
		  return;
		}

		string line;
		string outputPath = _form1.CtrlDir + @"\" + "version.html";
		KjLog output = new KjLog(outputPath, true);
		if(output.writeText_openAfresh("UTF-8", false) == false) {
		  if(_form1.DebugNow) PopupMessage.execBy_DLG(_form1, "!Cannot Write-Open " + outputPath, 30, 
		    PopupMessage.DispMode.DispMinutes, _form1.Colors);
		  return;
		}
		while((line = fulltextVT.getTop(true)) != null) {
		  line = line.Replace("##version##", _form1.const_Version);
		  output.writeText_one(line);
		}
		output.Close();
	}
	public static bool isElevatedPrivileges {
		get {
		  // The check runs at most once per process, and later reads return the cached answer.
		  if(_isElevatedPrivileges == 1) return true;
		  if(_isElevatedPrivileges < 0) return false;
		  if(checkElevatedPrivileges()) {
		    _isElevatedPrivileges = 1;
		    return true;
		  }
		  _isElevatedPrivileges = -1;
		  return false;
		}
	}
	static bool checkElevatedPrivileges() {
		try {
		  // Counts as elevated when a timestamped marker can be written into the assembly folder
		  // and the same text read back. A mismatch or any exception means not elevated, and the
		  // marker file is not removed.
		  string sTime = "☸" + KjTime.convTicksToString(-1, "");
		  string elevFile = KjDir.AssemblyDir + @"\" + "elevatedPrivileges.mark";
		  KjLog kL = new KjLog(elevFile, false);
		  kL.writeText_openAfresh(@"UTF-8", true);
		  kL.writeText_one(sTime);
		  kL.Close();
		  string readIt = KjLog.readFile2(elevFile, "UTF-8", null, true);
		  if(readIt.Equals(sTime)) return true;
		} catch { /* ignore */ }
		return false;
	}

	private void start_urlFileWatch() {
		try {
		  // Creates the watcher only once, watching every name in _urlDirWatcher_dir, which
		  // urlStart sets before calling this.
		  if(_urlDirWatcher != null) return;

		  //watcher起動
		  _urlDirWatcher = new System.IO.FileSystemWatcher();
		  _urlDirWatcher.Path = _urlDirWatcher_dir.Replace('\\', '/');	// the watcher takes no \ separators under Mono
		  _urlDirWatcher.NotifyFilter = 
				System.IO.NotifyFilters.FileName
				|System.IO.NotifyFilters.DirectoryName
				|System.IO.NotifyFilters.LastWrite
				|System.IO.NotifyFilters.LastAccess;
		  //すべてのファイルを監視
		  _urlDirWatcher.Filter = "*";

		  // Events are raised on the form's thread through SynchronizingObject, so the handler
		  // below runs there.
		  _urlDirWatcher.SynchronizingObject = _form1;
		  //イベントハンドラの追加
		  _urlDirWatcher.Changed += new System.IO.FileSystemEventHandler(urlDirWatcher_Changed);
		  // Created and Changed share one handler, so a new file and a rewritten file both trigger
		  // a scan.
		  _urlDirWatcher.Created += new System.IO.FileSystemEventHandler(urlDirWatcher_Changed);

		  //イベント発生
		  _urlDirWatcher.EnableRaisingEvents = true;
		}
		catch(Exception e) {
		  _form1.Henrietta.add_wM(e.ToString() + KjString.CrLf);
		  return;
		}
	}
	private void urlDirWatcher_Changed(object source, System.IO.FileSystemEventArgs e) {
		try {
		  // Each event starts a low-priority background thread, so the form's thread is not held
		  // while files are launched. Several events can start several threads, and the lock in
		  // urlStart runs their scans one at a time.
		  System.Threading.Thread th = new System.Threading.Thread(urlDirWatcher_Changed_th);
		  th.IsBackground = true; th.Priority = System.Threading.ThreadPriority.Lowest;
		  th.Start();
		}
		catch(Exception ex) {
		  _form1.Henrietta.add_wM(ex.ToString() + KjString.CrLf);
		  return;
		}
	}
	private void urlDirWatcher_Changed_th() {
		try {
		  urlStart(false, true);
		}
		catch { /* ignore */ }
	}

	// urlフォルダにあるインターネットショートカットを起動する。
	// background = true の時は、FileWatcherのイベントから呼ばれている。
	public void urlStart(bool startWatcher, bool background) {
	  try {
	    // With startWatcher true, it sets the url folder under local app data and stops when that
	    // folder does not exist. It then launches every file currently listed, under a lock on
	    // this instance, and finally starts the watcher. Any exception is ignored.
	    if(startWatcher) {
	      _urlDirWatcher_dir = KjDir.LocalAppDataDir + @"\" + @"LORROFEN\Proserpine\url";
		  if(KjDir.Exists(_urlDirWatcher_dir, true) == false) return;
		}

		StringUtil fileList;
		lock(this) {
		  fileList = null;
		  fileList = KjDir.get_fileList(_urlDirWatcher_dir, null, -1);
		  if(fileList.Length > 0) {
		    while(true) {
			  string f = fileList.getTop(true);
			  if(f == null) break;
		      // Each listed file is passed on with background, which is true only for calls coming
		      // from the watcher thread.
		      _form1.launch_internetShortcut(f, true, background);
		    }	
		  }
		}
		if(startWatcher) start_urlFileWatch();
	  }	// try
	  catch { /* ignore */ }
	}
}	// public class ElvaToSetup {
//------ ElvaToSetup.cs 終り. 2004.07.31

}	// namespace RenvoTix {
