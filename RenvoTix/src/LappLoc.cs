/*
 * Opens a file with whatever local handler fits. A registered web application is tried first, then
 * ElvaToFlv.exe for supported files, then handlers chosen by extension: MIDI, WAVE, zip extraction
 * and a text editor window. launch returns false when no handler applies or an exception is
 * thrown. CommandReplyEventArgs carries a StringUtil response as event data.
 */
using System;
using System.Windows.Forms;

namespace RenvoTix {
public class CommandReplyEventArgs : EventArgs {
	protected TorveNix.StringUtil _resp;
	public CommandReplyEventArgs (TorveNix.StringUtil resp) {_resp = resp;}
	public TorveNix.StringUtil Resp {get{return _resp;}}
}

internal class LappLoc : KjMacroExNs.LappLoc {
	//[overROad]
	public static bool launch(KjFormClassNs.ColorPack env,string tg_file,
		bool dialogEnable,Form1 f1,Form showBase
	){
		// Shorter overload that calls launch with no preferred application key or extension info.
		return launch(env,tg_file,null,null,dialogEnable,f1,showBase);
	}

	public static bool launch(KjFormClassNs.ColorPack env,
		string tg_file,
		string appKey_prefer, string extensionInfo_prefer,
		bool dialogEnable,Form1 f1,Form showBase
	){
		try {
	  		if(env.execWebApp(tg_file,false, appKey_prefer, extensionInfo_prefer)){
	   			return true;
		    }
		    //ElvaToFlvExt
		    if(isSupported_byElvaToFlv(tg_file)){
	   			return env.plMngr.ExtRel.execApp(
	   				Application.StartupPath +"\\ElvaToFlv.exe",
	   				"\""+tg_file+"\"");
		    }

		    //MIDI
			if(tg_file.EndsWith(".mid",StringComparison.OrdinalIgnoreCase)
			  || tg_file.EndsWith(".midi",StringComparison.OrdinalIgnoreCase)
			){
   				return env.playMidi(tg_file, false);
			}
		    //wave
			if(tg_file.EndsWith(".wav",StringComparison.OrdinalIgnoreCase)
			  || tg_file.EndsWith(".wave",StringComparison.OrdinalIgnoreCase)
			){
   				return env.playWave(tg_file, false);
			}
		    //zip
			if(tg_file.EndsWith(".zip",StringComparison.OrdinalIgnoreCase)){
				Form1_unzipDialog fm = new Form1_unzipDialog(f1,showBase);
				return fm.unzip_byThread(tg_file, null, dialogEnable);
		    }
		    //text file
			if(tg_file.EndsWith(".txt",StringComparison.OrdinalIgnoreCase)
			  || tg_file.EndsWith(".text",StringComparison.OrdinalIgnoreCase)
			){
				// Empty text files are rejected with false instead of opening an empty editor.
				if(TorveNix.KjFile.Size(tg_file)<1){
					return false;
				}
				// When dialogEnable is set, the editor is opened directly. Otherwise opening goes
				// through Form1.execDlg_p2, with the file and form packed into an object array.
				if(dialogEnable){
					dlg_execForm3(tg_file,f1);
				}else{
					f1.execDlg_p2(new Form1.DLG_p2(dlg_execForm3),
						new object[] { tg_file,f1});
				}
				return true;
			}
		} catch {}
		return false;
	}

	//2013/03/08
	private static void dlg_execForm3(object _targetfile,object _f1){
		try {
			string tg_file = _targetfile as string;
			Form1 f1 = _f1 as Form1;
	  		Form3 fm = new Form3(-1,-1,f1,false,false);
			Form3.OpenOptions opt =
				(Form3.OpenOptions.Use_cTypeChangebox);
			fm.set_textEditFile(true,tg_file,null);
			fm.set_displayText(null,tg_file,opt);
			fm.useCancelButton(true,"保存","Save this file");
			fm.SaveFileName = tg_file;
			fm.Show();
		} catch {}
	}
}

}
