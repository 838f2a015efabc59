/*
 * Keeps a table mapping lower-cased host names, or dot-prefixed keys, to a macro file name. It is
 * loaded from a binary file in the control directory at construction and written back by saveTable
 * or Close. getValue tries the exact host first, then dot-prefixed remainders split off the host.
 * Add and Remove mark the table changed, so an existing file is replaced only after a change.
 * Every table access goes through _hosts_Locker.
 */
using System;
using System.IO;


//---------------------------
//   Program Start
//---------------------------

namespace BelvaVel
{
	// 要求ヘッダ ホスト名による編集機能
	public class ReqHeaderEdit
	{
		private const string hostList_reqEdit = "Hosts_requestHeaderEdit.bin";

		//-- メイン --
		private ElvaTo _main;
		private string _ctrlDir;

		private void log(string str){ if(_main.Log==null) return; else _main.Log.wLog("[ReqHeaderEdit]" + str); }
		private void eLog(string str){ if(_main.Log==null) return; else _main.Log.wLog("[!][ReqHeaderEdit]" + str); }

		//-- hosts 置き場所 --
		private System.Collections.Hashtable _hosts = null;
		private bool _hosts_saveAtClose = false;

		private object _hosts_Locker = new object();

		//-- 読み込み時に許可する型 --
		private sealed class HostsBinder : System.Runtime.Serialization.SerializationBinder
		{
			/// <summary>
			/// Restricts deserialization to Hashtable, String and Object. Any other type name
			/// throws, which makes loadTable return null.
			/// </summary>
			public override Type BindToType(string assemblyName, string typeName)
			{
				if (typeName == "System.Collections.Hashtable" || typeName == "System.String" || typeName == "System.Object")
				{
					return Type.GetType(typeName);
				}
				throw new System.Runtime.Serialization.SerializationException("Unexpected type: " + typeName);
			}
		}

		//----------------------------------
		//  Constructor
		//----------------------------------

		public ReqHeaderEdit(ElvaTo elvato, string ctrlDir)
		{
			_main = elvato;
			_ctrlDir = ctrlDir;

			// loadTable returns null when the file is missing or unreadable. _hosts can then be
			// null until Add creates it, and getValue returns null through its catch.
			System.Collections.Hashtable hash = loadTable();
			lock (_hosts_Locker)
			{
				_hosts = hash;
				_hosts_saveAtClose = false;
			}
		}

		//----------------------------
		//  Public Methods
		//----------------------------

		public void Close()
		{
			try
			{
				saveTable();

				lock (_hosts_Locker)
				{
					_hosts = null;
				}
			}
			catch { }
		}

		public void saveTable()
		{
			string src = "[saveTable]";

			try
			{
				log(src + TorveNix.KjString.str_Enter);

				//----

				lock (_hosts_Locker)
				{
					// Nothing is written when there is no table. This includes after Close.
					if (_hosts == null) { return; }
				}

				string filename = _ctrlDir + "\\" + hostList_reqEdit;

				// An existing file is left alone unless the table changed. Otherwise it is renamed
				// to .bak before writing. A missing file is always written.
				if (TorveNix.KjFile.Exists(filename, true))
				{
					if (!_hosts_saveAtClose) return;

					TorveNix.KjFile.Rename(filename, filename + ".bak", true);
					TorveNix.KjFile.Delete(filename);
				}


				//--------------

				FileStream fs = null;
				System.Runtime.Serialization.Formatters.Binary.BinaryFormatter bf = null;

				lock (_hosts_Locker)
				{
					log(src + " Save " + _hosts.Count + " items to " + filename);
					try
					{
						bf = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
						fs = new FileStream(filename, FileMode.Create);
						bf.Serialize(fs, _hosts);
					}
					catch (Exception ex)
					{
						try { fs.Close(); }
						catch { }

						eLog(src + ex.ToString());
						return;
					}
				}

				try { fs.Close(); }
				catch { }

				// The changed flag is cleared only after Serialize succeeded, so a failed save is
				// retried at the next call.
				_hosts_saveAtClose = false;

				//-------------------
				log(src + TorveNix.KjString.str_End);
			}
			catch { }
		}

		//----

