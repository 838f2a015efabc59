using System;
using System.IO;
using System.Runtime.InteropServices;

namespace TorveNix {
	/*.========================.*
	 * [class] KjIopK32   -
	 *  The kernel32 calls the library makes, done with managed I/O so that they run on every
	 *  platform.
	 *.==========================.*/
	public class KjIopK32
		{
		/* OVERLAPPED: Offset/OffsetHigh give the file position to read from. */
		[StructLayout(LayoutKind.Sequential)]
		public struct overLapped {
			public IntPtr Internal;
			public IntPtr InternalHigh;
			public int Offset;
			public int OffsetHigh;
			public IntPtr hEvent;
		}
		public static void ZeroMemory( IntPtr dest, int sz )
			/* clears sz bytes at dest */
			{
			if(dest == IntPtr.Zero || sz < 1) return;
			Marshal.Copy( new byte[ sz ], 0, dest, sz );
			}
		public static bool CloseHandle( int handle )
			/* Handles of the Win32 API are not used on this side: managed objects close themselves.
			 * Always false (nothing closed). */
			{
			return false;
			}
		public static bool ReadFile( HandleRef hFile, byte[] buffer, int toRead, out int numRead, ref overLapped ov )
			/* Reads up to toRead bytes into buffer from the FileStream that hFile wraps, at the
			 * position ov names; numRead is the count read, false when nothing could be read. */
			{
			numRead = 0;
			FileStream fs = hFile.Wrapper as FileStream;
			if(fs == null || buffer == null) return false;
			if(toRead > buffer.Length) toRead = buffer.Length;
			try {
				long pos = ((long)(uint)ov.OffsetHigh << 32) | (uint)ov.Offset;
				if(fs.CanSeek) fs.Seek( pos, SeekOrigin.Begin );
				while(numRead < toRead) {
					int n = fs.Read( buffer, numRead, toRead - numRead );
					if(n < 1) break;
					numRead += n;
				}
			}catch{
				return false;
			}
			return true;
			}
	}
}
