using TorveNix;

namespace RenvoTix
{
	/// <summary>
	/// Pages that RenvoTix writes and opens in the browser share one style sheet, ctrl\pushToBrowser.css.
	/// </summary>
	public static class PushToBrowser
	{
		/// <returns>The style element for a page head ("" without the file).</returns>
		public static string cssDefinitions(string ctrlDir)
		{
			string css = ctrlDir + "\\pushToBrowser.css";
			if (!KjFile.Exists(css, false)) return "";
			return "<style type=\"text/css\">" + System.IO.File.ReadAllText(css) + "</style>";
		}
	}
}
