/*
 * Wraps a System.Net.Sockets.Socket and forwards nearly every Socket property and call to it
 * through virtual members, so a subclass can replace a single operation while the rest pass
 * straight through. Every member reaches the wrapped socket through the OrigSocket property, read
 * afresh on each call. An optional DbgLog receives trace lines from BeginConnect, EndConnect and
 * Close, and error lines on failures; with no logger set, logging does nothing. Accept and
 * EndAccept wrap each incoming connection in a new base KjSocket whose logger is unset.
 */
using System;
using System.Net;
using System.Net.Sockets;

using TorveNix;
namespace SecOptions
{
    public class KjSocket
    {
        /// <summary>
        /// Optional logger; null turns off every log line. It is protected so subclasses can write
        /// to it directly.
        /// </summary>
        protected DbgLog _log;

        /// <summary>
        /// The one socket every forwarded member acts on. Each constructor sets it, and several
        /// wrappers may share it when one is built from another KjSocket.
        /// </summary>
        private Socket _socketOrig;

        #region ログ

        public DbgLog Log
        {
            get { return _log; }
            set { _log = value; }
        }

        /// <summary>
        /// Prefixes the class tag and writes one line; any exception thrown by the logger is
        /// swallowed so tracing can never break a socket call.
        /// </summary>
        private void log(string str)
        {
            if (_log == null) return;

            try
            { _log.wLog("[KjSocket]" + str); }
            catch { }
        }

        /// <summary>
        /// Error variant: the "[!]" prefix marks the line, and a second line with ex.ToString() is
        /// written only when an exception is given, so eLog(msg, null) writes a single marked line.
        /// </summary>
        private void eLog(string str, Exception ex)
        {
            if (_log == null) return;

            try
            {
                _log.wLog("[!][KjSocket]" + str);
                if (ex != null)
                { _log.wLog(" Exception Inf:" + ex.ToString()); }
            }
            catch { }
        }

        #endregion

        #region コンストラクタ

        /// <summary>
        /// Creates a fresh socket; exceptions from the Socket constructor reach the caller
        /// unchanged.
        /// </summary>
        public KjSocket(AddressFamily addressFamily, SocketType socketType, ProtocolType protocolType)
        {
            _socketOrig = new Socket(addressFamily, socketType, protocolType);
        }

        /// <summary>
        /// Adopts an existing socket, such as one returned by Accept; null is rejected at once
        /// rather than failing on first use.
        /// </summary>
        protected KjSocket(Socket publicSocket)
        {
            if (publicSocket == null) throw new ArgumentNullException();

            _socketOrig = publicSocket;
        }

        /// <summary>
        /// Shares the other wrapper's socket but not its logger. Both wrappers then act on the same
        /// connection, so closing either closes it for both, and the new one logs nothing until Log
        /// is set.
        /// </summary>
        protected KjSocket(KjSocket kj_socket)
        {
            if (kj_socket == null || kj_socket.OrigSocket == null) throw new ArgumentNullException();
            _socketOrig = kj_socket.OrigSocket;
        }

        #endregion

        /// <summary>
        /// Replacing the socket here redirects every member from its next call on; setting null
        /// makes them throw NullReferenceException.
        /// </summary>
        protected Socket OrigSocket
        {
            get { return _socketOrig; }
            set { _socketOrig = value; }
        }

        #region Property系

        /// <summary>
        /// All properties in this region are plain pass-throughs with no logging; override one to
        /// intercept it.
        /// </summary>
        public virtual bool Blocking
        {
            get { return OrigSocket.Blocking; }
            set { OrigSocket.Blocking = value; }
        }
        public virtual AddressFamily AddressFamily { get { return OrigSocket.AddressFamily; } }
        public virtual int Available { get { return OrigSocket.Available; } }
        public virtual bool Connected { get { return OrigSocket.Connected; } }
        public virtual IntPtr Handle { get { return OrigSocket.Handle; } }
        public virtual EndPoint LocalEndPoint { get { return OrigSocket.LocalEndPoint; } }
        public virtual ProtocolType ProtocolType { get { return OrigSocket.ProtocolType; } }
        public virtual EndPoint RemoteEndPoint { get { return OrigSocket.RemoteEndPoint; } }
        public virtual SocketType SocketType { get { return OrigSocket.SocketType; } }
        #endregion

        #region メソッド

        #region Socket型を受け取るかもしれない系

        /// <summary>
        /// InternalAccept supplies the socket, and the result is always a base KjSocket, even on a
        /// subclass, unless Accept itself is overridden. If an override of InternalAccept returns
        /// null, the protected constructor throws ArgumentNullException.
        /// </summary>
        public virtual KjSocket Accept()
        {
            return new KjSocket(InternalAccept());
        }

        /// <summary>
        /// Hook for subclasses that need to change how the accepted Socket is obtained while
        /// keeping the wrapping done in Accept.
        /// </summary>
        protected virtual Socket InternalAccept()
        {
            return OrigSocket.Accept();
        }

