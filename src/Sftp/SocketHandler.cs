using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Sftp
{
    /// <summary>
    /// The TCP socket under a SecureTcpClient. A background thread connects and reads; what it
    /// reads is cut into pieces by the line settings (terminator, maximum line length) and handed
    /// to the owner's OnConnectResult, OnDataReceived and OnConnectFailed under the owner's lock.
    /// While the owner has a master thread, these calls are queued and run by ProcessEvents on
    /// that thread instead. Sends are written to the socket at once.
    /// </summary>
    internal class SocketHandler : IDisposable
    {
        private readonly SecureTcpClient owner;
        private readonly object sync;
        private Socket socket;
        private Socket adopted;
        private object connectionToken;
        private readonly Queue<Action> events = new Queue<Action>();
        private readonly ByteBuffer pending = new ByteBuffer();
        private bool delivering;
        private object subscriber;

        private string remoteHost = "";
        private int remotePort;
        private string localHost = "";
        private int localPort;
        private bool receiving = true;
        private byte[] lineTerminator = new byte[0];
        private int maxLineLength = 2048;
        private bool singleLineMode;
        private bool blocking;
        private bool linger = true;
        private int lingerTime;
        private bool noDelay;
        private bool keepAlive;
        private int keepAliveTime;
        private int keepAliveInterval;
        private int inBufferSize;
        private int sendBufferSize;
        private long maxTransferRate;
        private long rateWindowStart;
        private long rateWindowBytes;
        private bool useIPv6;
        private int ipv6Mode;
        private bool shareLocalPort;
        private bool ignoreResetErrors;
        private bool httpPolicyFile;
        private bool gracefulSslShutdown;
        private bool sslExpired;
        private bool secure;
        private ISecureStream secureStream;
        private long bytesReceived;
        private long bytesSent;

        public int ReceiveChunkSize = 65536;
        public int SendChunkSize = 65536;

        public SocketHandler(SecureTcpClient owner, Socket socket, object context)
        {
            this.owner = owner;
            sync = owner.SyncLock;
            adopted = socket;
        }

        public void SetSubscriber(object value) { subscriber = value; }

        public object GetConnectionToken() { return connectionToken; }

        public void SetRemoteHost(string host) { remoteHost = host ?? ""; }

        public void SetRemotePort(int port) { remotePort = port; }

        public void SetLocalHost(string host) { localHost = host ?? ""; }

        public void SetLocalPort(int port) { localPort = port; }

        public string GetLocalHost()
        {
            Socket s = socket;
            if (s != null)
            {
                try
                {
                    return ((IPEndPoint)s.LocalEndPoint).Address.ToString();
                }
                catch (Exception)
                {
                }
            }
            return localHost;
        }

        public int GetLocalPort()
        {
            Socket s = socket;
            if (s != null)
            {
                try
                {
                    return ((IPEndPoint)s.LocalEndPoint).Port;
                }
                catch (Exception)
                {
                }
            }
            return localPort;
        }

        public string GetRemoteIp()
        {
            Socket s = socket;
            if (s != null && s.RemoteEndPoint != null)
            {
                return ((IPEndPoint)s.RemoteEndPoint).Address.ToString();
            }
            return "";
        }

        public byte[] GetLineTerminator() { return lineTerminator; }

        public bool GetSingleLineMode() { return singleLineMode; }

        public void SetSingleLineMode(bool value)
        {
            singleLineMode = value;
            Deliver();
        }

        public void SetLineTerminator(byte[] value)
        {
            lineTerminator = value ?? new byte[0];
            Deliver();
        }

        public void SetMaxLineLength(int value)
        {
            maxLineLength = value;
            Deliver();
        }

        /// <summary>
        /// Receiving off keeps what arrives in the handler; turning it on hands over what waits.
        /// </summary>
        public void SetReceiving(bool value)
        {
            receiving = value;
            if (value)
            {
                Deliver();
            }
        }

        public bool GetBlocking() { return blocking; }

        public void SetBlocking(bool value) { blocking = value; }

        public bool GetLinger() { return linger; }

        public void SetLinger(bool value) { linger = value; ApplyOptions(); }

        public int GetLingerTime() { return lingerTime; }

        public void SetLingerTime(int value) { lingerTime = value; ApplyOptions(); }

        public bool GetNoDelay() { return noDelay; }

        public void SetNoDelay(bool value) { noDelay = value; ApplyOptions(); }

        public bool GetTcpNoDelay() { return noDelay; }

        public void SetTcpNoDelay(bool value) { noDelay = value; ApplyOptions(); }

        public bool GetKeepAlive() { return keepAlive; }

        public void SetKeepAlive(bool value) { keepAlive = value; ApplyOptions(); }

        public int GetKeepAliveTime() { return keepAliveTime; }

        public void SetKeepAliveTime(int value) { keepAliveTime = value; }

        public int GetKeepAliveInterval() { return keepAliveInterval; }

        public void SetKeepAliveInterval(int value) { keepAliveInterval = value; }

        public int GetInBufferSize() { return inBufferSize; }

        public void SetInBufferSize(int value) { inBufferSize = value; ApplyOptions(); }

        public int GetSendBufferSize() { return sendBufferSize; }

        public int GetReceiveBufferSize() { return inBufferSize; }

        public void SetReceiveBufferSize(int value) { inBufferSize = value; ApplyOptions(); }

        public void SetSendBufferSize(int value) { sendBufferSize = value; ApplyOptions(); }

        public long GetMaxTransferRate() { return maxTransferRate; }

        public void SetMaxTransferRate(long value) { maxTransferRate = value; }

        public bool GetUseIPv6() { return useIPv6; }

        public void SetUseIPv6(bool value) { useIPv6 = value; ipv6Mode = value ? 1 : 0; }

        public int GetIPv6Mode() { return ipv6Mode; }

        public void SetIPv6Mode(int value) { ipv6Mode = value; useIPv6 = value != 0; }

        public bool GetShareLocalPort() { return shareLocalPort; }

        public void SetShareLocalPort(bool value) { shareLocalPort = value; }

        public bool GetIgnoreResetErrors() { return ignoreResetErrors; }

        public void SetIgnoreResetErrors(bool value) { ignoreResetErrors = value; }

        public bool GetHttpPolicyFile() { return httpPolicyFile; }

        public void SetHttpPolicyFile(bool value) { httpPolicyFile = value; }

        public bool GetGracefulSslShutdown() { return gracefulSslShutdown; }

        public void SetGracefulSslShutdown(bool value) { gracefulSslShutdown = value; }

        public bool GetSslExpired() { return sslExpired; }

        public void SetSslExpired(bool value) { sslExpired = value; }

        public long GetBytesReceived(bool reset)
        {
            long value = bytesReceived;
            if (reset)
            {
                bytesReceived = 0;
            }
            return value;
        }

        public long GetBytesSent(bool reset)
        {
            long value = bytesSent;
            if (reset)
            {
                bytesSent = 0;
            }
            return value;
        }

        /// <summary>
        /// Sends are written to the socket before they return, so nothing waits in the handler.
        /// </summary>
        public int GetPendingBytes() { return 0; }

        public ISecureStream GetSecureStream() { return secureStream; }

        public TlsHandshakeContext GetHandshakeContext() { return secureStream as TlsHandshakeContext; }

        public System.Collections.Hashtable GetNegotiatedSslInfo() { return null; }

        /// <summary>
        /// TLS records are not carried by this socket; the SSH transport does its own encryption.
        /// </summary>
        public void StartSsl(ISecureStream stream)
        {
            secureStream = stream;
            throw new CryptoException(ConnectionDefaults.ErrorNotSupported, "SSL/TLS is not available on this connection.");
        }

        public void SetSecure(bool value) { secure = value; }

        public void ProcessSsl() { Deliver(); }

        public void ResetSsl()
        {
            secure = false;
            secureStream = null;
        }

        /// <summary>
        /// Takes over a socket that is already connected, for example one accepted by a listener.
        /// </summary>
        public void Attach(Socket value)
        {
            adopted = value;
            SetConnected(true, false);
        }

        /// <summary>
        /// Starts (true) or closes (false) the connection. A start runs on a new thread that
        /// connects and then reads; a close shuts the socket and reports the closure at once, so a
        /// caller that waits for the state to change is not left waiting.
        /// </summary>
        public void SetConnected(bool connect, bool wait)
        {
            lock (sync)
            {
                if (connect)
                {
                    if (connectionToken != null)
                    {
                        throw new CryptoException(SecureTcpClient.AlreadyConnectedError, "Already connected.");
                    }
                    object token = new object();
                    connectionToken = token;
                    pending.Clear();
                    events.Clear();
                    Socket given = adopted;
                    adopted = null;
                    if (given == null && remoteHost.Length == 0)
                    {
                        connectionToken = null;
                        throw new CryptoException(SecureTcpClient.RemoteHostError, "RemoteHost is not set.");
                    }
                    Thread thread = new Thread(() => Run(token, given));
                    thread.IsBackground = owner.UseDaemonThreads;
                    thread.Name = "socket " + remoteHost + ":" + remotePort;
                    thread.Start();
                    return;
                }
                Socket s = socket;
                bool wasOpen = connectionToken != null;
                connectionToken = null;
                socket = null;
                pending.Clear();
                if (s != null)
                {
                    CloseSocket(s);
                }
                if (wasOpen)
                {
                    owner.OnConnectFailed(null);
                    Monitor.PulseAll(sync);
                }
            }
        }

        private static void CloseSocket(Socket s)
        {
            try
            {
                s.Shutdown(SocketShutdown.Both);
            }
            catch (Exception)
            {
            }
            try
            {
                s.Close();
            }
            catch (Exception)
            {
            }
        }

        private void Run(object token, Socket given)
        {
            Socket s = given;
            try
            {
                if (s == null)
                {
                    s = Open();
                }
                lock (sync)
                {
                    if (token != connectionToken)
                    {
                        CloseSocket(s);
                        return;
                    }
                    socket = s;
                    ApplyOptions();
                }
            }
            catch (Exception error)
            {
                if (s != null)
                {
                    CloseSocket(s);
                }
                Dispatch(token, delegate
                {
                    connectionToken = null;
                    socket = null;
                    owner.OnConnectResult(ToError(error, "Could not connect to " + remoteHost + ":" + remotePort + ": "));
                });
                return;
            }
            Dispatch(token, delegate { owner.OnConnectResult(null); });
            byte[] buffer = new byte[Math.Max(1024, ReceiveChunkSize)];
            CryptoException failure = null;
            while (true)
            {
                int count;
                try
                {
                    count = s.Receive(buffer, 0, buffer.Length, SocketFlags.None);
                }
                catch (Exception error)
                {
                    if (!(ignoreResetErrors && error is SocketException && ((SocketException)error).SocketErrorCode == SocketError.ConnectionReset))
                    {
                        failure = ToError(error, "Connection lost: ");
                    }
                    break;
                }
                if (count <= 0)
                {
                    break;
                }
                byte[] chunk = new byte[count];
                Buffer.BlockCopy(buffer, 0, chunk, 0, count);
                bool current = true;
                Dispatch(token, delegate
                {
                    bytesReceived += chunk.Length;
                    pending.Append(chunk);
                    Deliver();
                });
                lock (sync)
                {
                    current = token == connectionToken;
                }
                if (!current)
                {
                    return;
                }
            }
            Dispatch(token, delegate
            {
                connectionToken = null;
                socket = null;
                CloseSocket(s);
                pending.Clear();
                owner.OnConnectFailed(failure);
            });
        }

        private static CryptoException ToError(Exception error, string prefix)
        {
            if (error is CryptoException)
            {
                return (CryptoException)error;
            }
            int code = error is SocketException ? ((SocketException)error).ErrorCode : SecureTcpClient.connectionClosedError;
            return new CryptoException(error, code, prefix + error.Message);
        }

        private Socket Open()
        {
            IPAddress address = Resolve(remoteHost);
            Socket s = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                if (shareLocalPort)
                {
                    s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                }
                if (localHost.Length > 0 || localPort != 0)
                {
                    IPAddress local = localHost.Length > 0 ? Resolve(localHost) : (address.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any);
                    s.Bind(new IPEndPoint(local, localPort));
                }
                s.Connect(new IPEndPoint(address, remotePort));
            }
            catch (Exception)
            {
                CloseSocket(s);
                throw;
            }
            return s;
        }

        /// <summary>
        /// A literal address is used as it is; a name is resolved, preferring IPv4 unless IPv6 is
        /// asked for (mode 1 prefers IPv6, mode 2 or 3 accepts only IPv6).
        /// </summary>
        private IPAddress Resolve(string host)
        {
            IPAddress literal;
            if (IPAddress.TryParse(host, out literal))
            {
                return literal;
            }
            IPAddress[] addresses = Dns.GetHostAddresses(host);
            IPAddress first4 = null;
            IPAddress first6 = null;
            foreach (IPAddress a in addresses)
            {
                if (a.AddressFamily == AddressFamily.InterNetwork && first4 == null)
                {
                    first4 = a;
                }
                if (a.AddressFamily == AddressFamily.InterNetworkV6 && first6 == null)
                {
                    first6 = a;
                }
            }
            IPAddress chosen = ipv6Mode >= 2 ? first6 : (ipv6Mode == 1 ? (first6 ?? first4) : (first4 ?? first6));
            if (chosen == null)
            {
                throw new CryptoException(SecureTcpClient.RemoteHostError, "Cannot resolve host name " + host + ".");
            }
            return chosen;
        }

        private void ApplyOptions()
        {
            Socket s = socket;
            if (s == null)
            {
                return;
            }
            try
            {
                s.NoDelay = noDelay;
                s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, keepAlive);
                s.LingerState = new LingerOption(linger && lingerTime > 0, lingerTime);
                if (inBufferSize > 0)
                {
                    s.ReceiveBufferSize = inBufferSize;
                }
                if (sendBufferSize > 0)
                {
                    s.SendBufferSize = sendBufferSize;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Runs a socket event under the owner's lock, or queues it for the owner's master thread.
        /// Events of a connection that has since been closed are dropped.
        /// </summary>
        private void Dispatch(object token, Action action)
        {
            lock (sync)
            {
                if (token != connectionToken)
                {
                    return;
                }
                Thread master = owner.MasterThread;
                if (master != null && master != Thread.CurrentThread)
                {
                    events.Enqueue(delegate
                    {
                        if (token == connectionToken)
                        {
                            action();
                        }
                    });
                }
                else
                {
                    action();
                }
                Monitor.PulseAll(sync);
            }
        }

        /// <summary>
        /// Runs the queued socket events; the owner calls this on its master thread.
        /// </summary>
        public void ProcessEvents()
        {
            lock (sync)
            {
                while (events.Count > 0)
                {
                    events.Dequeue()();
                }
            }
        }

        /// <summary>
        /// Hands what was received to the owner, piece by piece, re-reading the line settings
        /// before each piece because a piece's handler may change them. With a terminator, a piece
        /// is one line without its terminator (or, past the maximum line length, that many bytes
        /// flagged as incomplete). Without one, a piece is what arrived, at most the maximum line
        /// length; before the owner is connected (a proxy handshake) a piece waits until it has
        /// exactly that length.
        /// </summary>
        private void Deliver()
        {
            lock (sync)
            {
                if (delivering)
                {
                    return;
                }
                delivering = true;
                try
                {
                    object token = connectionToken;
                    while (receiving && pending.GetLength() > 0 && token != null && token == connectionToken)
                    {
                        int take;
                        int skip = 0;
                        bool lineComplete = false;
                        if (lineTerminator.Length > 0)
                        {
                            int index = pending.FindIndex(lineTerminator);
                            if (index >= 0 && (maxLineLength <= 0 || index <= maxLineLength))
                            {
                                take = index;
                                skip = lineTerminator.Length;
                                lineComplete = true;
                            }
                            else if (maxLineLength > 0 && pending.GetLength() >= maxLineLength)
                            {
                                take = maxLineLength;
                            }
                            else
                            {
                                break;
                            }
                        }
                        else if (maxLineLength > 0)
                        {
                            if (owner.IsConnecting() && pending.GetLength() < maxLineLength)
                            {
                                break;
                            }
                            take = Math.Min(pending.GetLength(), maxLineLength);
                        }
                        else
                        {
                            take = pending.GetLength();
                        }
                        byte[] piece = pending.Slice(0, take);
                        pending.RemoveRange(0, take + skip);
                        owner.OnDataReceived(piece, lineComplete);
                    }
                }
                finally
                {
                    delivering = false;
                }
            }
        }

        public void Send(byte[] data, int offset, int count)
        {
            Write(data, offset, count);
        }

        public void SendBlock(byte[] data, int offset, int count, int mode)
        {
            Write(data, offset, count);
        }

        public void SendDirect(byte[] data)
        {
            Write(data, 0, data.Length);
        }

        public void SendRawBytes(byte[] data)
        {
            Write(data, 0, data.Length);
        }

        /// <summary>
        /// Writes all bytes before returning. With a maximum transfer rate (bytes per second),
        /// the writer sleeps once the bytes of the current second reach it.
        /// </summary>
        private void Write(byte[] data, int offset, int count)
        {
            Socket s = socket;
            if (s == null)
            {
                throw new CryptoException(SecureTcpClient.NotConnectedError, "Action impossible while not connected.");
            }
            try
            {
                while (count > 0)
                {
                    int chunk = Math.Min(count, Math.Max(1024, SendChunkSize));
                    if (maxTransferRate > 0)
                    {
                        long now = Environment.TickCount;
                        if (now - rateWindowStart >= 1000)
                        {
                            rateWindowStart = now;
                            rateWindowBytes = 0;
                        }
                        if (rateWindowBytes >= maxTransferRate)
                        {
                            Thread.Sleep((int)Math.Max(1, 1000 - (now - rateWindowStart)));
                            continue;
                        }
                        chunk = (int)Math.Min(chunk, maxTransferRate - rateWindowBytes);
                    }
                    int sent = s.Send(data, offset, chunk, SocketFlags.None);
                    offset += sent;
                    count -= sent;
                    bytesSent += sent;
                    rateWindowBytes += sent;
                }
            }
            catch (SocketException error)
            {
                throw new CryptoException(error, error.ErrorCode, "Cannot send data: " + error.Message);
            }
            catch (ObjectDisposedException)
            {
                throw new CryptoException(SecureTcpClient.NotConnectedError, "Action impossible while not connected.");
            }
        }

        public void Dispose()
        {
            Socket s;
            lock (sync)
            {
                s = socket;
                socket = null;
                connectionToken = null;
            }
            if (s != null)
            {
                CloseSocket(s);
            }
        }
    }
}
