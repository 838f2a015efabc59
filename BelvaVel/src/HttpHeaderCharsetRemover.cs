/*
 * Keeps a set of host names, each stored lowercased with the value of KjTime.Now taken when it was
 * added, and persists the set to a binary file in the control directory. The constructor loads the
 * table from that file, Add and Remove edit it and mark it changed, and saveTable writes it back;
 * Close saves and then drops the table. Loading goes through a binder that admits only a few
 * framework types. DumpAsText writes the entries out as text lines. All access to the table goes
 * through one lock object.
 */
using TorveNix;
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
namespace BelvaVel
{
    public class HttpHeaderCharsetRemover
    {
        #region Common
        private const string hostList_removeCharset = "Hosts_removeCharset.bin";
        ElvaTo _main;
        string _ctrlDir;
        /// <summary>
        /// Lowercased host name to timestamp; null when no file could be loaded and nothing has
        /// been added yet, and again after Close.
        /// </summary>
        Hashtable _hosts;
        /// <summary>
        /// Set by Add and Remove and cleared after a successful write; saveTable skips rewriting an
        /// existing file while it is false.
        /// </summary>
        bool _hosts_saveAtClose;
        void log(string mess) { if (_main.Log == null) return; _main.Log.wLog("[HttpHeaderEdit]" + mess); }
        void eLog(string str) { if (_main.Log == null) return; _main.Log.wLog("[!][HttpHeaderEdit]" + str); }
        #endregion
        #region publ
        public HttpHeaderCharsetRemover(ElvaTo elvato, string ctrlDir)
        {
            _main = elvato;
            _ctrlDir = ctrlDir;
            {
                // loadTable returns null when the file is missing or cannot be read, so _hosts may
                // start null; Add creates a table on first use.
                Hashtable hashTable = loadTable();
                lock (_hosts_Locker) { _hosts = hashTable; _hosts_saveAtClose = false; }
            }
        }
        /// <summary>
        /// After this, Contains returns false and saveTable returns early, while Add would start a
        /// new empty table; any exception is swallowed.
        /// </summary>
        public void Close() { try { saveTable(); lock (_hosts_Locker) _hosts = null; } catch { } }
        #endregion
        #region HostLog
        public void saveTable()
        {
            string hdr = "[saveTable]";
            try
            {
                log(hdr + KjString.str_Enter);
                lock (_hosts_Locker) { if (_hosts == null) return; }
                string p = _ctrlDir + "\\" + hostList_removeCharset;
                // When no file exists yet, the table is written even if nothing changed; when one
                // exists, it is replaced only if changed, with the old file kept as ".bak".
                if (KjFile.Exists(p, true))
                {
                    if (!_hosts_saveAtClose) return; //書き変えが無いならそのまま返す
                    KjFile.Rename(p, p + ".bak", true);
                    KjFile.Delete(p);
                }
                FileStream fs = null;
                BinaryFormatter bf = null;
                lock (_hosts_Locker)
                {
                    log(hdr + " Save " + _hosts.Count + " items to " + p);
                    try
                    {
                        bf = new BinaryFormatter();
                        // FileMode.Create truncates any file already at this path.
                        fs = new FileStream(p, FileMode.Create);
                        bf.Serialize(fs, _hosts);
                        fs.Close();
                        _hosts_saveAtClose = false;
                    }
                    catch (Exception ex)
                    {
                        try { fs.Close(); } catch { }
                        eLog(hdr + ex.ToString());
                        // The changed flag stays set here, so a later call tries the write again.
                        return;
                    }
                }
                try { fs.Close(); } catch { }
                log(hdr + KjString.str_End);
            }
            catch (Exception e) { eLog("[saveTable]" + e.ToString()); }
        }