        public virtual IAsyncResult BeginAccept(AsyncCallback callback, object state)
        {
            return OrigSocket.BeginAccept(callback, state);
        }
        /// <summary>
        /// Unlike the other Begin calls, failures here are caught and logged instead of thrown, so
        /// the method returns null when the connect could not start; callers must check for null
        /// before passing the result to EndConnect.
        /// </summary>
        public virtual IAsyncResult BeginConnect(EndPoint remoteEP, AsyncCallback callback, object state)
        {
            string fc = "[BeginConnect]";
            IAsyncResult _d_ = null;
            log(fc + KjString.str_Enter);

            try
            {
                _d_ = OrigSocket.BeginConnect(remoteEP, callback, state);
            }
            catch (Exception e)
            {
                eLog(fc, e);
            }

            log(fc + KjString.str_End);
            return _d_;

        }
        public virtual IAsyncResult BeginReceive(byte[] buffer, int offset, int size, SocketFlags socketFlags, AsyncCallback callback, object state)
        {
            return OrigSocket.BeginReceive(buffer, offset, size, socketFlags, callback, state);
        }
        public virtual IAsyncResult BeginReceiveFrom(byte[] buffer, int offset, int size, SocketFlags socketFlags, ref EndPoint remoteEP, AsyncCallback callback, object state)
        {
            return OrigSocket.BeginReceiveFrom(buffer, offset, size, socketFlags, ref remoteEP, callback, state);
        }

        public virtual IAsyncResult BeginSend(byte[] buffer, int offset, int size, SocketFlags socketFlags, AsyncCallback callback, object state)
        {
            return OrigSocket.BeginSend(buffer, offset, size, socketFlags, callback, state);
        }
        public virtual IAsyncResult BeginSendTo(byte[] buffer, int offset, int size, SocketFlags socketFlags, EndPoint remoteEP, AsyncCallback callback, object state)
        {
            return OrigSocket.BeginSendTo(buffer, offset, size, socketFlags, remoteEP, callback, state);
        }

        public virtual void Bind(EndPoint localEP)
        {
            OrigSocket.Bind(localEP);
        }

        /// <summary>
        /// The base version writes a "[!]" entry on every call before doing its work. callerId is
        /// appended to the tag only when a logger is set, to tell callers apart in the log. An
        /// exception from Socket.Close is logged and swallowed, so this method does not pass it on.
        /// </summary>
        public virtual void Close(string callerId, int sendingNowWaitMsec)
        {
            string fc = "[Close]";
            eLog(fc + " overrideしろよ！何ここのメソッド使ってんだよ！！", null);
            if (_log != null)
            {
                fc += callerId;
                log(fc + " Enter (基底Socket閉鎖中...)");
            }

            try
            {
                OrigSocket.Close();
            }
            catch (Exception e)
            {
                eLog(fc, e);
            }

            if (_log != null)
            {
                log(fc + " End (基底Socket閉鎖完了)");
            }
        }

        public virtual void Connect(EndPoint remoteEP)
        {
            OrigSocket.Connect(remoteEP);
        }
        /// <summary>
        /// Same pattern as Accept for the asynchronous path: the IAsyncResult from BeginAccept goes
        /// to InternalEndAccept, and the returned socket is wrapped in a new base KjSocket.
        /// </summary>
        public virtual KjSocket EndAccept(IAsyncResult asyncResult)
        {
            return new KjSocket(InternalEndAccept(asyncResult));
        }
        protected virtual Socket InternalEndAccept(IAsyncResult asyncResult)
        {
            return OrigSocket.EndAccept(asyncResult);
        }
        #endregion

