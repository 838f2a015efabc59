using System;
using Jint;
using TorveNix;

namespace RenvoTix
{
	/// <summary>
	/// Runs the script of the macro command JScriptEvaluate, on the Jint JavaScript engine.
	/// </summary>
	public class ScriptGlobals
	{
		private Form1 _f1;

		public ScriptGlobals(Form1 f1)
		{
			_f1 = f1;
		}

		/// <param name="code">the script</param>
		/// <param name="entry">the call evaluated after the script, as written (the macro's default "Main()"); null or empty: the script's own value</param>
		/// <param name="importSys">the script may reach the framework's System classes (importNamespace)</param>
		/// <param name="response">the value, as a string</param>
		/// <returns>"OK:" or "NG: ..."</returns>
		public string Exec(string code, string entry, bool importSys, ref string response)
		{
			try
			{
				Engine eng = new Engine(o => { if (importSys) o.AllowClr(typeof(Uri).Assembly); });
				eng.Execute(code);
				if (KjString.notNOZLS(entry)) eng.Execute(entry);
				response = eng.GetCompletionValue().ToString();
				return KjString.OK_PREFIX;
			}
			catch (Exception ex)
			{
				return KjString.NG_PREFIX + ex.Message;
			}
		}
	}
}
