namespace BelvaVel
{
    public class NetsideConnectEventArgs : System.EventArgs
    {
        public string HostName;
        public int HostPort;
        public bool SecureConn;
        public int threadId;

        public NetsideConnectEventArgs(string hostName, int port)
        {
            this.HostName = hostName;
            this.HostPort = port;
        }
    } // class

} // namespace
