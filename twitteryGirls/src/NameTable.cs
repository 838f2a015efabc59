/*
 * Caches account IDs against display names, with the time each was last added, and keeps both
 * tables on disk. The constructor loads nameList.bin and nameListTk.bin from the save directory,
 * starting an empty table when a file cannot be read, and then prunes old entries. save writes
 * both tables in a small typed binary format that load_hashTable reads back. The public methods
 * lock on _nameList.SyncRoot, which also guards _nameListTk.
 */
using System;
using System.Collections;
using TorveNix;

namespace twitteryGirls
{
	// @ID対名前 のリストを持つ
    public class NameTable
    {
        #region 従属変数
        string              _saveDir     = null;                    // 本体保存場所
        /// <summary>
        /// _nameList maps an ID without "@" to its display name, and _nameListTk maps the same ID
        /// to the KjTime.Now value of its last add; _deleteOld relies on both tables sharing keys.
        /// </summary>
        Hashtable           _nameList    = null;                    // リスト
        Hashtable           _nameListTk  = null;                    // リスト時間
        DbgLog              _log         = null;                    // ログファイル
        #endregion

        #region 内部ルーチン

        // ログ
        private void log( string mess )
        {
            if( _log == null ) { return; }
            _log.wLog( "[NameTable]" + mess );
        }
        // エラーログ
        private void eLog( string str )
        {
            if( _log == null ) { return; }
            _log.wLog( "[!][NameTable]" + str );
        }
        #endregion
        #region メインルーチン

        // コンストラクタ
        public NameTable( string saveDir, DbgLog log )
        {
            _saveDir = saveDir;
            _log = log;
            // Loading runs in the constructor, so the tables are read and pruned before first use.
            load();
        }

        // @IDと名前の登録
        public void add( string scr_name, string name )
        {
            try
            {
                // save and deleteOld take this same lock, so no entry changes while they enumerate
                // the tables.
                lock( _nameList.SyncRoot )
                {
                    if( _nameList.Contains( scr_name ) )
                    {
                        _nameList.Remove( scr_name );
                        try { _nameListTk.Remove( scr_name ); }
                        catch {}
                    }
                    _nameList[scr_name] = name;
                    // Re-adding refreshes the timestamp, which keeps an active ID from being
                    // pruned.
                    try { _nameListTk[scr_name] = KjTime.Now; }
                    catch {}
                }
            }
            catch( Exception e )
            {
                eLog( "[add] " + e.ToString() );
            }
        }

        public string Name( string scr_name )
        {
            try
            {
                string name = null;
                lock( _nameList.SyncRoot )
                {
                    // An unknown ID or a non-string value gives "" rather than null. A null ID
                    // makes the Hashtable indexer throw, and that also ends in "".
                    name = _nameList[scr_name] as string;
                }
                if( name == null ) { return ""; }
                return name;
            }
            catch {}
            return "";
        }

        // @を付けて返す
        public string AtmarkedName( string scr_name )
        {
            try
            {
                // "@abc:" with stored name Bob gives "Bob@abc"; an unknown ID gives "@abc".
                scr_name = scr_name.Trim( '@', ':' );
                return Name( scr_name ) + "@" + scr_name;
            }
            catch {}
            return "";
        }