		public System.Collections.Hashtable loadTable()
		{
			string src = "[loadTable]";

			try
			{
				log(src + TorveNix.KjString.str_Enter);

				//-----------------------
				string filename = _ctrlDir + "\\" + hostList_reqEdit;

				// A missing file yields null rather than an empty table.
				if (!TorveNix.KjFile.Exists(filename, true)) return null;

				log(src + " Load " + filename + " ...");

				//---

				System.Runtime.Serialization.Formatters.Binary.BinaryFormatter bf = null;
				System.IO.FileStream fs = null;
				System.Collections.Hashtable hash = null;

				try
				{
					bf = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
					bf.Binder = new HostsBinder();
					fs = new FileStream(filename, System.IO.FileMode.Open);
					hash = (System.Collections.Hashtable)bf.Deserialize(fs);
				}
				catch (Exception ex)
				{
					try { fs.Close(); }
					catch { }

					eLog(src + ex.ToString());
					return null;
				}

				try { fs.Close(); }
				catch { }

				//-------------------

				log(src + TorveNix.KjString.str_End);
				return hash;
			}
			catch (Exception ex)
			{
				eLog(src + ex.ToString());
			}

			return null;
		}

		//----

		public string getValue(string hostname)
		{
			try
			{
				lock (_hosts_Locker)
				{
					// A null table throws here, and the catch turns it into null.
					if (_hosts.Count < 1) return null;
				}

				if (string.IsNullOrEmpty(hostname)) return null;

				// Lower-cased with the invariant culture to match the keys stored by Add.
				string host = hostname.ToLower(System.Globalization.CultureInfo.InvariantCulture);

				lock (_hosts_Locker)
				{
					if (_hosts.Contains(host))
					{
						return _hosts[host] as string;
					}
				}

				// Each pass splits the host at "." and keeps the latter part, then looks up "."
				// plus that remainder. The loop ends when no further split is possible, so
				// dot-prefixed keys are reached only through this loop.
				TorveNix.KjString kh = new TorveNix.KjString(host);

				while (true)
				{
					if (!kh.Divide(".", null)) break;

					kh.useLatter();

					lock (_hosts_Locker)
					{
						if (_hosts.Contains("." + kh.String))
						{
							return _hosts["." + kh.String] as string;
						}
					}
				}

				return null;
			}
			catch
			{
				// NG
			}

			return null;
		}

		public bool Add(string hostname, string macrofile)
		{
			try
			{
				lock (_hosts_Locker)
				{
					if (_hosts == null)
					{
						_hosts = new System.Collections.Hashtable();
					}

					string host = hostname.ToLower(System.Globalization.CultureInfo.InvariantCulture);

					// Hashtable.Add throws on an existing key, so the old entry is removed first.
					// Add therefore replaces the value. A null hostname throws, is logged, and
					// gives false.
					if (_hosts.Contains(host))
					{
						_hosts.Remove(host);
					}

					_hosts.Add(host, macrofile);
				}

				_hosts_saveAtClose = true;

				return true;
			}
			catch (Exception ex)
			{
				eLog("[Add]" + ex.ToString());
			}

			return false;
		}

		public void Remove(string hostname)
		{
			try
			{
				lock (_hosts_Locker)
				{
					if (_hosts == null) { return; }

					string host = hostname.ToLower(System.Globalization.CultureInfo.InvariantCulture);

					try
					{
						_hosts.Remove(host);
					}
					catch { }
				}

				// Marked as changed even when the host was not in the table.
				_hosts_saveAtClose = true;
			}
			catch { }
		}

		public string DumpAsText(string destDir)
		{
			try
			{
				TorveNix.KjLog log = new TorveNix.KjLog(destDir, "hostList_reqHeaderEdit", 0, "txt");
				log.writeText_openAfresh("UTF-8", true);

				lock (_hosts_Locker)
				{
					if (_hosts == null || _hosts.Count < 1)
					{
						log.Close();
						return log.FileName;
					}

					foreach (object oKey in _hosts.Keys)
					{
						try
						{
							string host = oKey as string;
							if (host == null) continue;

							string macrofile = _hosts[oKey] as string;

							// Each line is the host and the macro file joined by "♐".
							log.writeText_one(host + "♐" + macrofile);
						}
						catch { }
					}
				}

				log.Close();
				return log.FileName;
			}
			catch (Exception ex)
			{
				// Callers tell failure apart by the NG prefix, since success returns a file name.
				return TorveNix.KjString.NG_PREFIX + ex.ToString();
			}
		}
	}
}
