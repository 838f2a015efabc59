/*
 * Counts, per lower-cased screen name, how many times Add was called under a day key. One key's
 * Hashtable is kept in memory and stored as "<key> removeInfo.bin" in the followToday folder under
 * the form's TwitDir. Add and ReadCount switch keys under removeInfoLocker by saving the current
 * table and loading the requested one. NotSaved tracks changes, so Save writes only a modified
 * table and afterwards clears the in-memory table and key. Deserialisation goes through
 * HashtableBinder. dump and dump_removeInfofile write "name count" lines to a text file and open
 * it.
 */
using System;
using System.Windows.Forms;
using System.Collections;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;
using System.Globalization;
using TorveNix;
using KjFormClassNs;

namespace twitteryGirls
{
    public class twRemoveToday
    {
        private twGirlsForm _f1;
        private Hashtable removeInfo;
        private string removeInfoKey;
        private readonly object removeInfoLocker = new object();
        private DbgLog _log = null;
        private void log(string mess)
        {
            if (_log == null) { return; }
            _log.wLog("[twRemoveToday]" + mess);
        }
        private void eLog(string str)
        {
            if (_log == null) { return; }
            _log.wLog("[!][twRemoveToday]" + str);
        }
        /// <summary>
        /// Used as a modified flag: Add sets it, Load clears it, and Save tests and clears it in
        /// one call, setting it again when the write fails.
        /// </summary>
        private MonitoredInt NotSaved = new MonitoredInt(false);

