using System.Windows.Forms;
using TorveNix;

namespace RenvoTix
{
	/// <summary>
	/// Saves the images that a text links to (the text shown in Form3, or a file), through the image
	/// collection of Form1_antiLink_collectImages (the save folder is asked for).
	/// </summary>
	public class Form3_collectImageUrl
	{
		private Form1 _f1;
		private Form _form;

		public Form3_collectImageUrl(Form1 f1, Form form)
		{
			_f1 = f1;
			_form = form;
		}

		/// <param name="src">the text, or its file when isFile</param>
		public bool collectImageUrl(string src, bool isFile)
		{
			if (isFile) src = System.IO.File.ReadAllText(KjLog.convert_Keywords(src));
			return new Form1_antiLink_collectImages(_f1, _form).collectImages_fromSorce(src, null, null);
		}
	}
}
