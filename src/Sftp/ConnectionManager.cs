using System;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Sftp
{
    /// <summary>
    /// The local listener behind a tunnel: it accepts TCP clients on LocalHost:LocalPort, wraps
    /// each as a Connection keyed by a connection id, and turns the connections' events into the
    /// hooks that the tunnel overrides (a client that connected is a port to forward, its data is
    /// channel data, its disconnection closes the channel). Every connection shares this
    /// listener's lock, so the hooks run one at a time; a hook that waits releases the lock.
    /// </summary>
    internal class ConnectionManager : ExpectSession
    {
        protected internal object m_oLock;

        private Hashtable connections = new Hashtable();
        private SessionState sessionInfo = new SessionState();
        private Socket listener;
        private string localHost = "";
        private int localPort;
        private int backlog = 5;
        private int nextConnectionId;
        private byte[] sendBuffer = ConnectionDefaults.EmptyBytes;

        public ConnectionManager(object owner, object state) : base(state)
        {
            m_oLock = state;
        }

        /// <summary>
        /// The proxy settings the subclass's connection goes through (GetSessionInfo).
        /// </summary>
        protected internal SessionState firewall
        {
            get { return GetSessionInfo(); }
        }

        public virtual SessionState GetSessionInfo()
        {
            return sessionInfo;
        }

        public virtual void SetSessionInfo(SessionState value)
        {
            sessionInfo = value;
        }

        public virtual void SetLocalHost(string host)
        {
            localHost = host ?? "";
        }

        public string GetLocalHost()
        {
            return localHost;
        }

        public virtual void SetLocalPort(int port)
        {
            localPort = port;
        }

        /// <summary>
        /// The port listened on; while listening on port 0 it is the port the system chose.
        /// </summary>
        public int GetLocalPort()
        {
            Socket s = listener;
            if (s != null)
            {
                return ((IPEndPoint)s.LocalEndPoint).Port;
            }
            return localPort;
        }

        /// <summary>
        /// The connection backlog of the listening socket.
        /// </summary>
        public void OnOptionChanged(int value)
        {
            backlog = value;
        }

        /// <summary>
        /// The line terminator given to each accepted connection: its data arrives split at it,
        /// with the terminator removed.
        /// </summary>
        public void SetSendBuffer(byte[] terminator)
        {
            sendBuffer = terminator;
        }

        public byte[] GetSendBuffer()
        {
            return sendBuffer;
        }

        public bool IsActive()
        {
            return listener != null;
        }

        public virtual bool IsConnected()
        {
            return IsActive();
        }

        /// <summary>
        /// Starts (true) or stops (false) listening. Stopping does not drop the connections
        /// already accepted; StopSession does.
        /// </summary>
        public virtual void SetConnected(bool listen)
        {
            lock (m_oLock)
            {
                if (listen == IsActive())
                {
                    return;
                }
                if (!listen)
                {
                    StopListening();
                    return;
                }
                IPAddress address = IPAddress.Any;
                if (localHost.Length > 0 && !IPAddress.TryParse(localHost, out address))
                {
                    address = Dns.GetHostAddresses(localHost)[0];
                }
                Socket s = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                try
                {
                    s.Bind(new IPEndPoint(address, localPort));
                    s.Listen(backlog);
                }
                catch (SocketException e)
                {
                    s.Close();
                    throw new CryptoException(e.ErrorCode, "Cannot listen on " + localHost + ":" + localPort + ": " + e.Message);
                }
                listener = s;
                Thread thread = new Thread(() => AcceptLoop(s));
                thread.IsBackground = true;
                thread.Name = "listener " + localHost + ":" + localPort;
                thread.Start();
            }
        }

        private void StopListening()
        {
            lock (m_oLock)
            {
                Socket old = listener;
                listener = null;
                if (old != null)
                {
                    old.Close();
                }
            }
        }

        private void AcceptLoop(Socket s)
        {
            while (true)
            {
                Socket client;
                try
                {
                    client = s.Accept();
                }
                catch (Exception)
                {
                    return;
                }
                lock (m_oLock)
                {
                    if (listener != s)
                    {
                        client.Close();
                        return;
                    }
                    IPEndPoint remote = (IPEndPoint)client.RemoteEndPoint;
                    bool[] accept = new bool[] { true };
                    OnHostKeyVerify(remote.Address.ToString(), remote.Port, accept);
                    if (!accept[0])
                    {
                        client.Close();
                        continue;
                    }
                    string id = "" + (++nextConnectionId);
                    Connection connection = new Connection(this, client, m_oLock, id);
                    DictionaryHelper.Put(connections, id, connection);
                    try
                    {
                        connection.SetSendBuffer(sendBuffer);
                        connection.Connect(client);
                    }
                    catch (CryptoException e)
                    {
                        connections.Remove(id);
                        client.Close();
                        OnError(id, e.GetCode(), e.GetMessageText());
                    }
                }
            }
        }

        public SecureTcpClient GetConnection(string id)
        {
            return (SecureTcpClient)DictionaryHelper.Get(connections, id);
        }

        /// <summary>
        /// Stops listening and disconnects every client.
        /// </summary>
        public virtual void StopSession()
        {
            StopListening();
            ArrayList open;
            lock (m_oLock)
            {
                open = new ArrayList(connections.Values);
            }
            foreach (SecureTcpClient connection in open)
            {
                try
                {
                    connection.ConnectInternal(false, false);
                }
                catch (CryptoException)
                {
                }
            }
        }

        public virtual void Reset()
        {
            StopSession();
            lock (m_oLock)
            {
                connections = new Hashtable();
                sessionInfo = new SessionState();
                localHost = "";
                localPort = 0;
                backlog = 5;
                sendBuffer = ConnectionDefaults.EmptyBytes;
            }
        }

        /// <summary>
        /// Waits up to the given milliseconds for the connections' events, which run on their own
        /// threads under the shared lock.
        /// </summary>
        internal virtual void ProcessTick(int timeout)
        {
            lock (m_oLock)
            {
                DictionaryHelper.Wait(m_oLock, timeout);
            }
        }

        public void ProcessEvents()
        {
            ProcessTick(20);
        }

        // the connections' events, keyed by connection id

        internal void OnConnected(string id, int code, string description)
        {
            OnPortForward(id, code, description);
        }

        internal void OnRequest(string id)
        {
        }

        internal void OnDataIn(string id, byte[] data, bool endOfLine)
        {
            OnChannelData(id, data, endOfLine);
        }

        /// <summary>
        /// The tunnel's hook runs while the connection is still in the table, so what it does on
        /// the way (closing the SSH channel, whose close comes back for this connection) finds it.
        /// </summary>
        internal void OnDisconnected(string id, int code, string description)
        {
            try
            {
                OnChannelClosed(id, code, description);
            }
            finally
            {
                lock (m_oLock)
                {
                    connections.Remove(id);
                }
            }
        }

        internal void OnCertificateCheck(string id, byte[] certificate, string subject, string issuer, string status, bool[] accept)
        {
        }

        internal void OnSslLog(string id, string message)
        {
        }

        internal void OnExtendedRecord(string id, string name, string value, int[] codes, string[] first, string[] second, string[] third)
        {
        }

        // the hooks of the tunnel

        /// <summary>
        /// A client connected (code 0) or failed to.
        /// </summary>
        protected internal virtual void OnPortForward(string id, int code, string description)
        {
        }

        /// <summary>
        /// A client at address:port asks to connect; accept[0] false refuses it.
        /// </summary>
        protected internal virtual void OnHostKeyVerify(string address, int port, bool[] accept)
        {
        }

        protected internal virtual void OnChannelData(string id, byte[] data, bool endOfLine)
        {
        }

        protected internal virtual void OnChannelClosed(string id, int code, string description)
        {
        }

        protected internal virtual void OnError(string id, int code, string description)
        {
        }

        public virtual void OnStatus(int code, string message, string level)
        {
        }

        public virtual void LogError(int code, string message)
        {
            OnError("", code, message);
        }

        /// <summary>
        /// The SSH connection of the tunnel closed.
        /// </summary>
        public virtual void OnTunnelDisconnected(int code, string message)
        {
        }
    }
}
