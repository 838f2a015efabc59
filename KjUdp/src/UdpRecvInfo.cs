/*
 * Carries one IP endpoint in a mutable public field.
 */
using System.Net;

namespace KjUdp
{
    public class UdpRecvInfo
    {
        /// <summary>
        /// Null until a caller assigns it.
        /// </summary>
        public IPEndPoint LocaEndPoint;
    }
}
