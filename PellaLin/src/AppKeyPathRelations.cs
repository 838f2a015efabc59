/*
 * Keeps three tables that connect browser and application keys to executables: key to full path
 * (with "$"-prefixed keys holding launch arguments and a "**WebKey" entry holding a packed list of
 * browser keys), user-agent id to packed app keys, and user-agent id to header match patterns. The
 * constructor loads all three from files; if the path table comes up empty, it is rebuilt by
 * scanning Program Files, AppData folders and the registry, then saved at once. A typical lookup
 * runs get_userAgentId on a request header, maps the resulting id through get_AppKeys_byUaid, then
 * resolves each key with getAppPath and getAppArg. Setters only raise a per-table changed flag.
 * The matching save method rewrites that table's file when the flag is set, first renaming the old
 * file to ".bak".
 */
using System;
using System.Collections;
using System.Text;
//
using TorveNix;

namespace PellaLin
{
    /// <summary>
    /// Each table has its own guard: the path table locks its Hashtable's SyncRoot, while the two
    /// user-agent tables lock their own locker objects. Apart from new_appInfo, which saves
    /// immediately, nothing reaches disk until save_appInfo, save_uaidAppkeyRel or save_uaidPattern
    /// is called.
    /// </summary>
    public class AppKeyPathRelations
    {
        /// <summary>
        /// A default name for the key-to-path relation file; the file actually read and written is
        /// whatever name the constructor receives.
        /// </summary>
        public static readonly String KEY_PATH_RelationFile = "appKey-appPath_Relations.txt";
        /// <summary>
        /// Shared by every instance because it is static. When set, the next _initialCreate_appInfo
        /// adopts this table as the path table instead of scanning the disk, then resets it to null
        /// so it is consumed only once.
        /// </summary>
        public static Hashtable Candidate_appInfo = null;
        /// <summary>
        /// Unknown is pinned to 0, the same value get_userAgentId returns when no pattern matches
        /// or an error occurs. By C# numbering the remaining members follow as 1 through 7 in
        /// declaration order.
        /// </summary>
        public enum UserAgentId
        {
            Unknown = 0
           ,IE      // IE
           ,firefox // Stable, ESR(Extended Support Release)
           ,Chrome  // Chrome, Chromium(ChromiumBase)
           ,Opera   // Opera, OperaBeta, OperaDeveloper
           ,luna    // ルナ? Lunascape, Lunascape_Web_Component
           ,sleipnir
           ,safari  // ? 未実対応 [Safari]
        }
        /// <summary>
        /// File name given to the constructor; save_appInfo renames it to ".bak" and writes the
        /// path table back under this name.
        /// </summary>
        private String _relationFile = null;
        /*
         * $key.$num  <path>
         * $key.$num $<arg>
         * **WebKey  key1‡key2‡key3
         */
        private Hashtable _appInfo = new Hashtable();
        /// <summary>
        /// Raised by every mutation of the path table. save_appInfo writes nothing while it is
        /// false and clears it after a successful write.
        /// </summary>
        private bool _appInfo_changed = false;
        /// <summary>
        /// May be null; log and eLog then return without writing.
        /// </summary>
        private DbgLog _log = null;
        /// <summary>
        /// Writes through _log with a "[BrowserAppInfo]" prefix; eLog below adds a "[!]" marker so
        /// error lines can be told apart.
        /// </summary>
        private void log(String str)
        {
            if(_log == null)
            {
                return;
            }
            _log.wLog("[BrowserAppInfo]" + str);
        }
        private void eLog(String str)
        {
            if (_log == null)
            {
                return;
            }
            _log.wLog("[!][BrowserAppInfo]" + str);
        }
        /// <summary>
        /// The order matters. The relation file is merged first, then the changed flag is cleared,
        /// because append_appInfo raises it even though the data just came from disk. After that,
        /// the two user-agent files are read with AllowEmpty and AsTrimmed flags, and the results
        /// replace the empty StringUtil defaults set at the field declarations.
        /// </summary>
        public
        AppKeyPathRelations(DbgLog log, String relation_fname
                           ,String uaid_appkeyfile, String uaid_patternfile)
        {
            _log = log;
            //
            _relationFile = relation_fname;
            // Only entries that pass the checks in append_appInfo land in _appInfo; the rest of
            // the file's lines are dropped at this point.
            append_appInfo(relation_fname);
            _appInfo_changed = false;
            //
            if(_appInfo.Count < 1)
            {
                // Reached when nothing was loaded, for example when the file could not be read or
                // no line passed the checks in append_appInfo. The rebuilt table is written to
                // disk straight away.
                new_appInfo();
            }
            //
            _uaidAppkeyRel_fname = uaid_appkeyfile;
            KjLog kjlog = new KjLog(uaid_appkeyfile, false);
            // Line layout of this file is left to KjLog; the result is a StringUtil indexed by
            // integer user-agent id, whose values are packed app-key lists.
            _uaidAppkeyRel = kjlog.readFile_flags(KjLog.rMode.AllowEmpty | KjLog.rMode.AsTrimmed, 0);
            _uaidPattern_fname = uaid_patternfile;
            kjlog = new KjLog(uaid_patternfile, false);
            _uaidPattern = kjlog.readFile_flags(KjLog.rMode.AllowEmpty | KjLog.rMode.AsTrimmed, 0);
        } // CONSTRUCTOR
        //
        public void new_appInfo()
        {
            try
            {
                lock (_appInfo.SyncRoot)
                {
                    _initialCreate_appInfo();
                    save_appInfo();
                }
            }
            catch {
            }
        }
        //
        private void _initialCreate_appInfo()
        {
            String funcname = "[_initialCreate_appInfo]";
            try
            {
                log(funcname + KjString.str_Enter);
                _appInfo.Clear();
                _appInfo_changed = true;
                if(Candidate_appInfo != null)
                {
                    // The static candidate is taken as the table itself and then cleared, so a
                    // second instance built later will scan instead.
                    _appInfo = Candidate_appInfo;
                    Candidate_appInfo = null;
                }
                else
                {
                    _appInfo = collect_appInfo(_log);
                }
                if(_appInfo == null)
                {
                    _appInfo = new Hashtable();
                }
                log(funcname + KjString.str_End);
            }
            catch(Exception e)
            {
                eLog(funcname + e.ToString());
            }
        }
        //
        public static Hashtable collect_appInfo(DbgLog log)
        {
            String funcname = "[collect_appInfo]";
            try
            {
                if (log != null)
                {
                    log.wLog(funcname + KjString.str_Enter + KjString.CrLf);
                }
                Hashtable rv = new Hashtable();
                //
                // Internet Explorer
                String[] tab_dir = new String[2];
                String[] arg_s = new String[2];
                // Folds an "(x86)" Program Files folder back to the plain one so both variants can
                // be searched. For example, "C:\Program Files (x86)" becomes "C:\Program Files"
                // here, and index 1 below becomes "C:\Program Files (x86)" again.
                String aDir = KjDir.ProgramFilesDir;
                if (aDir.IndexOf("\\Program Files (x86)") > 0)
                {
                    aDir = aDir.Replace("\\Program Files (x86)", "\\Program Files");
                }
                tab_dir[0] = aDir;
                // These suffixes feed straight into the keys: "" for the plain folder and " x86"
                // for the (x86) one. getAppPath's with_x86 retry looks up key plus " x86", which
                // matches this naming.
                arg_s[0] = "";
                tab_dir[1] = aDir + " (x86)";
                arg_s[1] = " x86";
                //
                TorveNix.StringUtil appKeys = new TorveNix.StringUtil(null, TorveNix.StringUtil.StringUtilCategory.LIFO);
                //
                // Browser-IE
                String subkey = null;
                // IE is searched only under the "Internet Explorer" subfolder of each Program
                // Files folder; most other browsers below search the whole Program Files tree.
                String key_web = "IE";
                String app_bin = "iexplore.exe";
                int count = 0;
                for (int j = 0; j < 2; j++)
                {
                    if (tab_dir[j] == null)
                    {
                        continue;
                    }
                    String target_path = tab_dir[j] + "\\Internet Explorer";
                    StringUtil files = KjDir.get_fileList_recur(target_path, app_bin);
                    //
                    for (int i = 0; i < 16; i++)
                    {
                        String file_path = files.getTop(true);
                        if (file_path == null)
                        {
                            break;
                        }
                        if (i == 0)
                        {
                            subkey = key_web + arg_s[j];
                        }
                        else
                        {
                            subkey = key_web + arg_s[j] + "." + i;
                        }
                        // Hashtable.Add throws on a duplicate key, and that would end the whole
                        // scan through the outer catch; the keys built here differ by folder
                        // suffix and index, so they do not collide.
                        rv.Add(subkey, file_path);
                        appKeys.add(subkey);
                        count++;
                    }
                }
                // Used as a one-pass if: every path out of the loop body is a break. The registry
                // is consulted only when both folder scans found nothing for this browser.
                while (count < 1)
                {
                    // winReg
                    String dll = AppKeyPathRelations.get_winRegistryAppPath(app_bin);
                    if (dll == null)
                    {
                        break;
                    }
                    // The registry result carries no " x86" or ".N" suffix, because it cannot
                    // collide with scan keys: count is zero whenever this branch runs.
                    rv.Add(key_web, dll);
                    appKeys.add(key_web);
                    break;
                }
                // Browser-Firefox
                key_web = "firefox";
                app_bin = "firefox.exe";
                //
                // Firefox doesn't produce its path in winReg: App Paths
                //
                count = 0;
                for (int j = 0; j < 2; j++)
                {
                    if (tab_dir[j] == null)
                    {
                        continue;
                    }
                    StringUtil files = KjDir.get_fileList_recur(tab_dir[j], app_bin);
                    for (int i = 0; i < 16; i++)
                    {
                        String file_path = files.getTop(true);
                        if (file_path == null)
                        {
                            break;
                        }
                        if (i == 0)
                        {
                            subkey = key_web + arg_s[j];
                        }
                        else
                        {
                            subkey = key_web + arg_s[j] + "." + i;
                        }
                        rv.Add(subkey, file_path);
                        appKeys.add(subkey);
                        count++;
                    }
                }
                while (count < 1)
                {
                    // winReg
                    String dll = AppKeyPathRelations.get_winRegistryAppPath(app_bin);
                    if (dll == null)
                    {
                        break;
                    }
                    rv.Add(key_web, dll);
                    appKeys.add(key_web);
                    break;
                }
                // Browser-Google Chrome
                key_web = "chrome";
                // %LOCALAPPDATA%\\Google  including "\\Chrome", "\\Chrome SxS", etc...
                String target_path1 = KjDir.LocalAppDataDir + "\\Google";
                StringUtil files1 = KjDir.get_fileList_recur(target_path1, "chrome.exe");
                for (int i = 0; i < 16; i++)
                {
                    String file_path = files1.getTop(true);
                    if (file_path == null)
                    {
                        break;
                    }
                    if (i == 0)
                    {
                        // Local AppData hits take the plain keys "chrome", "chrome.1" and so on,
                        // up to 16.
                        subkey = key_web;
                    }
                    else
                    {
                        subkey = key_web + "." + i;
                    }
                    rv.Add(subkey, file_path);
                    appKeys.add(subkey);
                }
                // %APPDATA%\\Google
                String target_path0 = KjDir.AppDataDir + "\\Google";
                StringUtil files0 = KjDir.get_fileList_recur(target_path0, "chrome.exe");
                for (int i = 0; i < 16; i++)
                {
                    String file_path = files0.getTop(true);
                    if (file_path == null)
                    {
                        break;
                    }
                    if (i == 0)
                    {
                        // Roaming AppData hits are told apart by the "*Roam" suffix, giving keys
                        // such as "chrome*Roam" and "chrome*Roam.1", so they cannot collide with
                        // the local ones.
                        subkey = key_web + "*Roam";
                    }
                    else
                    {
                        subkey = key_web + "*Roam" + "." + i;
                    }
                    rv.Add(subkey, file_path);
                    appKeys.add(subkey);
                }
                // Browser-Opera
                key_web = "opera";
                app_bin = "opera.exe";
                //
                // may not produce its path in winReg: App Paths
                //
                count = 0;
                for (int j = 0; j < 2; j++)
                {
                    if (tab_dir[j] == null)
                    {
                        continue;
                    }
                    StringUtil files = KjDir.get_fileList_recur(tab_dir[j], app_bin);
                    for (int i = 0; i < 16; i++)
                    {
                        String file_path = files.getTop(true);
                        if (file_path == null)
                        {
                            break;
                        }
                        if (i == 0)
                        {
                            subkey = key_web + arg_s[j];
                        }
                        else
                        {
                            subkey = key_web + arg_s[j] + "." + i;
                        }
                        rv.Add(subkey, file_path);
                        appKeys.add(subkey);
                        count++;
                    }
                }
                while (count < 1)
                {
                    // winReg
                    String dll = AppKeyPathRelations.get_winRegistryAppPath(app_bin);
                    if (dll == null)
                    {
                        break;
                    }
                    rv.Add(key_web, dll);
                    appKeys.add(key_web);
                    break;
                }
                // Browser-Sleipnir
                key_web = "sleipnir";
                app_bin = "Sleipnir.exe";
                //
                count = 0;
                for (int j = 0; j < 2; j++)
                {
                    if (tab_dir[j] == null)
                    {
                        continue;
                    }
                    StringUtil files = KjDir.get_fileList_recur(tab_dir[j], "Sleipnir.exe");
                    for (int i = 0; i < 16; i++)
                    {
                        String file_path = files.getTop(true);
                        if (file_path == null)
                        {
                            break;
                        }
                        if (i == 0)
                        {
                            subkey = key_web + arg_s[j];
                        }
                        else
                        {
                            subkey = key_web + arg_s[j] + "." + i;
                        }
                        rv.Add(subkey, file_path);
                        appKeys.add(subkey);
                        count++;
                    }
                }
                while (count < 1)
                {
                    // winReg
                    String dll = AppKeyPathRelations.get_winRegistryAppPath(app_bin);
                    if (dll == null)
                    {
                        break;
                    }
                    rv.Add(key_web, dll);
                    appKeys.add(key_web);
                    break;
                }
                // Browser-Lunascape
                key_web = "luna";
                app_bin = "Luna.exe";
                //
                // Luna doesn't produce its path in winReg: App Paths
                //
                count = 0;
                for (int j = 0; j < 2; j++)
                {
                    if (tab_dir[j] == null)
                    {
                        continue;
                    }
                    String target_path = tab_dir[j] + "\\Lunascape";
                    StringUtil files = KjDir.get_fileList_recur(target_path, "Luna.exe");
                    for (int i = 0; i < 16; i++)
                    {
                        String file_path = files.getTop(true);
                        if (file_path == null)
                        {
                            break;
                        }
                        if (i == 0)
                        {
                            subkey = key_web + arg_s[j];
                        }
                        else
                        {
                            subkey = key_web + arg_s[j] + "." + i;
                        }
                        rv.Add(subkey, file_path);
                        appKeys.add(subkey);
                        count++;
                    }
                }
                while (count < 1)
                {
                    // winReg
                    String dll = AppKeyPathRelations.get_winRegistryAppPath(app_bin);
                    if (dll == null)
                    {
                        break;
                    }
                    rv.Add(key_web, dll);
                    appKeys.add(key_web);
                    break;
                }
                // Browser-JaneStyle
                if (log != null)
                {
                    log.wLog(funcname + " searching JaneStyle...");
                }
                key_web = "JaneStyle";
                app_bin = "Jane2ch.exe";
                //
                count = 0;
                for (int j = 0; j < 2; j++)
                {
                    if (tab_dir[j] == null)
                    {
                        continue;
                    }
                    StringUtil files = KjDir.get_fileList_recur(tab_dir[j], app_bin);
                    for (int i = 0; i < 16; i++)
                    {
                        String file_path = files.getTop(true);
                        if (file_path == null)
                        {
                            break;
                        }
                        if (i == 0)
                        {
                            subkey = key_web + arg_s[j];
                        }
                        else
                        {
                            subkey = key_web + arg_s[j] + "." + i;
                        }
                        rv.Add(subkey, file_path);
                        appKeys.add(subkey);
                        count++;
                    }
                }
                while (count < 1)
                {
                    // winReg
                    StringBuilder registryLog = new StringBuilder();
                    String dll = AppKeyPathRelations.get_winRegistryAppPath(app_bin,registryLog);
                    if (dll == null)
                    {
                        if (log != null)
                        {
                            log.wLog(funcname+ " " + app_bin + " NotFound, " + registryLog.ToString());
                        }
                        break;
                    }
                    rv.Add(key_web, dll);
                    appKeys.add(key_web);
                    break;
                }
                //
                aDir = KjString.yinyangPack(appKeys);
                rv.Add("**WebKey", aDir);
                //
                if (log != null)
                {
                    log.wLog(funcname + KjString.str_End + KjString.CrLf);
                }
                return rv;
            }
            catch(Exception e)
            {
                // The logging is wrapped again so a failing logger cannot turn the null result
                // into an exception for the caller.
                try
                {
                    if (log != null)
                    {
                        log.wLog(funcname + e.ToString() + KjString.CrLf);
                    }
                }
                catch
                {
                }
            }
            return null;
        }
        //
        public static String get_winRegistryAppPath(String name)
        {
            return get_winRegistryAppPath(name, null);
        }
        //
        public static String get_winRegistryAppPath(String name, StringBuilder log)
        {
            String funcname = "[get_winRegistryAppPath][" + name + "]";
            try
            {
                if (log != null)
                {
                    log.Append(funcname + KjString.str_Enter + KjString.CrLf);
                }
                //
                Microsoft.Win32.RegistryKey key = null;
                String param;
                //
                // under Windows (*6432 -x64) x86, x64(6432) are located at:
                // 32 : HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\
                // 64 : HKLM\SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\App Paths\
                // .NET automatically change distination as current machine.
                //
                try
                {
                    key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                        "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\App Paths\\" + name, false);
                }
                catch
                {

                }
                if (key != null)
                {
                    param = key.GetValue("") as String; // unnamed key means "default" in .reg
                    key.Close();
                    // An empty or missing default value does not end the search; control falls
                    // through to the MRU list.
                    if (KjString.notNOZLS(param))
                    {
                        return param;
                    }
                }
                // registy area for firefox and some more apps
                // ex. [HKCU\Software\Microsoft\Windows\CurrentVersion\Explorer\ComDlg32\OpenSaveMRU\exe]
                try
                {
                    key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                        "Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\ComDlg32\\OpenSaveMRU\\exe", false);
                }
                catch
                {
                }
                String[] paths = key.GetValueNames();
                if (paths == null || paths.Length < 1)
                {
                    key.Close();
                    return null;
                }
                //
                for (int i = 0; i < paths.Length; i++)
                {
                    if (log != null)
                    {
                        log.Append(funcname + " checking " + paths[i] + " ..." + KjString.CrLf);
                    }
                    try
                    {
                        param = key.GetValue(paths[i]) as String;
                        // Requiring the leading backslash keeps partial file names from matching.
                        // With name "firefox.exe", "C:\Apps\Mozilla Firefox\FIREFOX.EXE" matches,
                        // but "C:\Apps\myfirefox.exe" does not.
                        if (param != null && param.EndsWith("\\" + name, StringComparison.OrdinalIgnoreCase))
                        {
                            key.Close();
                            return param;
                        }
                    }
                    catch(Exception e)
                    {
                        if (log != null)
                        {
                            log.Append(funcname + e.ToString() + KjString.CrLf);
                        }
                    }
                }
                key.Close();
                if (log != null)
                {
                    log.Append(funcname + " End (NotFound)" + KjString.CrLf);
                }
            }
            catch (Exception e)
            {
                if (log != null)
                {
                    log.Append(funcname + e.ToString() + KjString.CrLf);
                }
            }
            return null;
        }
        //
        public void get_webAppKeys(ref TorveNix.StringUtil su)
        {
            try
            {
                get_AppKeys("**WebKey", ref su);
            }
            catch
            {
            }
        }
        /// <summary>
        /// Existing items in su are kept and the unpacked entries are added after them. When the
        /// key is missing, its value is not a string, or unpacking gives null, su is left as it
        /// was, though it may have been newly created.
        /// </summary>
        public void get_AppKeys(String appkey, ref StringUtil su)
        {
            try
            {
                if(su == null)
                {
                    su = new StringUtil(null, StringUtil.StringUtilCategory.LIFO);
                }
                //
                String yinyang = null;
                lock(_appInfo.SyncRoot)
                {
                    try
                    {
                        yinyang = _appInfo[appkey] as String;
                    }
                    catch
                    {
                    }
                }
                if(yinyang == null)
                {
                    return;
                }
                //
                String[] arg = KjString.yinyangUnpack(yinyang);
                if(arg == null)
                {
                    return;
                }
                for(int i=0; i<arg.Length; i++)
                {
                    su.add(arg[i]);
                }
            }
            catch
            {
            }
        }
        //
        public String get_appInfo(String hash_key)
        {
            try
            {
                String rv = null;
                lock(_appInfo.SyncRoot)
                {
                    try
                    {
                        rv = _appInfo[hash_key] as String;
                    }
                    catch
                    {
                    }
                }
                return rv;
            }
            catch
            {
            }
            return null;
        }
        //
        public void add_valueItem(String appkey, bool allowDup, String value_string)
        {
            try
            {
                String cur;
                lock(_appInfo.SyncRoot)
                {
                    if (!_appInfo.Contains(appkey))
                    {
                        _appInfo[appkey] = value_string;
                        _appInfo_changed = true;
                        return;
                    }
                    cur = _appInfo[appkey] as String;
                    cur = KjString.yinyangPackAppend(cur, value_string, allowDup);
                    try
                    {
                        _appInfo.Remove(appkey);
                    }
                    catch { }
                    try
                    {
                        _appInfo[appkey] = cur;
                    }
                    catch { }
                    _appInfo_changed = true;
                }
            }
            catch { }
        }
        //
        public void remove_valueItem(String appkey, String value_string)
        {
            try
            {
                String cur;
                lock(_appInfo.SyncRoot)
                {
                    if (!_appInfo.Contains(appkey))
                    {
                        return;
                    }
                    cur = _appInfo[appkey] as String;
                    cur = KjString.yinyangPackRemove(cur, value_string);
                    try
                    {
                        _appInfo.Remove(appkey);
                    }
                    catch { }
                    try
                    {
                        _appInfo[appkey] = cur;
                    }
                    catch { }
                    _appInfo_changed = true;
                }
            }
            catch { }
        }
        //
        public String[] create_selectFormData()
        {
            String[] rv = null;
            try
            {
                StringUtil su = null;
                get_webAppKeys(ref su);
                rv = new String[su.Length * 3];
                //
                String key;
                int n = 0;
                while ((key = su.getTop(true)) != null)
                {
                    //
                    // key、pathから存在するファイルのレベルを調べ、「すげ替え」を防ぐ
                    // 
                    // [1]key、path取得
                    String path = get_appInfo(key);
                    String[] nl = KjFile.get_fInfStrings(path);
                    rv[n] = key;
                    rv[n + 1] = path;
                    rv[n + 2] = rv[n] + " ⇒ " + nl[1] + "." + nl[2];
                    n += 3;
                }
                return rv;
            }
            catch
            {
            }
            return rv;
        }

        /// <summary>
        /// A no-op returns OK_PREFIX plus "NOP". Otherwise the old file is renamed to ".bak" and a
        /// fresh UTF-8 file is written with one packed name-and-path line per entry, and the result
        /// is OK_PREFIX plus the saved file name. Any exception gives NG_PREFIX alone.
        /// </summary>
        public String save_appInfo()
        {
            try
            {
                if(!_appInfo_changed)
                {
                    return TorveNix.KjString.OK_PREFIX + "NOP: not changed";
                }
                KjFile.Rename(_relationFile, _relationFile + ".bak", true);
                KjLog kjlog = new KjLog(_relationFile, false);
                //
                kjlog.writeText_openAfresh("UTF-8", true);
                lock(_appInfo.SyncRoot)
                {
                    foreach (Object o in _appInfo.Keys)
                    {
                        String name = o as String;
                        // Entries whose key is not a string, or fails KjString.notNOZLS, are not
                        // written and so disappear on the next load.
                        if (KjString.notNOZLS(name))
                        {
                            String path = _appInfo[o] as String;
                            // Each entry is packed as a name and value pair, the same form
                            // append_appInfo unpacks and requires to have at least two parts.
                            kjlog.writeText_one(TorveNix.KjString.yinyangPack(name,path));
                        }
                    }
                    // The flag is cleared while the lock is held, so a change made after the write
                    // began cannot be lost by a clear that runs later.
                    _appInfo_changed = false;
                }
                kjlog.Close();
                return TorveNix.KjString.OK_PREFIX + "SAVED: " + kjlog.FileName;
            }
            catch
            {
            }
            return TorveNix.KjString.NG_PREFIX;
        }

        /// <summary>
        /// Merges a relation file into the table. After trimming, lines starting with "//" or "#"
        /// are skipped, as are lines that unpack to fewer than two parts or whose trimmed name or
        /// value fails NOZLS. An entry is kept when its value names an existing file, or when its
        /// name starts with "**". Returns false when the file cannot be read or an exception
        /// occurs.
        /// </summary>
        public bool append_appInfo(String fname)
        {
            String funcname = "[append_appInfo][" + fname + "]";
            try
            {
                KjLog kjlog = new KjLog(fname, false);
                StringUtil su = kjlog.readFile_flags(KjLog.rMode.AsTwoElem, 0);
                if (su == null)
                {
                    return false;
                }
                String line;
                while ((line = su.getTop(true)) != null)
                {
                    KjString vLine = new KjString(line);
                    vLine.Trim(null, KjString.SpChars);
                    Boolean isPartsLine = true;
                    if (vLine.StartsWith("//") || vLine[0] == '#')
                    {
                        // comment-out
                        isPartsLine = false;
                    }
                    if (isPartsLine)
                    {
                        log(funcname + vLine);
                        String[] parts = KjString.yinyangUnpack(vLine.String);
                        if(parts == null || parts.Length < 2)
                        {
                            continue;
                        }
                        KjString name = new KjString(parts[0]);
                        name.Trim(null, KjString.SpChars);
                        if (name.NOZLS)
                        {
                            continue;
                        }
                        KjString path = new KjString(parts[1]);
                        path.Trim(null, KjString.SpChars);
                        if (path.NOZLS)
                        {
                            continue;
                        }
                        if (KjFile.Exists(path.String, true))
                        {
                            lock (_appInfo.SyncRoot)
                            {
                                try
                                {
                                    // Hashtable.Add throws on an existing key and the exception is
                                    // swallowed, so the first occurrence of a key wins and entries
                                    // already in the table are never overwritten.
                                    _appInfo.Add(name.String, path.String);
                                }
                                catch
                                { }
                            }
                            continue;
                        }
                        if(!name.StartsWith("**"))
                        {
                            continue;
                        }
                        // WebBrowsers' path is not required to exist
                        lock(_appInfo.SyncRoot)
                        {
                            try
                            {
                                _appInfo.Add(name.String, path.String);
                            }
                            catch
                            { }
                        }
                    } // endif isPartsLine
                } // end while( get line != null)
                // Raised whenever the file was read, even if no line was added.
                _appInfo_changed = true;
                return true;
            }
            catch
            {

            }
            return false;
        }

        /// <summary>
        /// Returns the stored path for key only if that file exists. When with_x86 is true it
        /// retries with key plus " x86", the naming used by collect_appInfo for (x86) Program Files
        /// hits. Because key is passed by ref, the caller's variable keeps the " x86" suffix after
        /// any retry. For example, "IE" with a missing file becomes "IE x86", whether or not that
        /// entry exists.
        /// </summary>
        public String getAppPath(ref String key, Boolean with_x86)
        {
            String funcname = "[getAppPath]";
            try
            {
                String path = null;
                lock(_appInfo.SyncRoot)
                {
                    try
                    {
                        if (_appInfo.Contains(key))
                        {
                            path = _appInfo[key] as String; // full-path
                        }
                    }
                    catch
                    {
                    }
                }
                // A missing key leaves path null here, and that case continues to the same
                // not-found handling as a path whose file is gone.
                if (KjFile.Exists(path, true))
                {
                    return path;
                }
                if (with_x86 == false)
                {
                    if (_log != null)
                    {
                        log(funcname + " NotFound, key=" + key + ", path=" + path);
                    }
                    return null;
                }
                //
                // key + " x86"
                //
                path = null;
                key = key + " x86";
                lock(_appInfo.SyncRoot)
                {
                    try
                    {
                        if (_appInfo.Contains(key))
                        {
                            path = _appInfo[key] as String; // full-path
                        }
                    }
                    catch
                    {
                    }
                }
                if (KjFile.Exists(path, true))
                {
                    return path;
                }
            
                // not found
                if (_log != null)
                {
                    log(funcname + " NotFound, key=" + key + ", path=" + path);
                }
            }
            catch
            {

            }
            return null;
        }

       /*
        * setup AppKeyPath setting
        */
        //
        public String set_appInfo(String appkey, String fullpath, String arg, Boolean isWebApplication)
        {
            try
            {
                String key1 = "$" + appkey; // app accompanied an arg
                lock(_appInfo.SyncRoot)
                {
                    try
                    {
                        if (_appInfo.Contains(appkey))
                        {
                            _appInfo.Remove(appkey);
                        }
                    }
                    catch
                    {
                    }
                    try
                    {
                        if(_appInfo.Contains(key1))
                        {
                            try
                            {
                                _appInfo.Remove(key1);
                            }
                            catch
                            {
                            }
                        }
                    }
                    catch
                    {
                    }
                    if (TorveNix.KjString.isNOZLS(fullpath))
                    {
                        // delete
                        if (isWebApplication)
                        {
                            // Called while the SyncRoot lock is still held; Monitor locks are
                            // re-entrant, so remove_valueItem can take the same lock again.
                            remove_valueItem("**WebKey", appkey);
                        }
                        _appInfo_changed = true;
                        return TorveNix.KjString.OK_PREFIX + "DEL: " + appkey;
                    }
                    try
                    {
                        _appInfo[appkey] = fullpath;
                    }
                    catch
                    {
                    }
                    try
                    {
                        // Stores the argument even when it is null, since Hashtable accepts null
                        // values; getAppArg then treats it as missing.
                        _appInfo[key1] = arg;
                    }
                    catch
                    {
                    }
                } // unlock
                if (isWebApplication)
                {
                    // Runs after the lock is released; add_valueItem takes the lock on its own.
                    add_valueItem("**WebKey", false, appkey);
                }
                _appInfo_changed = true;
                return TorveNix.KjString.OK_PREFIX + "SET: " + appkey;
            }
            catch(Exception e)
            {
                return TorveNix.KjString.NG_PREFIX + e.ToString();
            }
        }
        //
        public String getAppArg(String appkey, Boolean with_x86)
        {
            try
            {
                String key;
                String rv = null;
                //
                // app itself
                key = "$" + appkey;
                lock(_appInfo.SyncRoot)
                {
                    try
                    {
                        if (_appInfo.Contains(key))
                        {
                            rv = _appInfo[key] as String;
                        }
                    }
                    catch
                    {
                    }
                }
                if (rv != null)
                {
                    return rv;
                }
                if (with_x86 == false)
                {
                    return null;
                }
                // "key x86"
                key = "$" + appkey + " x86";
                //
                lock(_appInfo.SyncRoot)
                {
                    try
                    {
                        if (_appInfo.Contains(key))
                        {
                            rv = _appInfo[key] as String;
                        }
                    }
                    catch
                    {
                    }
                }
                return rv;
            }
            catch
            {
            }
            return null;
        }

        /*
         * uaid <-> appkey relations region
         */
        //
        private String _uaidAppkeyRel_fname = null;
        /// <summary>
        /// Raised by set_uaidInfo. save_uaidAppkeyRel writes only while it is true and clears it
        /// afterward.
        /// </summary>
        private bool _uaidAppkeyRel_changed = false;
        /// <summary>
        /// Entries are addressed by integer user-agent id, and each value is a packed list of app
        /// keys. All access here goes through _uaidAppkeyRel_Locker, not the path table's lock.
        /// </summary>
        private StringUtil _uaidAppkeyRel = new StringUtil(null, StringUtil.StringUtilCategory.LIFO);
        private readonly object _uaidAppkeyRel_Locker = new object();
        //
        public String get_AppKey_byUaid(String uaid_str)
        {
            try
            {
                int uaid = -1;
                if (!KjString.convertToInt32_strict(uaid_str, ref uaid))
                {
                    return null;
                }
                //
                String appkeys = null;
                lock(_uaidAppkeyRel_Locker)
                {
                    appkeys = _uaidAppkeyRel.get_Item(uaid);
                }
                if (KjString.isNOZLS(appkeys))
                {
                    return null;
                }
                return appkeys; // <<== return <<==
            }
            catch
            {
            }
            return null;
        }
        //
        public String[] get_AppKeys_byUaid(int uaid)
        {
            try
            {
                String appkeys = null;
                lock(_uaidAppkeyRel_Locker)
                {
                    appkeys = _uaidAppkeyRel.get_Item(uaid);
                }
                if (KjString.isNOZLS(appkeys))
                {
                    return null;
                }
                return KjString.yinyangUnpack(appkeys); // <<== return <<==
            }
            catch
            {
            }
            return null;
        }
        //
        public int get_Uaid_byAppkey(String appkey)
        {
            try
            {
                String allAppkeys = null;
                lock(_uaidAppkeyRel_Locker)
                {
                    StringUtil su = _uaidAppkeyRel;
                    StringUtil su_rest = null;
                    int idx = -1;
                    while (su != null)
                    {
                        int index = su.fetchNext(ref idx, ref allAppkeys, ref su_rest);
                        if (index == su.NullIndex)
                        {
                            break;
                        }
                        String[] lst_appkey = KjString.yinyangUnpack(allAppkeys);
                        if (lst_appkey != null)
                        {
                            for (int i = 0; i < lst_appkey.Length; i++)
                            {
                                if (lst_appkey[i] != null && lst_appkey[i].Equals(appkey, StringComparison.Ordinal))
                                {
                                    return index; // <<== return <<==
                                }
                            }
                        }
                        su = su_rest;
                    }
                }
                return -1; // <<== return <<==
            }
            catch
            {
            }
            return -2;
        }
        //
        public String set_uaidInfo(int uaid, String appkey)
        {
            try
            {
                if (KjString.isNOZLS(appkey))
                {
                    // delete
                    lock(_uaidAppkeyRel_Locker)
                    {
                        _uaidAppkeyRel.delete(uaid);
                        _uaidAppkeyRel_changed = true;
                    }
                    return TorveNix.KjString.OK_PREFIX; // <<== return <<==
                }
                //
                if (uaid < 0)
                {
                    return TorveNix.KjString.NG_PREFIX + " ? UAID"; // <<== return <<==
                }
                //
                lock(_uaidAppkeyRel_Locker)
                {
                    String cur = _uaidAppkeyRel.get_Item(uaid);
                    if (KjString.isNOZLS(cur))
                    {
                        _uaidAppkeyRel.add(uaid, appkey);
                    }
                    else
                    {
                        cur = KjString.yinyangPackAppend(cur, appkey, false);
                        _uaidAppkeyRel.set_Item(uaid, cur);
                    }
                    _uaidAppkeyRel_changed = true;
                }
                return TorveNix.KjString.OK_PREFIX; // <<== return <<==
            }
            catch(Exception e)
            {
                return TorveNix.KjString.NG_PREFIX + e.ToString();
            }
        }
        //
        public void save_uaidAppkeyRel()
        {
            try {
                if(_uaidAppkeyRel_changed == false)
                {
                    return;
                }
                KjFile.Rename(_uaidAppkeyRel_fname, _uaidAppkeyRel_fname + ".bak", true);
                KjLog kjlog = new KjLog(_uaidAppkeyRel_fname, true);
                //
                kjlog.writeText_openAfresh("UTF-8", true); // openAfresh
                int index = 0;
                lock(_uaidAppkeyRel_Locker)
                {
                    _uaidAppkeyRel.writeToFile_withIndex(kjlog, null, null, ref index);
                }
                kjlog.Close();
                _uaidAppkeyRel_changed = false;
            }
            catch {
            }
        }

        /*
         * uaid <-> useragent pattern relations region
         */
        private String _uaidPattern_fname = null;
        /// <summary>
        /// Raised by set_uaidPatternInfo; save_uaidPattern writes only while it is true.
        /// </summary>
        private bool _uaidPattern_changed = false;
        /// <summary>
        /// Entries are addressed by integer user-agent id. Each value is one pattern whose first
        /// character is the match operator used in _get_userAgentId.
        /// </summary>
        private StringUtil _uaidPattern = new StringUtil(null, StringUtil.StringUtilCategory.LIFO);
        private readonly object _uaidPattern_Locker = new object();
        /// <summary>
        /// Runs the match under the pattern lock. Any exception, including one from a null header,
        /// yields 0, the Unknown id.
        /// </summary>
        public int get_userAgentId(String hdr)
        {
            try
            {
                lock(_uaidPattern_Locker)
                {
                    return _get_userAgentId(hdr);
                }
            }
            catch
            {
            }
            return 0; // unknown <<== return <<==
        }
        /// <summary>
        /// Trims the header, then tests each pattern in the order fetchNext walks them and returns
        /// the first matching entry's index. The first character picks the operator and the rest is
        /// the text to match, always compared ordinally ignoring case: "^" starts-with, "*"
        /// contains, "$" ends-with, "=" equals. For example, "*firefox" matches any header
        /// containing "Firefox" in any case. Patterns shorter than two characters and unknown
        /// operators are skipped.
        /// </summary>
        private int _get_userAgentId(String hdr)
        {
            String pattern = null;
            try
            {
                hdr = hdr.Trim(KjString.SpCrLfChars);
                StringUtil su = _uaidPattern;
                StringUtil su_rest = null;
                int idx = -1;
                for (; su != null; su = su_rest)
                {
                    int index = su.fetchNext(ref idx, ref pattern, ref su_rest);
                    // A null pattern ends the whole search rather than skipping one entry, so any
                    // entries after it are never tested.
                    if (index == su.NullIndex || pattern == null)
                    {
                        break;
                    }
                    if (pattern.Length < 2)
                    {
                        continue;
                    }
                    String field = pattern.Substring(1);
                    if (pattern[0] == '^')
                    {
                        // starts-with
                        if (hdr.StartsWith(field, StringComparison.OrdinalIgnoreCase))
                        {
                            return index; // <<== return <<==
                        }
                    }
                    else if (pattern[0] == '*')
                    {
                        // contains
                        if (hdr.IndexOf(field, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            return index; // <<== return <<==
                        }
                    }
                    else if (pattern[0] == '$')
                    {
                        // ends-with
                        if (hdr.EndsWith(field, StringComparison.OrdinalIgnoreCase))
                        {
                            return index; // <<== return <<==
                        }
                    }
                    else if (pattern[0] == '=')
                    {
                        // equals-with
                        if (hdr.Equals(field, StringComparison.OrdinalIgnoreCase))
                        {
                            return index; // <<== return <<==
                        }
                    }
                    else
                    {
                        // ![a-zA-Z]* unknown operator
                    }
                } // end for(su != null)
            }
            catch
            {
            }
            return 0; // unknown <<== return <<==
        }
        /// <summary>
        /// Same save pattern as save_uaidAppkeyRel: skip when unchanged, rename the old file to
        /// ".bak", write a fresh UTF-8 file with indices starting at 0, then clear the flag.
        /// </summary>
        public void save_uaidPattern()
        {
            try
            {
                if (_uaidPattern_changed == false)
                {
                    return;
                }
                KjFile.Rename(_uaidPattern_fname, _uaidPattern_fname + ".bak", true);
                KjLog kjlog = new KjLog(_uaidPattern_fname, true);
                //
                kjlog.writeText_openAfresh("UTF-8", true); // openAfresh
                int index = 0;
                lock(_uaidPattern_Locker)
                {
                    _uaidPattern.writeToFile_withIndex(kjlog, null, null, ref index);
                }
                kjlog.Close();
                _uaidPattern_changed = false;
            }
            catch
            {
            }
        }
        /// <summary>
        /// When KjString.isNOZLS(pattern) holds, the id's entry is deleted; otherwise set_Item
        /// replaces its pattern. Unlike set_uaidInfo, the id is not range-checked. The stored
        /// pattern must begin with one of the operator characters to ever match in
        /// _get_userAgentId.
        /// </summary>
        public String set_uaidPatternInfo(int uaid, String pattern)
        {
            try
            {
                lock(_uaidPattern_Locker)
                {
                    if (KjString.isNOZLS(pattern))
                    {
                        _uaidPattern.delete(uaid);
                    }
                    else
                    {
                        _uaidPattern.set_Item(uaid, pattern);
                    }
                    _uaidPattern_changed = true;
                }
                return TorveNix.KjString.OK_PREFIX;
            }
            catch(Exception e)
            {
                return TorveNix.KjString.NG_PREFIX + e.ToString();
            }
        }

        //
        public String get_uaidPattern(String uaid_str)
        {
            try
            {
                int uaid = -1;
                if (!KjString.convToInteger32(uaid_str, ref uaid))
                {
                    return null;
                }
                lock(_uaidPattern_Locker)
                {
                    return _uaidPattern.get_Item(uaid);
                }
            }
            catch
            {
            }
            return null;
        }
    }

}