        // 読み込みを Hashtable のみに制限するバインダー
        private sealed class HashtableBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                // Any other type name found in the stream throws SerializationException, which
                // load_hashTable catches and turns into a null result.
                if (typeName == typeof(Hashtable).FullName) { return (typeof(Hashtable)); }
                throw new SerializationException(typeName);
            }
        }

        // コンストラクタ: 新しい情報の作成
        public twRemoveToday(twGirlsForm f1)
        {
            _f1 = f1;
            _log = f1.Log;
            // A missing folder only triggers a message here; construction still completes.
            if (KjDir.Exists(RemoveTodayDir, true) == false)
            {
                MessageBox.Show("? " + this.RemoveTodayDir, "Cannot Creare", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
        }

        public string RemoveTodayDir
        {
            get
            {
                return (_f1.TwitDir + @"\followToday");
            }
        }

        #region HASH_IO

        private Hashtable load_hashTable(string fname)
        {
            const string ID = "[load_hashTable]";
            FileStream fs = null;
            try
            {
                log(ID + KjString.str_Enter + ", fname=" + fname);
                // A null result, also returned for a missing or unreadable file, makes Load start
                // from an empty table.
                if (string.IsNullOrEmpty(fname)) { return (null); }
                BinaryFormatter bf = new BinaryFormatter();
                bf.Binder = new HashtableBinder();
                fs = new FileStream(fname, FileMode.Open);
                Hashtable ht = (Hashtable)bf.Deserialize(fs);
                try { fs.Close(); }
                catch { }
                log(ID + KjString.str_End);
                return (ht);
            }
            catch (Exception ex)
            {
                // fs is still null when opening failed, and that Close failure is swallowed by the
                // inner catch.
                try { fs.Close(); }
                catch { }
                eLog(ID + ex.ToString());
                return (null);
            }
        }
        private bool save_hashTable(string fname, bool bkup, Hashtable info, bool dummyIfEmpty)
        {
            const string ID = "[save_hashTable]";
            try
            {
                // The existing file is moved to ".bak" or deleted before the write starts, so it
                // is gone from its name even if the write then fails.
                if (KjFile.Exists(fname, true))
                {
                    if (bkup) { KjFile.Rename(fname, fname + ".bak", true); }
                    else { KjFile.Delete(fname); }
                }
                // For an empty table: with dummyIfEmpty false nothing is written and true is
                // returned; with true an empty Hashtable is written, so the key still gets a file.
                if (info == null || info.Count < 1)
                {
                    if (dummyIfEmpty == false) { return (true); }
                    if (info == null) { info = new Hashtable(); }
                }
                log(ID + " fname=" + fname);
                String[] dirFname = KjFile.get_fInfStrings(fname);
                // Element 0 of get_fInfStrings is used as the containing folder, and a missing
                // folder fails the save.
                if (KjDir.Exists(dirFname[0], true) == false) { return (false); }
                FileStream fs = null;
                BinaryFormatter bf = null;
                bool rc = false;
                try
                {
                    bf = new BinaryFormatter();
                    fs = new FileStream(fname, FileMode.Create);
                    bf.Serialize(fs, info);
                    rc = true;
                }
                catch (Exception ex)
                {
                    eLog(ID + ex.ToString());
                    rc = false;
                }
                // A failed Close also makes the save report false.
                try { fs.Close(); }
                catch { rc = false; }
                return (rc);
            }
            catch (Exception ex)
            {
                eLog(ID + ex.ToString());
                return (false);
            }
        }
        #endregion HASH_IO

        #region STATIC
        public bool Save(bool already_locked)
        {
            try
            {
                // With no current key there is nothing to name a file after, so the table is
                // discarded and false is returned.
                if (string.IsNullOrEmpty(removeInfoKey))
                {
                    lock (removeInfoLocker)
                    {
                        removeInfo = null;
                    }
                    return (false);
                }
                // An unmodified table is dropped without writing, and true is returned.
                if (NotSaved.setFalseIfTrue() == false)// Not Modified.
                {
                    lock (removeInfoLocker)
                    {
                        removeInfo = null;
                        removeInfoKey = null;
                    }
                    return (true);
                }
                // For example, key "k" gives "<RemoveTodayDir>\k removeInfo.bin".
                string iFileName = RemoveTodayDir + @"\" + this.removeInfoKey + " removeInfo.bin";
                bool rc;
                // already_locked is true when the caller, such as Add or ReadCount, already holds
                // removeInfoLocker.
                if (already_locked)
                {
                    rc = save_hashTable(iFileName, true, removeInfo, true);
                    // On a failed write the table and key stay in memory.
                    if (rc == false) { NotSaved.setTrue(); return (false); }
                    removeInfo = null;
                    removeInfoKey = null;
                }
                else
                {
                    lock (removeInfoLocker)
                    {
                        rc = save_hashTable(iFileName, true, removeInfo, true);
                        if (rc == false) { NotSaved.setTrue(); return (false); }
                        removeInfo = null;
                        removeInfoKey = null;
                    }
                }
                return (true);
            }
            catch { return (false); }
        }
        public bool Load(string key, bool already_locked)
        {
            try
            {
                // The current key's table is saved before it is replaced.
                this.Save(already_locked);
                if (String.IsNullOrEmpty(key))
                {
                    // An empty key is derived from the first string of
                    // KjTime.convTicksToString(-1), with '/' replaced by spaces; Add, ReadCount
                    // and dump rely on this same rule.
                    string[] PKey = KjTime.convTicksToString(-1);
                    key = PKey[0].Replace('/', ' ');
                }
                string iFileName = RemoveTodayDir + @"\" + key + " removeInfo.bin";
                Hashtable ht = load_hashTable(iFileName);
                // A missing or unreadable file yields an empty table, so Load still succeeds.
                if (ht == null) { ht = new Hashtable(); }

                if (already_locked)
                {
                    this.removeInfo = ht;
                    this.removeInfoKey = key;
                }
                else
                {
                    lock (removeInfoLocker)
                    {
                        this.removeInfo = ht;
                        this.removeInfoKey = key;
                    }
                }
                // A freshly loaded table counts as unmodified.
                this.NotSaved.setFalse();
                return (true);
            }
            catch { return (false); }
        }
        public int Add(string scrname, ref string key)
        {
            int count = 0;
            try
            {
                if (String.IsNullOrEmpty(scrname))
                {
                    return (0);
                }
                // Names are lower-cased with the invariant culture, so "@Abcd" and "@abcd" share
                // one count.
                scrname = scrname.ToLower(CultureInfo.InvariantCulture);
                if (String.IsNullOrEmpty(key))
                {
                    string[] PKey = KjTime.convTicksToString(-1);
                    key = PKey[0].Replace('/', ' ');
                }
                lock (removeInfoLocker)
                {
                    // When a different key is requested, the old table is saved while the lock is
                    // held; on success this clears both fields, so the check below loads the new
                    // key.
                    if (removeInfoKey != null)
                    {
                        if (removeInfoKey.Equals(key, StringComparison.Ordinal) == false)
                        {
                            if (this.Save(true) == false) { return (0); }
                        }
                    }
                    if (removeInfo == null || removeInfoKey == null)
                    {
                        this.Load(key, true);
                    }
                    if (removeInfo.Contains(scrname))
                    {
                        // A stored 2 becomes 3 and 3 is returned; a name seen for the first time
                        // is stored as 1.
                        count = (int)removeInfo[scrname];
                        removeInfo.Remove(scrname);
                        count += 1;
                        removeInfo[scrname] = count;
                    }
                    else
                    {
                        count = 1;
                        removeInfo[scrname] = count;
                    }
                    // The table is marked modified only after a successful update.
                    this.NotSaved.setTrue();
                }
                return (count);
            }
            catch { return (0); }
        }
        /// <summary>
        /// Like Add, this may save one key's file and load another, but it never marks the table
        /// modified; an unknown name returns 0.
        /// </summary>
        public int ReadCount(string scrname, ref string key)
        {
            int count = 0;
            try
            {
                if (String.IsNullOrEmpty(scrname))
                {
                    return (0);
                }
                scrname = scrname.ToLower(CultureInfo.InvariantCulture);
                if (String.IsNullOrEmpty(key))
                {
                    string[] PKey = KjTime.convTicksToString(-1);
                    key = PKey[0].Replace('/', ' ');
                }
                lock (removeInfoLocker)
                {
                    if (removeInfoKey != null)
                    {
                        if (removeInfoKey.Equals(key, StringComparison.Ordinal) == false)
                        {
                            if (this.Save(true) == false) { return (0); }
                        }
                    }
                    if (removeInfo == null || removeInfoKey == null)
                    {
                        this.Load(key, true);
                    }
                    if (removeInfo.Contains(scrname))
                    {
                        count = (int)removeInfo[scrname];
                    }
                }
                return (count);
            }
            catch { return (0); }
        }
        public string dump(string dir)
        {
            try
            {
                // Save followed by Load(null) switches to the default key, so the dump covers that
                // key's table rather than whichever key was current.
                Save(false);
                Load(null, false);
                // The key is empty here only if the Load call failed.
                if (string.IsNullOrEmpty(removeInfoKey))
                {
                    return (KjString.NG_PREFIX + "Empty:");
                }
                if (string.IsNullOrEmpty(dir))
                {
                    dir = KjDir.DesktopDirectory;
                }
                else if (KjDir.Exists(dir, true) == false)
                {
                    dir = KjDir.DesktopDirectory;
                }
                string oFile;
                oFile = dir + @"\" + this.removeInfoKey + " removeInfo.txt";
                // Any earlier text output with the same name is moved to ".bak" first.
                KjFile.Rename(oFile, oFile + ".bak", true);
                KjLog log = new KjLog(oFile, true);
                if (log.writeText_openAfresh(null, true) == false)
                {
                    return (KjString.NG_PREFIX + "FileOpenError:");
                }
                string scrname;
                int count;
                lock (removeInfoLocker)
                {
                    // The table is walked under the lock so Add cannot change it mid-dump; each
                    // line reads like "abcd 3".
                    foreach (object key in removeInfo.Keys)
                    {
                        scrname = key as string;
                        count = (int)removeInfo[key];
                        log.writeText_one(scrname + " " + count);
                    }
                }
                log.Close();
                // The finished text file is opened through the environment's execWebApp.
                _f1.Env.execWebApp(log.FileName);
                return (KjString.OK_PREFIX);
            }
            catch (Exception ex)
            {
                return (KjString.NGEX_PREFIX + ex.ToString());
            }
        }
        public string dump_removeInfofile(string out_dir)
        {
            try
            {
                // Shows a non-modal file picker 10 pixels up and left of the main form, browsing
                // RemoveTodayDir for .bin files. out_dir travels to the end-event handler through
                // UserStr0, and that handler does the dump, so the OK result only means the picker
                // was shown.
                KjInputForm f3 = new KjInputForm(_f1.Left - 10, _f1.Top - 10, "Removeファイルの選択", "Select removeInfo file", _f1.Env);
                StringUtil sList = new StringUtil((StringUtil)null, 0);
                f3.set_selectList(1, ref sList, "RemoveInfo file", false);
                f3.set_browseMode(1, 'f', this.RemoveTodayDir);
                f3.set_fileFilter(1, "RemoveInfo", "bin");
                KjInputForm.InputEndEventHandler ev = new KjInputForm.InputEndEventHandler(dump_removeInfofileEv);
                f3.addEv_OnInputEnd(ev);
                f3.Obligatory = 1;
                f3.UserStr0 = out_dir;
                f3.Show(_f1);
                return (KjString.OK_PREFIX);
            }
            catch (Exception ex)
            {
                return (KjString.NGEX_PREFIX + ex.ToString());
            }
        }
        private void dump_removeInfofileEv(object s, InputEndEventArgs ev)
        {
            const string ID = "[dump_selectedInfofileEv]";
            try
            {
                // Cancelling the picker, or choosing a file that does not exist, does nothing.
                if (ev.result == false) { return; }
                if (KjFile.Exists(ev.Select1, true) == false) { return; }
                string outFname = ev.UserStr0;
                // The check is ordinal and case-sensitive, so a ".BIN" name is rejected.
                if (ev.Select1.EndsWith(".bin", StringComparison.Ordinal) == false)
                {
                    MessageBox.Show(_f1, "「" + ev.Select1 + "」の拡張子が .bin ではありません");
                    return;
                }
                // The chosen file is read through the same restricted binder into a separate
                // table; the in-memory table and key are untouched.
                Hashtable ht = load_hashTable(ev.Select1);
                if (ht == null) { return; }
                if (String.IsNullOrEmpty(outFname))
                {
                    outFname = KjDir.DesktopDirectory;
                }
                else if (KjDir.Exists(outFname, true) == false)
                {
                    outFname = KjDir.DesktopDirectory;
                }
                String[] dirFname = KjFile.get_fInfStrings(ev.Select1);
                // The output is named after element 1 of get_fInfStrings plus ".txt", in the
                // output folder or on the desktop.
                String oFile = outFname + @"\" + dirFname[1] + ".txt";
                KjFile.Rename(oFile, oFile + ".bak", true);
                KjLog log = new KjLog(oFile, true);
                if (log.writeText_openAfresh(null, true) == false)
                {
                    return;
                }
                string scrname;
                int count;
                foreach (object key in ht.Keys)
                {
                    scrname = key as string;
                    count = (int)ht[key];
                    log.writeText_one(scrname + " " + count);
                }
                log.Close();
                _f1.Env.execWebApp(log.FileName);
            }
            catch (Exception ex)
            {
                // Errors are shown in a message box tagged with ID instead of being returned.
                MessageBox.Show(ID + ex.ToString());
            }
        }
        #endregion STATIC
    }
}
