/*
 * Reads the machine's IPv4 TCP and UDP endpoint tables through the Windows IP Helper API and
 * copies each row into a TcpUdpInfo. Each method fills a byte buffer from the extended table call,
 * retrying once at the size the API reports. It then walks the fixed-size rows after a 4-byte row
 * count. Results come back as an "OK:" or "NG:" string rather than as thrown exceptions.
 */
using System;
using System.Runtime.InteropServices;
using TorveNix;

namespace KjTcpIp
{
  public class TcpUdpStat2 {
    public const byte NO_ERROR = 0;
    public const int FORMAT_MESSAGE_ALLOCATE_BUFFER = 0x00000100;
    public const int FORMAT_MESSAGE_IGNORE_INSERTS = 0x00000200;
    public const int FORMAT_MESSAGE_FROM_SYSTEM = 0x00001000;
    /// <summary>
    /// The three FORMAT_MESSAGE flags above add up to this value: 0x100 + 0x200 + 0x1000 = 0x1300.
    /// </summary>
    public int dwFlags = 0x1300;

    [DllImport("iphlpapi.dll", SetLastError = true)]
    public static extern int GetUdpStatistics(ref MIB_UDPSTATS pStats);

    [DllImport("iphlpapi.dll", SetLastError = true)]
    public static extern int GetTcpStatistics(ref MIB_TCPSTATS pStats);

    [DllImport("iphlpapi.dll", SetLastError = true)]
    public static extern int GetExtendedTcpTable(byte[] pTcpTable, ref int dwOutBufLen, bool sort, int ipVersion, TCP_TABLE_CLASS tblClass, int reserved);

    [DllImport("iphlpapi.dll", SetLastError = true)]
    public static extern int GetExtendedUdpTable(byte[] pUdpTable, ref int dwOutBufLen, bool sort, int ipVersion, UDP_TABLE_CLASS tblClass, int reserved);

    public static string getTcpInfoEx2(TcpUdpInfo tuInf) {
      int i, na = 2; // IPv4
      int bufSize = 20000;
      byte[] udpTbl = null;
      string sRet = null;
      try {
        udpTbl = new byte[bufSize];
        int ret = GetExtendedTcpTable(udpTbl, ref bufSize, true, na, TCP_TABLE_CLASS.TCP_TABLE_OWNER_PID_ALL, 0);
        // On failure the call has written the required length into bufSize, so the retry allocates
        // exactly that size; only one retry is made.
        if (ret != 0) {
          udpTbl = new byte[bufSize];
          ret = GetExtendedTcpTable(udpTbl, ref bufSize, true, na, TCP_TABLE_CLASS.TCP_TABLE_OWNER_PID_ALL, 0);
          if (ret != 0) {
            return "NG: ? GetExtendedTcpTable() returned " + ret;
          }
        }
        // The table starts with a 4-byte row count, and the rows begin right after it at offset 4.
        int count = BitConverter.ToInt32(udpTbl, 0);
        int ptr = 4;
        uint s, lAddr, lPort, rAddr, rPort, pid;
        int rIdx;
        for (i=0; i<count; ++i) {
          s = BitConverter.ToUInt32(udpTbl, ptr);
          lAddr = KjByte.read_4byteUintBigEndian(udpTbl, ptr+4);
          // The port field keeps its number in network byte order in its first two bytes, so a
          // big-endian read then a shift by 16 yields it; bytes 00 50 00 00 give 0x00500000 >> 16
          // = 80.
          lPort = KjByte.read_4byteUintBigEndian(udpTbl, ptr+8)>>16;
          rAddr = KjByte.read_4byteUintBigEndian(udpTbl, ptr+12);
          rPort = KjByte.read_4byteUintBigEndian(udpTbl, ptr+16)>>16;
          pid = BitConverter.ToUInt32(udpTbl, ptr+20);
          // to Stor
          rIdx = tuInf.stateInf.put(TcpUdpStat.tcpStateString(s));
          tuInf.localInf.putNS_nM(rIdx, lAddr, lPort, pid);
          tuInf.remoteInf.putNS_nM(rIdx, rAddr, rPort);
          // Each TCP row is 24 bytes: state, local address, local port, remote address, remote
          // port, owning process id.
          ptr += 24;
        }
      } catch (Exception ex) {
        sRet = "NG:" + ex.ToString();
      }
      if (sRet != null) {
        return sRet;
      }
      return "OK:";
    }

    public static string getUdpInfoEx2(TcpUdpInfo tuInf) {
      int i, na = 2; // IPv4
      int bufSize = 20000;
      byte[] udpTbl = null;
      string sRet = null;
      try {
        udpTbl = new byte[bufSize];
        int ret = GetExtendedUdpTable(udpTbl, ref bufSize, true, na, UDP_TABLE_CLASS.UDP_TABLE_OWNER_PID, 0);
        if (ret != 0) {
          udpTbl = new byte[bufSize];
          ret = GetExtendedUdpTable(udpTbl, ref bufSize, true, na, UDP_TABLE_CLASS.UDP_TABLE_OWNER_PID, 0);
          if (ret != 0) {
            return "NG: ? GetExtendedUdpTable() returned " + ret;
          }
        }
        int count = BitConverter.ToInt32(udpTbl, 0);
        int ptr = 4;
        uint lAddr, lPort, pid;
        for (i=0; i<count; ++i) {
          lAddr = KjByte.read_4byteUintBigEndian(udpTbl, ptr);
          lPort = KjByte.read_4byteUintBigEndian(udpTbl, ptr+4)>>16;
          pid = BitConverter.ToUInt32(udpTbl, ptr+8);
          tuInf.udpInf.put_nM(lAddr, lPort, pid);
          // Each UDP row is 12 bytes: local address, local port, owning process id.
          ptr += 3*4;
        }
      } catch (Exception ex) {
        sRet = "NG:" + ex.ToString();
      }
      if (sRet != null) {
        return sRet;
      }
      return "OK:";
    }
  }
}
