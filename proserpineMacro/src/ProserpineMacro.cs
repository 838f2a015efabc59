/*
 * Runs a macro file named by the first argument and writes the outcome as "OK:" or "NG:" text to a
 * UTF-8 ".out" file. Main starts thread1 through Threader, then polls a shared MonitoredInt every
 * 50 ms until thread1 sets it. do_work first requires the work folder under UserAppDataDir. It
 * then either launches args[1] for "-bat", or resolves, reads, prepares and executes the macro
 * with the remaining arguments. The banner is printed in pieces between these steps.
 */
using System;
using System.Diagnostics;
using TorveNix;
using PellaLin;

namespace proserpineMacro {
	class ProserpineMacro {
		static string[] args = null;

		public static string UserAppDataDir
		{
		    get { return KjDir.AppDataDir + @"\JTC\Proserpine"; } // 2008.07.14 add
		}
		/// <summary>
		/// Written by the worker and read by Main's loop; nothing shown resets it to false.
		/// </summary>
		static MonitoredInt	terminated = new  MonitoredInt(false);

		[STAThread]
		static void Main(string[] args_orig) {
			args = args_orig;

			new Threader(thread1, new object[] { "" }).go();  // 2006.11.02 add
			System.Threading.Thread.Sleep(50);
			// Main only polls the flag set by thread1, which sets it whether or not do_work
			// throws.
			while( terminated.isFalse ){
				System.Threading.Thread.Sleep(50);
			}
		}
		static void thread1(object[] prm) {
			try {
				System.Threading.Thread.Sleep(50);
				do_work();
				terminated.setTrue();
			}
			catch( Exception ) {
				terminated.setTrue();
			}
		}
		static void do_work() {
			Console.Write("Proserpine");
			// When this check fails, do_work returns without writing any .out file.
			if( !KjDir.Exists(UserAppDataDir+@"\work", true) ) return; // no use. for copy program.

			int i;
			string io_fname;
			string[] fInf;

			if( args==null || args.Length<1 ) {
				fInf = new string[] { KjDir.DesktopDirectory, "proserpineMacroError [YYYYMMDD] [HHMMSS]", "txt" };
				result(fInf, "NG: No Params\r\n");
				return;
			}

			// to open file from broser
			if( args[0].Equals("-bat") && 2<=args.Length ) {
				if( !batMode(args) ) {
					Console.WriteLine("NG: -bat \""+args[1]+"\" failed");
				}
				return;
			}

			Console.Write(" Mac");

			// args[0]=Key.txt
			io_fname = args[0];
	        // The "{{Dir.Exec}}" placeholder lets the key path be given relative to the assembly
	        // directory.
	        io_fname = io_fname.Replace("{{Dir.Exec}}", KjDir.AssemblyDir);
	        // fInf is taken before the existence check; if the file is missing, all three parts
	        // are replaced with the desktop error name.
	        fInf = KjFile.get_fInfStrings(io_fname);
			if( !KjFile.Exists(io_fname, true) ) {
				fInf[0] = KjDir.DesktopDirectory;
				fInf[1] = "proserpineMacroError [YYYYMMDD] [HHMMSS]";
				fInf[2] = "txt";
				result(fInf, "NG: NotFound, "+io_fname);
				return;
			}

			// macro get&exec
			Console.Write("ro");
			KjMacro macro = new KjMacro(UserAppDataDir+@"\work", null);  // 2008.07.14 modified

			Console.Write("  ver. 1.0");
			macro.read_filterFile(io_fname, null);

			Console.Write("  (C)LORROFEN");
			if( !macro.prepare() ) {
				result(fInf, "NG: Macro prepare() error");
				return;
			}
			Console.WriteLine(" 2006-2010");

			StringUtil list = new StringUtil(null, 0);
			// Arguments after the key file are passed to exec in order, so "key.txt a b" gives the
			// list [a, b].
			if( 2<=args.Length ) { // 2006.08.15 add
				for( i=1; i<args.Length; i++ ) {
					list.add( args[i] );
				}
			}
			StringUtil result_strUtil;
            int result_code = macro.exec(0, list, out result_strUtil);
			// Only codes 2 and 3 count as failure; any other code falls through to the OK output.
			if( result_code==2 || result_code==3 ) {
				result(fInf, "NG: Macro exec error (code=" + result_code + ")");
				return;
			}

			// result2 file write
			string mess = result_strUtil.get_connectedValue("\r\n");
			result(fInf, "OK:\r\n" + mess);
		}
		static void result(string[] fInf, string mess) {
			// For example, fInf {Desktop, "proserpineMacroError [YYYYMMDD] [HHMMSS]", "txt"} gives
			// Desktop\proserpineMacroError [YYYYMMDD] [HHMMSS].txt.out.
			KjLog pLog = new KjLog(fInf[0] + "\\" + fInf[1] + "." + fInf[2] + ".out", false);
			pLog.writeText_openAfresh("UTF-8", true); // 2007.05.23 modified
			pLog.writeText_one(mess);
			pLog.Close();
		}
		static bool batMode(string[] args) {
			try {
				if( args.Length==2 ) {
					Process.Start(args[1]);
					return true;
				}
			}
			catch( Exception ) {
			}
			// Exceptions from Process.Start are swallowed and reported as false.
			return false;
		}
	}
}
