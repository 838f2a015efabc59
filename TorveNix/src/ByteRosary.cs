/*
 * Growable byte buffer that tracks its highest written index, plus a parser that copies the bytes
 * of one double-quoted field out of a raw byte array. setV either stores in place or reallocates.
 * read returns 0 past the written end. get_quotedString builds its result one byte at a time
 * through append.
 */
using System;



namespace TorveNix
{
    public class ByteRosary
    {
        /// <summary>
        /// Backing store. Its size is the capacity _length, not the data length.
        /// </summary>
        byte[] _array;
        /// <summary>
        /// Highest index written so far, -1 while empty. Length is this value plus one, so
        /// unwritten gaps below it read back as 0.
        /// </summary>
        int _maxPos;
        int _length;
        TorveNix.DbgLog _log;
        bool _logF;

        public ByteRosary(int baseLength) {
            this._log = null;
            this._logF = false;

            // Capacity is at least 16, so the growth path in setV only runs for an index of 16 or
            // more, and index << 1 is never 0.
            if (baseLength < 16) {
                baseLength = 16;
            }
            this._length = baseLength;
            this._array = new byte[baseLength];
            for (int i = 0; i < baseLength; i++) {
                this._array[i] = 0;
            }
            this._maxPos = -1;
        } //constructor


        public void set_log(DbgLog s) {
            this._log = s;
            this._logF = true;

            this.log("[LOGGING START] _length=\"" + this._length + "\" ");
        }
        void log(string str) {
            if (_log == null) { return; }
            _log.wLog("[ByteRosary]" + str);
        }
        void eLog(string str, Exception ex) {
            if (_log == null) { return; }
            _log.wLog("[!][ByteRosary]" + str);
            if (ex != null) {
                _log.wLog(" Exception Inf:" + ex.ToString());
            }
        }

        public byte this[int index] {
            get { return this.read(index); }
            set { this.setV(index, value); }
        } //this[]


        /// <summary>
        /// byteデータを格納する
        /// </summary>
        /// <param name="byte_value">byteデータ</param>
        /// <returns>以前の値</returns>
        public byte setV(int index, byte byte_value) {
            // A negative index means append: the byte goes just after the highest written
            // position.
            if (index < 0) {
                index = _maxPos + 1;
            }

            if (index < _length) {
                byte oldValue = _array[index];
                _array[index] = byte_value;
                if (index > _maxPos) {
                    _maxPos = index;
                }
                if (this._logF) {
                    log("[setV] index=" + index + " value=" + byte_value + " _maxPos=" + _maxPos + " oldValue=" + oldValue);
                }
                return oldValue;
            }
            //配列をのばす
            int new_length = index << 1;
            if (this._logF) {
                log("[setV] index=" + index + " _length=" + this._length + " ; Extends area.  new_length=" + new_length);
            }
            //新しい配列
            byte[] new_array = new byte[new_length];
            int i = 0;
            for (; i < _length; i++) {
                new_array[i] = _array[i];
            }
            for (i = _length; i < new_length; i++) {
                new_array[i] = 0;
            }
            new_array[index] = byte_value;
            _array = new_array;
            _maxPos = index;
            _length = new_length;
            return 0;
        } //setV()
        public void append(byte byte_value) {
            this.setV(-1, byte_value);
        }

        public int Length {
            get {
                return _maxPos + 1;
            }
        } //Length
        /// <summary>
        ///  変換後データ列
        /// </summary>
        public byte[] array {
            // Returns the internal buffer itself, sized by capacity, so only its first Length
            // bytes are data. A later growth in setV swaps in a new array.
            get {
                return _array;
            }
        } //array

        /// <summary>
        /// byte を読みだす
        /// </summary>
        public byte read(int index) {
            if (index >= this.Length) {
                return 0;
            }
            return _array[index];
        } //read()

        /// <summary>
        /// Returns null for a null source, a start at or past srcLen, a negative start, no opening
        /// quote, or an opening quote on the last byte. A backslash is dropped and the byte after
        /// it is kept as is. For the bytes a"b\"c"d from start 0, the result is b"c (3 bytes) and
        /// lastQuotIndex is 6. If no closing quote is found, lastQuotIndex stays -1 and the bytes
        /// gathered so far are still returned.
        /// </summary>
        public static ByteRosary get_quotedString(byte[] src, int startIndex, int srcLen, out int lastQuotIndex) {
            lastQuotIndex = -1;
            if ((src == null) || (srcLen <= startIndex)) {
                return null;
            }
            if (startIndex < 0) {
                return null;
            }

            int i;
            int firstQuotIndex = -1;
            for (i = startIndex; i < srcLen; i++) {
                if (src[i] == '"') {
                    firstQuotIndex = i;
                    break;
                }
            }
            if ((firstQuotIndex < 0) || (firstQuotIndex + 1 >= srcLen)) {
                return null;
            }
            ByteRosary ans = new ByteRosary(32);
            bool escBs = false;
            for (i = firstQuotIndex + 1; i < srcLen; i++) {
                if (escBs) {
                    ans.append(src[i]);
                    escBs = false;
                } else {
                    if (src[i] == '\\') {
                        escBs = true;
                    } else if (src[i] == '"') {
                        lastQuotIndex = i;
                    } else {
                        ans.append(src[i]);
                    }
                }
                if (lastQuotIndex != -1) {
                    break;
                }
            }
            return ans;
        } //get_quotedString()


    } //public class ByteRosary
} //namespace TorveNix
