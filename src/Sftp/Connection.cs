using System.Net.Sockets;

namespace Sftp
{
    /// <summary>Connection that forwards its socket events to the connection manager.</summary>
    internal class Connection : SecureTcpClient, System.ICloneable, ICertWriterBase
    {
        #region Instance Property
        protected internal bool isEncrypted;
        protected internal string connectionId;
        #endregion

        #region Instance Variable
        private ConnectionManager manager;
        private byte[] payload = ConnectionDefaults.EmptyByteArray;
        private int skipChangeCipherSpec;
        #endregion

        /// <summary>
        /// The manager and id set here route every event forwarded below.
        /// </summary>
        internal Connection(ConnectionManager connectionManager, Socket socket, object state, string id) : base(null, socket, state)
        {
            manager = connectionManager;
            connectionId = id;
        }

        /// <summary>
        /// Sets the expected host name of the handshake.
        /// </summary>
        /// <param name="hostName">The host name</param>
        public void SetHostName(string hostName)
        {
            // Without a handshake context the host name is not kept anywhere.
            if (handler.GetHandshakeContext() != null)
            {
                handler.GetHandshakeContext().SetExpectedHostName(hostName);
            }
        }

        /// <summary>
        /// Returns the expected host name of the handshake, or '*' if there is no handshake
        /// </summary>
        public string GetHostName()
        {
            if (handler.GetHandshakeContext() != null)
            {
                return handler.GetHandshakeContext().GetExpectedHostName();
            }
            else
            {
                // "*" is returned when no handshake context exists.
                return "*";
            }
        }

        /// <summary>
        /// Sets if the connection is encrypted
        /// </summary>
        /// <param name="value"></param>
        public override void SetEncrypted(bool value)
        {
            isEncrypted = value;
        }

        public override bool IsEncrypted()
        {
            return isEncrypted;
        }

        /// <summary>
        /// Sends the given stream to the other end of this connection
        /// </summary>
        public virtual void Send(Runtime2.IDataStream data)
        {
            SendStream(data);
        }

        /// <summary>
        /// Returns the internal name key of connection, used for lookups
        /// </summary>
        /// <returns></returns>
        public string GetConnectionId()
        {
            return connectionId;
        }

        /// <summary>
        /// Returns the current payload buffer.
        /// </summary>
        public byte[] GetPayload()
        {
            return payload;
        }

        public void SetPayload(byte[] data)
        {
            payload = data;
        }

        public void SetPayloadRange(byte[] data, int offset, int length)
        {
            SetPayload(ByteUtil.Copy(data, offset, length));
        }

        /// <summary>
        /// Returns the local host of the connection
        /// </summary>
        public string GetEndpointName()
        {
            return GetLocalHost();
        }

        /// <summary>
        /// Called when the SSL option changes
        /// </summary>
        public override void OnSslOptionChanged()
        {
            // The value is non-zero only while SSL is enabled; FireData only tests whether it is
            // positive.
            skipChangeCipherSpec = IsSslEnabled() ? 16 : 0;
        }

        /// <summary>
        /// Forwards the connected event to the manager
        /// </summary>
        public override void FireConnected(int code, string description)
        {
            manager.OnConnected(connectionId, code, description);
        }

        /// <summary>
        /// Forwards the request event to the manager
        /// </summary>
        public override void FireRequest()
        {
            manager.OnRequest(connectionId);
        }

        /// <summary>
        /// Called when there is data to handle
        /// </summary>
        public override void FireData(byte[] data, bool endOfLine)
        {
            // After SSL was enabled, one leading chunk matching this four-byte pattern is dropped
            // without reaching the manager.
            if (skipChangeCipherSpec > 0 && data.Length >= 4 && data[0] == 20 && data[1] == 0 && data[2] == 0 && data[3] == 12)
            {
                skipChangeCipherSpec = 0;
                return;
            }

            // Any chunk clears the marker, so only the first chunk after an SSL option change is
            // examined.
            skipChangeCipherSpec = 0;
            manager.OnDataIn(connectionId, data, endOfLine);
        }

        /// <summary>
        /// Forwards the disconnected event to the manager
        /// </summary>
        public override void FireDisconnected(int code, string description)
        {
            manager.OnDisconnected(connectionId, code, description);
        }

        /// <summary>
        /// Forwards an error to the manager
        /// </summary>
        public override void FireError(int code, string description)
        {
            manager.OnError(connectionId, code, description);
        }

        public override void CertificateCheckCore(byte[] certificate, string subject, string issuer, string status, bool[] accept)
        {
            manager.OnCertificateCheck(connectionId, certificate, subject, issuer, status, accept);
        }

        public override void LogSslMessage(string message)
        {
            manager.OnSslLog(connectionId, message);
        }

        public void ForwardSignedPayload(string id, byte[] certificate, string subject, string issuer, string status, bool[] accept)
        {
            // The id argument is ignored; the manager always receives this connection's own id.
            manager.OnCertificateCheck(connectionId, certificate, subject, issuer, status, accept);
        }

        void ICertWriterBase.CertificateCheck(string id, byte[] certificate, string subject, string issuer, string status, bool[] accept)
        {
            ForwardSignedPayload(id, certificate, subject, issuer, status, accept);
        }

        void ICertWriterBase.FireConnectionRequest(string id, string cipherSuites, string signatureAlgorithms, int[] storeType, string[] store, string[] password, string[] subject)
        {
            // Arguments map by position: cipherSuites becomes name and signatureAlgorithms becomes
            // value of the extended record.
            ForwardExtendedRecord(id, cipherSuites, signatureAlgorithms, storeType, store, password, subject);
        }

        public void SendTextMessage(string id, string message)
        {
            manager.OnSslLog(connectionId, message);
        }

        public void ForwardExtendedRecord(string id, string name, string value, int[] codes, string[] first,
            string[] second, string[] third)
        {
            manager.OnExtendedRecord(connectionId, name, value, codes, first, second, third);
        }

        /// <summary>
        /// clone unsupported.
        /// </summary>
        public virtual object Clone()
        {
            // Cloning always fails.
            throw new CryptoException(NotSupportedErrorCode, "Clone is not supported by Connection.");
        }
    }
}
