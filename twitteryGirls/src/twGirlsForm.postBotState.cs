/*
 * Holds the form state that the AutoPost and upload code share: Env with its registry access, the
 * tab and account managers, the debug log, the last upload choices, and the static debug flag, bot
 * command prefix and timer. PostbotDir builds the AutoPost path from PostbotUserDir.
 */
using System.IO;
using System.IO.Compression;
using System.Windows.Forms;
using Microsoft.Win32;
using IWshRuntimeLibrary;

using TorveNix;
using PellaLin;
using KjModCommandNs;
using KjJsonInf;
using KjFormClassNs;
using KjFormMsgBoxNs;
using KjFormInputNs;
using KjFormMultiSelectNs;
using KjFormSelectNs;
using KjTemporaryTableNs;
using KjTcpIp;
using KjFormPopupMessageNs;
using KjFormTextBoxNs;
using KjFormImagesNs;
using webPageFormParams;
using KjFormBaseNs;
using KjFormShortcutNs;
using KjProserpineMacroExNs;
using System.Collections.Generic;	//Dictionary
using System.Drawing.Imaging;		// CaptureScreen

namespace twitteryGirls
{
	/// <summary>メインフォーム。
	/// </summary>
	public partial class twGirlsForm : Form
	{
		public ColorPack Env;
		public TwTabMngr TwTabManager;
		public twMyAccounts MyAccounts;
		public DbgLog Log { get { return _log; } }
		private DbgLog _log;

		private string mediaUploadDialog_preselect1;
		private string mediaUploadDialog_preselect3;

		public static bool DebugNow;
		public static readonly string Cmd_PostBot;
		public static TimeEvent timeEv;

		/// <summary>
		/// KjDir.Create runs on every read, and the path is returned whatever Create reports.
		/// </summary>
		private string PostbotDir {
			get{
				string emsg;
				string s = KjString.yinyangPack(new string[]
				{
					PostbotUserDir,
					"AutoPost",
				});
				emsg = KjDir.Create(s);
				return s;
			}
		}
	}
}
