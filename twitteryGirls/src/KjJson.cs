/*
 * KjJson: reads top-level values out of a JSON reply (show_twitpic reads the "error" field of
 * statuses/show.json). Written over the framework's JavaScriptSerializer.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace KjJson
{
	public class KjJsonParser
	{
		private Dictionary<string, object> _top;

		/// <summary>
		/// Parses text; a body that is not a JSON object leaves every value null.
		/// </summary>
		public KjJsonParser(string text)
		{
			try { _top = new JavaScriptSerializer().DeserializeObject(text ?? "") as Dictionary<string, object>; }
			catch (Exception) { _top = null; }
		}

		/// <summary>
		/// The top-level member name as a string, or null when it is absent.
		/// </summary>
		public string getString(string name)
		{
			object v;
			if (_top == null || !_top.TryGetValue(name, out v) || v == null) return null;
			return v as string ?? Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture);
		}
	}
}