        public Hashtable loadTable()
        {
            string hdr = "[loadTable]";
            try
            {
                log(hdr + KjString.str_Enter);
                string filePath = _ctrlDir + "\\" + hostList_removeCharset;
                if (!KjFile.Exists(filePath, true)) return null;
                log(hdr + " Load " + filePath + " ...");

                // Open the file containing the data that you want to deserialize.
                BinaryFormatter bf = null;
                FileStream fs = null;
                Hashtable ht = null;
                try
                {
                    bf = new BinaryFormatter();
                    bf.Binder = new HostTableBinder();
                    fs = new FileStream(filePath, FileMode.Open);
                    ht = (Hashtable)bf.Deserialize(fs);
                }
                catch (Exception e_) //data is corrupt
                {
                    try { fs.Close(); } catch { }
                    eLog(hdr + e_);
                    // The constructor then keeps a null table, so a corrupt file behaves like a
                    // missing one.
                    return null;
                }
                try { fs.Close(); } catch { }
                log(hdr + KjString.str_End);
                return ht;
            }
            catch (Exception e) { eLog(hdr + e); }
            return null; //data is corrupt
        }

        /// <summary>
        /// Limits what the file may contain: only types from an assembly whose name starts with
        /// "mscorlib" and that resolve to Hashtable, string, long or DateTime; anything else
        /// throws, which loadTable catches and turns into a null result.
        /// </summary>
        sealed class HostTableBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                if (assemblyName != null && assemblyName.StartsWith("mscorlib", StringComparison.Ordinal))
                {
                    // With throwOnError false an unknown name gives null, which matches none of
                    // the four types and so reaches the throw.
                    Type t = Type.GetType(typeName, false);
                    if (t == typeof(Hashtable) || t == typeof(string) || t == typeof(long) || t == typeof(DateTime))
                        return t;
                }
                throw new SerializationException("Unexpected type in host table: " + typeName);
            }
        }
        #endregion
        #region Hosts
        public bool Contains(string hostname)
        {
            try
            { lock (_hosts_Locker) 
                if (_hosts == null) return false;
                else return _hosts.Contains(hostname.ToLower(CultureInfo.InvariantCulture));
            }
            catch { }
            return false;
        }
        public bool Add(string hostname)
        {
            string hn = "";
            try
            {
                lock (_hosts_Locker)
                {
                    if (_hosts == null) _hosts = new Hashtable();
                    hn = hostname.ToLower(CultureInfo.InvariantCulture);
                    // Hashtable.Add throws on a duplicate key, so an existing entry is removed
                    // first; re-adding a host just refreshes its timestamp.
                    if (_hosts.Contains(hn)) _hosts.Remove(hn);
                    _hosts.Add(hn, KjTime.Now);
                }
                _hosts_saveAtClose = true;
                return true;
            }
            catch (Exception e) { eLog("[Add]" + e.ToString()); }
            return false;
        }
        public void Remove(string hostname)
        {
            try
            {
                string key;
                lock (_hosts_Locker) { if (_hosts == null) return; key = hostname.ToLower(CultureInfo.InvariantCulture); try { _hosts.Remove(key); } catch { } }
                // The flag is set even when the host was not in the table.
                _hosts_saveAtClose = true;
            }
                    catch { }
        }
        private object _hosts_Locker = new object();
        #region Dump
        /// <summary>
        /// Writes one line per entry as "time,::;host" and returns the file name, or "NG:" followed
        /// by the exception text on failure.
        /// </summary>
        public string DumpAsText(string destDir)
        {
            try
            {
                KjLog kLog = new KjLog(destDir, "hostList_charsetRemove", 0, "txt");
                kLog.writeText_openAfresh("UTF-8", true);

                lock (_hosts_Locker)
                {
                    if (_hosts == null || _hosts.Count < 1)
                    {
                        // An empty or missing table still produces a file, one with no entries.
                        kLog.Close(); return kLog.FileName;
                    }
                    string hn;
                    object hObj;
                    foreach (object hostObj in _hosts.Keys)
                    {
                        hn = hostObj as string; if (hn == null) continue;
                        hObj = _hosts[hostObj];
                        long t = 0;
                        // When the value is not a boxed long the cast throws and 0 is written
                        // instead.
                        try { t = (long)hObj; }
                        catch { }
                        kLog.writeText_one(t + ",::;" + hn);
                    }
                }
                kLog.Close();
                return kLog.FileName;
            }
            catch (Exception e) { return "NG:" + e; }
        }
        #endregion
        #endregion
    }
}