        /// <summary>
        /// Not guarded like BeginConnect: a connect failure propagates to the caller, and the End
        /// trace line is then not written.
        /// </summary>
        public virtual void EndConnect(IAsyncResult asyncResult)
        {
            string fc = "[EndConnect]";
            log(fc + KjString.str_Enter);

            OrigSocket.EndConnect(asyncResult);

            log(fc + KjString.str_End);
        }
        public virtual int EndReceive(IAsyncResult asyncResult)
        {
            return OrigSocket.EndReceive(asyncResult);
        }
        public virtual int EndReceiveFrom(IAsyncResult asyncResult, ref EndPoint endPoint)
        {
            return OrigSocket.EndReceiveFrom(asyncResult, ref endPoint);
        }
        public virtual int EndSend(IAsyncResult asyncResult)
        {
            return OrigSocket.EndSend(asyncResult);
        }
        public virtual int EndSendTo(IAsyncResult asyncResult)
        {
            return OrigSocket.EndSendTo(asyncResult);
        }
        /// <summary>
        /// The hash code follows the wrapped socket, so two wrappers sharing one socket through the
        /// copying constructor give the same value.
        /// </summary>
        public override int GetHashCode()
        {
            return OrigSocket.GetHashCode();
        }
        public virtual object GetSocketOption(SocketOptionLevel optionLevel, SocketOptionName optionName)
        {
            return OrigSocket.GetSocketOption(optionLevel, optionName);
        }
        public virtual void GetSocketOption(SocketOptionLevel optionLevel, SocketOptionName optionName, byte[] optionValue)
        {
            OrigSocket.GetSocketOption(optionLevel, optionName, optionValue);
        }
        public virtual byte[] GetSocketOption(SocketOptionLevel optionLevel, SocketOptionName optionName, int optionLength)
        {
            return OrigSocket.GetSocketOption(optionLevel, optionName, optionLength);
        }
        public virtual int IOControl(int ioControlCode, byte[] optionInValue, byte[] optionOutValue)
        {
            return OrigSocket.IOControl(ioControlCode, optionInValue, optionOutValue);
        }
        public virtual void Listen(int backlog)
        {
            OrigSocket.Listen(backlog);
        }
        public virtual bool Poll(int microSeconds, SelectMode mode)
        {
            return OrigSocket.Poll(microSeconds, mode);
        }
        /// <summary>
        /// Returns the byte count reported by Socket.Receive; like the other data calls it has no
        /// logging, so socket exceptions reach the caller unrecorded.
        /// </summary>
        public virtual int Receive(byte[] buffer)
        {
            return OrigSocket.Receive(buffer);
        }
        public virtual int Receive(byte[] buffer, SocketFlags socketFlags)
        {
            return OrigSocket.Receive(buffer, socketFlags);
        }
        public virtual int Receive(byte[] buffer, int size, SocketFlags socketFlags)
        {
            return OrigSocket.Receive(buffer, size, socketFlags);
        }
        public virtual int Receive(byte[] buffer, int offset, int size, SocketFlags socketFlags)
        {
            return OrigSocket.Receive(buffer, offset, size, socketFlags);
        }
        /// <summary>
        /// remoteEP is passed by ref so the sender's endpoint written by Socket.ReceiveFrom comes
        /// back to the caller.
        /// </summary>
        public virtual int ReceiveFrom(byte[] buffer, ref EndPoint remoteEP)
        {
            return OrigSocket.ReceiveFrom(buffer, ref remoteEP);
        }
        public virtual int ReceiveFrom(byte[] buffer, SocketFlags socketFlags, ref EndPoint remoteEP)
        {
            return OrigSocket.ReceiveFrom(buffer, socketFlags, ref remoteEP);
        }
        public virtual int ReceiveFrom(byte[] buffer, int size, SocketFlags socketFlags, ref EndPoint remoteEP)
        {
            return OrigSocket.ReceiveFrom(buffer, size, socketFlags, ref remoteEP);
        }
        public virtual int ReceiveFrom(byte[] buffer, int offset, int size, SocketFlags socketFlags, ref EndPoint remoteEP)
        {
            return OrigSocket.ReceiveFrom(buffer, offset, size, socketFlags, ref remoteEP);
        }
        public virtual int Send(byte[] buffer)
        {
            return OrigSocket.Send(buffer);
        }
        public virtual int Send(byte[] buffer, SocketFlags socketFlags)
        {
            return OrigSocket.Send(buffer, socketFlags);
        }
        public virtual int Send(byte[] buffer, int size, SocketFlags socketFlags)
        {
            return OrigSocket.Send(buffer, size, socketFlags);
        }
        public virtual int Send(byte[] buffer, int offset, int size, SocketFlags socketFlags)
        {
            return OrigSocket.Send(buffer, offset, size, socketFlags);
        }
        public virtual int SendTo(byte[] buffer, EndPoint remoteEP)
        {
            return OrigSocket.SendTo(buffer, remoteEP);
        }
        public virtual int SendTo(byte[] buffer, SocketFlags socketFlags, EndPoint remoteEP)
        {
            return OrigSocket.SendTo(buffer, socketFlags, remoteEP);
        }
        public virtual int SendTo(byte[] buffer, int size, SocketFlags socketFlags, EndPoint remoteEP)
        {
            return OrigSocket.SendTo(buffer, size, socketFlags, remoteEP);
        }
        public virtual int SendTo(byte[] buffer, int offset, int size, SocketFlags socketFlags, EndPoint remoteEP)
        {
            return OrigSocket.SendTo(buffer, offset, size, socketFlags, remoteEP);
        }
        public virtual void SetSocketOption(SocketOptionLevel optionLevel, SocketOptionName optionName, byte[] optionValue)
        {
            OrigSocket.SetSocketOption(optionLevel, optionName, optionValue);
        }
        public virtual void SetSocketOption(SocketOptionLevel optionLevel, SocketOptionName optionName, int optionValue)
        {
            OrigSocket.SetSocketOption(optionLevel, optionName, optionValue);
        }
        public virtual void SetSocketOption(SocketOptionLevel optionLevel, SocketOptionName optionName, object optionValue)
        {
            OrigSocket.SetSocketOption(optionLevel, optionName, optionValue);
        }
        /// <summary>
        /// Only disables sending or receiving on the shared socket; it does not release it, which
        /// Close does separately.
        /// </summary>
        public virtual void Shutdown(SocketShutdown how)
        {
            OrigSocket.Shutdown(how);
        }
        #endregion
    }
}
