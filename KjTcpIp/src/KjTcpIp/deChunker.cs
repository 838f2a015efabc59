/*
 * Decodes chunked transfer-encoded data back into plain content. Chunked data is a hexadecimal
 * size line ending in CR/LF, then that many data bytes and a CR/LF, repeated until a size of zero.
 * For in-memory buffers, decode_chunked copies each chunk into a new array, while
 * isCompleted_chunkedData walks the same layout without copying and reports whether the data forms
 * a finished body. Each of the two has an overload taking a KjByte, which turns an offset relative
 * to its StartPos into an absolute index into its Buffer. dechunkFile decodes a stored message
 * from disk, skipping the part before the body and streaming the decoded bytes into a new file.
 * Diagnostics go to the log given to the constructor, and nothing is logged when it is null.
 */
namespace KjTcpIp
{
	using System;
    public class deChunker
    {
        /// <summary>
        /// The file name here and the extension on the next line are handed to KjLog when
        /// dechunkFile creates its output file in destDir.
        /// </summary>
        private const string    C_fileName  = "dechunked";
        private const string    C_fileExt   = "bin";
        /// <summary>
        /// Upper bound for the copy buffer that dechunkFile enlarges when a chunk is larger than
        /// the buffer it already holds; larger chunks are then copied in pieces of at most this
        /// size.
        /// </summary>
        private const int       C_readBufSize   = 65536;
        /// <summary>
        /// Static, so it switches per-chunk size logging on for every instance at once; only
        /// decode_chunked reads it, and the messages still need a non-null log.
        /// </summary>
        public static bool      Debug;
        /// <summary>
        /// May be null, in which case log and eLog do nothing.
        /// </summary>
        private TorveNix.DbgLog  _log;
        public deChunker(TorveNix.DbgLog log)
        {
            _log    = log;
        }
        /// <summary>
        /// Prefixes every message with the [deChunker] tag; returns at once when no log was given.
        /// </summary>
        private void log(string str)
        {
            if (_log == null)
            {
                return;
            }
            _log.wLog("[deChunker]" + str);
        }
        /// <summary>
        /// Same as log, with an extra [!] marker after the class tag.
        /// </summary>
        private void eLog(string str)
        {
            log("[!]" + str);
        }
        public bool decode_chunked(TorveNix.KjByte src, int offs, int fullLength, out byte[] dest, out int destSz)
        {
            // offs is relative to the KjByte's start, so StartPos is added to get the index into
            // the raw Buffer; validLength(offs) gives how many bytes can be read from there.
            int start   = offs + src.StartPos;
            int wrLen   = src.validLength(offs);
            // fullLength is passed on as contLength, so -1 means the end of the body is not yet
            // known.
            return decode_chunked(src.Buffer, start, wrLen, fullLength, out dest, out destSz);
        }
        public bool decode_chunked(byte[] src, int offs, int dataLength, int contLength, out byte[] dest, out int destSz)
         /* Convert chunked encoded data into fixed sized data content.
         **     src  Encoded chunked data
         **     offs Access offset
         **     dataLength  src data length
         **     contLength src contents length (+ 0x30 0x0d 0x0A 0x30 0x0d 0x0A)
         **                Set -1 if call before confirming end of chunked data.
         **                connLength includes CR/LF codes and chunk dividers.
         **
         **     dest Converted fixed sized data
         **     destSz  Set converted dest data length
         **          -1 means only data length check.
         **
         **     return false means error or not completed chunking data.
         */
        {
            string  funcName    = "[decode_chunked]";
            // for debugging
            if (_log != null)
            {
                log(funcName + TorveNix.KjString.str_Enter + "  offs=" + offs
                          + " dataLength=" + dataLength + " contLength=" + contLength);
            }
            // okf stays false unless the scan reaches one of its end conditions, and destSz is
            // reset first so that every early return leaves it at -1.
            bool    okf         = false;
            dest                = null;
            destSz              = -1;
            if (dataLength < 3)
            {   // 0 or 0D0A
                eLog(funcName + " ? dataLength=" + dataLength);
                return false;
            }
            // This early exit returns true with dest still null and destSz at -1, so a caller has
            // to check destSz as well as the result.
            if (contLength < 3 && contLength >= 0)
            {   // Chunked data end should include more than 3 chars.
                if (_log != null)
                {
                    log(funcName + " End, short contLength");
                }
                return true;    // Receiving not completed?
            }
            // bufLength and maxLength are absolute end indices in src, not lengths; maxLength
            // stays -1 when the content length is unknown, so the exact-end test below cannot
            // match any real position.
            int bufLength   = dataLength + offs;
            int maxLength   = -1;
            if (contLength >= 0)
            {
                maxLength   = contLength + offs;
            }
            if (src == null)
            {
                eLog(funcName + " src null");
                return false;
            }
            // Clamped so the scan does not run past the array when dataLength says more than src
            // holds.
            if (bufLength > src.Length)
            {
                bufLength   = src.Length;
            }
            // Each copy takes a separate range of src below bufLength, so the decoded bytes fit in
            // this array; destOffs counts the filled part and becomes destSz. On a false return
            // dest keeps this array while destSz stays -1.
            dest    = new byte[bufLength];
            int     destOffs    = 0;
            try
            {
                // prevPos points at the first byte of the current size line, and the loop looks
                // for the CR/LF that ends it.
                int     prevPos = offs;
                for (int ii = offs; ii < bufLength; ii++)
                {   // find a chunk information.
                    if (src[ii] == 0x0d && src[ii + 1] == 0x0a)
                    {   // found a chunk information.
                        // Parses the hexadecimal size written from prevPos; the cast to int keeps
                        // only the low 32 bits of the long.
                        long    uvHex   = TorveNix.KjByte.readHexString(src, prevPos, -1);
                        int     chunkSz = (int)uvHex;    // CR/LF点は先頭を指している
                        if (Debug)
                        {
                            log(funcName + " (CRLFpoint=" + ii + ") Got chunk size="
                                             + chunkSz + " prevPos=" + prevPos);
                        }
                        // A zero size is the last chunk, so everything copied before it is the
                        // whole body; a negative result ends the scan as an error.
                        if (chunkSz == 0)
                        {
                            okf     = true;
                            break;
                        }
                        else if (chunkSz < 0)
                        {
                            okf     = false;
                            break;
                        }
                        // Data starts right after the CR/LF. A declared size larger than what is
                        // buffered is cut to the remaining bytes, and those bytes are still
                        // copied, with an error logged.
                        int     offsDta     = ii + 2;
                        int     remain      = bufLength - offsDta;
                        if (chunkSz > remain)
                        {
                            eLog(funcName + " Bad size! copyStart=" + offsDta + " remains=" + remain);
                            chunkSz     = remain;
                        }
                        Array.Copy(src, offsDta, dest, destOffs, chunkSz);
                        destOffs   += chunkSz;
                        // prevPos now points at the CR/LF that has to follow the chunk data.
                        prevPos     = offsDta + chunkSz;
                        // If that CR/LF ends exactly at the known content length, the body counts
                        // as complete even though no zero-size chunk has been seen.
                        if (prevPos + 2 == maxLength)
                        {
                            if (_log != null)
                            {
                                log(funcName + " prevPos+2 == maxLength, prevPos=" + prevPos
                                          + " maxLength=" + maxLength);
                            }
                            okf = true;
                            break;
                        }
                        // There is no room here for a following size line. With an unknown content
                        // length and the CR/LF ending exactly at the buffer end, the bytes copied
                        // so far are accepted as the body; any other overrun is an error.
                        if (prevPos + 2 >= bufLength)
                        {
                            if (contLength < 0 && prevPos + 2 == bufLength)
                            {   // Shorted reading maybe.
                                if (_log != null)
                                {
                                    log(funcName + " fullLength<0, prevPos+2 == bufLength, bufLength="
                                              + bufLength);
                                }
                                okf = true;
                                break;
                            }
                            eLog(funcName + " prevPos+2 overed bufLength, prevPos=" + prevPos
                                          + " bufLength=" + bufLength);
                            okf     = false;
                            break;
                        }
                        else if (src[prevPos] != 0x0d || src[prevPos + 1] != 0x0a)
                        {
                            // Reached when the bytes after the declared chunk length are not
                            // CR/LF, so the size line and the data do not line up.
                            eLog(funcName + " prevPos(=" + prevPos + ") is NOT pointing CR/LF!");
                            okf = false;
                            break;
                        }
                        prevPos    += 2;        // CR/LFの次
                        if (prevPos >= bufLength)
                        {
                            okf     = false;
                            break;
                        }
                        // Minus one because the for loop increments ii next, so scanning resumes
                        // on the first byte of the next size line.
                        ii          = prevPos - 1;
                    }
                }
            }
            catch (Exception err)
            {
                // Any exception during the scan, such as an index outside src, is logged and
                // turned into false.
                eLog(funcName + err.ToString());
                return false;
            }
            if (!okf)
            {
                eLog(funcName + " okf false");
                return false;
            }
            // Example: for 5\r\nhello\r\n0\r\n\r\n at offs 0, dataLength 15, contLength -1, the
            // CR/LF at 1 gives size 5, hello is copied from index 3, the CR/LF at 8 is checked,
            // prevPos becomes 10, the CR/LF at 11 gives size 0, and destSz ends as 5.
            destSz  = destOffs;
            if (_log != null)
            {
                log(funcName + " []dest set OK, destLen=" + destSz);
            }
            return true;
        }
        public int isCompleted_chunkedData(TorveNix.KjByte src, int offs, int contLength)
         /* Get converted fixed sized data length from src chunked data.
         **     src  Encoded chunked data
         **     offs Access offset
         **     contLength src contents length (+ 0x30 0x0d 0x0A 0x30 0x0d 0x0A)
         **                connLength includes CR/LF codes and chunk dividers.
         **
         **     -1 means not chunked data completed.
         **     0  means possibly received chunked data, maybe fragmented.
         **     1  means completed chunked data.
         */
        {
            // Same translation as the KjByte overload of decode_chunked: adding StartPos makes
            // offs an index into Buffer.
            int     wrLen   = src.validLength(offs);
            return isCompleted_chunkedData(src.Buffer, offs + src.StartPos, wrLen, contLength);
        }
        public int isCompleted_chunkedData(byte[] src, int offs, int dataLength, int contLength)
         /* Get converted fixed sized data length from src chunked data.
         **     src  Encoded chunked data
         **     offs Access offset
         **     dataLength  src data length
         **     contLength src contents length (+ 0x30 0x0d 0x0A 0x30 0x0d 0x0A)
         **                connLength includes CR/LF codes and chunk dividers.
         **
         **     -1 means not chunked data completed.
         **     0  means possibly received chunked data, maybe fragmented.
         **     1  means completed chunked data.
         **
         */
        {
            string  funcName    = "[isCompleted_chunkedData]";
            // for debugging
            if (_log != null)
            {
                log(funcName + TorveNix.KjString.str_Enter + ", offs=" + offs
                          + " dataLength=" + dataLength + " contLength=" + contLength);
            }
            // Result starts as not completed and stays -1 when no CR/LF is found anywhere in the
            // data.
            int     okf         = -1;
            if (dataLength < 3)
            {   // 0 or 0D0A
                eLog(funcName + " ? dataLength=" + dataLength);
                return -1;
            }
            // A content length of 0 to 2 is reported as completed without scanning anything.
            if (contLength < 3 && contLength >= 0)
            {   // Chunked data end should include more than 3 chars.
                if (_log != null)
                {
                    log(funcName + " End, short contLength");
                }
                return 1;    // Receiving not completed?
            }
            int bufLength   = dataLength + offs;
            // Unlike decode_chunked, this is computed even for a negative contLength. It then lies
            // below offs, while prevPos + 2 is always past offs after a chunk, so the exact-end
            // test cannot match.
            int maxLength   = contLength + offs;
            if (src == null)
            {
                eLog(funcName + " src null");
                return -1;
            }
            if (bufLength > src.Length)
            {
                bufLength   = src.Length;
            }
            try
            {
                int     prevPos = offs;
                for (int ii = offs; ii < bufLength; ii++)
                {   // find a chunk information.
                    // Same chunk walk as decode_chunked, but nothing is copied.
                    if (src[ii] == 0x0d && src[ii + 1] == 0x0a)
                    {   // found a chunk information.
                        long    uvHex   = TorveNix.KjByte.readHexString(src, prevPos, -1);
                        int     chunkSz = (int)uvHex;    // CR/LF点は先頭を指している
                        if (chunkSz == 0)
                        {
                            okf     = 1;
                            break;
                        }
                        else if (chunkSz < 0)
                        {
                            okf     = -1;
                            break;
                        }
                        int     offsDta     = ii + 2;
                        int     remain      = bufLength - offsDta;
                        // Where decode_chunked truncates the chunk and copies it anyway, a chunk
                        // that is not fully buffered here means not completed.
                        if (chunkSz > remain)
                        {
                            return -1;
                        }
                        prevPos     = offsDta + chunkSz;
                        if (prevPos + 2 == maxLength)
                        {
                            if (_log != null)
                            {
                                log(funcName + " prevPos+2 == maxLength, prevPos=" + prevPos
                                          + " maxLength=" + maxLength);
                            }
                            okf = 1;
                            break;
                        }
                        // With an unknown content length and the buffer ending right after a
                        // chunk's CR/LF, the result is 0 (possibly complete, maybe fragmented),
                        // where decode_chunked returns true; any other overrun gives -1.
                        if (prevPos + 2 >= bufLength)
                        {
                            if (contLength < 0 && prevPos + 2 == bufLength)
                            {   // Shorted reading maybe.
                                if (_log != null)
                                {
                                    log(funcName + " contLength<0, prevPos+2 == bufLength, bufLength="
                                              + bufLength);
                                }
                                okf = 0;
                                break;
                            }
                            eLog(funcName + " prevPos+2 overed bufLength, prevPos=" + prevPos
                                          + " bufLength=" + bufLength);
                            okf     = -1;
                            break;
                        }
                        else if (src[prevPos] != 0x0d || src[prevPos + 1] != 0x0a)
                        {
                            eLog(funcName + " prevPos(=" + prevPos + ") is NOT pointing CR/LF!");
                            okf     = -1;
                            break;
                        }
                        prevPos    += 2;        // CR/LFの次
                        if (prevPos >= bufLength)
                        {
                            okf     = -1;
                            break;
                        }
                        ii          = prevPos - 1;
                    }
                }
            }
            catch (Exception err)
            {
                eLog(funcName + err.ToString());
                return -1;
            }
            if (_log != null)
            {
                log(funcName + " End, okf=" + okf);
            }
            return okf;
        }
        /// <summary>
        /// Reads one line from the binary read stream of f, without its CR/LF; null at the end.
        /// The size lines are read from the same stream as the chunk data.
        /// </summary>
        private static string readLine_bin(TorveNix.KjLog f)
        {
            // Reads one byte at a time so the stream stops right after the LF, and the chunk data
            // that follows can be read from that position. Each byte becomes one char, and
            // trailing CRs are trimmed.
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            byte[] b = new byte[1];
            while (f.readBin_read(1, ref b) == 1)
            {
                if (b[0] == (byte)'\n')
                {
                    return sb.ToString().TrimEnd('\r');
                }
                sb.Append((char)b[0]);
            }
            // A last line without an LF is still returned; null comes only when nothing was read,
            // and that ends the loop in dechunkFile.
            return (sb.Length > 0) ? sb.ToString() : null;
        }
        public string dechunkFile(string srcfile, int bodyPos, string destDir, out string dechunkedfile)
         // Decode chunked from file, and write decodeed data in another file.
         /* return info string.
         **       Starts with OK== means success.
         **            NG== means fail.
         */
        {
            string  funcName        = "[dechunkFile]";
            string  work;
            // Declared outside the try so the catch can close whichever of them was created.
            TorveNix.KjLog   oDest   = null;
            TorveNix.KjLog   oSrc    = null;
            dechunkedfile           = "";
            try
            {
                if (_log != null)
                {
                    log(funcName + " Enter, srcfile=" + srcfile);
                }
                // The output file is created in destDir from C_fileName and C_fileExt, and its
                // actual name is passed back through dechunkedfile.
                oDest       = new TorveNix.KjLog(destDir, C_fileName, 0, C_fileExt);
                if (!oDest.writeBin_open(true))
                {
                    return TorveNix.KjString.NG_PREFIX + " Cannot writeOpen, " + destDir;
                }

                dechunkedfile   = oDest.FileName;

                oSrc        = new TorveNix.KjLog(srcfile, false);
                oSrc.readBin_open();
                // The first bodyPos bytes come before the body. They are read and not written,
                // which leaves the stream at the first size line, and the array is then reused as
                // the copy buffer.
                byte []     rcvBuf  = new byte[bodyPos];
                int         rcvLen  = oSrc.readBin_read(bodyPos, ref rcvBuf);
                if (rcvLen != bodyPos)
                {
                    // On a short read, the bytes that did arrive are written to the output before
                    // failing.
                    oDest.writeBin_one(rcvBuf, rcvLen);
                    oDest.Close();
                    oSrc.Close();
                    return TorveNix.KjString.NG_PREFIX + " ? bodyPos";
                }
                while ((work = readLine_bin(oSrc)) != null)
                {   // Read chunk-size string line.
                    TorveNix.KjString    awork   = new TorveNix.KjString(work);
                    if (awork.Divide(";", null))
                    {   // Ignore extensions.
                        awork.useFormer();
                    }
                    // A line such as 1a;name=x is cut to 1a and becomes 0x1a before the strict
                    // conversion; a size that cannot be parsed, or a negative one, fails the whole
                    // file.
                    awork.prepend("0x");
                    int     chunkSize   = -1;
                    if (!awork.convertToInt32_strict(ref chunkSize))
                    {
                        chunkSize   = -1;
                    }
                    if (chunkSize < 0)
                    {
                        oDest.Close();
                        oSrc.Close();
                        return TorveNix.KjString.NG_PREFIX + " ? chunk info";
                    }
                    // Anything after the zero-size line, such as trailer fields, is left unread.
                    if (chunkSize == 0)
                    {   // Last chunk.
                        break;
                    }
                    // The buffer only grows, and never beyond C_readBufSize. For example, bodyPos
                    // 200 and a 100000-byte chunk give a 65536-byte buffer, and the chunk is
                    // copied as 65536 and then 34464 bytes.
                    if (chunkSize > rcvBuf.Length)
                    {
                        rcvBuf  = new byte[Math.Min(chunkSize, C_readBufSize)];
                    }
                    int     remainSz    = chunkSize;
                    bool    shortRead   = false;
                    while (remainSz > 0)
                    {   // Copy the chunk piece by piece.
                        int reqSz   = Math.Min(remainSz, rcvBuf.Length);
                        rcvLen      = oSrc.readBin_read(reqSz, ref rcvBuf);
                        // What arrived is written before the count is checked, so a short read
                        // still leaves the partial data in the output file.
                        oDest.writeBin_one(rcvBuf, rcvLen);
                        if (rcvLen != reqSz)
                        {
                            shortRead   = true;
                            break;
                        }
                        remainSz   -= rcvLen;
                    }
                    if (shortRead)
                    {
                        oDest.Close();
                        oSrc.Close();
                        return TorveNix.KjString.NG_PREFIX + " ? size";
                    }
                    // Reads up to the next LF, which consumes the CR/LF ending the chunk data; its
                    // content is not checked.
                    readLine_bin(oSrc); // Skip CR/LF after chunk data.
                }
                // Reached on a zero-size chunk or at end of file, so a file that ends without the
                // zero-size line also reports OK.
                oDest.Close();
                oSrc.Close();
                return TorveNix.KjString.OK_PREFIX;
            }
            catch (Exception err)
            {
                // Each Close has its own try, so a handle that is still null or fails to close
                // does not stop the other from being closed.
                try
                {
                    oDest.Close();
                }
                catch
                {
                }
                try
                {
                    oSrc.Close();
                }
                catch
                {
                }
                // The NG string carries the full exception text.
                return TorveNix.KjString.NG_PREFIX + err.ToString();
            }
        }
    }
}
