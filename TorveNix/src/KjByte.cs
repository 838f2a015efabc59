/*
 * KjByte keeps a byte array with a logical end (_len) and a movable start index (_sPos). The bytes
 * between them form the current data, which callers consume line by line and can grow at either
 * end. Most instance members add StartPos to relative offsets, call the static search, compare or
 * copy helpers further down, and subtract StartPos from any non-negative result, passing negative
 * codes through. An _sPos of -1 marks the empty state that invalidate sets, and many members fall
 * into it when a position leaves the valid range. The static members also parse decimal and hex
 * text, pack big-endian integers, split at delimiters and detect line endings.
 */
using System;
using System.IO;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Globalization;
namespace TorveNix
{
    /*
     * byte配列を操作するためのクラスです
     * StartPos を移動させながら、byte配列を操作していきます
     */
    public partial class KjByte {

        /// <summary>
        /// 1048576 bytes is 1024 × 1024.
        /// </summary>
        public const int size_1MB = 1048576;
        /// <summary>
        /// Encoding names for TextEnc.getEncoding; the string constructor uses UTF8.
        /// </summary>
        public const string UTF8 = "UTF-8";
        public const string ISO2022JP = "ISO-2022-JP";
        /// <summary>
        /// Byte value of a line feed; the line helpers below search for CR LF through CrLf instead.
        /// </summary>
        public const byte Lf = 10;

        /// <summary>
        /// Backing array, which can be longer than the data: append leaves spare room after _len,
        /// and readBytes or moveStartPos leave consumed bytes before _sPos. The constructors that
        /// take an array keep the caller's reference, so writes made here through the indexer or
        /// deleteBetween also show up in the caller's array.
        /// </summary>
        private byte[] _bin=null;
        /// <summary>
        /// Absolute end of the data, exclusive, counted from index 0 of _bin rather than from
        /// _sPos; the live byte count is _len - _sPos, as the Length property computes.
        /// </summary>
        private int _len = 0;
        /// <summary>
        /// Optional sink; with no log set, log and eLog return without doing anything.
        /// </summary>
        private DbgLog _log;
        public DbgLog Log { set { _log = value; } }
        private void log(string str)
        {
            if (_log == null) { return; }
            _log.wLog("[KjByte]" + str);
        }
        private void eLog(string str, Exception ex)
        {
            if( _log == null ) { return; }
            _log.wLog("[KjByte]" + str + " " + ex.ToString());
        }
        /// <summary>
        /// Absolute index of the first live byte, or -1 for no data. While data exists 0 &lt;=
        /// _sPos &lt; _len holds, because StartPos and moveStartPos invalidate rather than leave an
        /// index at or past _len.
        /// </summary>
        private int _sPos = -1;
        /// <summary>
        /// BitConverter.GetBytes yields the 8 bytes of the long in the machine's byte order, and
        /// the whole array becomes the data.
        /// </summary>
        public KjByte(long lv)
        {
            try {
                _bin = BitConverter.GetBytes(lv);
                _len = _bin.Length;
                _sPos = 0;
            } catch {
            }
        }
        /// <summary>
        /// The array is used as is, not copied; a null or zero-length array leaves _sPos at -1, so
        /// Length reports 0.
        /// </summary>
        public KjByte(byte[] bytedata)
        {
            _bin = bytedata;
            _len = 0;
            if (bytedata != null){_len = bytedata.Length;}
            if( _len > 0 ) { _sPos = 0; }
        }
        public KjByte() {
            _bin = null;
            _len = 0;
            _sPos = -1;
        }
        /// <summary>
        /// len becomes the logical end, so bytes from index len on are outside the data; len is not
        /// compared with the array's length here, and a len of zero or less leaves _sPos at -1.
        /// </summary>
        public KjByte(byte[] bytedata , int len)
        {
            _bin = bytedata;
            _len = len;
            if (len > 0)
            {
                _sPos = 0;
            }
        }
       
