/*
 * Launches an external program on a background thread and reports its process id, checks whether a
 * process id is running and can ask the user to keep, restart or end it, and converts fonts to and
 * from name/value collections stored through registryFile. execute stores its arguments in fields
 * and starts a thread running _execute, which writes the pid or a negative error code into the
 * shared _exec_pid; wait_exec_pid polls that value, so it is useful only after execute.
 * get_FontInfo and setFont_toRegis save a font's properties. getFont_byRegis and get_Font read
 * them back, using create_fontStyle and create_graphicsUnit to parse the text forms.
 */
namespace KjFormClassNs
{

using System;
using System.Diagnostics;
using System.Drawing;
using TorveNix;
using System.Windows.Forms;
using System.Threading;


public class KjProcess
{
public KjProcess()
{
}

/// <summary>
/// Returns the Id of the first process whose ProcessName equals procName exactly, with a
/// case-sensitive comparison, or -1 when none matches.
/// </summary>
public static int get_processId(string procName)
{
Process[] procArr;
int i;

procArr = Process.GetProcesses();
if ( procArr==null && procArr.Length<1 ){
  return -1;
}

for ( i=0; i<procArr.Length; i++ ){
  if ( procArr[i].ProcessName.Equals(procName) ){
    return( procArr[i].Id );
  }
}
return( -1 );
}


private string _procPath;
private string _arguments;
private int _sleepMsec;
private Thread _thd1;
private bool _withWindow;

/// <summary>
/// Shared between the caller and the launch thread: 0 means no result yet, a positive value is the
/// started pid, and -1, -2 or -3 are failure codes.
/// </summary>
public MonitoredInt _exec_pid = new MonitoredInt(0);

public void execute(string procPath, string arguments, int sleepMsec, 
			bool withWindow)
{
_procPath = procPath;
_arguments = arguments;
_sleepMsec = sleepMsec;
_withWindow = withWindow;

// Resetting to 0 lets wait_exec_pid tell this launch's result apart from an earlier one.
_exec_pid.Value = 0;
try {
_thd1 = new Thread(new ThreadStart(this._execute));
// A background thread does not keep the application alive if it is still sleeping when the main
// thread ends.
_thd1.IsBackground = true;
_thd1.Start();
} catch {
_exec_pid.Value = -1;
}
return;
}

/// <summary>
/// Runs on the launch thread. It waits _sleepMsec first, then starts the program with
/// UseShellExecute off so that CreateNoWindow takes effect. It publishes -1 when Start returns
/// false and -2 on any exception.
/// </summary>
private void _execute()
{
int pid=-999;
Process proc=null;


try {
if ( _sleepMsec>0 ){
  Thread.Sleep( _sleepMsec );
}

proc = new Process();
proc.StartInfo.FileName = _procPath;
proc.StartInfo.Arguments = _arguments;
proc.StartInfo.UseShellExecute = false;
if ( _withWindow==true ){
  proc.StartInfo.CreateNoWindow = false;
}
else {
  proc.StartInfo.CreateNoWindow = true;
}
proc.StartInfo.RedirectStandardOutput = false;
if ( proc.Start()==false ){
  _exec_pid.Value = -1;
  return;
}
// The pid is copied into a local here because finally disposes proc before the value is published.
pid = proc.Id;

} catch {
_exec_pid.Value = -2;
return;
} finally {
if ( proc!=null ){
  proc.Dispose();
}
}


if ( proc==null ){
_exec_pid.Value = -3;
return;
}
_exec_pid.Value = pid;
}

/// <summary>
/// Checks _exec_pid every 20 ms until it is nonzero or about waitMsec has passed, and returns 0 on
/// timeout. For example, waitMsec 100 gives five checks at w = 0, 20, 40, 60 and 80.
/// </summary>
public int wait_exec_pid(int waitMsec)
{
int w, pid=0;

for ( w=0; w<waitMsec; w+=20 ){
  pid = _exec_pid.Value;
  if ( pid!=0 ){
    break;
  }
  Thread.Sleep(20);
}
return( pid );
}


public static bool isExists(int pid)
{
return( reExecCheck(pid, false, null, null) );
}

public static bool reExecCheck(int pid, bool dialogMode, 
			string fName, string fNameArgs)
{
Process proc=null;
DialogResult res;
string procName;
string procTitle;
string text;


// GetProcessById throws for an id that is not running, so proc stays null and false is returned.
try { proc = Process.GetProcessById( pid ); } 
catch { }

if ( proc==null ){ // 起動していない
  return( false );
}


if ( dialogMode==false ){ // ダイアログを表示しない
  return( true ); 
        // ダイアログを表示しない場合はtrue ( 起動している )
}

procName = proc.ProcessName;
procTitle = proc.MainWindowTitle;
text = "既に「"+procTitle+"」("+procName+")は起動しています。\r\n\r\n"
	+"プロセスＩＤは "
	+pid
	+" です。\r\n"
	+"現在の「"+procTitle+"」をこのまま使用する場合は「はい(Yes)」、 \r\n"
	+"「"+procTitle+"」を再起動する場合は「いいえ(No)」を、 \r\n"
	+"「"+procTitle+"」を終了させるだけの場合は「キャンセル(Cancel)」を、 \r\n"
	+"選択してください。";

res = MessageBox.Show(text, "\""+procName+"\" is ALREADY executing.",
      MessageBoxButtons.YesNoCancel,
 MessageBoxIcon.Asterisk);

// Yes keeps the running process. Cancel kills it and returns false. Any other answer kills it and
// starts fName again.
if ( res==DialogResult.Yes ){
  return( true );
}

if ( res==DialogResult.Cancel ){ // 終了するだけの場合
  try {
    // Errors here are ignored, so false is returned even if the kill failed.
    proc.Kill();
    proc.Refresh();
  } catch { }
  return( false );
}

try { proc.Kill(); proc.Refresh(); } 
catch { return ( false ); }

try {
  // Kill does not wait for the process to exit, so the 200 ms pause gives the old process time to
  // end before the replacement starts.
  Thread.Sleep(200);
  Process.Start(fName, fNameArgs);
} catch {
  return ( false );
}

return( true );
}


//引数 :var font;
//処理 :与えられたフォントのプロパティをSSSutilに登録する。
//戻値 :登録したSSSutilを戻す。 エラーの場合は NULL。

public static SSSutil get_FontInfo(Font font)
{
SSSutil sss = new SSSutil();
string family, emSize, style, unit, charSet;
int i;

try {
family = font.FontFamily.Name;
// The size is stored in the font's own unit, which is stored alongside it; get_Font reads both back together.
emSize = font.Size.ToString();
style = font.Style.ToString();
unit = font.Unit.ToString();
i = (int)font.GdiCharSet;
charSet = i.ToString();

// These names are the ones get_Font reads back. Style text such as "Bold, Italic" is split again
// by create_fontStyle.
sss.put_nM("family", family, null);
sss.put_nM("emSize", emSize, null);
sss.put_nM("style", style, null);
sss.put_nM("grUnit", unit, null);
sss.put_nM("charSet", charSet, null);
} catch {
return( null );
}
return( sss );
}

//引数 :var sss;
//処理 :与えられたsssからフォントを作成する。と言っても色は分からない...
//戻値 :作成したフォントが戻る。エラーの場合はNULL。

public static Font get_Font(SSSutil sss)
{
string style;
FontStyle fStyle;
Font font=null;
string grUnit;
float emSize;
byte charSet;
GraphicsUnit gUnit;


style = sss.getV1_nMssC("style", null);
fStyle = create_fontStyle( style );

grUnit = sss.getV1_nMssC("grUnit", null);
gUnit = create_graphicsUnit( grUnit, GraphicsUnit.Point );

// These conversions are outside the try, so an unparsable stored value throws rather than
// returning null.
emSize = Convert.ToSingle( sss.getV1_nMssC("emSize","10"));

charSet = Convert.ToByte( sss.getV1_nMssC("charSet", "128"));

try {
font = new Font( 
	sss.getV1_nMssC("family","ＭＳ 明朝"),
	emSize, fStyle, gUnit, charSet
	);
} catch { }

return( font );
}

//引数：var regis	regisFileクラスで初期化されたオブジェクト。null値は NG
//      var reg_key	/を含まない、レジストリ上のフルパス。null値は NG
//      bool unreg_ifError	エラーの場合はレジストリから削除する
//処理：regis.collects 経由で、当該キー以下を、SSSに読み込み、font もどき
//      を作る。リストに全くなければ null を戻す。エラーの場合も null を戻す。

public static Font getFont_byRegis(
			 registryFile regis, string reg_key,
			 bool unreg_ifError)
{
SSSutil sss, oSSS;
Font font;
int nsp;
KjString kjst;
string[] record;


try {

sss = regis.collects( reg_key, false, null );
if ( sss.Length < 1 ){
  return( null );
}

oSSS = new SSSutil();

do {
  nsp = -1;
  record = sss.getTop_nM( true, ref nsp );
  // The loop ends when getTop_nM leaves nsp at -1 or returns no record.
  if ( nsp==-1 || record==null ) break;
  kjst = new KjString( record[0] );
  kjst.Divide( reg_key, null );
  kjst.useLatter();
  oSSS.put_nM( kjst.String, record[1], null);
} while( true );

if ( oSSS.Length < 1 ){
  return( null );
}


font = get_Font( oSSS );
if ( font==null ){
  // Removing every key that starts with reg_key stops the same bad entry from being read again.
  if ( unreg_ifError ){
    regis.unregAllKeys_startsWith( reg_key );
  }
  return( null );
}
return( font );

} catch {
return( null );
}
}

//引数：var sss	null値は NG
//      var regis	regisFileクラスで初期化されたオブジェクト。null値は NG
//      var reg_key	/を含まない、レジストリ上のフルパス。null値は NG
//処理：フォントを regis を通じて指定されたknown_key以下に登録する。
//戻値：登録したエントリの数を戻す。エラーの場合は -1。


public static int setFont_toRegis(  registryFile regis, 
				string reg_key, 
			SSSutil sss)
{
int ret=0;
int nsp;
string[] record;

try {
// A null or empty set returns 0, not the error value -1.
if ( sss==null || sss.Length < 1 ){
  return( 0 );
}

do {
  nsp = -1;
  record = sss.getTop_nM( true,  ref nsp );
  if ( nsp==-1 || record==null ) break;
  // No separator is inserted between reg_key and the entry name.
  regis.setString( reg_key + record[0], record[1] );
  ret ++;
} while(true);

return( ret );
} catch { return( -1 ); }
} // setFont_toRegis()


public static FontStyle create_fontStyle( string str )
{

if ( KjString.isNOZLS(str) ){
  return( FontStyle.Regular );
}

FontStyle ret=FontStyle.Regular;
KjString kjst;
StringUtil words;
string tk;

str = str.ToLower();
kjst = new KjString(str);

// The text is split on spaces, tabs, commas and semicolons. For example, "Bold, Italic" gives the
// tokens bold and italic, which become Bold|Italic. Unknown tokens, including regular, are
// ignored.
words = kjst.split(" \t,;", 100, true, false );
if (words==null){
  return(ret);
}

do {
  if ( (tk=words.getTop(true))==null ){
    break;
  }

  if ( tk.Equals("bold") ){
    ret |= FontStyle.Bold;
  }
  if ( tk.Equals("italic") ){
    ret |= FontStyle.Italic;
  }
  if ( tk.Equals("underline") ){
    ret |= FontStyle.Underline;
  }
  if ( tk.Equals("strikeout") ){
    ret |= FontStyle.Strikeout;
  }
} while( true );

return( ret );
}


public static GraphicsUnit create_graphicsUnit( 
			string str, GraphicsUnit def )
{
try {
if ( KjString.isNOZLS(str) ){
  return( def );
}

// Trimming removes surrounding spaces, tabs, ideographic spaces and quotes, so "\"Pixel\"" becomes
// pixel. Unmatched text returns def.
str = str.ToLower().Trim(new char[] {' ', '\t', '\u3000', '"' } );

if ( str.Equals("point") ){
  return( GraphicsUnit.Point );
}
else if ( str.Equals("display") ){
  return( GraphicsUnit.Display );
}
else if ( str.Equals("document") ){
  return( GraphicsUnit.Document );
}
else if ( str.Equals("inch") ){
  return( GraphicsUnit.Inch );
}
else if ( str.Equals("millimeter") ){
  return( GraphicsUnit.Millimeter );
}
else if ( str.Equals("pixel") ){
  return( GraphicsUnit.Pixel );
}
else if ( str.Equals("world") ){
  return( GraphicsUnit.World );
}
return ( def );
} catch {
return ( def );
}
}
} // class

} // namespace
