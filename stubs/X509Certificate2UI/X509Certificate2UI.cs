// Stand-in for the Windows certificate dialogs (cryptui) behind X509Certificate2UI, which Mono
// leaves unimplemented: compiled into 005 RenvoTix (RenvoTix.csproj), where it takes the place of
// the framework's class for VerifyCertUI and DelCertFromStore. The picker is a plain list of the
// collection's certificates; the viewer shows the certificate's text.
using System.Drawing;
using System.Windows.Forms;

namespace System.Security.Cryptography.X509Certificates
{
	public static class X509Certificate2UI
	{
		/// <summary>The certificates chosen in a list of the collection (none on Cancel).</summary>
		public static X509Certificate2Collection SelectFromCollection(X509Certificate2Collection certificates, string title, string message, X509SelectionFlag selectionFlag)
		{
			X509Certificate2Collection r = new X509Certificate2Collection();
			using (Form f = new Form())
			{
				f.Text = title;
				f.ClientSize = new Size(520, 260);
				Label l = new Label { Text = message, Bounds = new Rectangle(6, 6, 508, 20) };
				ListBox lb = new ListBox { Bounds = new Rectangle(6, 30, 508, 190),
					SelectionMode = selectionFlag == X509SelectionFlag.MultiSelection ? SelectionMode.MultiExtended : SelectionMode.One };
				foreach (X509Certificate2 c in certificates) lb.Items.Add(c.Subject + "  (" + c.Thumbprint + ")");
				Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Bounds = new Rectangle(354, 228, 76, 26) };
				Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Bounds = new Rectangle(438, 228, 76, 26) };
				f.Controls.AddRange(new Control[] { l, lb, ok, cancel });
				f.AcceptButton = ok;
				f.CancelButton = cancel;
				if (f.ShowDialog() == DialogResult.OK)
					foreach (int i in lb.SelectedIndices) r.Add(certificates[i]);
			}
			return r;
		}

		public static void DisplayCertificate(X509Certificate2 certificate)
		{
			MessageBox.Show(certificate.ToString(true), certificate.GetNameInfo(X509NameType.SimpleName, false));
		}
	}
}
