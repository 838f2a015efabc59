using System;
using System.Windows.Forms;

namespace RenvoTix
{
	static class Program
	{
		/// <summary>
		/// RenvoTix (the desktop side of the ElvaTo service). The data folder comes from
		/// ELVATO_HOME.cfg (ElvaToSetup.get_ELVATO_HOME).
		/// </summary>
		[STAThread]
		static void Main()
		{
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			Form1 f1 = new Form1();
			if (f1.BaseDir == null) return;
			Application.Run(f1);
		}
	}
}
