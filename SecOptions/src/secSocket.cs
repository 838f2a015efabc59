using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;

using TorveNix;
using SecBase;
using SecCert;

namespace SecOptions
{
    /// <summary>
    /// A KjSocket that can speak SSL 3.0 / TLS 1.0. It starts plain; with SecurityOptions naming a
    /// protocol it secures the connection on Connect, or later through UpgradeToSecueProtocol.
    /// As a client it runs the own handshakers and record layer; as a server (a PFX certificate)
    /// it uses the framework's SslStream. Begin/End calls of a secured socket run the blocking
    /// calls on their own thread.
    /// </summary>
    public class secSocket : KjSocket
    {
        private SecurityOptions _options;
        private SslStream _ssl;                     // server end
        private RecLayer _recLayer;                 // client end, after the handshake
        private byte[] _plain = new byte[0];        // decrypted and not yet read
        private int _plainPos;
        private bool _blocking = true;
        private object _sendLock = new object();
        private object _recvLock = new object();
        private int _sending;
        private ManualResetEvent _clsWaiter = new ManualResetEvent(false);

        public string LogId = "";
        public bool StopAutoClose_onSent;
        public bool StopAutoClose_onReceiveError10054;

        private void log(string str)
        {
            if (_log == null) return;
            try { _log.wLog("[secSocket]" + LogId + str); } catch { }
        }
        private void eLog(string str, Exception ex)
        {
            if (_log == null) return;
            try
            {
                _log.wLog("[!][secSocket]" + LogId + str);
                if (ex != null) _log.wLog(" Exception Inf:" + ex.ToString());
            }
            catch { }
        }

        public secSocket(AddressFamily addressFamily, SocketType socketType, ProtocolType protocolType)
            : this(addressFamily, socketType, protocolType, null)
        {
        }

        public secSocket(AddressFamily addressFamily, SocketType socketType, ProtocolType protocolType, SecurityOptions options)
            : base(addressFamily, socketType, protocolType)
        {
            _options = options;
        }

        /// <summary>Wraps an accepted socket; it stays plain until UpgradeToSecueProtocol.</summary>
        public secSocket(KjSocket accepted, SecurityOptions options) : base(accepted)
        {
            _options = options;
        }

        public SecuProtoFlags ProtocolFlags
        {
            get { return _options == null ? SecuProtoFlags.None : _options.Protocol; }
        }

        /// <summary>Set by the owner when the connection is done with; whoever serves it waits on it.</summary>
        public ManualResetEvent clsWaiter { get { return _clsWaiter; } }

        public bool SendingNow { get { return _sending > 0; } }

        private bool isSecure { get { return _ssl != null || _recLayer != null; } }

        /// <summary>A secured socket always blocks underneath; the flag is only kept.</summary>
        public override bool Blocking
        {
            get { return isSecure ? _blocking : base.Blocking; }
            set { if (isSecure) _blocking = value; else base.Blocking = value; }
        }

        public override void Connect(EndPoint remoteEP)
        {
            base.Connect(remoteEP);
            secureOnConnect();
        }

        public override void EndConnect(IAsyncResult asyncResult)
        {
            base.EndConnect(asyncResult);
            secureOnConnect();
        }

        private void secureOnConnect()
        {
            if (_options == null || _options.Protocol == SecuProtoFlags.None || _options.Entity != ConnectionEnd.Client) return;
            string r = UpgradeToSecueProtocol(_options);
            if (r.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal))
            {
                try { OrigSocket.Close(); } catch { }
                throw new SecurityException(r);
            }
        }

        /// <summary>
        /// Secures the connection as options.Entity: "OK:", or "NG:" and why (the peer's alert,
        /// a rejected certificate, a protocol the other end refuses).
        /// </summary>
        public string UpgradeToSecueProtocol(SecurityOptions options)
        {
            string fc = "[UpgradeToSecueProtocol]";
            if (options == null || options.Protocol == SecuProtoFlags.None)
            {
                _options = options;
                return KjString.OK_PREFIX;
            }
            try
            {
                _blocking = base.Blocking;
                base.Blocking = true;
                if (options.Entity == ConnectionEnd.server)
                {
                    if (options.Certificate == null) return KjString.NG_PREFIX + " no server certificate";
                    SslStream ssl = new SslStream(new NetworkStream(OrigSocket, false), false);
                    ssl.AuthenticateAsServer(options.Certificate.X509, false, toSslProtocols(options.Protocol), false);
                    log(fc + " server " + ssl.SslProtocol + " " + ssl.CipherAlgorithm + ssl.CipherStrength);
                    _ssl = ssl;
                }
                else
                {
                    clientHandshake(options);
                }
                _options = options;
                return KjString.OK_PREFIX;
            }
            catch (Exception ex)
            {
                eLog(fc, ex);
                return KjString.NG_PREFIX + " " + ex.Message;
            }
        }