        // ハッシュテーブルを保存する
        private bool save_hashTable
                ( string fname, bool bkup, Hashtable info, bool dummyIfEmpty )
        {
            string ope = "[save_hashTable]";
            try
            {
                // The old file is renamed or deleted before any write, so an empty table skipped
                // below leaves no file behind.
                if( KjFile.Exists( fname, true ) )
                {
                    if( bkup )
                    {
                        KjFile.Rename( fname, fname + ".bak", true );
                    }
                    else
                    {
                        KjFile.Delete( fname );
                    }
                }
                if( info == null || info.Count < 1 )
                {
                    // With dummyIfEmpty set, an empty table is still written as a file that holds
                    // only a zero count.
                    if( !dummyIfEmpty ) { return true; }
                    if( info == null ) { info = new Hashtable(); }
                }

                log( ope + " fname=" + fname );

                // The first element is checked as the target directory; if it does not exist,
                // nothing is written and false is returned.
                string[] strs = KjFile.get_fInfStrings( fname );

                // ディレクトリがなかったらこの場で止めておく
                if( !KjDir.Exists( strs[0], true ) ) { return false; }

                System.IO.FileStream fs = null;
                bool ret = false;
                try
                {
                    fs = new System.IO.FileStream( fname,
                                                    System.IO.FileMode.Create );
                    System.IO.BinaryWriter bw =
                        new System.IO.BinaryWriter( fs, System.Text.Encoding.UTF8 );

                    // 件数、キー、種別、値の順に書き出す
                    bw.Write( info.Count );
                    // Format: an Int32 count, then for each entry a length-prefixed UTF-8 key and
                    // a type byte. Byte 1 is followed by an Int64, byte 2 (null) has no payload,
                    // and byte 0 is followed by the value's ToString(). Any value that is not a
                    // long is read back as a string.
                    foreach( DictionaryEntry de in info )
                    {
                        bw.Write( de.Key.ToString() );
                        if( de.Value is long )
                        {
                            bw.Write( (byte)1 );
                            bw.Write( (long)de.Value );
                        }
                        else if( de.Value == null )
                        {
                            bw.Write( (byte)2 );
                        }
                        else
                        {
                            bw.Write( (byte)0 );
                            bw.Write( de.Value.ToString() );
                        }
                    }
                    bw.Flush();
                    ret = true;
                }
                catch( Exception e )
                {
                    eLog( ope + e.ToString() );
                    ret = false;
                }
                // If the stream never opened, fs is null, Close throws and false is returned.
                try { fs.Close(); } catch{ ret=false; }
                return ret;
            }
            catch( Exception e )
            {
                eLog( ope + e.ToString() );
            }
            return false;
        }

        // 保存する
        public bool save()
        {
            string ope = "[save]";
            try
            {
                log( ope + KjString.str_Enter );

                if( !KjDir.Exists( _saveDir, true ) ) { return false; }

                // The lock is held across both writes, so add cannot change either table
                // mid-enumeration and both files reflect the same state.
                lock( _nameList.SyncRoot )
                {
                    if( twGirlsForm.DebugNow )
                    {
                        log( ope + " _nameList.Count=" + _nameList.Count );
                    }
                    // A failed write is only logged; save returns false only for a missing
                    // directory or an exception.
                    if( !save_hashTable( _saveDir + "\\nameList.bin",
                                            false, _nameList, false ) )
                    {
                        eLog( ope
                            + " save_hashTable(nameList.bin) returned false");
                    }

                    if( twGirlsForm.DebugNow )
                    {
                        log( ope + " _nameListTk.Count=" + _nameListTk.Count );
                    }
                    if( !save_hashTable( _saveDir + "\\nameListTk.bin",
                                            false, _nameListTk, false ) )
                    {
                        eLog( ope
                            + " save_hashTable(nameListTk.bin) returned false");
                    }
                }

                log( ope + KjString.str_End );
                return true;
            }
            catch( Exception e )
            {
                eLog( ope + e.ToString() );
            }
            return false;
        }

        // ハッシュテーブルを読み込む
        private Hashtable load_hashTable( string fname )
        {
            string ope = "[load_hashTable]";
            System.IO.FileStream fs = null;
            try
            {
                log( ope + KjString.str_Enter + ", fname=" + fname );

                if( string.IsNullOrEmpty( fname ) ) { return null; }

                // FileMode.Open throws for an absent file, which ends in null; load then starts an
                // empty table, so a first run needs no files.
                fs = new System.IO.FileStream( fname,
                                                System.IO.FileMode.Open );
                System.IO.BinaryReader br =
                    new System.IO.BinaryReader( fs, System.Text.Encoding.UTF8 );

                Hashtable ret = new Hashtable();
                int cnt = br.ReadInt32();
                for( int i=0; i<cnt; i++ )
                {
                    string key = br.ReadString();
                    byte kind = br.ReadByte();
                    // Mirrors the type byte written by save_hashTable; any unknown byte is read as
                    // a string.
                    if( kind == 1 )
                    {
                        ret[key] = br.ReadInt64();
                    }
                    else if( kind == 2 )
                    {
                        ret[key] = null;
                    }
                    else
                    {
                        ret[key] = br.ReadString();
                    }
                }
                try { fs.Close(); } catch{}

                log( ope + KjString.str_End );
                return ret;
            }
            catch( Exception e )
            {
                try { fs.Close(); } catch{}
                eLog( ope + e.ToString() );
            }
            return null;
        }