        /// <summary>
        /// An empty string produces no bytes and leaves the object in the empty state.
        /// </summary>
        public KjByte(string str)
        {
            Encoding enc = TextEnc.getEncoding(UTF8);
            _bin = enc.GetBytes(str);
            if ( _bin != null )
            {
                _len = _bin.Length;
                if (_len > 0)
                {
                    _sPos = 0;
                }
            } else
            {
                _bin = null;
                _len = 0;
                _sPos = -1;
            }
        }
        /// <summary>
        /// The value is an absolute index into Buffer. Setting an index outside 0 to _len - 1
        /// discards the whole buffer through invalidate instead of clamping; for example with _len
        /// 10, StartPos = 10 leaves an empty object.
        /// </summary>
        public int StartPos
        {
            set
            {
                if( value < 0 || value >= _len ) { invalidate();return; }
                _sPos = value;
            }
            get { return _sPos; }
        }
        /// <summary>
        /// Moves the start by add bytes and returns true only when the new index is still inside
        /// the data. Going below 0 clamps to 0 when data exists, or invalidates when it does not,
        /// and returns false; reaching _len or beyond invalidates and returns false. For example
        /// with _sPos 3 and _len 5, add 1 gives 4 and true, while add 2 gives 5 and empties the
        /// object.
        /// </summary>
        public bool moveStartPos(int add)
        {
            int tp = _sPos + add;
            if( tp < 0)
            {
                //下限見切れ
                if( _len > 0)
                {
                    _sPos = 0;
                    return false;
                } else
                {
                    invalidate();
                    return false;
                }
            }
            if( tp >= _len)
            {
                //上限見切れ
                invalidate();
                return false;
            }
            _sPos = tp;
            return true;
        }
        /// <summary>
        /// Raw array, including consumed bytes before StartPos and spare bytes after the logical
        /// end, so callers must index it with StartPos and Length or x_len.
        /// </summary>
        public byte[] Buffer { get { return _bin; } }
        /// <summary>
        /// Live byte count _len - _sPos, or 0 in the empty state.
        /// </summary>
        public int Length { get { if( _len < 0) { return 0;}if(_sPos < 0) { return 0; }else { return _len - _sPos; } }
            set
            {
                // The setter only shortens: the new end StartPos + value is kept only when it is
                // below the current end. With StartPos 2 and _len 10, Length = 3 sets _len to 5,
                // while Length = 8 or more changes nothing; zero or less empties the object.
                if( value <= 0 ) { invalidate();return; }
                int newLen = value + StartPos;
                if (newLen >= _len) { return; }
                _len = newLen;
            } }
        /// <summary>
        /// Returns _bin itself only when the data starts at 0 and fills the whole array; otherwise
        /// it returns a new copy from Duplicate, so whether writes to the result reach this object
        /// depends on which case applied.
        /// </summary>
        public byte[] Byte
        {
            get
            {
                if (_bin == null) { return null; }
                if( _sPos == 0)
                {
                    if (_bin.Length == _len ) { return _bin; }
                }
                return Duplicate();
            }
        }
        /// <summary>
        /// Copies the three fields, so both objects then share one array and in-place writes
        /// through either one are seen by the other.
        /// </summary>
        public void Copy(KjByte src)
        {
            _bin = src._bin;
            _len = src._len;
            _sPos = src._sPos;
        }
        /// <summary>
        /// Takes the new array without copying; for a non-empty array the data then starts at index
        /// 0 and spans the whole array.
        /// </summary>
        public void Replace(byte[] bytedata)
        {
            _bin = bytedata;
            _len = 0;
            if (bytedata != null) { _len = bytedata.Length; }
            if (_len > 0){
                _sPos = 0;
            }
        }
        /// <summary>
        /// Copies the bytes from _sPos up to _len into a new array of exactly Length bytes; null in
        /// the empty state or when the copy throws.
        /// </summary>
        public byte[] Duplicate()
        {
            try
            {
                if (_bin == null) { return null; }
                if( _sPos < 0) { return null; }
                byte[] dst = new byte[Length];
                Array.Copy(_bin, _sPos, dst, 0, dst.Length);
                return dst;
            } catch { }
            return null;
        }
        //挿入
        public bool insert(int p0,byte[] insData)
        {
            if (p0 > Length) { return false; }
            if( insData == null ) { return true; }
            if( insData.Length < 1 ) { return true; }
            int StPos;
            if (p0 < 0) { p0 = 0; StPos = StartPos; }
            else{ StPos = StartPos + p0; }
            // The first p0 bytes of the data come first, then insData, then the remaining Length -
            // p0 bytes read from the absolute index StPos.
            byte[] tmp = new byte[Length + insData.Length];
            //前を診る
            if (p0 > 0)
            {
                Array.Copy(_bin,StartPos , tmp, 0, p0);
            }
            Array.Copy(insData, 0, tmp, p0, insData.Length);
            int restlen = Length - p0;
            if (restlen > 0)
            {
                Array.Copy(_bin, StPos, tmp, p0 + insData.Length, Length - p0);
            }
            _bin = tmp;
            _sPos = 0;
            _len = _bin.Length;
            return true;
        }
       //削除
       public bool deleteBetween(int p0, int p1)
        {
            if( Length < 1 ) { return false; }
            int StPos;if (p0 < 0) { StPos = StartPos; }else{ StPos = StartPos + p0; }
            // For a negative p1, EdPos is the absolute last index _len - 1, while a given p1 is
            // offset by StartPos like p0.
            int EdPos;if (p1 < 0) { EdPos = _len- 1; }else { EdPos = StartPos + p1; }
            if (StPos < 0 || StPos >= _len) { return false; }
            if (EdPos < 0 || EdPos >= _len) { return false; }
            if (EdPos < StPos) { return false; }
            // Both ends are counted, so StPos 1 and EdPos 2 remove 2 bytes.
            int delLen = EdPos - StPos + 1;
            int newLen = Length - delLen;
            if( newLen< 1)
            {
                //全部削除なのでクリア
                invalidate();return true;
            } 
            try
            {
                int p;
                int cp = EdPos + 1;
                unsafe
                {
                    fixed(byte* bp = _bin)
                    {
                        // Copies forward from cp to p one byte at a time; the destination is
                        // always below the source, so each byte is read before anything can
                        // overwrite it.
                        for (p = StPos; cp < _len; p++)
                        {
                            *(bp + p) = *(bp + cp);
                            cp++;
                        }
                    }
                }
            } catch { return false; }
            _len -= delLen;
            return true;
        }
        /// <summary>
        /// Searches backward from relative cmpStartIdx down to the start of the data, ignoring case
        /// through the upper- and lower-case forms of the key. A negative cmpStartIdx is passed on
        /// unchanged, so the static method starts at the last index where the key still fits before
        /// _len. The result is relative to StartPos.
        /// </summary>
        public int lastIndexOf_igC( string utf8_key,int cmpStartIdx)
        {
            if (cmpStartIdx >= 0) { cmpStartIdx += StartPos; }
            int res = lastIndexOf_igC(_bin, utf8_key, StartPos, _len , cmpStartIdx);
            if(res < 0) { return res; }
            return res - StartPos;
        }
        /// <summary>
        /// Same search, but it stops at relative cmpStopIdx instead of the start of the data, so
        /// only matches beginning at or after cmpStopIdx are found.
        /// </summary>
        public int lastIndexOf_igC(string ascii, int cmpStartIdx, int cmpStopIdx)
        {
            if( cmpStartIdx >= 0) { cmpStartIdx += StartPos; }
            int res = lastIndexOf_igC(_bin, ascii, cmpStopIdx + StartPos, _len, cmpStartIdx);
            if (res < 0) { return res; }
            return res - StartPos;
        }
        /// <summary>
        /// Exact backward search from relative cmpStartIdx down to StartPos, with a negative start
        /// handled as in the case-ignoring form; the key bytes come from ByteConv.ToUtf8.
        /// </summary>
        public int lastIndexOf(string ascii,int cmpStartIdx)
        {
            if (cmpStartIdx >= 0) { cmpStartIdx += StartPos; }
            int res = lastIndexOf(_bin, ascii, StartPos, _len, cmpStartIdx);
            if (res < 0) { return res; }
            return res - StartPos;
        }
        public int lastIndexOf(byte[] key, int cmpStartIdx)
        {
            if (cmpStartIdx >= 0) { cmpStartIdx += StartPos; }
            int res = lastIndexOf(_bin, key, StartPos, _len, cmpStartIdx);
            if (res < 0) { return res; }
            return res - StartPos;
        }
        /// <summary>
        /// The char is turned into bytes with ByteConv.ToUtf8 and searched as a byte key; if that
        /// gives null the result is -1.
        /// </summary>
        public int lastIndexOf(char utf8_char, int cmpStartIdx)
        {
            byte[] chars = ByteConv.ToUtf8(utf8_char);
            if( chars == null) { return -1; }
            if (cmpStartIdx >= 0) { cmpStartIdx += StartPos; }
            int res = lastIndexOf(_bin, chars, StartPos, _len, cmpStartIdx);
            if (res < 0) { return res; }
            return res - StartPos;
        }
        /// <summary>
        /// Scans backward for one byte from relative cmpStartIdx down to relative cmpEndIdx, both
        /// inclusive; negative values mean the last byte (_len - 1) and the start of the data. For
        /// example with StartPos 2, _len 10 and the byte at absolute 6, a call with -1 and -1 scans
        /// 9 down to 2 and returns 4. Out-of-range indexes throw inside and give -1, the same as
        /// not found.
        /// </summary>
        public int lastIndexOf(byte code, int cmpStartIdx, int cmpEndIdx)
        {
            try
            {
                if (cmpStartIdx >= 0) { cmpStartIdx += _sPos; } else { cmpStartIdx = _len - 1; }
                if (cmpEndIdx < 0) { cmpEndIdx = _sPos; } else{ cmpEndIdx += _sPos; }
                int p;
                for (p = cmpStartIdx; p >= cmpEndIdx; p--)
                {
                    if (_bin[p] == code) { return p - _sPos; }
                }
                return -1;
            } catch { }
            return -1;
        }
        /// <summary>
        /// Looks for one byte between relative cmpStartIdx and cmpStopIdx, both inclusive; a stop
        /// before the start, or at or past the end of the data, returns -5. The stop becomes the
        /// exclusive end epos + 1 that the static IndexOf expects, so StartPos 3 with range 0 to 4
        /// searches absolute 3 through 7.
        /// </summary>
        public int indexOf(byte key, int cmpStartIdx, int cmpStopIdx)
        {
            int spos = cmpStartIdx + StartPos;
            int epos = cmpStopIdx + StartPos;
            if( epos < spos || epos >= _len) { return -5; }
            int checkLen = epos + 1;
            int result = IndexOf(_bin, key , spos, checkLen);
            if (result < 0) { return result; }
            return result - StartPos;
        }
        /// <summary>
        /// Same window for a byte key, except the whole key must fit inside it: a 3-byte key can
        /// only start up to relative cmpStopIdx - 2.
        /// </summary>
        public int indexOf(byte[] key, int cmpStartIdx, int cmpStopIdx)
        {
            int spos = cmpStartIdx + StartPos;
            int epos = cmpStopIdx + StartPos;
            if (epos < spos || epos >= _len) { return -5; }
            int checkLen = epos+1;
            int result = IndexOf(_bin,key, spos, checkLen);
            if (result < 0) { return result; }
            return result - StartPos ;
        }
        /// <summary>
        /// Searches from relative cmpStartIdx to the end of the data; a cmpStartIdx that makes the
        /// absolute start negative returns the static method's -2 unchanged.
        /// </summary>
        public int indexOf(byte[] key, int cmpStartIdx)
        {
            int result = IndexOf(_bin, key, cmpStartIdx + StartPos, _len);
            if (result < 0) { return result; }
            return result - StartPos;
        }
        /// <summary>
        /// A byte matches when it equals the byte at the same index of key1 or of key2, so two
        /// same-length spellings are searched at once; the key length comes from key1.
        /// </summary>
        public int indexOf_W(byte[] key1,byte[] key2 , int cmpStartIdx)
        {
            int result = IndexOf_W(_bin, key1,key2, cmpStartIdx + StartPos, _len);
            if (result < 0) { return result; }
            return result - StartPos;
        }
        /// <summary>
        /// cmpLen is added to StartPos and used as the exclusive end, so it acts as a relative end
        /// offset rather than a count from cmpStartIdx: start 2 with cmpLen 6 finds only matches
        /// lying within relative 2 through 5.
        /// </summary>
        public int indexOf_W(byte[] key1, byte[] key2, int cmpStartIdx,int cmpLen)
        {
            int result = IndexOf_W(_bin, key1, key2, cmpStartIdx + StartPos, cmpLen + StartPos);
            if (result < 0) { return result; }
            return result - StartPos;
        }
        /// <summary>
        /// Exact search over the whole data for the bytes ByteConv.ToUtf8 makes from ascii.
        /// </summary>
        public int indexOf(string ascii)
        {
            int result = IndexOf(_bin, ascii, StartPos, _len);
            if (result < 0) { return result; }
            return result - StartPos;
        }
        public int indexOf(string ascii, int cmpStartIdx)
        {
            int result = IndexOf(_bin, ascii, cmpStartIdx + StartPos , _len);
            if (result < 0) { return result; }
            return result - StartPos ;
        }
        /// <summary>
        /// cmpEndIdx is inclusive, and a negative one means the last byte; a negative cmpStartIdx
        /// means 0. Only an end more than one below the start returns -1 here; other invalid
        /// windows get their codes from the static IndexOf.
        /// </summary>
        public int indexOf(string ascii, int cmpStartIdx, int cmpEndIdx)
        {
            if (cmpEndIdx < 0) { cmpEndIdx = Length - 1; }
            if (cmpStartIdx < 0) { cmpStartIdx = 0; }
            int cmpLen = cmpEndIdx - cmpStartIdx + 1;
            if( cmpLen < 0) { return -1; }
            int result = IndexOf(_bin, ascii, cmpStartIdx + StartPos , cmpEndIdx + StartPos + 1);
            if (result < 0) { return result; }
            return result - StartPos ;
        }
        /// <summary>
        /// Case-ignoring forms of the searches above; IndexOf_igC compares each byte with the
        /// invariant-culture upper- and lower-case encodings of ascii.
        /// </summary>
        public int indexOf_igC(string ascii)
        {
            int result = IndexOf_igC(_bin, ascii, StartPos, _len);
            if (result < 0) { return result; }
            return result - StartPos;
        }
        public int indexOf_igC(string ascii, int cmpStartIdx)
        {
            int result = IndexOf_igC(_bin, ascii, cmpStartIdx + StartPos , _len);
            if (result < 0) { return result; }
            return result - StartPos;
        }
        /// <summary>
        /// Window handling matches the exact three-argument form: inclusive end, a negative end
        /// means the last byte, a negative start means 0.
        /// </summary>
        public int indexOf_igC(string ascii, int cmpStartIdx, int cmpEndIdx)
        {
            if (cmpEndIdx < 0) { cmpEndIdx = Length - 1; }
            if (cmpStartIdx < 0) { cmpStartIdx = 0; }
            int cmpLen = cmpEndIdx - cmpStartIdx + 1;
            if (cmpLen < 0) { return -1; }
            int result = IndexOf_igC(_bin, ascii, cmpStartIdx + StartPos , cmpEndIdx + StartPos + 1);
            if (result < 0) { return result; }
            return result - StartPos;
        }
        /// <summary>
        /// True when the data at StartPos begins with the key, each byte matching keyUpr or keyLwr
        /// at the same index; the key has to end before the logical end _len.
        /// </summary>
        public bool isStartsWith_W(byte[] keyUpr, byte[] keyLwr)
        {
            return isStartsWith_W(_bin, _len, _sPos, keyUpr, keyLwr);
        }
        public bool isStartsWith_igC(string utf8_key)
        {
            return isStartsWith_igC(_bin, _len, _sPos, utf8_key);
        }
        /// <summary>
        /// cmpStartIdx is relative to StartPos; the comparison begins there instead of at the start
        /// of the data.
        /// </summary>
        public bool isStartsWith_igC( string ascii,int cmpStartIdx)
        {
            return isStartsWith_igC(_bin, _len, cmpStartIdx + _sPos, ascii);
        }
        /// <summary>
        /// Decodes the whole data with the encoding named by encType through
        /// ByteConv.other2Uni_byCount.
        /// </summary>
        public string getAs( string encType)
        {
            return ByteConv.other2Uni_byCount(encType, _bin, _sPos, Length);
        }
        /// <summary>
        /// offset is relative to StartPos and length is a byte count.
        /// </summary>
        public string getAs(string encType, int offset,int length)
        {
            return ByteConv.other2Uni_byCount(encType, _bin, _sPos + offset, length);
        }
        public string getAsAscii()
        {
            return ByteConv.other2Uni_byCount("us-ascii", _bin, _sPos, Length);
        }
        /// <summary>
        /// Code page 20127 is US-ASCII; failing to get the encoding or to decode gives null.
        /// </summary>
        public string getAsAscii(int offset , int length)
        {
            try
            {
                Encoding enc = Encoding.GetEncoding(20127);
                return ByteConv.other2Uni_byCount(enc, _bin, _sPos + offset, length);
            }
            catch { }
            return null;
        }
        /// <summary>
        /// Code page 65001 is UTF-8; offset is relative, and any failure gives null.
        /// </summary>
        public string getAsUtf8(int offset, int length)
        {
            try
            {
                Encoding enc = Encoding.GetEncoding(65001);
                return ByteConv.other2Uni_byCount(enc, _bin, _sPos + offset, length);
            }
            catch { }
            return null;
        }
        /// <summary>
        /// Decodes one CR LF-terminated line starting at relative offset; without a CR LF the line
        /// runs to the logical end, and an empty line gives an empty string. nextPos gets the
        /// absolute index of the first byte after the line that is neither CR nor LF, so blank
        /// lines are skipped, or a negative code from x_indexOutof when no such byte follows. For
        /// example ab CR LF CR LF cd at StartPos 0 with offset 0 returns ab with nextPos 6.
        /// StartPos itself does not move.
        /// </summary>
        public string getOneLineAsUtf8(int offset, out int nextPos)
        {
            nextPos = -1;
            int spos = StartPos + offset;
            int lpos = x_indexOf(spos, CrLf, 2);
            if (lpos < 0) { lpos = _len; }
            nextPos = x_indexOutof(lpos, CrLf, 2);
            if (lpos - spos < 1) { return ""; }
            Encoding enc = Encoding.GetEncoding(65001);
            return ByteConv.other2Uni_byCount(enc, _bin, spos, lpos - spos);
        }
        /// <summary>
        /// Same line decoding without reporting where the next line starts.
        /// </summary>
        public string getOneLineAsUtf8(int offset)
        {
            int spos = StartPos + offset;
            int lpos = x_indexOf(spos, CrLf, 2);
            if (lpos < 0) { lpos = _len; }
            if (lpos - spos < 1) { return ""; }
            Encoding enc = Encoding.GetEncoding(65001);
            return ByteConv.other2Uni_byCount(enc, _bin, spos, lpos - spos);
        }
        /// <summary>
        /// Drops the array reference and marks the empty state, which the other members detect
        /// through _sPos or Length.
        /// </summary>
        public void invalidate()
        {
            _bin = null;
            _len = 0;
            _sPos = -1;
        }
        /// <summary>
        /// Finds the next CR LF from StartPos and returns the absolute index just after it. It
        /// returns -1 when already empty, -2 when no CR LF remains, and -3 when the CR LF ends the
        /// data. With autoReturn set it also moves StartPos to the returned index or empties the
        /// object. For example ab CR LF cd returns 4.
        /// </summary>
        public int nextLine(bool autoReturn)
        {
            int start = StartPos;
            if (start < 0)
            {
                if (autoReturn) { invalidate(); }
                return -1;
            }
            int aPos = x_indexOf(start, CrLf, 2);
            if (aPos < 0)
            {
                // Having no CR LF left empties the object even when autoReturn is false, unlike
                // the other two negative cases.
                invalidate();
                return -2;
            }
            aPos += 2;
            if (aPos >= _len)
            {
                if (autoReturn) { invalidate(); }
                return -3;
            }
            if( autoReturn) { StartPos = aPos; }
            return aPos;
        }
        /// <summary>
        /// Decodes the bytes from StartPos up to the next CR LF, or to the logical end when none is
        /// found, with enc. nextPos is the absolute index after the CR LF, or -1 when nothing
        /// follows it. With autoReturn the line is consumed by moving StartPos there or by emptying
        /// the object. For example GET / CR LF Host returns GET / with nextPos 7; in the empty
        /// state the result is null.
        /// </summary>
        public string getTopLineAs(Encoding enc, bool autoReturn, out int nextPos)
        {
            nextPos = -1;
            int spos = StartPos;
            if (spos < 0) { return null; }
            int lpos = x_indexOf(spos, CrLf, 2);
            if (lpos < 0) { lpos = _len; }
            // When no CR LF was found lpos is _len, so nextPos becomes _len + 2 and the next check
            // turns it into -1.
            nextPos = lpos + 2;
            if( nextPos >= _len) { nextPos = -1; }
            if (lpos - spos < 1)
            {
                if( autoReturn)
                {
                    if (nextPos < 0) { invalidate(); }else { StartPos = nextPos; }
                }
                return "";
            }
            string sr = ByteConv.other2Uni_byCount(enc, _bin, spos, lpos - spos);
            if (autoReturn)
            {
                if (nextPos < 0) { invalidate(); } else { StartPos = nextPos; }
            }
            return sr;
        }
        /// <summary>
        /// ASCII form of getTopLineAs.
        /// </summary>
        public string getTopLineAsAscii(bool autoReturn,  out int nextPos)
        {
            Encoding enc = Encoding.ASCII;
            return getTopLineAs(enc, autoReturn, out nextPos);
        }
        /// <summary>
        /// Writes the data from StartPos to the logical end. The result is a status text starting
        /// with OK: or NG:, and any exception from the stream is reported in it instead of being
        /// thrown.
        /// </summary>
        public string writeToNetworkStream(NetworkStream stream)
        {
            if (stream == null) { return "NG: null"; }
            try
            {
                stream.Write(_bin, StartPos, Length);
            } catch( Exception ex)
            {
                return "NG: " + ex.ToString();
            }
            return "OK: wrote " + Length + " bytes, StartPos=" + StartPos;
        }
        /// <summary>
        /// Copies exactly leng bytes from relative offset into a new array; a range outside the
        /// array gives null.
        /// </summary>
        public byte[] duplicateBytes(int offset, int leng)
        {
            try
            {
                byte[] rslt = new byte[leng];
                Array.Copy(_bin, offset + StartPos, rslt, 0, leng);
                return rslt;
            }
            catch { }
            return null;
        }
        /// <summary>
        /// Joins leng data bytes from relative offset with catLen bytes of cat from catOffs, with
        /// cat first when prepend is true. A negative catLen takes the rest of cat after catOffs,
        /// and a null cat adds nothing. A failed copy from cat is ignored and leaves zeros in its
        /// part, while a failed copy from the data gives null. For example data ABC with offset 0,
        /// leng 3, cat xy, catOffs 0, catLen -1 and prepend true gives xyABC.
        /// </summary>
        public byte[] connect(int offset, int leng, bool prepend,byte[] cat, int catOffs, int catLen)
        {
            try
            {
                if (cat == null) { catLen = 0; }
                if (catLen< 0) {
                    if( cat != null) { catLen = cat.Length - catOffs; }
                    if (catLen < 0) { catLen = 0; }
                }
                byte[] rslt = new byte[leng + catLen];
                if( prepend)
                {
                    if( catLen > 0)
                    {
                        try { Array.Copy(cat, catOffs, rslt, 0, catLen); } catch { }
                    }
                    Array.Copy(_bin, offset + StartPos, rslt, catLen , leng);
                }else
                {
                    Array.Copy(_bin, offset + StartPos, rslt, 0, leng );
                    if (catLen > 0)
                    {
                        try { Array.Copy(cat, catOffs, rslt, leng, catLen); } catch { }
                    }
                }
                return rslt;
            }
            catch { }
            return null;
        }
        /// <summary>
        /// Passes the absolute index offset + StartPos to kjw.writeBin_one and returns true only
        /// when the count it returns equals writeLength.
        /// </summary>
        public bool writeToFile(KjLog kjw,int offset,int writeLength)
        {
            if (kjw == null) { return false; }
            try
            {
                int res = kjw.writeBin_one(_bin, writeLength, offset + StartPos);
                if (writeLength == res) { return true; }
                return false;
            }catch { }
            return false;
        }
        /// <summary>
        /// Bytes remaining after relative offset offs; the result goes negative when offs exceeds
        /// Length.
        /// </summary>
        public int validLength(int offs)
        {
            return _len - StartPos - offs;
        }
        /// <summary>
        /// The logical end as an absolute index, which the x_ methods work with, unlike Length,
        /// which counts from StartPos.
        /// </summary>
        public int x_len
        {
            get { return _len; }
        }
        /// <summary>
        /// Unlike indexOf, both the start sPos and the result are absolute indexes into Buffer, and
        /// only the first keyLen bytes of key are compared. Codes: -1 when the key cannot fit
        /// before _len, -2 for a bad key, -3 for a negative start, -4 when not found, -5 when an
        /// exception is caught.
        /// </summary>
        public int x_indexOf(int sPos, byte[] key, int keyLen)
        {
            try
            {
                if (  _bin == null || _len < (sPos + keyLen) ) { return -1; }
                if (keyLen < 1 || key == null) { return -2; }
                if (sPos < 0) { return -3; }
                int p, s;
                // loopEnd is the last index at which keyLen bytes still fit before _len, so the
                // inner compare stays inside the data.
                int loopEnd = _len - keyLen;
                int result = -4; int rn = -1;
                unsafe {
                    fixed (byte* bp = _bin , kp = key)
                    {
                        for (p = sPos; p <= loopEnd; p++)
                        {
                            if ( *(bp+p) == *kp )
                            {
                                rn = 0;
                                for (s = 0; s < keyLen; s++)
                                {
                                    if (*(bp + p+s) != *(kp + s)) { break; }
                                    rn++;
                                }
                                if (rn == keyLen) { result = p; break; }
                            }
                        }
                    }
                }
                return result;
            }
            catch { }
            return -5;
        }
        /// <summary>
        /// Returns the first absolute index from sPos whose byte is not among key[0..keyLen), or -4
        /// when every remaining byte is in that set; with CrLf this skips a run of CR and LF bytes.
        /// Membership is tested with the static indexOf over the key itself.
        /// </summary>
        public int x_indexOutof(int sPos, byte[] key, int keyLen)
        {
            if ( _bin == null || _len < 1) { return -1; }
            if (key == null || keyLen < 1) { return -2; }
            if (sPos < 0 || sPos >=_len) { return -3; }
            int p;
            int result = -4;
            try
            {
                for (p = sPos; p < _len; p++)
                {
                    int vidx = indexOf(key, 0, keyLen, _bin[p]);
                    if (vidx < 0) { result = p; break; }
                }
            }
            catch { }
            return result;
        }
        /// <summary>
        /// Returns at once when KjString.isNOZLS(str) is true; otherwise encodes with code page
        /// 65001 and prepends the bytes. Every failure is swallowed and leaves the data as it was.
        /// </summary>
        public void prepend_asUTF8(string str)
        {
            try
            {
                if (KjString.isNOZLS(str)) { return; }
                Encoding enc = null;
                try
                {
                    enc = Encoding.GetEncoding(65001);
                }catch { }
                byte[] dat = null;
                try
                {
                    dat = enc.GetBytes(str);
                }catch { }
                if (dat != null)
                {
                    prepend(dat, 0, dat.Length);
                }
            }catch { }
        }
        /// <summary>
        /// Puts bin[sPos..sPos+len) in front of the data; a null bin or a range past its end does
        /// nothing. Empty data adopts bin itself without copying, with the data being exactly that
        /// range. When at least len consumed bytes lie before _sPos, the bytes are copied into that
        /// room and _sPos moves back: _sPos 4 and len 3 write indexes 1 to 3 and leave _sPos 1.
        /// Otherwise a new array of exactly Length + len bytes is built from index 0.
        /// </summary>
        public void prepend( byte[] bin , int sPos,int len)
        {
            if (bin == null) { return; }
            if (bin.Length < (sPos + len)) { return; }
            if (Length < 1)
            {
                _bin = bin;
                _len = len + sPos;
                _sPos = sPos;
                return;
            }
            try
            {
                if( _sPos >= len)
                {
                    _sPos -= len;
                    Array.Copy(bin, sPos, _bin , _sPos , len);
                    return;
                }
                int newLen = Length + len;
                byte[] work = new byte[newLen];
                Array.Copy(bin, sPos, work, 0, len);
                Array.Copy(_bin,_sPos, work, len, Length);
                _bin = work;
                _len = work.Length;
                _sPos = 0;
            } catch(Exception ex)
            {
                eLog("[prepend]", ex);
            }
        }
        /// <summary>
        /// Encodes with code page 65001 and appends; a null str throws inside and gives false.
        /// </summary>
        public bool append_asUtf8(string str)
        {
            try
            {
                Encoding enc = Encoding.GetEncoding(65001);
                byte[] bin = enc.GetBytes(str);
                append(bin, 0, bin.Length);
                return true;
            }catch { }
            return false;
        }
        /// <summary>
        /// Encodes str through TextEnc.getEncoding with us-ascii.
        /// </summary>
        public bool append(string str)
        {
            return append("us-ascii", str);
        }
        /// <summary>
        /// True once the bytes are appended; false when the encoding cannot be obtained or the
        /// string cannot be encoded.
        /// </summary>
        public bool append(string encType, string str)
        {
            try
            {
                Encoding enc = TextEnc.getEncoding(encType);
                byte[] bin = enc.GetBytes(str);
                append(bin, 0, bin.Length);
                return true;
            } catch {  }
            return false;
        }
        /// <summary>
        /// Copies the other object's data, from its StartPos for its Length bytes.
        /// </summary>
        public void append( KjByte apd)
        {
            try
            {
                append(apd._bin, apd.StartPos, apd.Length);
            }catch { }
        }
        /// <summary>
        /// startIndex is relative to apd's StartPos, and the count shrinks by the same amount.
        /// </summary>
        public void append(KjByte apd, int startIndex)
        {
            try
            {
                append(apd.Buffer, apd.StartPos+ startIndex, apd.Length-startIndex);
            }
            catch { }
        }
        /// <summary>
        /// Appends the 8 bytes BitConverter.GetBytes gives, in the machine's byte order.
        /// </summary>
        public bool append(long val)
        {
            try
            {
                byte[] wb = BitConverter.GetBytes(val);
                append(wb, 0, wb.Length);
                return true;
            } catch { }
            return false;
        }
        /// <summary>
        /// Appends val as four bytes, most significant first: 0x12345678 becomes 12 34 56 78.
        /// </summary>
        public void append_4byteBigEnd(uint val)
        {
            byte[] ar = new byte[4];
            set_4byteUintBigEndian(ar, 0, val);
            append(ar, 0, 4);
        }
        /// <summary>
        /// Appends val / 256 then val % 256 as two bytes, so 300 becomes 0x01 0x2C.
        /// </summary>
        public void append_2byteBigEnd(int val)
        {
            byte[] ar = new byte[2];
            set_2byteIntBigEndian(ar, 0, val);
            append(ar, 0, 2);
        }
        public void append( byte[] bin)
        {
            if( bin == null ) { return ; }
            if (bin.Length < 1) { return ; }
            append(bin, 0, bin.Length);
        }
        /// <summary>
        /// Appends bin[sPos..sPos+len); a null bin or a range past its end does nothing. Empty data
        /// gets a new exact copy of the range, whereas prepend adopts the array. When the room
        /// after _len holds len bytes, they are copied there in place. Otherwise a new array of
        /// twice the combined length is made with the data moved to index 0, leaving spare room for
        /// later appends: Length 10 and len 6 give an array of 32 with _len 16 and _sPos 0.
        /// </summary>
        public void append(byte[] bin,int sPos,int len)
        {
            if (bin == null) { return ; }
            if( bin.Length < ( sPos + len)) { return; }
            if( Length < 1)
            {
                _bin = new byte[len];
                Array.Copy(bin, sPos, _bin, 0, len);
                _len = len;
                _sPos = 0;
                return;
            }
            try
            {
                if( (_bin.Length - _len) >= len)
                {
                    // サイズにゆとりがあるケース
                    Array.Copy(bin, sPos, _bin, _len, len );
                    _len += len;
                }
                else
                {
                    // サイズがない、メモリ拡張
                    int newLen = Length + len;
                    byte[] work = new byte[newLen *2];
                    Array.Copy(_bin, _sPos, work, 0, Length);
                    Array.Copy(bin, sPos, work, Length, len);
                    _bin = work;
                    _len = newLen;
                    _sPos = 0;
                }
            } catch (Exception ex)
            {
                eLog("[append]", ex);
            }
        }
        /// <summary>
        /// True when the encoded string has exactly Length bytes and match(0, ...) accepts them at
        /// the start of the data.
        /// </summary>
        public bool isEquals(string asciiImage)
        {
            byte[] dt = ByteConv.ToUtf8(asciiImage);
            if (dt == null) { return false; }
            if (dt.Length != Length) { return false; }
            return match(0, dt, dt.Length);
        }
        /// <summary>
        /// Compares the encoded string at relative offset through the three-argument match.
        /// </summary>
        public bool match(int offset, string asciiImage)
        {
            byte[] dt = ByteConv.ToUtf8(asciiImage);
            if (dt == null) { return false; }
            return match(offset, dt, dt.Length);
        }
        /// <summary>
        /// A null dat throws on dat.Length and gives false.
        /// </summary>
        public bool match(int offset, byte[] dat)
        {
            try
            {
                int lng = dat.Length;
                return match(offset, dat, lng);
            }
            catch { }
            return false;
        }
        /// <summary>
        /// Reads eight bytes at relative offset in the machine's byte order through BitConverter;
        /// when they do not fit, false is returned and rslt keeps its value.
        /// </summary>
        public bool read_8byteIntLittleEnd(int offset,ref long rslt)
        {
            try
            {
                rslt = BitConverter.ToInt64(_bin, StartPos+ offset);
                return true;
            }
            catch { }
            return false;
        }
        /// <summary>
        /// Same for four bytes.
        /// </summary>
        public bool read_4byteIntLittleEnd(int offset, ref int rslt)
        {
            try
            {
                rslt = BitConverter.ToInt32(_bin, StartPos + offset);
                return true;
            }
            catch { }
            return false;
        }
        /// <summary>
        /// Reads four bytes at relative offset, most significant first; false when they do not fit.
        /// </summary>
        public bool read_4byteUintBigEnd(int offset, ref uint rslt)
        {
            try
            {
                rslt = read_4byteUintBigEndian(_bin, StartPos + offset);
                return true;
            } catch { }
            return false;
        }
        /// <summary>
        /// Reads two bytes as high * 256 + low, so 0x01 0x2C gives 300; false when they do not fit.
        /// </summary>
        public bool read_2byteUintBigEnd(int offset, ref uint rslt)
        {
            try
            {
                rslt = read_2byteUintBigEndian(_bin, StartPos+offset);
                return true;
            }
            catch { }
            return false;
        }
        /// <summary>
        /// Two bytes in machine order through ToInt16, sign-extended into the int.
        /// </summary>
        public bool read_2byteIntLittleEnd(int offset, ref int rslt)
        {
            try
            {
                rslt = BitConverter.ToInt16(_bin, StartPos + offset);
                return true;
            }
            catch { }
            return false;
        }
        /// <summary>
        /// True when the single byte at relative offset equals any byte in chars; an out-of-range
        /// offset or a null chars gives false.
        /// </summary>
        public bool isCharOfAny(int offset, byte[] chars)
        {
            try
            {
                for (int p = 0; p < chars.Length; p++)
                {
                    if (_bin[offset + StartPos] == chars[p]) { return true; }
                }
            }
            catch { }
            return false;
        }
        /// <summary>
        /// Relative access to the data. Reads outside it return 0, which looks the same as a real
        /// zero byte, and writes outside it are ignored; writes inside go straight into the array,
        /// which may be shared.
        /// </summary>
        public byte this[int offset]
        {
            get
            {
                int offs = offset + StartPos;
                if (offs < 0 || offs >= _len) { return 0; }
                return _bin[offs];
            }
            set
            {
                int offs = offset + StartPos;
                if (offs < 0 || offs >= _len) { return ; }
                _bin[offs] = value;
            }
        }
        /// <summary>
        /// Forward scan for one byte from relative offset to the logical end, returning a relative
        /// index; -1 when the start is outside the data or the byte is absent.
        /// </summary>
        public int indexOf(int offset, byte key)
        {
            int p;

            int newStartPos = offset + StartPos;
            if (newStartPos < 0 || newStartPos >= _len) { return -1; }
            try
            {

                unsafe
                {
                    fixed (byte* kp = _bin)//kは基本位置を指している
                    {
                        for (p = newStartPos; p < _len; p++)//pを１づつ動していく
                        {
                            if (*(kp+p) == key)
                            {
                                return p - StartPos;
                            }
                        }
                    }
               }
            }
            catch { }
            return -1;
        }
        /// <summary>
        /// Returns the relative index of the first byte from offset on that equals any of keys,
        /// with the pointer cp moving in step with p. -1 when none is found, when the start is
        /// outside the data, or when keys is null.
        /// </summary>
        public int indexOfAny(int offset, params byte[] keys)
        {
            int p,ip;
            int newStartPos = offset + StartPos;
            if (newStartPos < 0 || newStartPos >= _len) { return -1; }
            try
            {
                unsafe
                {
                    //指定番目の要素
                    fixed (byte* kp = _bin)
                    {
                        byte* cp = kp + newStartPos;//指定番目の値へ
                        for (p = newStartPos; p < _len; p++)
                        {
                            for (ip = 0; ip < keys.Length; ip++)
                            {
                                if (*cp == keys[ip])
                                {
                                    return p - StartPos;
                                }
                            }
                            cp++;//次の値
                        }
                    }
                }
            }
            catch { }
            return -1;
        }
        /// <summary>
        /// Opposite test: the relative index of the first byte not in keys, such as the first byte
        /// after leading spaces and tabs; -1 when every remaining byte is in keys.
        /// </summary>
        public int indexOutofAny(int offset, params byte[] keys)
        {
            int p, ip;
            int newStartPos = offset + StartPos;
            bool found;
            if (newStartPos < 0 || newStartPos >= _len) { return -1; }
            try
            {
                unsafe
                {
                    fixed (byte* kp = _bin)
                    {
                        byte* cp = kp + newStartPos;
                        for (p = newStartPos; p < _len; p++)
                        {
                            found = false;
                            for (ip = 0; ip < keys.Length; ip++)
                            {
                                if (*cp == keys[ip])
                                {
                                    found = true;break;
                                }
                            }
                            if (!found) { return p - StartPos; }
                            cp++;
                        }
                    }
                }
            }
            catch { }
            return -1;
        }
        /// <summary>
        /// srcLen is an exclusive end index, not a count from sPos. Returns -3 for a null or empty
        /// range, -2 when sPos is at or past srcLen, and -1 when not found.
        /// </summary>
        public static int indexOf(byte[] src, int sPos, int srcLen, byte b)
        {
            if (src == null || srcLen < 1) { return -3; }
            if( sPos >= srcLen) { return -2; }
            try
            {
                for( int p = sPos; p < srcLen ; p++)
                {
                    if( src[p] == b ) { return p; }
                }
            }catch { }
            return -1;
        }
        //最初に現れるwordの位置を返します
        public static int indexOf( byte[] src, int srcLen, byte[] key,int keyLen)
        {
            // Searches from index 0, with srcLen used as the window length.
            return indexOf(src, 0, srcLen, key, keyLen);
        }
        /// <summary>
        /// The window is [sPos, sPos + checkLen), and the whole key must lie inside it. A negative
        /// sPos counts back from the array end, so -4 on a 10-byte array means 6, and a negative
        /// checkLen means the rest of the array. Only keyLen bytes of key are used. Codes -2 to -8
        /// report bad arguments in the order they are checked; -1 means not found or a caught
        /// exception.
        /// </summary>
        public static int indexOf(byte[] src, int sPos, int checkLen, byte[] key, int keyLen)
        {

            int p, s;
            int ret = -1;
            if (src == null) { return -1; }
            if (sPos < 0) { sPos = src.Length + sPos; if (sPos < 0) { return -2; } }
            if (sPos >= src.Length) { return -3; }
            if (checkLen < 0) { checkLen = src.Length - sPos; if (checkLen < 0) { return -4; } }
            if (checkLen == 0) { return -5; }
            if (src.Length < (sPos + checkLen)) { return -6; }
            if (key == null || keyLen < 1) { return -7; }
            if (key.Length < keyLen) { return -8; }
            ret = -1;
            int checkEInit = sPos + checkLen;
            int rn = -1;
            try
            {
                for (p = sPos; p < checkEInit; p++)
                {
                    if( (src[p] == key[0]) )
                    {
                        rn = 0;
                        for (s = 0; s < keyLen; s++)
                        {
                            // A match running past the window end stops here with rn short, so it
                            // is not reported.
                            if( (p+ s) >= checkEInit) { break; }
                            if (src[p+ s] != key[s])
                            {
                                break;
                            }
                            rn++;
                        }
                        if (rn == keyLen)
                        {
                            ret = p; break;
                        }
                    }
                    if (ret >= 0) { break; }
                }
            }catch { }
            return ret;
        }
        public static int indexOf( byte[] src, string ascii_src)
        {
            return indexOf(src, ascii_src,0);
        }
        /// <summary>
        /// Converts the string with ByteConv.ToUtf8; a null result gives -4 from the byte overload.
        /// </summary>
        public static int indexOf(byte[] src, string ascii_src, int startIndex)
        {
            byte[] key = ByteConv.ToUtf8(ascii_src);
            return indexOf(src, key, startIndex);
        }
        /// <summary>
        /// Searches the whole array from startIndex. The last start tried is src.Length -
        /// key.Length, so a key longer than what remains gives -1. Codes: -1 for a negative start,
        /// -2 for an empty source, -3 for a start past the end, -4 for a bad key.
        /// </summary>
        public static int indexOf(byte[] src, byte[] key, int startIndex)
        {
            int p, s;

            int ret = -1;

            if (startIndex < 0) { return -1; }
            if (src == null || src.Length < 1) { return -2; }
            if (src.Length <= startIndex) { return -3; }
            if (key == null || key.Length < 1) { return -4; }
            int loopEnd = src.Length - key.Length;
            ret = -1;
            for (p = startIndex; p <= loopEnd; p++)
            {
                if (src[p] == key[0])
                {
                    int rn = 0;
                    for (s = 0; s < key.Length; s++)
                    {
                        if (src[p + s] != key[s]) { break; }
                        rn++;
                    }
                    if( rn == key.Length) { ret = p; }
                }
                if (ret >= 0) { break; }
            }
            return ret;
        }
        /// <summary>
        /// srcLen is the exclusive end index, and a negative one means the array length. The key
        /// must fit fully before it, since loopEnd is srcLen - key.Length. Returns -1 for not found
        /// or a null src, -2 for a negative start, -3 for an empty range, -4 for an empty key, and
        /// -10 when an exception is caught, such as for a null key.
        /// </summary>
        public static unsafe int IndexOf(byte[] src, byte[] key, int srcStartIndex, int srcLen)
        {
            try
            {
                int p, s;
                int ret = -1;

                if (src == null) { return -1; }
                if (srcStartIndex < 0) { return -2; }
                if (srcLen < 0) { srcLen = src.Length; }
                if (srcLen < 1 || srcLen <= srcStartIndex) { return -3; }
                if (key.Length < 1) { return -4; }
                int loopEnd = srcLen - key.Length;
                ret = -1;
                int rn = -1;
                int keyMax = key.Length;
                fixed (byte* spp = src, kp = key)
                {
                    for (p = srcStartIndex; p <= loopEnd; p++)
                    {
                        if ( *(spp+p) == * kp )
                        {
                            rn = 0;
                            for (s = 0; s < keyMax; s++)
                            {
                                if ( *(spp + p + s) != *(kp + s) ) { break; }
                                rn++;
                            }
                            if (rn == keyMax) { ret = p;break; }
                        }
                    }
                }
                return ret;
            }catch { }
            return -10;
        }
        /// <summary>
        /// Byte form of the same search, with the same meaning of srcLen and the same codes, but
        /// without exception handling.
        /// </summary>
        public static int IndexOf(byte[] src, byte key, int srcStartIndex, int srcLen)
        {
            if (src == null) { return -1; }
            if (srcStartIndex < 0) { return -2; }
            if (srcLen < 0) { srcLen = src.Length; }
            if (srcLen < 1 || srcLen <= srcStartIndex) { return -3; }
            for (int p= srcStartIndex;p< srcLen;p++)
            {
                if( src[p] == key ) { return p; }
            }
            return -1;
        }
        /// <summary>
        /// The key bytes come from ByteConv.ToUtf8; a null result throws inside IndexOf and gives
        /// -10.
        /// </summary>
        public static int IndexOf(byte[] src, string utf8_key, int srcStartIndex, int srcLen)
        {
            byte[] key = ByteConv.ToUtf8(utf8_key);
            return IndexOf(src, key, srcStartIndex, srcLen);
        }
        /// <summary>
        /// Builds the invariant-culture upper- and lower-case forms of the key and lets IndexOf_W
        /// accept either byte at each position, so host matches HoSt. The forms are compared index
        /// by index, which works when they have the same byte length, as with ASCII keys. A null
        /// key gives -10.
        /// </summary>
        public static int IndexOf_igC(byte[] src, string utf8_key, int srcStartIndex, int srcLen)
        {
            try
            {
                byte[] keyUpr = ByteConv.ToUtf8(utf8_key.ToUpper(CultureInfo.InvariantCulture));
                    byte[] keyLwr = ByteConv.ToUtf8(utf8_key.ToLower(CultureInfo.InvariantCulture));
                return IndexOf_W(src, keyUpr,keyLwr, srcStartIndex, srcLen);
            }
            catch { }
            return -10;
        }
        /// <summary>
        /// Codes follow IndexOf, with -5 and -6 for an empty upper or lower key; only ascUp's
        /// length bounds the loop and the compare.
        /// </summary>
        public static unsafe int IndexOf_W(byte[] src, byte[] ascUp , byte[] ascLw , int srcStartIndex, int srcLen)
        {
            try
            {
                int p, s;
                int ret = -1;

                if (src == null) { return -1; }
                if (srcStartIndex < 0) { return -2; }
                if (srcLen < 0) { srcLen = src.Length; }
                if (srcLen < 1 || srcLen <= srcStartIndex) { return -3; }
                if (ascUp.Length < 1) { return -5; }
                if (ascLw.Length < 1) { return -6; }
                int loopEnd = srcLen - ascUp.Length;
                ret = -1;
                int rn = -1;
                int keyMax = ascUp.Length;
                fixed (byte* spp = src, kp = ascUp,ip= ascLw)
                {
                    for (p = srcStartIndex; p <= loopEnd; p++)
                    {
                        if (*(spp + p) == *kp || *(spp + p) == *ip )
                        {
                            rn = 0;
                            for (s = 0; s < keyMax; s++)
                            {
                                if (*(spp + p + s) != *(kp + s) && *(spp + p + s) != *(ip + s)) { break; }
                                rn++;
                            }
                            if (rn == keyMax) { ret = p; break; }
                        }
                    }
                }
                return ret;
            }
            catch { }
            return -10;
        }
        /// <summary>
        /// Returns the first index in [srcStartIndex, srcLen) whose byte is not among the bytes of
        /// charArray; a source of space, tab, a, b with a set of space and tab gives 2. Returns -5
        /// when every byte is in the set, and -4 when the set is empty.
        /// </summary>
        public static int indexOutOf(byte[] src, int srcStartIndex,int srcLen,string charArray)
        {
            if (src == null) { return -1; }
            if (srcStartIndex < 0) { return -2; }
            if (srcLen < 0) { srcLen = src.Length; }
            if (srcLen < 1 || srcLen <= srcStartIndex) { return -3; }
            byte[] chList = ByteConv.ToUtf8(charArray);
            if (chList == null || chList.Length < 1) { return -4; }
            for (int p= srcStartIndex;p< srcLen;p++)
            {
                bool found = false;
                for (int c= 0; c < chList.Length; c++)
                {
                    if (src[p] == chList[c]) {
                        found = true;break;
                    }
                }
                if (!found) { return p; }
            }
            return -5;
        }
        /// <summary>
        /// Compares from index 0 over the full array length.
        /// </summary>
        public static bool isStartsWith_igC( byte[] src , string utf8_key)
        {
            try
            {
                byte[] keyUpr = ByteConv.ToUtf8(utf8_key.ToUpper(CultureInfo.InvariantCulture));
                byte[] keyLwr = ByteConv.ToUtf8(utf8_key.ToLower(CultureInfo.InvariantCulture));
                return isStartsWith_W(src, src.Length, 0 ,keyUpr, keyLwr);
            }
            catch { }
            return false;
        }
        public static bool isStartsWith_igC(byte[] src, int srcLen, int sPos, string utf8_key)
        {
            try
            {
                byte[] keyUpr = ByteConv.ToUtf8(utf8_key.ToUpper(CultureInfo.InvariantCulture));
                byte[] keyLwr = ByteConv.ToUtf8(utf8_key.ToLower(CultureInfo.InvariantCulture));
                return isStartsWith_W(src, srcLen, sPos , keyUpr, keyLwr);
            }
            catch { }
            return false;
        }
        /// <summary>
        /// Compares ascUp.Length bytes from sPos, accepting at each index the byte from either
        /// form. False when sPos is negative or when the key's last index eEnd is not below both
        /// srcLen and the array length. Exceptions, such as for a null array, give false.
        /// </summary>
        public static unsafe bool isStartsWith_W(byte[] src,int srcLen,int sPos , byte[] ascUp, byte[] ascLw)
        {
            try
            {
                if( ascUp.Length < 1) { return false; }
                if (src.Length < 1) { return false; }
                if( sPos < 0) { return false; }
                int eEnd = sPos + ascUp.Length - 1;
                if (eEnd >= srcLen) { return false; }
                if( eEnd >= src.Length ) { return false; }

                int s = 0;
                fixed (byte* ap = src , up=ascUp , lp=ascLw)
                {
                    //srcStartIndexが先頭
                    for (int p = sPos; p <= eEnd; p++)
                    {
                        if ( *(ap+p) != *(up + s) && *(ap + p) != *(lp + s) ){ return false;}
                        s++;
                    }
                }
                return true;
            }catch { }
            return false;
        }
        public static bool isStartsWith( byte[] src , string ascii_image)
        {
            if (src == null) { return false; }
            return isStartsWith(src, src.Length, ascii_image);
        }
        /// <summary>
        /// Compares src from index 0 against the bytes of ascii_image, returning false at the first
        /// difference and true after the last image byte matches; null or empty inputs give false.
        /// </summary>
        public static bool isStartsWith(byte[] src,int srcLen , string ascii_image)
        {
            int s;

            byte[] dat = ByteConv.ToUtf8(ascii_image);
            if (dat == null || dat.Length < 1) { return false; }
            if( src == null || src.Length < 1) { return false; }
            
            s = 0;
            for (int p= 0;p< src.Length; p++)
            {
                if (src[p] != dat[s]){return false; }
                s++;
                if( s >= dat.Length) { break; }
            }
            return true;
        }
        /// <summary>
        /// Compares backward from the last byte of src against the image's bytes from its last
        /// byte, so it checks the tail of the array; null or empty inputs give false.
        /// </summary>
        public static bool isEndsWith(byte[] src, int srcLen, string ascii_image)
        {
            int sp;
            byte[] dat = ByteConv.ToUtf8(ascii_image);
            if (dat == null || dat.Length < 1) { return false; }
            if (src == null || src.Length < 1) { return false; }

            sp = dat.Length - 1;
            for (int p = src.Length - 1; p >=0; p--)
            {
                if (src[p] !=dat[sp]) { return false; }
                sp--;
                if (sp< 0) { break; }
            }
            return true;
        }
        /// <summary>
        /// Reads dat[datLen - 1]; false for a null array, or for datLen below 1 or above the array
        /// length, and btx is then left as it was.
        /// </summary>
        public static bool get_lastByte(byte[] dat,int datLen, ref byte btx)
        {
            if (dat == null) { return false; }
            if (dat.Length < datLen) { return false; }
            if (datLen < 1) { return false; }
            try
            {
                btx = dat[datLen - 1];
            } catch { return false; }
            return true;
        }
        /// <summary>
        /// Returns the value's bytes most significant first with leading zero bytes dropped: 0x1234
        /// gives 12 34, 256 gives 01 00, and 0 gives one zero byte. bb collects the bytes least
        /// significant first by shifting, and on little-endian machines the copy reverses them. A
        /// negative value gives an empty array, because the loop runs only while the value is
        /// positive.
        /// </summary>
        public static byte[] convIntToBigEndianArray(int dwInput)
        {
            if (dwInput== 0)
            {
                return new byte[1];
            }
            int p;
            int wi = dwInput;
            byte[] bb = new byte[8];
            int c = 0;

            while (wi > 0)
            {
                bb[c] = (byte)(wi & 0xff);
                wi >>= 8;
                c++;
            }
            int xLen = c;
            byte[] res = new byte[xLen];
            bool isLittleEndian = BitConverter.IsLittleEndian;
            if(isLittleEndian)
            {
                for (p = 0; p < xLen; p++)
                {
                    res[p] = bb[xLen-p-1];
                }
            } else
            {
                for (p = 0; p < xLen; p++)
                {
                    res[p] = bb[p];
                }
            }
            return res;
        }
        /// <summary>
        /// Long form of the same conversion.
        /// </summary>
        public static byte[] convLongToBigEndianArray(long dwInput)
        {
            if (dwInput == 0)
            {
                return new byte[1];
            }
            int p;
            long wi = dwInput;
            byte[] bb = new byte[16];
            int c = 0;

            while (wi > 0)
            {
                bb[c] = (byte)(wi & 0xff);
                wi >>= 8;
                c++;
            }
            int xLen = c;
            byte[] res = new byte[xLen];
            bool isLittleEndian = BitConverter.IsLittleEndian;
            if (isLittleEndian)
            {
                for (p = 0; p < xLen; p++)
                {
                    res[p] = bb[xLen - p - 1];
                }
            }
            else
            {
                for (p = 0; p < xLen; p++)
                {
                    res[p] = bb[p];
                }
            }
            return res;
        }
        /// <summary>
        /// Zeroes the array before dropping the caller's reference, so any other reference to the
        /// same array sees only zeros.
        /// </summary>
        public static void clearAndFree(ref byte[] buf)
        {
            if( buf == null) { return; }
            Array.Clear(buf,0, buf.Length);
            buf = null;
        }
        /// <summary>
        /// Writes val / 256 and val % 256, so 300 gives 01 2C; false when dst is too short, though
        /// the first byte may already have been written.
        /// </summary>
        public static bool set_2byteIntBigEndian(byte[] dst, int offset, int val)
        {
            try
            {
                dst[offset] = (byte)(val / 256);
                dst[offset + 1] = (byte)(val % 256);
                return true;
            } catch { }
            return false;
        }
        /// <summary>
        /// Writes three bytes, most significant first: 70000 gives 01 11 70, from 70000 / 65536 =
        /// 1, 4464 / 256 = 17 and 70000 % 256 = 112.
        /// </summary>
        public static bool set_3byteIntBigEndian(byte[] dst, int offset, int val)
        {
            try
            {
                dst[offset] = (byte)(val / 65536);
                dst[offset + 1] = (byte)((val%65536)/256);
                dst[offset + 2] = (byte)(val % 256);
                return true;
            }
            catch { }
            return false;
        }
        /// <summary>
        /// Masks out each byte and shifts it down, writing most significant first; false when four
        /// bytes do not fit at offset.
        /// </summary>
        public static bool set_4byteUintBigEndian(byte[] dst, int offset, uint val)
        {
            try
            {
                uint calc = val & 0xff000000;
                calc >>= 24;
                dst[offset] = (byte)calc;
                calc = val & 0x00ff0000;
                calc >>= 16;
                dst[offset + 1] = (byte)calc;

                calc = val & 0x0000ff00;
                calc >>= 8;
                dst[offset + 2] = (byte)calc;
                calc = val & 0x000000ff;
                dst[offset + 3] = (byte)calc;
                return true;
            }
            catch { }
            return false;
        }
        /// <summary>
        /// No range check here, so callers see an IndexOutOfRangeException; the instance readers
        /// catch it.
        /// </summary>
        public static uint read_2byteUintBigEndian(byte[] dat, int offset)
        {
            return ((uint)dat[offset])* 0x100 + dat[offset + 1];
        }
        /// <summary>
        /// Assembles four bytes, most significant first, so 12 34 56 78 gives 0x12345678.
        /// </summary>
        public static uint read_4byteUintBigEndian(byte[] dat, int offset)
        {
            uint val = dat[offset];
            val <<= 24;
            uint tmp = dat[offset + 1];
            tmp <<= 16;
            uint tmp2 = dat[offset + 2];
            tmp2 <<= 8;
            uint tmp3 = dat[offset + 3];
            val |= tmp;
            val |= tmp2;
            val |= tmp3;
            return val;
        }
        /// <summary>
        /// Reads the first four address bytes with BitConverter.ToUInt32 and returns
        /// TripleUint.uint32Reverse of that value; any exception, such as for a null address, gives
        /// def. For IPv6 only the leading four bytes are read.
        /// </summary>
        public static uint read_4byteUintBigEndian( IPAddress ipAddress , uint def)
        {
            try
            {
                byte[] ai = ipAddress.GetAddressBytes();
                uint val = BitConverter.ToUInt32(ai, 0);
                return TripleUint.uint32Reverse(val);
            }catch { }
            return def;
        }
        public static bool Equals(byte[] d1, int d1Len, string comp_str)
        {
            return Equals(d1, 0, d1Len, comp_str);
        }
        /// <summary>
        /// Checks that the encoded comp_str appears at d1Pos and ends no later than d1Len, which is
        /// an absolute end; bytes after it up to d1Len are not compared. A null comp_str matches
        /// only a null d1 with zero position and length, and an empty one matches only zero
        /// position and length.
        /// </summary>
        public static bool Equals(byte[] d1,int d1Pos,int d1Len, string comp_str)
        {
            if (comp_str == null)
            {
                if (d1 == null && d1Len == 0 && d1Pos == 0) { return true; }
                return false;
            }
            if (d1Len == 0 && d1Pos == 0 && comp_str.Length == 0) { return true; }
            if (d1Pos >= d1Len) { return false; }
            int p;
            byte[] d2 = ByteConv.ToUtf8(comp_str);
            if (d2 == null || d2.Length <1) { return false; }
            if( ( d1Pos + d2.Length) > d1Len) { return false; }
            for( p= 0;p< d2.Length; p++)
            {
                if (d1[d1Pos+p] != d2[p]) { return false; }
            }
            return true;
        }
        /// <summary>
        /// Compares the first compareLength bytes. A count of 0 is true at once, even for null
        /// arrays, and a negative count requires d1Len == d2Len and compares all of it. Both null
        /// is true, one null is false, and either length below the count is false.
        /// </summary>
        public static bool Equals(byte[] d1, int d1Len, byte[] d2, int d2Len, int compareLength)
        {
            if (compareLength == 0) { return true; }

            if (compareLength < 0)
            {
                //コンペアするサイズ loopは検出したほうのサイズで
                //一致するものは一致するほうのlength
                if (d1Len != d2Len) { return false; }
                compareLength = d1Len;
            }
            if (d1 == null && d2 == null ) { return true; }
            if (d1 == null || d2 == null) { return false; }
            if (d1Len < compareLength) { return false; }
            if (d2Len < compareLength) { return false; }
            int i;
            for (i = 0; i < compareLength; i++)
            {
                if (d1[i] != d2[i])
                {
                    return false; ;
                }
            }
            return true;
        }
        /// <summary>
        /// Full equality of length and content; two nulls count as equal.
        /// </summary>
        public static bool Equals( byte[] d1 , byte[] d2 )
        {
            if( d1== null && d2 == null ) { return true; }
            if( d1 == null || d2 == null ) { return false; }
            int i;
            int ln = d1.Length;
            if( ln != d2.Length ) { return false; }
            for(i = 0;i< ln; i++)
            {
                if( d1[i] != d2[i]) { return false; }
            }
            return true;
        }
        /// <summary>
        /// Same rules as Equals, but compares the last compareLength bytes of each logical length
        /// by walking backward: abcde with length 5 and de with length 2 match for a count of 2.
        /// </summary>
        public static bool RevEquals(byte[] d1, int d1Len, byte[] d2, int d2Len, int compareLength)
        {
            if (compareLength == 0) { return true; }
            if (compareLength < 0)
            {   //コンペアするサイズ loopは検出したほうのサイズで
                if (d1Len != d2Len) { return false; }
                compareLength = d1Len;
            }
            if (d1 == null && d2 == null) { return true; }
            if (d1 == null || d2 == null) { return false; }
            if (d1Len < compareLength) { return false; }
            if (d2Len < compareLength) { return false; }
            int i;
            int idx1 = d1Len-1;
            int idx2 = d2Len-1;
            for (i = 0; i < compareLength; i++)
            {
                if (d1[idx1] != d2[idx2])
                {
                    return false;
                }
                idx1--;idx2--;
            }
            return true;
        }
        /// <summary>
        /// Tests whether the first d1Len bytes of d1 end with the encoded string.
        /// </summary>
        public static bool RevEquals(byte[] d1, int d1Len, string asc_str)
        {
            byte[] d2 = ByteConv.ToUtf8(asc_str);
            if (d2 == null) { return false; }
            return RevEquals(d1,d1Len,d2,d2.Length,d2.Length);
        }
        public static bool RevEquals(byte[] d1,string asc_str)
        {
            byte[] d2 = ByteConv.ToUtf8(asc_str);
            if (d1 == null ) { return false; }
            if(d2 == null ) { return false; }
            return RevEquals(d1, d1.Length, d2, d2.Length, d2.Length);
        }
        /// <summary>
        /// A 0x or 0X prefix selects hexadecimal, anything else decimal, and parsing stops at the
        /// first character that is not a digit: 0x1F gives 31 and 42abc gives 42. No digits, or a
        /// null src, gives def.
        /// </summary>
        public static long readDumpedString( string src , long def)
        {
            try
            {
                byte[] tmp = null;
                if (src.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                {
                    tmp = Encoding.ASCII.GetBytes(src.Substring(2));
                    return readHexString(tmp, 0, def);
                } else
                {
                    tmp = Encoding.ASCII.GetBytes(src);
                    int nxt;
                    return readDecString(tmp, 0, def, out nxt);
                }
            }catch { }
            return def;  
        }
        /// <summary>
        /// Reads hexadecimal digits from index up to the first other byte, shifting the total left
        /// 4 bits per digit, so 1A gives 26. def is returned when index is outside the array or the
        /// first byte is not a digit.
        /// </summary>
        public static long readHexString(byte[] src, int index, long def)
        {
            if (src == null || src.Length <=index ) { return def; }
            if( index < 0) { return def; }
            long r1 = 0;
            int nInpCh = 0;
            for (; index < src.Length; index++)
            {
                char ch = (char)src[index];
                int k = -1;
                switch (ch)
                {
                    case '0':
                        k = 0;
                        break;
                    case '1':
                        k = 1;
                        break;
                    case '2':
                        k = 2;
                        break;
                    case '3':
                        k = 3;
                        break;
                    case '4':
                        k = 4;
                        break;
                    case '5':
                        k = 5;
                        break;
                    case '6':
                        k = 6;
                        break;
                    case '7':
                        k = 7;
                        break;
                    case '8':
                        k = 8;
                        break;
                    case '9':
                        k = 9;
                        break;
                    case 'A':
                    case 'a':
                        k = 10;
                        break;
                    case 'B':
                    case 'b':
                        k = 11;
                        break;
                    case 'C':
                    case 'c':
                        k = 12;
                        break;
                    case 'D':
                    case 'd':
                        k = 13;
                        break;
                    case 'E':
                    case 'e':
                        k = 14;
                        break;
                    case 'F':
                    case 'f':
                        k = 15;
                        break;
                    default:
                        break;
                };
                if (k < 0) { break; }
                r1 <<= 4;
                r1 += k;
                nInpCh++;
            }
            if (nInpCh < 1) { return def; }
            return r1;
        }
        /// <summary>
        /// Reads decimal digits from startIndex; nextIndex is the index of the first non-digit, or
        /// -1 when the digits reach the array end. For example 123 followed by a comma gives 123
        /// with nextIndex 3. No digits gives def.
        /// </summary>
        public static long readDecString(byte[] src, int startIndex, long def,out int nextIndex)
        {
            nextIndex = -1;
            try
            {
                if (src == null || src.Length <= startIndex) { return def; }
                if (startIndex < 0) { return def; }
                long r1 = 0;
                int nInpCh = 0;
                for (int p= startIndex;p < src.Length; p++)
                {
                    char ch = (char)src[p];
                    int k = -1;
                    switch (ch)
                    {
                        case '0':
                            k = 0;
                            break;
                        case '1':
                            k = 1;
                            break;
                        case '2':
                            k = 2;
                            break;
                        case '3':
                            k = 3;
                            break;
                        case '4':
                            k = 4;
                            break;
                        case '5':
                            k = 5;
                            break;
                        case '6':
                            k = 6;
                            break;
                        case '7':
                            k = 7;
                            break;
                        case '8':
                            k = 8;
                            break;
                        case '9':
                            k = 9;
                            break;
                        default:
                            nextIndex = p;
                            break;
                    };
                    if (k < 0) { break; }
                    r1 *= 10;
                    r1 += k;
                    nInpCh++;
                }
                if (nInpCh < 1) { return def; }
                return r1;
            }
            catch { }
            return def;
        }
        /// <summary>
        /// Detects the line-ending style from the first LF: CR LF when a CR precedes it, otherwise
        /// LF alone. With no LF, a CR anywhere gives CR alone, and null data or no line break gives
        /// CR LF. Each call returns a new array.
        /// </summary>
        public static byte[] get_CRLFbyteCode( byte[] src )
        {
            // Null data is passed on with length 0, which yields the CR LF default.
            if( src== null) { return get_CRLFbyteCode(null, 0); }
            return get_CRLFbyteCode(src, src.Length);
        }
        public static byte[] get_CRLFbyteCode(byte[] src,int srcLen)
        {
            int p;
            byte[] def = new byte[2];
            byte[] ht = new byte[1];
            byte[] bg = new byte[1];
            def[0] = 0x0d;
            def[1] = 0x0a;
            ht[0] = 0x0d;
            bg[0] = 0x0a;
            if( src == null) {  return def; }
            //ｌｆならlf返せ crlf?
            for( p= 0;p< srcLen; p++)
            {
                if (src[p] == 0x0a) {
                    if( p == 0) { return bg; }
                    if (src[p-1] == 0x0d) { return def; }
                    return bg;
                }
            }
            for (p = 0; p < srcLen; p++)
            {
                if (src[p] == 0x0d) { return ht; }
            }
            return def;
        }
        /// <summary>
        /// Same detection, but null data or no line break gives null, which keeps an undetected
        /// ending apart from CR LF.
        /// </summary>
        public static byte[] get_CRLFbyteCode_2(byte[] src, int srcLen)
        {
            int p;
            byte[] def = new byte[2];
            byte[] ht = new byte[1];
            byte[] bg = new byte[1];
            def[0] = 0x0d;
            def[1] = 0x0a;
            ht[0] = 0x0d;
            bg[0] = 0x0a;
            if (src == null) {  return null; }
            //ｌｆならlf返せ crlf?
            for (p = 0; p < srcLen; p++)
            {
                if (src[p] == 0x0a)
                {
                    if (p == 0) { return bg; }
                    if (src[p - 1] == 0x0d) { return def; }
                    return bg;
                }
            }
            for (p = 0; p < srcLen; p++)
            {
                if (src[p] == 0x0d) { return ht; }
            }
            return null;
        }
        /// <summary>
        /// Reads a block with kjlg.readBinData(4096, ...) and detects its line ending with
        /// get_CRLFbyteCode; a failed read or a null block gives null, and otherwise CR LF is the
        /// fallback.
        /// </summary>
        public static byte[] get_CRLFbyteCode_ofFile( string binfile)
        {
            KjLog kjlg = new KjLog(binfile, false);
            byte[] gb = null;
            int gl;
            if (!kjlg.readBinData(4096,ref gb, out gl)) {return null;} 
            kjlg.Close();
            if (gb == null) return null;
            byte[] crlf = KjByte.get_CRLFbyteCode(gb);
            if (crlf == null) return null;
            return crlf;
        }
        /// <summary>
        /// Returns dat with every occurrence of srcKey replaced by newKey, or dat unchanged when
        /// the key encodes to nothing or the search within the first datSz bytes gives a negative
        /// result. BindataUtil splits the data at each key; newKey is then appended to every piece
        /// when preIsKey is reported, or to every piece but the last, and connectedData joins them.
        /// </summary>
        public static byte[] swap( byte[] dat,int datSz,string srcKey , string newKey)
        {
            int roopendpos;
            int p;
            BindataUtil struBU = new BindataUtil(null, 0);
            byte[] skp = ByteConv.ToUtf8(srcKey);
            if (skp == null) { return dat; }
            int skpl = skp.Length;
            if( skpl < 1) { return dat; }
            if(KjByte.IndexOf(dat, srcKey, 0, datSz) < 0 ) { return dat; }
            bool preIsKey;
            struBU.split_byBindata(dat, datSz, skp , skpl , false,false,-1,out preIsKey);
            if (preIsKey) {
                struBU.appendTo_ALL(newKey);
            }
            else {
                for (roopendpos = struBU.Length, p = 0; p < roopendpos-1; p++)
                {
                    struBU.appendTo(p, newKey);
                }
            }
            return struBU.connectedData;
        }
        /// <summary>
        /// Replaces old_char with new_char in place across the whole array; a null array is
        /// ignored.
        /// </summary>
        public static void swapChar(byte[] src,byte old_char,byte new_char)
        {
            try
            {
                for (int p= 0;p < src.Length; p++)
                {
                    if (src[p] == old_char) { src[p] = new_char; }
                }
            }catch { }
        }
        /// <summary>
        /// Overwrites the bytes at the first occurrence of ascii_src with ascii_new without
        /// shifting anything, so the array length never changes and a shorter replacement leaves
        /// the old tail: a=xyz with xyz and ab becomes a=abz. Returns the position, -1 when not
        /// found or when ascii_new is empty, and -2 when the new bytes would run past the array.
        /// </summary>
        public static int replaceOnce(byte[] src,string ascii_src,string ascii_new)
        {
            int res = indexOf(src,ascii_src);
            if (res < 0) { return -1; }
            byte[] nu = ByteConv.ToUtf8(ascii_new);
            if(nu == null || nu.Length < 1) { return -1; }
            if (res +nu.Length > src.Length) { return -2; }
            try
            {
                for (int p= 0;p < nu.Length; p++)
                {
                    src[res+ p] = nu[p];
                }
            } catch { return -3; }
            return res;
        }
        /// <summary>
        /// Returns src[0..srcLen) twice in a row, so 1 2 gives 1 2 1 2; srcLen below 1 means the
        /// whole array, and an empty array gives null.
        /// </summary>
        public static byte[] ABtoABAB(byte[] src,int srcLen)
        {
            if (src == null) { return null; }
            if (srcLen < 1) { srcLen = src.Length; }
            if (srcLen < 1) { return null; }
            int p;
            byte[] dst = new byte[srcLen<<1];
            for (p = 0; p < srcLen; p++)
            {
                dst[p] = src[p];
            }
            for (p = srcLen; p < dst.Length; p++)
            {
                dst[p] = src[p- srcLen];
            }
            return dst;
        }
        public static byte[] ABtoABAB( byte[] src)
        {
            return ABtoABAB(src,-1);
        }
        /// <summary>
        /// Copies src without any occurrence of skip, so a CR LF b with skip CR LF gives ab; a
        /// partial match is kept as ordinary bytes. The while loop runs at most once and acts as a
        /// breakable check: on a full match p jumps to the match's last byte, and that byte is not
        /// copied.
        /// </summary>
        public static byte[] copy_skipping(byte[] src,byte[] skip)
        {
            int p; int i;int sLen;
            if( src == null || ((sLen = src.Length) < 1) )
            {
                return null;
            }
            byte[]  tmp = new byte[sLen];
            bool chk;
            int newLen = 0;

            for (p= 0;p< sLen; p++)
            {
                // chk is reset to true each time the condition is evaluated, so it is false only
                // after a full match.
                while ((chk=true) && (src[p] == skip[0]))
                {
                    if (p + skip.Length > sLen) { break; }
                    int ok = 0;
                    for (i = 0; i < skip.Length; i++)
                    {
                        if (src[p + i] == skip[i])
                        {
                            ok++;
                        }
                    }
                    if (ok != skip.Length) { break; }
                    p += skip.Length - 1;
                    chk = false;
                    break;
                }
                if (!chk) { continue; }
                if (p >= sLen) { break; }
                tmp[newLen] = src[p];
                newLen++;
            }
            byte[] res = new byte[newLen];
            Array.Copy(tmp, 0, res, 0, newLen);
            return res;
        }
        /// <summary>
        /// Same skipping into dest, which is sized srcLen; only the first destLen bytes are valid.
        /// A negative srcLen means the whole array, and false is returned only for null or empty
        /// input.
        /// </summary>
        public static bool copy_skipping(byte[] src, int srcLen, byte[] skip, out byte[] dest, out int destLen)
        {
            int p; int i; 
            if (src == null)
            {
                dest = null; destLen = 0;
                return false;
            }
            if ( srcLen < 0) { srcLen = src.Length; }
             if( srcLen < 1)
            {
                dest = null; destLen = 0;
                return false;
            }
            dest = new byte[srcLen];
            bool chk;
            int newLen = 0;

            for (p = 0; p < srcLen; p++)
            {
                while ((chk=true) && (src[p] == skip[0]))
                {
                    if (p + skip.Length > srcLen) { break; }
                    int ok = 0;
                    for (i = 0; i < skip.Length; i++)
                    {
                        if (src[p + i] == skip[i])
                        {
                            ok++;
                        }
                    }
                    if (ok != skip.Length) { break; }
                    p += skip.Length - 1;
                    chk = false;
                    break;
                }
                if (!chk) { continue; }
                if (p >= srcLen) { break; }
                dest[newLen] = src[p];
                newLen++;
            }
            destLen = newLen;
            return true;
        }
        /// <summary>
        /// Streams the kept bytes to w instead of building an array. At each byte equal to skip[0]
        /// the pending run since writePoint is flushed; a full match moves past skip, while a
        /// partial one writes that single byte and steps on. After the loop any tail is flushed.
        /// For example aXb with skip XY writes a, X and b in three calls. Any non-empty src returns
        /// true.
        /// </summary>
        public static bool copy_skipping(byte[] src, int srcLen, byte[] skip, KjLog w)
        {
            if (src == null) { return false; }
            if (srcLen < 0) { srcLen = src.Length; }
            if (srcLen < 1) { return false; }
            int writeLen = 0;
            int writePoint = 0;
            for (int p = 0; p < srcLen;p++)
            {
                if( src[p] == skip[0])
                {
                    writeLen = p - writePoint;
                    if( writeLen >0)
                    {
                        w.writeBin_one(src, writeLen, writePoint);
                        writePoint = p;
                    }
                    int checkTeac = 0;
                    for ( int x = 0; x < skip.Length && p + x < srcLen;x++)
                    {
                        if(src[p+x] == skip[x]) { checkTeac++; }
                    } 
                    if( checkTeac == skip.Length) {
                        p += skip.Length;
                        writePoint = p;
                        p--;
                    } else
                    {
                        w.writeBin_one(src, 1, p);
                        writePoint++;
                    }
                }
            }
            if( writePoint < srcLen)
            {
                writeLen = srcLen - writePoint;
                if( writeLen > 0)
                {
                    w.writeBin_one(src, writeLen, writePoint);
                }
            }
            return true;
        }
        /// <summary>
        /// Writes dat through a KjLog made from path, fname and dump; nothing reports whether the
        /// write worked.
        /// </summary>
        public static void dump(string path, string fname, byte[] dat)
        {
            KjLog w = new KjLog(path, fname, 0, "dump");
            w.writeBinData(dat, true);
        }
        /// <summary>
        /// Names the file from tm with full-width slash and colon separators and a four-digit
        /// millisecond field, so 7 ms appears as 0007. It tries that name, then name(2), name(3)
        /// and so on until a_LOG.setTrunc(false) returns true. It then passes dat, spos and len to
        /// writeBinData and returns the KjLog's FileName; a negative write result or an exception
        /// gives null.
        /// </summary>
        public static string dump( DateTime tm, string path, byte[] dat,int spos,int len)
        {
            int pz;
            string dt;
            try
            {
                dt = tm.Year.ToString("0000") + "／" + tm.Month.ToString("00") + "／" + tm.Day.ToString("00") + "_"
          + tm.Hour.ToString("00") + "：" + tm.Minute.ToString("00") + "：" + tm.Second.ToString("00") + "_" + tm.Millisecond.ToString("0000");
                KjLog a_LOG = null;
                for (pz = 1; pz < Int32.MaxValue; pz++)
                {
                    if (pz == 1)
                    {
                        a_LOG = new KjLog(true, path, dt, "dump");
                    }
                    else
                    {
                        a_LOG = new KjLog(true, path, dt + "(" + pz + ")", "dump");
                    }
                    if (a_LOG.setTrunc(false))
                    {
                        break;
                    }
                }
                if (a_LOG.writeBinData(dat, spos , len,true) < 0)
                {
                    return null;
                }
                return a_LOG.FileName;
            }
            catch { }
            return null;
        }
        /// <summary>
        /// Splits at the first occurrence of the encoded divCode, over the whole array.
        /// </summary>
        public static bool divideBy(byte[] src, string divCode, ref byte[] out1, ref byte[] out2)
        {
            if (src == null) { return false; }//src not found
            byte[] key = ByteConv.ToUtf8(divCode);
            return divideBy(src,src.Length, key, ref out1, ref out2);
        }
        public static bool divideBy(byte[] src, byte[] divCode, ref byte[] out1, ref byte[] out2)
        {
            int srcLen;
            if( src== null) { srcLen = 0; }else { srcLen = src.Length; }
            
            return divideBy(src, srcLen, divCode, ref out1, ref out2);
        }
        /// <summary>
        /// Splits src[0..srcLen) at the first occurrence of divCode: out1 gets the bytes before it
        /// and out2 those after, and either one stays null when its part is empty, so key=val split
        /// by = gives key and val. Returns false with both null when divCode is absent or an input
        /// is empty.
        /// </summary>
        public static bool divideBy(byte[] src, int srcLen, byte[] divCode, ref byte[] out1, ref byte[] out2)
        {
            out1 = null;out2 = null;
            if (src == null || srcLen< 1) { return false; }//src not found
            if (divCode == null || divCode.Length < 1) { return false; }
            int p,i;
            
            bool has_code = false;
            int posBeginDivCode = -1;
            int divCodePos = 0;
            // divCodePos counts matched code bytes. For src aab with code ab, the first a starts a
            // match, the second a fails it, the rollback resumes at index 1, and the match is
            // found there.
            for(p= 0;p < srcLen; p++)
            {
                if(src[p] == divCode[divCodePos])
                {
                    //divCodeの始まりの位置
                    if( divCodePos == 0) { posBeginDivCode = p; }
                    divCodePos++;
                    if( divCodePos< divCode.Length) { continue; }
                    //divCodeの長さ分一致したらword_found
                    has_code = true; break;
                } else 
                {
                    p -= divCodePos;	// a partial match fails: the search goes on one byte after its start
                    divCodePos = 0;
                }
            }
            if (has_code)
            {
                //divCodeが見つかった
                
                if (posBeginDivCode  > 0)
                {
                    out1 = new byte[posBeginDivCode];
                    for (p= 0;p< posBeginDivCode; p++)
                    {
                        out1[p] = src[p];
                    }
                }
                // Bytes after the code: srcLen minus the part before it minus the code itself.
                int byte_len_2 = (srcLen -posBeginDivCode- divCode.Length);
                if( byte_len_2 > 0)
                {
                    //２つ目が切り出せた
                    out2 = new byte[byte_len_2];
                    i = 0;
                    for (p= posBeginDivCode+divCode.Length;p< srcLen; p++)
                    {
                        out2[i] = src[p];
                        i++;
                    }
                }
                return true;
            } else
            {
                return false;
            }
        }
        /// <summary>
        /// Cuts the segment from outsetPos up to the next divCode into out1 and sets remainPos to
        /// the index after the code, or to -1 when that is the end. Passing remainPos back as
        /// outsetPos walks the fields: a,b,c split by comma gives a with remainPos 2, then b with
        /// 4, then c with false because no comma follows. When the code is absent, out1 gets the
        /// rest and the result is false.
        /// </summary>
        public static bool divideBy(byte[] src,int outsetPos, int srcLen, byte[] divCode, ref byte[] out1,ref int remainPos)
        {
            out1 = null;remainPos = -1;
            if( outsetPos >= srcLen) { return false; }
            int p;
            bool has_code = false;
            int posBeginDivCode = -1;
            int divCodePos = 0;
            for (p = outsetPos; p < srcLen; p++)
            {
                if (src[p] == divCode[divCodePos])
                {
                    //divCodeの始まりの位置
                    if (divCodePos == 0) { posBeginDivCode = p; }
                    divCodePos++;
                    if (divCodePos < divCode.Length) { continue; }
                    //divCodeの長さ分一致したらword_found
                    has_code = true; break;
                }
                else
                {
                    p -= divCodePos;	// a partial match fails: the search goes on one byte after its start
                    divCodePos = 0;
                }
            }
            int bytelen_1;
            if (has_code)
            {
                //divCodeが見つかった
                if (posBeginDivCode > 0)
                {
                    bytelen_1 = posBeginDivCode- outsetPos;
                    out1 = new byte[bytelen_1];
                    for (p = 0; p < bytelen_1; p++)
                    {
                        out1[p] = src[outsetPos + p];
                    }
                }
                remainPos = posBeginDivCode + divCode.Length;
                if (remainPos >= srcLen) { remainPos = -1; }
                return true;
            }
            else
            {
                bytelen_1 = srcLen- outsetPos;
                out1 = new byte[bytelen_1];
                for (p = 0; p < bytelen_1; p++)
                {
                    out1[p] = src[outsetPos + p];
                }
                remainPos = -1;
                return false;
            }
        }
        /// <summary>
        /// Same cutting as divideBy, but each byte may match either code at the same index; the
        /// code length comes from divCode0.
        /// </summary>
        public static bool divideByW(byte[] src, int outsetPos, int srcLen, byte[] divCode0, byte[] divCode1,ref byte[] out1, ref int remainPos)
        {
            out1 = null; remainPos = -1;
            if (outsetPos >= srcLen) { return false; }
            int p;
            bool has_code = false;
            int posBeginDivCode = -1;
            int divCodePos = 0;
            for (p = outsetPos; p < srcLen; p++)
            {
                if (src[p] == divCode0[divCodePos] || src[p] == divCode1[divCodePos])
                {
                    //divCodeの始まりの位置
                    if (divCodePos == 0) { posBeginDivCode = p; }
                    divCodePos++;
                    if (divCodePos < divCode0.Length) { continue; }
                    //divCodeの長さ分一致したらword_found
                    has_code = true; break;
                }
                else
                {
                    p -= divCodePos;	// a partial match fails: the search goes on one byte after its start
                    divCodePos = 0;
                }
            }
            int bytelen_1;
            if (has_code)
            {
                //divCodeが見つかった
                if (posBeginDivCode > 0)
                {
                    bytelen_1 = posBeginDivCode - outsetPos;
                    out1 = new byte[bytelen_1];
                    for (p = 0; p < bytelen_1; p++)
                    {
                        out1[p] = src[outsetPos + p];
                    }
                }
                remainPos = posBeginDivCode + divCode0.Length;
                if (remainPos >= srcLen) { remainPos = -1; }
                return true;
            }
            else
            {
                bytelen_1 = srcLen - outsetPos;
                out1 = new byte[bytelen_1];
                for (p = 0; p < bytelen_1; p++)
                {
                    out1[p] = src[outsetPos + p];
                }
                remainPos = -1;
                return false;
            }
        }
        /// <summary>
        /// Uses the ToLower and ToUpper forms of divCode. It returns false when divCode is null,
        /// when either form encodes to null, or when their byte lengths differ, and out1 and
        /// remainPos are then not reset.
        /// </summary>
        public static bool divideByW(byte[] src, int outsetPos, int srcLen, string divCode, ref byte[] out1, ref int remainPos)
        {
            if (divCode == null ) { return false; }
            byte[] divk1 = ByteConv.ToUtf8(divCode.ToLower());
            byte[] divk2 = ByteConv.ToUtf8(divCode.ToUpper());
            if (divk1 == null || divk2 == null || (divk1.Length != divk2.Length)) { return false; }
            return divideByW(src, outsetPos, srcLen, divk1, divk2, ref out1, ref remainPos);
        }
        /// <summary>
        /// Builds the opening and closing tags for key, lets get_outsetPos handle the opening tag
        /// and cutDataUntil take the bytes up to the closing one, both updating offset by
        /// reference; null when either step fails.
        /// </summary>
        public static byte[] get_XmlDataBlockByte( byte[] src,int srcLen, string key , ref int offset)
        {
            string s_start = "<" + key + ">";
            string s_end = "</" + key + ">";
            byte[] patt = ByteConv.ToUtf8(s_start);
            if (!get_outsetPos(src, srcLen, ref offset, patt, patt.Length)) { return null; }
            byte[] word = ByteConv.ToUtf8(s_end);
            byte[] res = cutDataUntil(src, srcLen, ref offset, word, word.Length);
            if( res == null) {  return null; }
            return res;
        }
        /// <summary>
        /// Puts the byte for asciiChar in front of srcB, so A with 1 2 gives 65 1 2; Convert.ToByte
        /// throws for a char above 255, which gives null.
        /// </summary>
        public static byte[] concatBinData(char asciiChar,byte[] srcB)
        {
            if( srcB == null) { return concatBinData(asciiChar, null, 0); }
            return concatBinData(asciiChar, srcB, srcB.Length);
        }
        public static byte[] concatBinData(char asciiChar, byte[] srcB, int szB)
        {
            int p;
            if (srcB == null || szB < 1)
            {
                byte[] datA = new byte[1];
                try
                {
                    datA[0] = Convert.ToByte(asciiChar);
                }
                catch { return null; }
                return datA;
            }
            byte[] newDat = new byte[szB + 1];
            try
            {
                newDat[0] = Convert.ToByte(asciiChar);
            }
            catch { return null; }
            for (p = 1; p < newDat.Length; p++)
            {
                newDat[p] = srcB[p-1];
            }
            return newDat;
        }
        /// <summary>
        /// Joins srcA[posA..posA+szA) and srcB[posB..posB+szB), each size first cut back to its
        /// array end. When one side is null or empty, the result is a copy of the other side's
        /// range from resizeData; when both are empty, retNullIfEmpty chooses null over an empty
        /// array.
        /// </summary>
        public static byte[] concatBinData(byte[] srcA, int posA, int szA, byte[] srcB, int posB, int szB,bool retNullIfEmpty)
        {
            if (srcA == null) { return resizeData(srcB, -1,posB , szB, retNullIfEmpty); }
            if (srcB == null) { return resizeData(srcA, -1, posA, szA, retNullIfEmpty); }
            if (posA + szA > srcA.Length) { szA = srcA.Length - posA; }
            if (posB + szB > srcB.Length) { szB= srcB.Length - posB; }
            if (szA == 0 && szB == 0)
            {
                if( retNullIfEmpty) { return null; }
            }
            if (szA < 1) { return resizeData(srcB, -1,posB,szB, retNullIfEmpty); }
            if (szB < 1) { return resizeData(srcA, -1, posA, szA, retNullIfEmpty); }
            int p, i;
            byte[] newDat = new byte[szA + szB];
            for (p = 0; p < szA; p++)
            {
                newDat[p] = srcA[posA + p];
            }
            i = szA;
            for (p = 0; p < szB; p++)
            {
                newDat[i] = srcB[posB + p];i++;
            }
            return newDat;
        }
        /// <summary>
        /// Copies the first srcSz bytes.
        /// </summary>
        public static byte[] resizeData(byte[] src, int srcSz, bool retNullIfEmpty)
        {
            return resizeData(src, srcSz, 0, srcSz, retNullIfEmpty);
        }
        /// <summary>
        /// Copies src[sPos..sPos+copyLen) from within the first srcSz bytes. A srcSz out of range
        /// means the whole array, and a negative sPos counts back from srcSz: srcSz 10, sPos -3 and
        /// copyLen 3 give bytes 7 to 9. A null src or invalid range gives null or an empty array,
        /// as retNullIfEmpty decides.
        /// </summary>
        public static byte[] resizeData(byte[] src, int srcSz, int sPos, int copyLen, bool retNullIfEmpty)
        {
            int p;
            if (src == null)
            {
                if (retNullIfEmpty) { return null; }
                return new byte[0];
            }
            if (srcSz < 0 || srcSz > src.Length) { srcSz = src.Length; }
            if (sPos < 0) {  sPos = srcSz+sPos; }
            if (sPos < 0 || (sPos + copyLen) > srcSz || copyLen < 1)
            {
                if (retNullIfEmpty) { return null; }
                return new byte[0];
            }
            byte[] newDat = new byte[copyLen];
            for (p = 0; p < copyLen; p++)
            {
                newDat[p] = src[sPos + p];
            }
            return newDat;
        }
        /// <summary>
        /// Replaces src with a new array holding its first sz bytes; an sz that is negative or too
        /// large keeps the content whole, and a size equal to the length leaves the same array.
        /// With sz 0 and retNullIfEmpty the reference becomes null.
        /// </summary>
        public static void resizeData( ref byte[] src, int sz, bool retNullIfEmpty)
        {
            if( src == null) {
                if (!retNullIfEmpty) { src = new byte[0]; }
                return;
            } 
            if( src.Length == sz) { return; }
            if (sz < 0 || sz > src.Length) { sz = src.Length; }
            if( sz == 0)
            {
                if (retNullIfEmpty) { src = null;return; }
            }
            int p;
            byte[] newDat = new byte[sz];
            for( p= 0;p < sz; p++)
            {
                newDat[p] = src[p];
            }
            src = newDat;
        }
        /// <summary>
        /// Same as the overload above, and sz is also set to the final size, or 0 for a null src.
        /// </summary>
        public static void resizeData(ref byte[] src,ref int sz, bool retNullIfEmpty)
        {
            if (src == null)
            {
                sz = 0;
                if (!retNullIfEmpty) { src = new byte[0]; }
                return;
            }
            if (src.Length == sz) { return; }
            if (sz < 0 || sz > src.Length) { sz = src.Length; }
            if (sz == 0)
            {
                if (retNullIfEmpty) { src = null; return; }
            }
            int p;
            byte[] newDat = new byte[sz];
            for (p = 0; p < sz; p++)
            {
                newDat[p] = src[p];
            }
            src = newDat;
        }
        
        public static int lastIndexOf(
                   byte[] src,
                   string ascii_key,
                   int stopIndex, int srcLen, int startIndex)
        {
            // The key bytes come from ByteConv.ToUtf8; a null or empty result gives -5.
            byte[] key = ByteConv.ToUtf8(ascii_key);
            if (key == null || key.Length < 1) { return -5; }
            return lastIndexOf(src, key, stopIndex, srcLen, startIndex);
        }
        /// <summary>
        /// Scans backward from startIndex down to stopIndex, both inclusive absolute start points,
        /// with srcLen as the exclusive end. A negative srcLen means the array length, and a
        /// negative startIndex means the last index where the key fits; the key must fit from
        /// startIndex before srcLen. For example abcabc with key bc, stopIndex 0 and startIndex -1
        /// starts at 4 and finds 4. Codes -1 to -6 report bad arguments, and -1 also means not
        /// found.
        /// </summary>
        public static int lastIndexOf(
                   byte[] src,
                   byte[] key,
                   int stopIndex, int srcLen, int startIndex)
        {
            int p, s;
            int ret = -1;
            if (src == null || src.Length < 1) { return -1; }
            if (key == null || key.Length < 1) { return -2; }
            if (srcLen < 0) { srcLen = src.Length; }
            if (startIndex < 0) { startIndex = srcLen -key.Length; }
            if(stopIndex < 0) { return -3; }
            if (srcLen < 1 || srcLen <= stopIndex) { return -4; }
            if(srcLen< startIndex + key.Length) { return -5; }
            if (stopIndex > startIndex) { return -6; }
            ret = -1;
            for (p=  startIndex; p >= stopIndex; p--)
            {
                if ((src[p] == key[0]))
                {
                    int rn = 0;
                    for (s = 0; s < key.Length; s++)
                    {
                        if(p+s>= srcLen) { break; }
                        if (src[p + s] != key[s]) { break; }
                        rn++;
                    }
                    if (rn == key.Length) { ret = p;}
                }
                if (ret >= 0) { break; }
            }
            return ret;

        }
        /// <summary>
        /// A null or empty key gives -9; the key's ToUpper and ToLower forms are searched together
        /// through lastIndexOf_W.
        /// </summary>
        public static int lastIndexOf_igC(
                   byte[] src,
                   string utf8_key,
                   int stopIndex, int srcLen, int startIndex)
        {
            if( string.IsNullOrEmpty(utf8_key)) { return -9; }
            byte[] ascUp = ByteConv.ToUtf8(utf8_key.ToUpper());
            byte[] ascLw = ByteConv.ToUtf8(utf8_key.ToLower());
            return lastIndexOf_W(src, ascUp, ascLw, stopIndex, srcLen, startIndex);
        }
        /// <summary>
        /// Same backward scan, accepting either key's byte at each index. The keys must have equal
        /// length, else -4 is returned. Not found gives -8, because ret starts at that value, and
        /// -1 to -7 report bad arguments.
        /// </summary>
        public static int lastIndexOf_W(
                   byte[] src,
                   byte[] key1,byte[] key2,
                   int stopIndex, int srcLen, int startIndex)
        {
            int p, s;
            int ret = -1;
            if (src == null || src.Length < 1) { return -1; }
            if (key1 == null || key1.Length < 1) { return -2; }
            if (key2 == null || key2.Length < 1) { return -3; }
            if( key1.Length != key2.Length) { return -4; }
            if (srcLen < 0) { srcLen = src.Length; }
            if (startIndex < 0) { startIndex = srcLen - key1.Length; }
            if (stopIndex < 0) { return -5; }
            if (srcLen < 1 || srcLen <= stopIndex || srcLen < (startIndex +key1.Length)) { return -6; }
            if (stopIndex > startIndex) { return -7; }
            ret = -8;
            int c = key1.Length;
            for (p = startIndex; p >= stopIndex; p--)
            {
                if (src[p] == key1[0] || src[p] == key2[0])
                {
                    int rn = 0;
                    for (s = 0; s <c ; s++)
                    {
                        if ((p + s) >= srcLen) { break; }
                        if (src[p + s] != key1[s] && src[p+s] != key2[s]) { break; }
                        rn++;
                    }
                    if (rn == c) { ret = p; }
                }
                if (ret >= 0) { break; }
            }
            return ret;

        }
        /// <summary>
        /// Returns a read-only MemoryStream over the data from relative offset on, built on the
        /// same array rather than a copy; on failure it stores the exception text and returns null.
        /// </summary>
        public System.IO.MemoryStream getAsMemoryStream( int offset)
        {
            try
            {
                getAsMemoryStream_error = null;
                return new System.IO.MemoryStream(_bin, _sPos + offset , Length-offset,false,false);
            } catch (Exception ex) { getAsMemoryStream_error = ex.ToString(); }
            return null;
        }
        /// <summary>
        /// Exception text from the most recent failed getAsMemoryStream call, reset to null at each
        /// call.
        /// </summary>
        private string getAsMemoryStream_error = null;

        /// <summary>
        /// Reverses the bytes from p0 through p1 inclusive, in place, with an XOR swap; the loop
        /// stops before the pointers meet, so no byte is XOR-swapped with itself, which would zero
        /// it.
        /// </summary>
        public static unsafe void reverse(byte* p0, byte* p1)
        {
            for (; p0 < p1; p0++, p1--)
            {
                *p0 ^= *p1;*p1 ^= *p0;*p0 ^= *p1;
            }
        }
        /// <summary>
        /// Takes up to takeLength bytes from the start, cut to Length, and consumes them by
        /// advancing _sPos; once all data is taken, the object is emptied. For example Length 5
        /// with takeLength 8 returns 5 bytes and leaves the object empty. A count of zero or less,
        /// or empty data, gives null.
        /// </summary>
        public byte[] readBytes(int takeLength)
        {
            try {
                if(takeLength> Length) { takeLength = Length; }
                if( takeLength < 1) { return null; }
                byte[] rslt = new byte[takeLength];
                Array.Copy(_bin, _sPos, rslt, 0, takeLength);
                _sPos += takeLength;
                if( _sPos >= _len) { invalidate(); }
                return rslt;
            }catch { }
            return null;
        }
        /// <summary>
        /// Turns pairs of hex digits into bytes, high digit first, and stops at the first non-hex
        /// character; an odd last digit is dropped. For example 0aFF gives 0A FF and 12zz gives 12.
        /// The result is trimmed to the bytes produced; null when the string is shorter than two
        /// characters or no pair is completed.
        /// </summary>
        public static byte[] getBytes_fromHexDumpedString( string src )
        {
            try
            {
                if( src.Length < 2) { return null; }
                int p;
                byte[] work = new byte[src.Length >> 1];
                int wOffs = 0;
                int tmp = 0;
                for (p = 0; p < src.Length; p++)
                {
                    int k = -1;
                    char c = src[p];
                    switch (c)
                    {
                        case '0':
                            k = 0;
                            break;
                        case '1':
                            k = 1;
                            break;
                        case '2':
                            k = 2;
                            break;
                        case '3':
                            k = 3;
                            break;
                        case '4':
                            k = 4;
                            break;
                        case '5':
                            k = 5;
                            break;
                        case '6':
                            k = 6;
                            break;
                        case '7':
                            k = 7;
                            break;
                        case '8':
                            k = 8;
                            break;
                        case '9':
                            k = 9;
                            break;
                        case 'A':
                        case 'a':
                            k = 10;
                            break;
                        case 'B':
                        case 'b':
                            k = 11;
                            break;
                        case 'C':
                        case 'c':
                            k = 12;
                            break;
                        case 'D':
                        case 'd':
                            k = 13;
                            break;
                        case 'E':
                        case 'e':
                            k = 14;
                            break;
                        case 'F':
                        case 'f':
                            k = 15;
                            break;
                        default:
                            break;
                    };
                    if (k < 0) { break; }
                    // Parsing stops at the first non-digit, so the index parity equals the digit
                    // count parity: even indexes hold the high half, and odd ones complete the
                    // byte.
                    if((p&1) ==1)
                    {
                        tmp |= k;
                        work[wOffs] = (byte)tmp;
                        wOffs++;
                    } else
                    {
                        tmp = k;
                        tmp <<= 4;
                    }
                }
                if( wOffs < 1 ) { return null; }
                if( wOffs == work.Length) { return work; }
                byte[] dst = new byte[wOffs];
                for( p= 0;p< dst.Length; p++)
                {
                    dst[p] = work[p];
                }
                return dst;
            }
            catch { }
            return null;
        }
        /// <summary>
        /// Shared public arrays, so changing an element affects every user, including the line
        /// searches that pass CrLf.
        /// </summary>
        public static byte[] CrLf = new byte[] { 13, 10 };
        public static byte[] LfLf = new byte[] { 10, 10 };
        public static byte[] CrLfCrLf = new byte[] { 13, 10, 13, 10 };
        /// <summary>
        /// Bytes for space, tab, CR and LF.
        /// </summary>
        public static byte[] SpHtCrLf = new byte[] { 32, 9, 13, 10 };
    }//final クラスの終わり
}