        // SSL3 as asked; TLS1 lets the framework pick the highest TLS both ends have
        private static SslProtocols toSslProtocols(SecuProtoFlags flags)
        {
            SslProtocols p = SslProtocols.None;
#pragma warning disable CS0618
            if ((flags & SecuProtoFlags.SSL3) != 0) p |= SslProtocols.Ssl3;
#pragma warning restore CS0618
            if ((flags & SecuProtoFlags.TLS1) != 0) p |= SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12;
            return p;
        }

        private void clientHandshake(SecurityOptions options)
        {
            RecLayer rl = new RecLayer(_log, RecLayerLoader.GetMaxProtocol(options.Protocol));
            ClieHandshaker hs;
            if ((options.Protocol & SecuProtoFlags.TLS1) != 0)
                hs = new Tls1ClieHandshaker(_log, rl, options);
            else
                hs = new Ssl3ClieHandshaker(_log, rl, options);
            hs.secSocket = this;
            try
            {
                sendRaw(hs.GetHelloBytes());
                while (true)
                {
                    SecShare.RecMessage rec = readRecord();
                    if (rec == null)
                        throw new SecShare.SslException(SecShare.ErrorEnum.HandshakeFailure, "The peer closed the connection during the handshake.");
                    SecShare.SslHandshakeStatus st = hs.ProcessRecord(rl.decrypt(rec));
                    if (st.Message != null) sendRaw(st.Message);
                    if (st.Status == SslStatus.SSL_HANDSHAKE_OVER) break;
                }
            }
            catch (SecShare.SslException ex)
            {
                try { sendRaw(rl.encryptBytes(new byte[] { 2, (byte)ex.ErrorEnum }, 0, 2, ContentType.alert)); } catch { }
                throw;
            }
            log("[clientHandshake] " + hs.getVersion() + " " + rl.CipherName);
            _recLayer = rl;
        }

        private void sendRaw(byte[] data)
        {
            int off = 0;
            while (off < data.Length)
            {
                int n = OrigSocket.Send(data, off, data.Length - off, SocketFlags.None);
                if (n <= 0) throw new IOException("send failed");
                off += n;
            }
        }

        private bool readExact(byte[] buf, int off, int size)
        {
            while (size > 0)
            {
                int n = OrigSocket.Receive(buf, off, size, SocketFlags.None);
                if (n <= 0) return false;
                off += n;
                size -= n;
            }
            return true;
        }

        // one whole record from the wire; null at the end of the stream
        private SecShare.RecMessage readRecord()
        {
            byte[] head = new byte[5];
            if (!readExact(head, 0, 5)) return null;
            int len = head[3] * 256 + head[4];
            byte[] rec = new byte[5 + len];
            Array.Copy(head, rec, 5);
            if (!readExact(rec, 5, len)) return null;
            return new SecShare.RecMessage(rec, 0);
        }

        public override int Receive(byte[] buffer, int offset, int size, SocketFlags socketFlags)
        {
            if (_ssl != null) return _ssl.Read(buffer, offset, size);
            if (_recLayer == null) return base.Receive(buffer, offset, size, socketFlags);
            lock (_recvLock)
            {
                while (_plainPos >= _plain.Length)
                {
                    SecShare.RecMessage rec = readRecord();
                    if (rec == null) return 0;
                    rec = _recLayer.decrypt(rec);
                    if (rec.contentType == ContentType.application_data)
                    {
                        _plain = rec.byteData;
                        _plainPos = 0;
                    }
                    else if (rec.contentType == ContentType.alert && rec.byteData.Length >= 2 &&
                        (rec.alertLevel == SecShare.AlertLevel.Fatal || rec.alertDescription == SecShare.ErrorEnum.CloseNotify))
                    {
                        log("[Receive] alert " + rec.alertLevel + " " + rec.alertDescription);
                        return 0;
                    }
                }
                int n = Math.Min(size, _plain.Length - _plainPos);
                Array.Copy(_plain, _plainPos, buffer, offset, n);
                _plainPos += n;
                return n;
            }
        }

