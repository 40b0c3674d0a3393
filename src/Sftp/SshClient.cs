using System;
using System.IO;
using System.Text;

namespace Sftp
{
    /// <summary>
    /// The SSH client of a tunnel (SshTunnelConnection): it logs in to the SSH server and opens a
    /// "direct-tcpip" channel (RFC 4254 7.2) for each local client, keyed by its local channel
    /// number as text. What the server sends on a channel, its end of file and its close, the
    /// loss of the connection and the host-key question go back to the tunnel.
    /// </summary>
    internal class SshClient : ISshChannel
    {
        private SshTunnelConnection tunnel;
        private CertificateHandle2 hostKeyRule;
        private string privateKeyPath = "";
        private string knownHostsPath = "";
        private string serverKey = "";
        private string proxyHost = "";
        private string proxyUser = "";
        private bool transportCall;

        public SshClient(object owner, object context) : base(owner, context)
        {
            tunnel = owner as SshTunnelConnection;
        }

        // ---- settings

        /// <summary>
        /// The authentication mode (SetAuthMode).
        /// </summary>
        public void SetTransferMode(int mode) { SetAuthMode(mode); }

        public void SetHost(string host) { SetRemoteHost(host); }

        public string GetHost() { return GetRemoteHost(); }

        public void SetPort(int port) { SetRemotePort(port); }

        public int GetPort() { return GetRemotePort(); }

        public void SetTimeout(int seconds) { SetTimeoutCount(seconds); }

        public int GetTimeout() { return GetTimeoutCount(); }

        /// <summary>
        /// The host key the server must present.
        /// </summary>
        public void SetForwardRule(CertificateHandle2 hostKey)
        {
            hostKeyRule = hostKey;
            SetExpectedHostKey(hostKey);
        }

        public CertificateHandle2 GetForwardRule() { return hostKeyRule; }

        /// <summary>
        /// The client's key for public-key authentication.
        /// </summary>
        public void SetRemoteRule(CertificateHandle2 certificate) { SetClientKey(certificate); }

        public CertificateHandle2 GetRemoteRule() { return GetClientKey(); }

        public void SetPrivateKeyPath(string value) { privateKeyPath = value; }

        public string GetPrivateKeyPath() { return privateKeyPath; }

        public void SetKnownHostsPath(string value) { knownHostsPath = value; }

        public string GetKnownHostsPath() { return knownHostsPath; }

        public void SetServerKey(string value) { serverKey = value; }

        public string GetServerKey() { return serverKey; }

        public void SetProxyHost(string value) { proxyHost = value; }

        public string GetProxyHost() { return proxyHost; }

        public void SetProxyUser(string value) { proxyUser = value; }

        public string GetProxyUser() { return proxyUser; }

        /// <summary>
        /// The password (the tunnel profile's SSHPassword).
        /// </summary>
        public void SetAuthType(string password) { SetPassword(password); }

        public string GetAuthType() { return GetPassword(); }

        public SessionState GetSessionInfo() { return GetFirewall(); }

        public void SetSessionInfo(SessionState firewall) { SetFirewall(firewall); }

        // ---- connection

        /// <summary>
        /// Connects and logs in. The transport's own socket connect, which comes back through
        /// this name, goes on to the TCP client.
        /// </summary>
        public override void ConnectTo(string host, int port)
        {
            if (transportCall)
            {
                base.ConnectTo(host, port);
                return;
            }
            transportCall = true;
            try
            {
                ConnectToHost(host, port);
            }
            finally
            {
                transportCall = false;
            }
        }

        /// <summary>
        /// true logs in to the configured host, false logs off and closes the connection.
        /// </summary>
        public override void Connect(bool connect)
        {
            if (transportCall)
            {
                base.Connect(connect);
                return;
            }
            if (connect)
            {
                ConnectTo(GetRemoteHost(), GetRemotePort() == 0 ? 22 : GetRemotePort());
                return;
            }
            transportCall = true;
            try
            {
                ChangeConnection(false);
            }
            finally
            {
                transportCall = false;
            }
        }

        /// <summary>
        /// One round of the connection's events while it is up.
        /// </summary>
        internal void ProcessTick(int timeout)
        {
            if (IsConnected())
            {
                ProcessEvents();
            }
        }

        // ---- channels

        /// <summary>
        /// A new forwarding channel, entered in the channel table; OpenForwardChannel opens it.
        /// </summary>
        public SshChannel CreateChannel()
        {
            lock (SyncLock)
            {
                int number = AllocateChannelNumber();
                SshChannel channel = new SshChannel(this, "direct-tcpip", "" + number);
                channel.SetLocalWindowInfo(number, LocalWindow, LocalMaxPacket);
                DictionaryHelper.Put(Channels, "" + number, channel);
                return channel;
            }
        }