        // 読込む
        private bool load()
        {
            string ope = "[load]";
            try
            {
                log( ope + KjString.str_Enter );

                if( !KjDir.Exists( _saveDir, true ) ) { return false; }

                _nameList = load_hashTable( _saveDir + "\\nameList.bin" );
                if( _nameList == null ) { _nameList = new Hashtable( 16 ); }

                _nameListTk = load_hashTable( _saveDir + "\\nameListTk.bin" );
                if( _nameListTk == null )
                {
                    _nameListTk = new Hashtable( 16 );
                }

                // ついでに古いのは削除
                int cnt = deleteOld( 4000 );
                // Pruning runs only after both tables are loaded, since it reads timestamps from
                // _nameListTk.
                log( ope + " deleteOld(4000) returned " + cnt );

                log( ope + KjString.str_End );
                return true;
            }
            catch( Exception e )
            {
                eLog( ope + e.ToString() );
            }
            return false;
        }

        // 古いのを削除
        public int deleteOld( int maxCount )
        {
            try
            {
                // This is seconds per day, and the passes below multiply it by a number of days.
                long oldLimit = 24 * 60 * 60; // 1日単位の秒数
                lock( _nameList.SyncRoot )
                {
                    if( _nameList.Count < maxCount )
                    {
                        return _nameList.Count;
                    }
                    // Passes remove entries older than 14, 12, 10, 8, 6, 4, then 2 days, and stop
                    // once the count drops below maxCount. Newer entries always stay, so the
                    // result can remain at or above maxCount. With 5000 entries, 4200 after the
                    // 14-day pass and 3900 after the 12-day pass, it returns 3900.
                    for( int i=14; i>0; i-=2 )
                    {
                        _deleteOld( oldLimit * i );
                        if( _nameList.Count < maxCount )
                        {
                            return _nameList.Count;
                        }
                    }
                    return _nameList.Count;
                }
            }
            catch( Exception e )
            {
                eLog( "[deleteOld] " + e.ToString() );
                return _nameList.Count;
            }
        }
        /// <summary>
        /// Removes each entry more than lv seconds old, plus every name with no timestamp. It takes
        /// no lock itself and is called only from deleteOld inside its lock.
        /// </summary>
        private void _deleteOld( long lv )
        {
            try
            {
                StringUtil del_s = new StringUtil( (StringUtil)null, 0 );
                // Keys are collected first and removed afterwards, because removing from a
                // Hashtable while enumerating its Keys throws.
                foreach( object key in _nameList.Keys )
                {
                    string index = key as string;
                    
                    if( !_nameListTk.Contains( index ) )
                    {
                        del_s.add( index );
                        continue;
                    }

                    long dt = 0;
                    // A timestamp that is not a long leaves dt at 0, and it is still compared.
                    try { dt = (long)_nameListTk[index]; }
                    catch {}
                    
                    long sec = KjTime.getDiff_tik2sec( dt );
                    if( sec > lv )
                    {
                        del_s.add( index );
                    }
                }
                
                if( del_s.Length < 1 ) { return; }
                
                string str;
                do
                {
                    // Drains the collected keys until getTop returns null; removing a key absent
                    // from either table does nothing.
                    str = del_s.getTop( true );
                    if( str == null ) { break; }

                    try { _nameList.Remove( str ); }
                    catch {}
                    try { _nameListTk.Remove( str ); }
                    catch {}
                }while( true );
            }
            catch {}
        }
        #endregion
    }
}