        public override int Send(byte[] buffer, int offset, int size, SocketFlags socketFlags)
        {
            if (_ssl != null)
            {
                _ssl.Write(buffer, offset, size);
                return size;
            }
            if (_recLayer == null) return base.Send(buffer, offset, size, socketFlags);
            lock (_sendLock)
            {
                sendRaw(_recLayer.encryptBytes(buffer, offset, size, ContentType.application_data));
            }
            return size;
        }

        private IAsyncResult runAsync(Func<int> f, AsyncCallback callback, object state)
        {
            Task<int> t = Task.Factory.StartNew(s => f(), state, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
            if (callback != null) t.ContinueWith(x => callback(x));
            return t;
        }

        public override IAsyncResult BeginReceive(byte[] buffer, int offset, int size, SocketFlags socketFlags, AsyncCallback callback, object state)
        {
            if (!isSecure) return base.BeginReceive(buffer, offset, size, socketFlags, callback, state);
            return runAsync(() => Receive(buffer, offset, size, socketFlags), callback, state);
        }

        public override int EndReceive(IAsyncResult asyncResult)
        {
            Task<int> t = asyncResult as Task<int>;
            if (t == null) return base.EndReceive(asyncResult);
            return t.GetAwaiter().GetResult();
        }

        public override IAsyncResult BeginSend(byte[] buffer, int offset, int size, SocketFlags socketFlags, AsyncCallback callback, object state)
        {
            Interlocked.Increment(ref _sending);
            try
            {
                if (!isSecure) return base.BeginSend(buffer, offset, size, socketFlags, callback, state);
                return runAsync(() => Send(buffer, offset, size, socketFlags), callback, state);
            }
            catch
            {
                Interlocked.Decrement(ref _sending);
                throw;
            }
        }

        public override int EndSend(IAsyncResult asyncResult)
        {
            try
            {
                Task<int> t = asyncResult as Task<int>;
                if (t == null) return base.EndSend(asyncResult);
                return t.GetAwaiter().GetResult();
            }
            finally
            {
                Interlocked.Decrement(ref _sending);
            }
        }

        /// <summary>An empty write: an empty record when secured, else a zero-byte send.</summary>
        public void sendZero()
        {
            Send(new byte[0], 0, 0, SocketFlags.None);
        }

        /// <summary>Data received and decrypted but not read yet (null: none).</summary>
        public byte[] LastReceivedData(bool clear)
        {
            lock (_recvLock)
            {
                if (_plainPos >= _plain.Length) return null;
                byte[] r = new byte[_plain.Length - _plainPos];
                Array.Copy(_plain, _plainPos, r, 0, r.Length);
                if (clear) _plainPos = _plain.Length;
                return r;
            }
        }

        /// <summary>Sends close_notify when secured (waiting up to waitMsec for it to go), then shuts the socket down.</summary>
        public void Shutdown(SocketShutdown how, int waitMsec)
        {
            try
            {
                if (_recLayer != null)
                {
                    lock (_sendLock) sendRaw(_recLayer.encryptBytes(new byte[] { 1, 0 }, 0, 2, ContentType.alert));
                }
                else if (_ssl != null)
                {
                    sslShutdown(waitMsec);
                }
            }
            catch (Exception ex) { eLog("[Shutdown] close_notify", ex); }
            OrigSocket.Shutdown(how);
        }

        private void sslShutdown(int waitMsec)
        {
            _ssl.ShutdownAsync().Wait(waitMsec);
        }

        /// <summary>Waits up to sendingNowWaitMsec for a send in progress, then closes.</summary>
        public override void Close(string callerId, int sendingNowWaitMsec)
        {
            log("[Close]" + callerId);
            for (int w = 0; SendingNow && w < sendingNowWaitMsec; w += 10) Thread.Sleep(10);
            try { if (_ssl != null) _ssl.Close(); } catch (Exception ex) { eLog("[Close]", ex); }
            try { OrigSocket.Close(); } catch (Exception ex) { eLog("[Close]", ex); }
        }
    }
}
