using System;
using System.Windows.Forms;

using TorveNix;

namespace RenvoTix
{
	/// <summary>The mail-list binding's popup help settings.</summary>
	public class Form14 : Form
	{
		public const string RegKey_popupHelp_atMailDatasetBind = "popupHelp.atMailDatasetBind";

		/// <summary>Whether the filtering help pops up when a mail list is bound (kept in the registry file).</summary>
		public static void popupHelpSetStatus_atMailDatasetBind(registryFile reg, bool show)
		{
			if (reg == null) return;
			reg.setBool(RegKey_popupHelp_atMailDatasetBind, show);
		}
	}
}