        public void OpenForwardChannel(SshChannel channel, string host, int port, string originHost, int originPort)
        {
            DataBuffer extra = new DataBuffer();
            extra.WriteString(host, "UTF-8");
            extra.WriteInt(port);
            extra.WriteString(originHost, "UTF-8");
            extra.WriteInt(originPort);
            OpenChannelOn(channel, extra.GetBytes());
        }

        public SshChannel GetChannel(string id)
        {
            return (SshChannel)DictionaryHelper.Get(Channels, id);
        }

        public void SendData(string id, byte[] data)
        {
            SshChannel channel = GetChannel(id);
            if (channel != null && data.Length > 0)
            {
                SendChannelData(channel, data, 0, data.Length);
            }
        }

        public void SendEof(SshChannel channel)
        {
            if (channel != null)
            {
                channel.SendEof();
            }
        }

        /// <summary>
        /// Sends the channel's close; the server's close in reply ends it (OnChannelClosed).
        /// </summary>
        public void CloseChannel(string id)
        {
            SshChannel channel = GetChannel(id);
            if (channel != null)
            {
                channel.SendClose();
            }
        }

        // ---- events, on to the tunnel

        protected internal override void OnDataReceived(SshChannel channel, DataBuffer data)
        {
            byte[] bytes = data.ReadBlob();
            if (tunnel != null)
            {
                tunnel.SendChannelData(channel.GetChannelData(), bytes);
            }
        }

        protected internal override void OnChannelEnded(SshChannel channel)
        {
            if (tunnel != null)
            {
                tunnel.SendEndOfFile(channel.GetChannelData());
            }
        }

        protected internal override void OnChannelClosed(SshChannel channel)
        {
            if (tunnel != null)
            {
                tunnel.CloseForward(channel.GetChannelData());
            }
        }

        public override void OnConnectionClosed(int code, string description)
        {
            base.OnConnectionClosed(code, description);
            if (tunnel != null)
            {
                tunnel.OnDisconnect(code, description);
                tunnel.OnTunnelDisconnected(code, description);
            }
        }

        protected internal override void OnHostKeyVerify(byte[] hostKey, string fingerprint, string algorithm, string certSubject, string certIssuer, string rawCertData, bool[] accept)
        {
            if (tunnel != null)
            {
                tunnel.OnHostKey(hostKey, fingerprint, algorithm, certSubject, certIssuer, rawCertData, accept);
            }
        }

        protected internal override void OnInteractivePrompt(string name, string instructions, string prompt, string[] response, bool echo)
        {
            if (tunnel != null)
            {
                tunnel.OnChallenge(name, instructions, prompt, response, echo);
            }
        }

        public override void OnLog(int level, string message)
        {
            if (tunnel != null)
            {
                tunnel.OnStatus(level, message, "Info");
            }
        }

        // ---- SSH packet payload helpers

        /// <summary>
        /// A payload as hex text.
        /// </summary>
        public string ComputeHash(byte[] payload) { return ByteUtil.ToHex(payload); }

        /// <summary>
        /// A payload from hex text.
        /// </summary>
        public byte[] ReadKeyBlob(string hex) { return ByteUtil.FromHex(hex); }

        /// <summary>
        /// The field of a payload at a zero-based index, each field read as an SSH string, as
        /// bytes.
        /// </summary>
        public byte[] Encrypt(byte[] payload, string index)
        {
            DataBuffer buffer = new DataBuffer(payload);
            for (int i = 0; i < int.Parse(index); i++)
            {
                buffer.ReadBlob();
            }
            return buffer.ReadBlob();
        }

        public string DecryptToString(byte[] payload, string index)
        {
            return Encoding.UTF8.GetString(Encrypt(payload, index));
        }

        /// <summary>
        /// The payload with one more field: "s" a string, "i" a uint32, "b" a byte, "f" a
        /// boolean.
        /// </summary>
        public byte[] Sign(byte[] payload, string type, string value)
        {
            DataBuffer buffer = new DataBuffer();
            buffer.WriteBytes(payload);
            switch (type)
            {
                case "i":
                    buffer.WriteInt(int.Parse(value));
                    break;
                case "b":
                    buffer.WriteByte(int.Parse(value));
                    break;
                case "f":
                    buffer.WriteBool(bool.Parse(value));
                    break;
                default:
                    buffer.WriteString(value, "UTF-8");
                    break;
            }
            return buffer.GetBytes();
        }
    }
}
