using System;
using System.Windows.Forms;

namespace KjMacroExNs {
/// <summary>
/// File launching shared by 005 RenvoTix (its LappLoc derives from this class) and KjMacroEx.
/// </summary>
public class LappLoc {
	public static string[] ElvaToFlvExt = new string[]
		{".swf" ,".mp3", ".flv",".mp4",".m4a",".mov",".m4v",".mp4v",".3gp",".3g2"};

	//ElvaToFlvにて起動できそうなファイルかどうかを返す
	public static bool isSupported_byElvaToFlv (string fname){
	  try {
		for(int ii=0;ii<ElvaToFlvExt.Length;ii++){
			if(fname.EndsWith(ElvaToFlvExt[ii], StringComparison.OrdinalIgnoreCase)){
		  		return true;
			}
		}
	  } catch {}
	  return false;
	}

	/// <summary>
	/// Opens tg_file with the web app the environment relates to it, else with the bundled player
	/// for the types it plays (the first two steps of 005 RenvoTix LappLoc.launch, which needs no
	/// main window). Any exception is reported as false.
	/// </summary>
	public static bool launch(KjFormClassNs.ColorPack env,string tg_file){
		try {
			if(env.execWebApp(tg_file,false,null,null)){
				return true;
			}
			if(isSupported_byElvaToFlv(tg_file)){
				return env.plMngr.ExtRel.execApp(
					Application.StartupPath +"\\ElvaToFlv.exe",
					"\""+tg_file+"\"");
			}
		} catch {}
		return false;
	}
}

}
