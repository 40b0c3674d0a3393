/*
 * Opens a TCP connection, either straight to the remote host or through an HTTP CONNECT,
 * NTLM/Negotiate, Digest, SOCKS4, SOCKS4a or SOCKS5 proxy, and can then run a TLS handshake before
 * it reports the connection through an event sink. Connect(bool) and ConnectInternal pick the
 * endpoint, hand it to the SocketHandler and, when blocking, wait for connectionState to change.
 * The internal callbacks OnConnectResult and OnDataReceived then drive a per-proxy firewallState
 * machine, and CompleteConnection calls NegotiateSsl when activeSslMode asks for it. Once
 * connected, received bytes go to a pending ReadLine, an optional data sink and the DataIn event,
 * while the Send methods push bytes through the handler. Shared fields are guarded by the base
 * SyncLock, and callbacks that arrive away from MasterThread are queued on a DeferredOperation and
 * awaited, so their events fire on the master thread.
 */
using System;

namespace Sftp
{
    /// <summary>
    /// Session class on top of ExpectSession that is also its own TLS handshake observer; the
    /// explicit IHandshakeObserver members just call the public Core methods further down.
    /// </summary>
    internal class SecureTcpClient : ExpectSession, IHandshakeObserver
    {
        public const int RemotePortError = 100;
        public const int RemoteHostError = 101;
        public const int ErrorCode102 = 102;
        public const int AlreadyConnectedError = 104;
        public const int LocalPortError = 106;
        public const int LocalHostError = 107;
        public const int ErrorCode109 = 109;
        public const int ErrorCode112 = 112;
        public const int ErrorCode113 = 113;
        public const int ErrorCode116 = 116;
        public const int ErrorCode117 = 117;
        public const int ErrorCode135 = 135;
        public const int ErrorCode143 = 143;

        public const int InvalidStateError = 211;
        public const int ConnectedStateError = 212;
        public const int NoPrivateKeyError = 223;
        public const int ErrorCode276 = 276;
        public const int NoCertificateError = 281;
        public const int ErrorCode282 = 282;
        public const int MillisecondsPerSecond = 1000;
        public const int AlreadyConnectingError = 1105;
        public const int NotConnectedError = 1117;
        public const int ErrorCode1118 = 1118;
        public const int ErrorCode1120 = 1120;
        public const int ErrorCode13001 = 13001;
        public const int ErrorCode13003 = 13003;
        public const int connectionClosedError = 32000;
        public const int FirewallError = 118;

        // firewall types
        public const int FirewallNone = 0;
        public const int FirewallTunnel = 1;
        public const int FirewallSocks4 = 2;
        public const int FirewallSocks5 = 3;
        public const int FirewallNtlm = 4;
        public const int FirewallNegotiate = 5;
        public const int FirewallDigest = 8;

        public const int FirewallModeNone = 0;
        public const int FirewallModeTunnel = 1;
        public const int FirewallModeSocks4 = 2;
        public const int FirewallModeSocks4A = 10;
        public const int FirewallMode7 = 7;

        /// <summary>
        /// connectionState is set with these values as literals: ConnectInternal sets 1 when a
        /// connect starts and 3 when a disconnect starts. OnConnected sets 2 on success or 0 on
        /// failure, and OnDisconnected and failed waits set 0.
        /// </summary>
        public const int StatusDisconnected = 0;
        public const int StatusConnecting = 1;
        public const int StatusConnected = 2;
        public const int StatusDisconnecting = 3;

        public const int DefaultSslFlags = 42;

        /// <summary>
        /// Type bytes for the address field that EncodeAddress builds. SOCKS5 requests copy the
        /// whole field, type byte included, while SOCKS4 copies only the four IPv4 bytes after it.
        /// </summary>
        private const byte AddressTypeIPv4 = 1;
        private const byte AddressTypeDomain = 3;

        /// <summary>
        /// sslState is set with these values as literals. HandshakeCompleteCore and HandshakeFinish
        /// set 3, which ends NegotiateSsl's wait, and CompleteConnection treats 1 and 2 as the two
        /// steps of a TLS start that waits to be triggered.
        /// </summary>
        private const int SslStateNone = 0;
        private const int SslStatePending = 1;
        private const int SslStateNegotiating = 2;
        private const int SslStateComplete = 3;

        /// <summary>
        /// firewallState during SOCKS5 takes these values as literals: 1 waits for the proxy's
        /// method choice, 2 for the credential check, 3 for the request reply, and 4 for the rest
        /// of the bound address.
        /// </summary>
        private const int Socks5StateNone = 0;
        private const int Socks5StateMethod = 1;
        private const int Socks5StateAuth = 2;
        private const int Socks5StateRequest = 3;
        private const int Socks5StateReply = 4;

        /// <summary>
        /// ProcessNtlmResponse uses these values as literals for firewallState: 1 first status
        /// line, 2 headers, 3 body bytes, 4 status of the authenticated CONNECT, 5 trailing headers
        /// before completion, 6 a chunk-size line.
        /// </summary>
        private const int NtlmStateNone = 0;
        private const int NtlmStateStatus = 1;
        private const int NtlmStateHeaders = 2;
        private const int NtlmStateBody = 3;
        private const int NtlmStateAuthSent = 4;
        private const int NtlmStateDone = 5;
        private const int NtlmStateChunk = 6;

        /// <summary>
        /// ProcessDigestResponse uses these as literals: 1 first status line, 2 headers, 3 body
        /// counting, 4 sending the authenticated CONNECT, 5 its status line, 6 finished, 7 a
        /// chunk-size line.
        /// </summary>
        private const int DigestStateNone = 0;
        private const int DigestStateStatus = 1;
        private const int DigestStateHeaders = 2;
        private const int DigestStateBody = 3;
        private const int DigestStateAuth = 4;
        private const int DigestStateAuthResponse = 5;
        private const int DigestStateDone = 6;
        private const int DigestStateChunk = 7;

        /// <summary>
        /// connectMode holds these values. In mode 1 a caller sits in ConnectInternal's loop
        /// watching connectionState, so the failure paths reset the state to 0 only in that mode to
        /// release the caller.
        /// </summary>
        private const int ConnectModeBlocking = 1;
        private const int ConnectModeAsync = 2;

        /// <summary>
        /// Protocol token on the first CONNECT line of the tunnel, NTLM and Digest requests; the
        /// follow-up authenticated requests spell the same version out directly.
        /// </summary>
        private const string HttpVersion = "HTTP/1.0";
        /// <summary>
        /// SOCKS4 reply code for a granted request. Socks4Errors is indexed by the reply code minus
        /// this value.
        /// </summary>
        private const int Socks4Granted = 90;

        /// <summary>
        /// Current connection phase (see the Status constants). Most setters of endpoint and proxy
        /// settings accept a change only while it is 0 or 3.
        /// </summary>
        private int connectionState;
        /// <summary>
        /// Step of the active proxy handshake. Its meaning depends on the proxy type, and
        /// ConnectInternal resets it to 0 on each connect.
        /// </summary>
        private int firewallState;
        private int connectMode;
        /// <summary>
        /// The line mode the user asked for. It reaches the handler at once only while connected;
        /// otherwise RestoreLineMode applies it after proxy and TLS setup have used their own line
        /// settings.
        /// </summary>
        private bool singleLineMode;
        private int remotePort;
        protected internal int localPort;
        protected internal bool isDirectConnect;
        /// <summary>
        /// Socket layer that does the I/O; this class drives it through its setters and its
        /// SetConnected, Send and StartSsl calls.
        /// </summary>
        protected internal SocketHandler handler;
        /// <summary>
        /// Created by CreateNtlmToken on first use and kept, so the second CONNECT round and later
        /// Encrypt, Decrypt and GetSessionKey calls work on the same authentication context.
        /// ResetState drops it.
        /// </summary>
        private NtlmAuthenticator ntlmAuthenticator;
        protected internal bool useSystemSspi;
        protected internal bool extendedProtection;
        protected internal int defaultSslMode;
        /// <summary>
        /// savedSingleLineMode and savedLineTerminator keep the handler's line settings from before
        /// a proxy handshake. The NTLM and Digest paths put them back when the proxy reports
        /// success, before RestoreLineMode applies the user's values.
        /// </summary>
        private bool savedSingleLineMode;
        /// <summary>
        /// proxyContentLength and proxyBytesRead track how much of a proxy response body, or of one
        /// chunk of it, has been read. The handshake uses them to know when the challenge body is
        /// finished.
        /// </summary>
        private int proxyContentLength;
        private int proxyBytesRead;
        private bool proxyChunked;
        /// <summary>
        /// When set, the SOCKS5 path sends BIND instead of CONNECT. It then fills
        /// localHost/localPort from the proxy's first reply and remoteHost/remotePort from the
        /// second.
        /// </summary>
        private bool firewallListener;
        /// <summary>
        /// Queue of callbacks to run on MasterThread. The marshalling methods schedule work here
        /// and wait; WaitAndPump, DrainPending and RestorePreviousThread run it.
        /// </summary>
        private DeferredOperation deferred;
        private bool synchronizeStatusEvent;
        /// <summary>
        /// Gets a copy of incoming data while connected and no ReadLine is pending. A write failure
        /// is stored as the last error, and from then on OnDataReceived drops all data.
        /// </summary>
        private Collections.TransferStream dataSink;
        /// <summary>
        /// sendingFile and fileBytesSent let GetPendingBytes report the bytes of the current file
        /// sent so far instead of the handler's queue length.
        /// </summary>
        private bool sendingFile;
        private bool reduceMemory;
        private bool debugEnabled;
        private int fileBytesSent;
        private int connectionTimeout;
        internal int sslSecurityFlags;
        internal int certChainFlags;
        /// <summary>
        /// True for the whole of NegotiateSsl. ConnectInternal's blocking loop keeps waiting while
        /// it is set, even after connectionState has moved.
        /// </summary>
        private bool negotiatingSsl;
        /// <summary>
        /// Credentials object this instance took over from a finished handshake. It is disposed
        /// when a different one replaces it or when the object is disposed.
        /// </summary>
        private object ownedSslSession;
        private CertificateHandle2 serverCertificate;
        private SessionCache clientCertHolder;
        /// <summary>
        /// Session credentials passed to the next handshake through SetCredentials. NegotiateSsl
        /// drops a value whose type does not fit the chosen TLS back end.
        /// </summary>
        private object sslSession;
        private bool allowWeakDhKeys;
        private bool logSslPackets;
        private bool sslDebugEnabled;
        private CertificateHandle2 acceptServerCertificate;
        protected internal CertificateHandle2 clientCertificate;
        protected internal CertificateHandle2 sslCertificate;
        protected internal int sslProvider;
        private bool ignoreUnsupportedTls;
        /// <summary>
        /// Progress of a TLS start that waits to be triggered, plus a 3 that marks a finished
        /// handshake. ResetSession, ResetSslState, OnConnectFailed and OnDisconnected clear it.
        /// </summary>
        protected internal int sslState;
        private bool useDefaultCredentials;
        private bool reuseSslSession;
        private bool platformIncludeCertChain;
        private bool acceptAnyServerCert;
        private IHandshakeObserver observer;
        private string responseEncoding;
        private IEventSink eventSink;
        private bool useNtlmV2;
        /// <summary>
        /// With reduceMemoryAllocation on, OnDataReceived treats receivedLength as the count of
        /// valid bytes instead of data.Length, and FlushReceived sets receivedLength before each
        /// DataIn call.
        /// </summary>
        public bool reduceMemoryAllocation;
        public int receivedLength;
        /// <summary>
        /// Byte count at which a pending read returns even without a complete line; 0 means only a
        /// complete line ends it.
        /// </summary>
        private int readLimit;
        /// <summary>
        /// When above 0, received data is collected in pendingData and handed to DataIn in blocks
        /// of exactly this many bytes.
        /// </summary>
        private int inBufferSize;
        /// <summary>
        /// Set while FlushReceived runs, so that a SetInBufferSize call made from inside a DataIn
        /// handler does not start a nested flush.
        /// </summary>
        private bool flushingBuffer;
        private bool blockingMode;

        public SecureTcpClient(object owner, object context) : this(owner, null, context)
        {
        }

        /// <summary>
        /// Receive state the user wants. SetPaused records it here and passes it to the handler
        /// only while connected, and CompleteConnection applies it once the connection is ready.
        /// </summary>
        private bool receiving = true;
        /// <summary>
        /// Line terminator for the handler's line mode, empty by default. Proxy handshakes swap in
        /// their own terminators, and RestoreLineMode puts this one back.
        /// </summary>
        private byte[] lineTerminator = ConnectionDefaults.EmptyBytes;
        /// <summary>
        /// Largest line the handler buffers. The SOCKS paths reuse the handler setting as an exact
        /// read length, so RestoreLineMode puts this value back on completion.
        /// </summary>
        private int maxLineLength = 2048;

        private string remoteHost = "";
        protected internal string localHost = "";
        /// <summary>
        /// Holds the address text of a SOCKS5 BIND reply while its remaining bytes arrive. null
        /// means no bound address is expected, so the next reply completes the connection.
        /// </summary>
        private string boundAddress = "";
        protected internal string domain = "";
        private bool noLmResponse = true;
        private string kerberosSpn = "";
        /// <summary>
        /// Proxy settings and state. The Firewall* options recreate it if SetFirewall(null) has
        /// left it null.
        /// </summary>
        protected internal SessionState firewall = new SessionState();
        private byte[] firewallData = ConnectionDefaults.EmptyBytes;
        private byte[] savedLineTerminator = ConnectionDefaults.EmptyBytes;
        private DigestAuthenticator digestAuthenticator = new DigestAuthenticator();
        private string proxyExceptions = "";
        /// <summary>
        /// Holds bytes for a pending ReadLine. During the NTLM and Digest handshakes it also holds
        /// the current proxy response line.
        /// </summary>
        private ByteBuffer receiveBuffer = new ByteBuffer();
        /// <summary>
        /// During the tunnel handshake it assembles the status line. During NTLM it collects the
        /// challenge text taken from Proxy-Authenticate.
        /// </summary>
        private ByteBuffer proxyBuffer = new ByteBuffer();
        /// <summary>
        /// null while the tunnel status line is still incomplete. It is set once the first full
        /// line has arrived, so later lines are read as headers.
        /// </summary>
        private byte[] proxyStatusLine = ConnectionDefaults.EmptyBytes;
        protected internal bool closeStreamAfterTransfer = true;
        private bool raiseProxyErrors = true;
        internal int sslCipherStrength = 40;
        public string sslEnabledCipherSuites = "*";
        public int sslEnabledProtocols = 4032;
        public int dhKeyLength = 2048;
        private string tls12SignatureAlgorithms = "sha512-ecdsa,sha512-rsa,sha512-dsa,sha384-ecdsa,sha384-rsa,sha384-dsa,sha256-ecdsa,sha256-rsa,sha256-dsa,sha224-ecdsa,sha224-rsa,sha224-dsa,sha1-ecdsa,sha1-rsa,sha1-dsa";
        private string tls12SupportedGroups = "ecdhe_secp256r1,ecdhe_secp384r1,ecdhe_secp521r1";
        private string alpnProtocols = "";
        private string negotiatedAlpn = "";
        private string caCertificates = "";
        private string serverCaCertificates = "";
        private byte[] sslExtensions = ConnectionDefaults.EmptyBytes;
        private string sslKeyLogFile = "";
        private DigestOptions certificateSettings = new DigestOptions();
        private string tls13SignatureAlgorithms = "rsa_pss_sha256,rsa_pss_sha384,rsa_pss_sha512,rsa_pkcs1_sha256,rsa_pkcs1_sha384,rsa_pkcs1_sha512,ecdsa_secp256r1_sha256,ecdsa_secp384r1_sha384,ecdsa_secp521r1_sha512,ed25519,ed448";
        private string tls13SupportedGroups = "ecdhe_x25519,ecdhe_x448,ecdhe_secp256r1,ecdhe_secp384r1,ecdhe_secp521r1,ffdhe_2048,ffdhe_3072,ffdhe_4096,ffdhe_6144,ffdhe_8192";
        private string tls13KeyShareGroups = "ecdhe_x25519,ecdhe_secp256r1,ecdhe_secp384r1,ffdhe_2048,ffdhe_3072";
        public string sspiProvider = "*";
        /// <summary>
        /// 3 means TLS is off (see IsSslEnabled). 0 is turned into 1 by UpdateTlsGroups at each
        /// connect.
        /// </summary>
        private int sslMode = 3;
        /// <summary>
        /// Copy of sslMode taken at connect time. CompleteConnection switches on it: 1 negotiates
        /// at once, 2 waits for an explicit start, 3 skips TLS.
        /// </summary>
        protected internal int activeSslMode = 3;
        private bool sslClientMode = true;
        private bool includeCertChain = true;
        private bool sslRenegotiation = true;
        private bool allowPlatformAes = true;
        private string targetServerName = "";
        /// <summary>
        /// null while a ReadLine is waiting. OnDataReceived fills it, and ReadUntilInternal's loop
        /// ends on the first non-null value.
        /// </summary>
        protected internal string responseText = "";
        protected internal bool raiseProxyReadErrors = true;
        private bool maskSensitive = true;
        protected internal string kerberosKdc = "";
        /// <summary>
        /// Received bytes waiting to reach inBufferSize before FlushReceived hands them to DataIn.
        /// </summary>
        private ByteBuffer pendingData = new ByteBuffer();
        private string httpErrorEncoding = "UTF-8";
        private string caCertFilePaths = "/etc/ssl/ca-bundle.pem;/etc/pki/tls/certs/ca-bundle.crt;/etc/ssl/certs/ca-certificates.crt;/etc/pki/tls/cacert.pem";
        private bool requireServerCert = true;

        /// <summary>
        /// Stores the owner as event sink and observer, then creates the deferred queue and the
        /// socket handler. When wrapping an accepted socket it also copies the socket's remote
        /// address and port.
        /// </summary>
        public SecureTcpClient(object owner, System.Net.Sockets.Socket socket, object context) : base(context)
        {
            SetEventSink(owner);
            sslMode = 3;
            deferred = new DeferredOperation(this);
            handler = new SocketHandler(this, socket, context);
            // A socket that is passed in already has a peer, so RemoteHost and RemotePort can
            // report it before any connect.
            if (socket != null)
            {
                remoteHost = DictionaryHelper.GetRemoteAddress(socket);
                remotePort = DictionaryHelper.GetRemotePort(socket);
            }
            // Extended protection starts on only on Windows NT platforms newer than version 6.0:
            // 6.0 leaves it off, while 6.1 or 10.0 turn it on.
            if (System.Environment.OSVersion.Platform == System.PlatformID.Win32NT)
            {
                if (System.Environment.OSVersion.Version.Major > 6 || (System.Environment.OSVersion.Version.Major == 6 && System.Environment.OSVersion.Version.Minor > 0))
                {
                    extendedProtection = true;
                }
            }
        }

        /// <summary>
        /// Public entry point to ResetState; both are virtual, so a derived class can add its own
        /// fields.
        /// </summary>
        public virtual void Reset()
        {
            ResetState();
        }

        /// <summary>
        /// Returns every connection, proxy, authentication and TLS field to its starting value but
        /// leaves the handler, deferred queue and event sinks as they are. Unlike the constructor,
        /// it leaves extendedProtection false on every platform. It replaces the firewall, buffers
        /// and Digest authenticator with new objects instead of clearing the old ones.
        /// </summary>
        protected internal virtual void ResetState()
        {
            connectionState = 0;
            firewallState = 0;
            connectMode = 0;
            receiving = true;
            lineTerminator = ConnectionDefaults.EmptyBytes;
            maxLineLength = 2048;
            singleLineMode = false;
            remotePort = 0;
            remoteHost = "";
            localPort = 0;
            localHost = "";
            isDirectConnect = false;
            boundAddress = "";
            domain = "";
            ntlmAuthenticator = null;
            noLmResponse = true;
            useSystemSspi = false;
            extendedProtection = false;
            defaultSslMode = 0;
            kerberosSpn = "";
            firewall = new SessionState();
            firewallData = ConnectionDefaults.EmptyBytes;
            savedSingleLineMode = false;
            savedLineTerminator = ConnectionDefaults.EmptyBytes;
            digestAuthenticator = new DigestAuthenticator();
            proxyExceptions = "";
            receiveBuffer = new ByteBuffer();
            proxyBuffer = new ByteBuffer();
            proxyContentLength = 0;
            proxyBytesRead = 0;
            proxyChunked = false;
            proxyStatusLine = ConnectionDefaults.EmptyBytes;
            firewallListener = false;
            synchronizeStatusEvent = false;
            dataSink = null;
            closeStreamAfterTransfer = true;
            raiseProxyErrors = true;
            sendingFile = false;
            reduceMemory = false;
            debugEnabled = false;
            fileBytesSent = 0;
            connectionTimeout = 0;
            // These base-session values drive WaitAndPump's idle check; clearing MatchStartTicks
            // turns that check off until a clock starts again.
            ExpectTimeout = 0;
            MatchStartTicks = 0L;
            sslCipherStrength = 40;
            sslSecurityFlags = 0;
            certChainFlags = 0;
            negotiatingSsl = false;
            ownedSslSession = null;
            sslEnabledCipherSuites = "*";
            sslEnabledProtocols = 4032;
            dhKeyLength = 2048;
            serverCertificate = null;
            clientCertHolder = null;
            sslSession = null;
            tls12SignatureAlgorithms = "sha512-ecdsa,sha512-rsa,sha512-dsa,sha384-ecdsa,sha384-rsa,sha384-dsa,sha256-ecdsa,sha256-rsa,sha256-dsa,sha224-ecdsa,sha224-rsa,sha224-dsa,sha1-ecdsa,sha1-rsa,sha1-dsa";
            tls12SupportedGroups = "ecdhe_secp256r1,ecdhe_secp384r1,ecdhe_secp521r1";
            alpnProtocols = "";
            negotiatedAlpn = "";
            caCertificates = "";
            serverCaCertificates = "";
            allowWeakDhKeys = false;
            logSslPackets = false;
            sslDebugEnabled = false;
            tls13SignatureAlgorithms = "rsa_pss_sha256,rsa_pss_sha384,rsa_pss_sha512,rsa_pkcs1_sha256,rsa_pkcs1_sha384,rsa_pkcs1_sha512,ecdsa_secp256r1_sha256,ecdsa_secp384r1_sha384,ecdsa_secp521r1_sha512,ed25519,ed448";
            tls13SupportedGroups = "ecdhe_x25519,ecdhe_x448,ecdhe_secp256r1,ecdhe_secp384r1,ecdhe_secp521r1,ffdhe_2048,ffdhe_3072,ffdhe_4096,ffdhe_6144,ffdhe_8192";
            tls13KeyShareGroups = "ecdhe_x25519,ecdhe_secp256r1,ecdhe_secp384r1,ffdhe_2048,ffdhe_3072";
            sspiProvider = "*";
            acceptServerCertificate = null;
            clientCertificate = null;
            sslCertificate = null;
            sslState = 0;
            sslMode = 3;
            activeSslMode = 3;
            sslClientMode = true;
            useDefaultCredentials = false;
            reuseSslSession = false;
            platformIncludeCertChain = false;
            includeCertChain = true;
            acceptAnyServerCert = false;
            sslRenegotiation = true;
            allowPlatformAes = true;
            targetServerName = "";
            responseText = "";
            responseEncoding = null;
            raiseProxyReadErrors = true;
            useNtlmV2 = false;
            kerberosKdc = "";
            readLimit = 0;
            inBufferSize = 0;
            pendingData = new ByteBuffer();
            httpErrorEncoding = "UTF-8";
            caCertFilePaths = "/etc/ssl/ca-bundle.pem;/etc/pki/tls/certs/ca-bundle.crt;/etc/ssl/certs/ca-certificates.crt;/etc/pki/tls/cacert.pem";
            blockingMode = false;
        }

        /// <summary>
        /// Forwards the subscriber to the handler too, so both layers report to the same target.
        /// </summary>
        public override void SetSubscriber(object subscriber)
        {
            base.SetSubscriber(subscriber);
            if (handler != null && handler != null)
            {
                handler.SetSubscriber(subscriber);
            }
        }

        /// <summary>
        /// The sink may implement IEventSink, IHandshakeObserver, both or neither. Each interface
        /// it implements is stored; for one it lacks, the earlier value stays, so an unrelated
        /// object does not clear a previous sink.
        /// </summary>
        public virtual void SetEventSink(object sink)
        {
            if (sink is IEventSink)
            {
                eventSink = (IEventSink)sink;
            }
            if (sink is IHandshakeObserver)
            {
                observer = (IHandshakeObserver)sink;
            }
        }

        /// <summary>
        /// With both targets null, every Fire method and the master-thread branch of LogSslMessage
        /// do nothing.
        /// </summary>
        public virtual void ClearEventSink()
        {
            eventSink = null;
            observer = null;
        }

        /// <summary>
        /// On dispose, first closes the connection (ignoring any error) while the handler is still
        /// alive, then drops the deferred queue. The handler and any owned TLS credentials are
        /// disposed whether or not disposing is true.
        /// </summary>
        public override void OnInterruptChanged(bool disposing)
        {
            if (disposing && !IsDisposed)
            {
                try
                {
                    ConnectInternal(false, false);
                }
                catch (System.Exception)
                {
                }
                deferred = null;
            }
            if (handler != null && handler != null)
            {
                ((System.IDisposable)handler).Dispose();
            }
            if (ownedSslSession is System.IDisposable)
            {
                ((System.IDisposable)ownedSslSession).Dispose();
            }
            base.OnInterruptChanged(disposing);
        }

        /// <summary>
        /// Only stored here. The Blocking option reads and writes the handler's own flag instead.
        /// </summary>
        public void SetBlockingMode(bool value)
        {
            blockingMode = value;
        }

        public bool GetBlockingMode()
        {
            return blockingMode;
        }

        /// <summary>
        /// Also read by SetSingleLineMode, which stops receiving when line mode is switched on
        /// while this is true.
        /// </summary>
        public void SetRaiseProxyErrors(bool value)
        {
            raiseProxyErrors = value;
        }

        public bool GetRaiseProxyErrors()
        {
            return raiseProxyErrors;
        }

        /// <summary>
        /// Works on negotiatedAlpn, the field NegotiateSsl fills from the finished handshake and
        /// ConnectInternal clears on each connect.
        /// </summary>
        public void SetSslDomain(string value)
        {
            negotiatedAlpn = value;
        }

        public string GetSslDomain()
        {
            return negotiatedAlpn;
        }

        public bool GetLogSslPackets()
        {
            return logSslPackets;
        }

        public void SetLogSslPackets(bool value)
        {
            logSslPackets = value;
        }

        /// <summary>
        /// Reads the log of the authenticator that CreateNtlmToken creates on first use;
        /// SendNtlmRequest calls this right after creating the token.
        /// </summary>
        public string GetKerberosLog()
        {
            return ntlmAuthenticator.GetLog();
        }

        /// <summary>
        /// Returns receivedLength, the block size FlushReceived records when reduceMemoryAllocation
        /// is on.
        /// </summary>
        public int GetCertChainLength()
        {
            return receivedLength;
        }

        /// <summary>
        /// Handles one named option. A get returns the value as text; a set stores it and drops to
        /// the final empty-string return; unmatched names go to the base class. Booleans come back
        /// as .NET's "True"/"False". Get-only names such as CurrentNTLMUser, RemoteHostIP and the
        /// SSLNegotiated values do not match on a set, so such a set runs on down the chain to the
        /// base class.
        /// </summary>
        protected internal override string GetOrSetOption(ConfigAccessor option)
        {
            if (option.Is("Domain"))
            {
                if (option.IsGet())
                {
                    return domain;
                }
                // The Domain option sets the NTLM domain that CreateNtlmToken passes on. GetDomain
                // and SetDomain work on targetServerName instead.
                domain = option.GetRawValue();
            }
            else if (option.Is("ShareLocalPort"))
            {
                if (option.IsGet())
                {
                    return "" + handler.GetShareLocalPort();
                }
                handler.SetShareLocalPort(option.GetBool());
            }
            else if (option.Is("LocalHost"))
            {
                if (option.IsGet())
                {
                    return GetLocalHost();
                }
                SetLocalHost(option.GetValue());
            }
            else if (option.Is("LocalPort"))
            {
                if (option.IsGet())
                {
                    return "" + GetLocalPort();
                }
                SetLocalPort(option.GetInt());
            }
            else if (option.Is("FirewallData"))
            {
                if (option.IsGet())
                {
                    return ByteUtil.DecodeText(GetFirewallData());
                }
                SetFirewallBytes(ByteUtil.GetBytes(option.GetRawValue()));
            }
            else if (option.Is("FirewallListener"))
            {
                if (option.IsGet())
                {
                    return "" + GetFirewallListener();
                }
                SetFirewallListener(option.GetBool());
            }
            else if (option.Is("SingleLineMode"))
            {
                if (option.IsGet())
                {
                    return "" + GetSingleLineMode();
                }
                SetSingleLineMode(option.GetBool());
            }
            else if (option.Is("TcpNoDelay"))
            {
                if (option.IsGet())
                {
                    return "" + GetTcpNoDelay();
                }
                SetTcpNoDelay(option.GetBool());
            }
            else if (option.Is("InBufferSize"))
            {
                if (option.IsGet())
                {
                    return "" + GetRecvBufferSize();
                }
                SetRecvBufferSize(option.GetInt());
            }
            else if (option.Is("OutBufferSize"))
            {
                if (option.IsGet())
                {
                    return "" + GetSendBufferSize();
                }
                SetSendBufferSize(option.GetInt());
            }
            else if (option.Is("MaxLineLength"))
            {
                // MaxLineLength is served by Get/SetOutBufferSize, which hold maxLineLength and
                // pass it to the handler.
                if (option.IsGet())
                {
                    return "" + GetOutBufferSize();
                }
                SetOutBufferSize(option.GetInt());
            }
            else if (option.Is("UseHTTPPolicyFileMethod"))
            {
                if (option.IsGet())
                {
                    return "" + GetHttpPolicyFile();
                }
                SetHttpPolicyFile(option.GetBool());
            }
            else if (option.Is("hf13FireConnectionStatusFromMainThread") || option.Is("SynchronizeConnectionStatusEvent"))
            {
                if (option.IsGet())
                {
                    return "" + synchronizeStatusEvent;
                }
                synchronizeStatusEvent = option.GetBool();
            }
            else if (option.Is("HF12FireFromMasterThread"))
            {
                if (option.IsGet())
                {
                    return "" + GetUseMasterThread();
                }
                SetUseMasterThread(option.GetBool());
            }
            else if (option.Is("UseIPv6"))
            {
                if (option.IsGet())
                {
                    return "" + GetUseIPv6();
                }
                // The text "2" or "3" selects an IPv6 mode number. Any other value is read as a
                // boolean for the plain on/off switch.
                if (option.GetValue().Trim().Equals("" + (2)) || option.GetValue().Trim().Equals("" + (3)))
                {
                    SetIPv6Mode(option.GetInt());
                }
                else
                {
                    SetUseIPv6(option.GetBool());
                }
            }
            else if (option.Is("MaxTransferRate"))
            {
                if (option.IsGet())
                {
                    return "" + GetMaxTransferRate();
                }
                SetMaxTransferRate(option.GetLong());
            }
            else if (option.Is("RaiseProxyReadErrors"))
            {
                if (option.IsGet())
                {
                    return "" + raiseProxyReadErrors;
                }
                raiseProxyReadErrors = option.GetBool();
            }
            else if (option.Is("RecvBufferSize"))
            {
                SocketHandler socketHandler = handler;
                if (option.IsGet())
                {
                    return "" + socketHandler.GetReceiveBufferSize();
                }
                socketHandler.SetReceiveBufferSize(option.GetInt());
            }
            else if (option.Is("IgnoreResetErrors"))
            {
                if (option.IsGet())
                {
                    return "" + handler.GetIgnoreResetErrors();
                }
                handler.SetIgnoreResetErrors(option.GetBool());
            }
            else if (option.Is("Blocking"))
            {
                if (option.IsGet())
                {
                    return "" + handler.GetBlocking();
                }
                handler.SetBlocking(option.GetBool());
            }
            else if (option.Is("ForceDisconnectOnSSLExpiredContext"))
            {
                if (option.IsGet())
                {
                    return "" + GetSslExpired();
                }
                SetSslExpired(option.GetBool());
            }
            else if (option.Is("CertChainFlags"))
            {
                if (option.IsGet())
                {
                    return "" + certChainFlags;
                }
                certChainFlags = option.GetInt();
            }
            else if (option.Is("GracefullyShutDownSSL"))
            {
                if (option.IsGet())
                {
                    return "" + handler.GetGracefulSslShutdown();
                }
                handler.SetGracefulSslShutdown(option.GetBool());
            }
            else if (option.Is("SSLAlgorithmList"))
            {
                if (option.IsGet())
                {
                    return GetSslCipherSuites();
                }
                SetSslCipherSuites(option.GetRawValue());
            }
            else if (option.Is("SSLSecurityFlags"))
            {
                if (option.IsGet())
                {
                    return "" + GetSslSecurityFlags();
                }
                SetSslSecurityFlags(option.GetInt());
            }
            else if (option.Is("CurrentNTLMUser") && option.IsGet())
            {
                if (ntlmAuthenticator != null)
                {
                    return ntlmAuthenticator.GetUser();
                }
                return "";
            }
            else if (option.Is("TLS12SignatureAlgorithms"))
            {
                if (option.IsGet())
                {
                    return tls12SignatureAlgorithms;
                }
                // Each TLS list is stored as returned by the matching TlsHandshakeContext
                // validator, not as the raw text; the group validators take a flag telling TLS 1.3
                // from 1.2 lists.
                tls12SignatureAlgorithms = TlsHandshakeContext.ValidateTls12SignatureAlgorithms(option.GetValue());
            }
            else if (option.Is("ALPNExtension"))
            {
                if (option.IsGet())
                {
                    return alpnProtocols;
                }
                alpnProtocols = option.GetValue();
            }
            else if (option.Is("SSLExtensions"))
            {
                if (option.IsGet())
                {
                    // SSLExtensions is exchanged as hex text but stored as the decoded bytes that
                    // NegotiateSsl passes to the internal TLS context.
                    return ByteUtil.ToHex(sslExtensions) ?? "";
                }
                sslExtensions = ByteUtil.FromHex(option.GetValue());
            }
            else if (option.Is("AllowWeakDHKeys"))
            {
                if (option.IsGet())
                {
                    return "" + allowWeakDhKeys;
                }
                allowWeakDhKeys = option.GetBool();
            }
            else if (option.Is("SSLIncludeCertChain"))
            {
                if (option.IsGet())
                {
                    return "" + GetSslIncludeCertChain();
                }
                SetSslIncludeCertChain(option.GetBool());
            }
            else if (option.Is("SSLEnabledCipherSuites"))
            {
                if (option.IsGet())
                {
                    return GetSslCipherSuites();
                }
                SetSslCipherSuites(option.GetRawValue());
            }
            else if (option.Is("ReuseSSLSession"))
            {
                if (option.IsGet())
                {
                    return "" + GetReuseSslSession();
                }
                SetReuseSslSession(option.GetBool());
            }
            else if (option.Is("SSLProvider"))
            {
                if (option.IsGet())
                {
                    return GetSslProviderName() ?? "";
                }
                SetSslProviderName(option.GetValue());
            }
            else if (option.Is("SSLCipherStrength"))
            {
                if (option.IsGet())
                {
                    return "" + GetSslCipherStrength();
                }
                SetSslCipherStrength(option.GetInt());
            }
            else if (option.Is("SSLEnabledProtocols"))
            {
                if (option.IsGet())
                {
                    return "" + GetSslProtocols();
                }
                SetSslProtocols(option.GetInt());
            }
            else if (option.Is("SSLClientMode"))
            {
                if (option.IsGet())
                {
                    return "" + GetSslClientMode();
                }
                SetSslClientMode(option.GetBool());
            }
            else if (option.Is("SSLKeyLogFile"))
            {
                if (option.IsGet())
                {
                    return sslKeyLogFile;
                }
                sslKeyLogFile = option.GetValue();
            }
            else if (option.Is("UseDefaultCredentials"))
            {
                if (option.IsGet())
                {
                    return "" + GetUseDefaultCredentials();
                }
                SetUseDefaultCredentials(option.GetBool());
            }
            else if (option.Is("AcceptAnyServerCert"))
            {
                if (option.IsGet())
                {
                    return "" + GetAcceptAnyServerCert();
                }
                SetAcceptAnyServerCert(option.GetBool());
            }
            else if (option.Is("SSLEnableRenegotiation"))
            {
                if (option.IsGet())
                {
                    return "" + GetSslRenegotiation();
                }
                SetSslRenegotiation(option.GetBool());
            }
            else if (option.Is("ExtendedProtection"))
            {
                if (option.IsGet())
                {
                    return "" + extendedProtection;
                }
                extendedProtection = option.GetBool();
            }
            else if (option.Is("FirewallAutoDetect"))
            {
                // Each Firewall* option recreates the settings object first, because
                // SetFirewall(null) can leave it null.
                if (firewall == null)
                {
                    firewall = new SessionState();
                }
                if (option.IsGet())
                {
                    return "" + firewall.GetAutoDetect();
                }
                firewall.SetAutoDetect(option.GetBool());
            }
            else if (option.Is("FirewallType"))
            {
                if (firewall == null)
                {
                    firewall = new SessionState();
                }
                if (option.IsGet())
                {
                    return "" + firewall.GetFirewallType();
                }
                firewall.SetFirewallType(option.GetInt());
            }
            else if (option.Is("FirewallHost"))
            {
                if (firewall == null)
                {
                    firewall = new SessionState();
                }
                if (option.IsGet())
                {
                    return firewall.GetHost();
                }
                firewall.SetHost(option.GetValue());
            }
            else if (option.Is("FirewallPort"))
            {
                if (firewall == null)
                {
                    firewall = new SessionState();
                }
                if (option.IsGet())
                {
                    return "" + firewall.GetPort();
                }
                firewall.SetPort(option.GetInt());
            }
            else if (option.Is("FirewallUser"))
            {
                if (firewall == null)
                {
                    firewall = new SessionState();
                }
                if (option.IsGet())
                {
                    return firewall.GetUser();
                }
                firewall.SetUser(option.GetValue());
            }
            else if (option.Is("FirewallPassword"))
            {
                if (firewall == null)
                {
                    firewall = new SessionState();
                }
                if (option.IsGet())
                {
                    return firewall.GetPassword();
                }
                firewall.SetPassword(option.GetValue());
            }
            else if (option.Is("FirewallAuthorization"))
            {
                if (firewall == null)
                {
                    firewall = new SessionState();
                }
                if (option.IsGet())
                {
                    return firewall.GetAuthorization();
                }
                firewall.SetAuthorization(option.GetValue());
            }
            else if (option.Is("CloseStreamAfterTransfer"))
            {
                if (option.IsGet())
                {
                    return "" + closeStreamAfterTransfer;
                }
                closeStreamAfterTransfer = option.GetBool();
            }
            else if (option.Is("UseSystemSSPI"))
            {
                if (option.IsGet())
                {
                    return "" + useSystemSspi;
                }
                useSystemSspi = option.GetBool();
            }
            else if (option.Is("KerberosSPN"))
            {
                if (option.IsGet())
                {
                    return kerberosSpn;
                }
                kerberosSpn = option.GetValue();
            }
            else if (option.Is("TCPKeepAlive"))
            {
                if (option.IsGet())
                {
                    return "" + GetKeepAlive();
                }
                SetKeepAlive(option.GetBool());
            }
            else if (option.Is("KeepAliveTime"))
            {
                if (option.IsGet())
                {
                    return "" + GetKeepAliveTime();
                }
                SetKeepAliveTime(option.GetInt());
            }
            else if (option.Is("KeepAliveInterval"))
            {
                if (option.IsGet())
                {
                    return "" + GetKeepAliveInterval();
                }
                SetKeepAliveInterval(option.GetInt());
            }
            else if (option.Is("LingerTime"))
            {
                if (option.IsGet())
                {
                    return "" + GetLingerTime();
                }
                SetLingerTime(option.GetInt());
            }
            else if (option.Is("Linger"))
            {
                if (option.IsGet())
                {
                    return "" + GetLinger();
                }
                SetLinger(option.GetBool());
            }
            else if (option.Is("NoLMResponseNTLMv1"))
            {
                if (option.IsGet())
                {
                    return "" + noLmResponse;
                }
                noLmResponse = option.GetBool();
            }
            else if (option.Is("UseNTLMV2"))
            {
                if (option.IsGet())
                {
                    return "" + GetUseNtlmV2();
                }
                SetUseNtlmV2(option.GetBool());
            }
            else if (option.Is("KerberosKDC"))
            {
                if (option.IsGet())
                {
                    return kerberosKdc;
                }
                kerberosKdc = option.GetValue();
            }
            else if ((option.Is("KerberosLog") || option.Is("NegotiateLog")) && option.IsGet())
            {
                if (ntlmAuthenticator != null)
                {
                    return ntlmAuthenticator.GetLog();
                }
            }
            else if (option.Is("HTTPErrorEncoding"))
            {
                if (option.IsGet())
                {
                    return httpErrorEncoding;
                }
                httpErrorEncoding = option.GetValue();
            }
            else if (option.Is("ConnectionTimeout"))
            {
                if (option.IsGet())
                {
                    return "" + connectionTimeout;
                }
                connectionTimeout = option.GetInt();
            }
            else if (option.Is("CACertFilePaths"))
            {
                if (option.IsGet())
                {
                    return caCertFilePaths ?? "";
                }
                caCertFilePaths = option.GetRawValue();
            }
            else if (option.Is("TLS13SignatureAlgorithms"))
            {
                if (option.IsGet())
                {
                    return tls13SignatureAlgorithms;
                }
                tls13SignatureAlgorithms = TlsHandshakeContext.ValidateTls13SignatureAlgorithms(option.GetValue());
            }
            else if (option.Is("TLS13KeyShareGroups"))
            {
                if (option.IsGet())
                {
                    return tls13KeyShareGroups;
                }
                tls13KeyShareGroups = TlsHandshakeContext.ValidateSupportedGroups(option.GetValue(), true);
            }
            else if (option.Is("TLS13SupportedGroups"))
            {
                if (option.IsGet())
                {
                    return tls13SupportedGroups;
                }
                tls13SupportedGroups = TlsHandshakeContext.ValidateSupportedGroups(option.GetValue(), true);
            }
            else if (option.Is("TLS12SupportedGroups"))
            {
                if (option.IsGet())
                {
                    return tls12SupportedGroups;
                }
                tls12SupportedGroups = TlsHandshakeContext.ValidateSupportedGroups(option.GetValue(), false);
            }
            else if (option.Is("LogSSLPackets"))
            {
                if (option.IsGet())
                {
                    return "" + logSslPackets;
                }
                logSslPackets = option.GetBool();
            }
            else if (option.Is("SSLDebugEnabled"))
            {
                if (option.IsGet())
                {
                    return "" + sslDebugEnabled;
                }
                sslDebugEnabled = option.GetBool();
            }
            else if (option.Is("ProxyExceptionsList"))
            {
                if (option.IsGet())
                {
                    return GetProxyExceptions();
                }
                SetProxyExceptions(option.GetRawValue());
            }
            else if (option.Is("MaskSensitive"))
            {
                if (option.IsGet())
                {
                    return "" + GetMaskSensitive();
                }
                SetMaskSensitive(option.GetBool());
            }
            else if (option.Is("AllowPlatformAES"))
            {
                if (option.IsGet())
                {
                    return "" + allowPlatformAes;
                }
                allowPlatformAes = option.GetBool();
            }
            else if (option.Is("ReduceMemoryAllocation"))
            {
                if (option.IsGet())
                {
                    return "" + reduceMemoryAllocation;
                }
                reduceMemoryAllocation = option.GetBool();
            }
            else if (option.Is("CACerts") || option.Is("SSLCACerts"))
            {
                if (option.IsGet())
                {
                    return caCertificates;
                }
                caCertificates = option.GetRawValue();
            }
            else if (option.Is("SSLServerCACerts"))
            {
                if (option.IsGet())
                {
                    return serverCaCertificates;
                }
                serverCaCertificates = option.GetRawValue();
            }
            else if (option.Is("SSLExcludedCACerts"))
            {
                if (option.IsGet())
                {
                    return certificateSettings.ExpectedHash;
                }
                certificateSettings.ExpectedHash = option.GetRawValue();
            }
            else if (option.Is("CheckCRL") || option.Is("SSLCheckCRL"))
            {
                if (option.IsGet())
                {
                    return "" + certificateSettings.PrimaryMode;
                }
                certificateSettings.PrimaryMode = option.GetInt();
            }
            else if (option.Is("CheckOCSP") || option.Is("SSLCheckOCSP"))
            {
                if (option.IsGet())
                {
                    return "" + certificateSettings.SecondaryMode;
                }
                certificateSettings.SecondaryMode = option.GetInt();
            }
            else if (option.Is("RemoteHostIP") && option.IsGet())
            {
                return GetRemoteHostIp();
            }
            else if (option.IsGet() && (option.Is("SSLNegotiatedVersion") || option.Is("SSLNegotiatedCipher") || option.Is("SSLNegotiatedCipherEncAlg") || option.Is("SSLNegotiatedCipherSuite") || option.Is("SSLNegotiatedKeySize") || option.Is("SSLNegotiatedKeyExchange") || option.Is("SSLNegotiatedKeyExchangeSize")))
            {
                // Negotiated values come from the handler's table. With no handler or no table,
                // every one of them reads as empty.
                System.Collections.Hashtable negotiated = null;
                if (handler != null)
                {
                    negotiated = handler.GetNegotiatedSslInfo();
                }
                if (negotiated == null)
                {
                    return "";
                }
                // SSLNegotiatedCipherEncAlg has no entry of its own and reports the
                // SSLNegotiatedCipher entry.
                if (option.Is("SSLNegotiatedCipherEncAlg") && negotiated.ContainsKey("SSLNegotiatedCipher"))
                {
                    return (string)DictionaryHelper.Get(negotiated, "SSLNegotiatedCipher");
                }
                if (!negotiated.ContainsKey(option.GetName()))
                {
                    return "";
                }
                return (string)DictionaryHelper.Get(negotiated, option.GetName());
            }
            else if (option.Is("IgnoreUnsupportedTLSVersions"))
            {
                if (option.IsGet())
                {
                    return "" + ignoreUnsupportedTls;
                }
                ignoreUnsupportedTls = option.GetBool();
            }
            else if (option.Is("SSLUseExtendedMasterSecret"))
            {
                if (option.IsGet())
                {
                    return "" + certificateSettings.AllowRetry;
                }
                certificateSettings.AllowRetry = option.GetBool();
            }
            else if (option.Is("SSLRequireReuseSSLSession"))
            {
                if (option.IsGet())
                {
                    return "" + certificateSettings.Enabled;
                }
                certificateSettings.Enabled = option.GetBool();
            }
            else
            {
                return base.GetOrSetOption(option);
            }

            // Reached after any set, and after a get-only branch that found nothing to return.
            return "";
        }

        internal void SetBlockingInternal(bool value)
        {
            handler.SetBlocking(value);
        }

        internal bool GetBlockingInternal()
        {
            return handler.GetBlocking();
        }

        internal bool GetSslExpired()
        {
            return handler.GetSslExpired();
        }

        internal void SetSslExpired(bool value)
        {
            handler.SetSslExpired(value);
        }

        /// <summary>
        /// Sets the handler's receive and send chunk sizes; with no handler the call does nothing.
        /// </summary>
        internal void SetBufferSizes(int receiveSize, int sendSize)
        {
            if (handler != null)
            {
                handler.ReceiveChunkSize = receiveSize;
                handler.SendChunkSize = sendSize;
            }
        }

        public long GetReceivedBytes(bool reset)
        {
            return handler.GetBytesReceived(reset);
        }

        public long GetSentBytes(bool reset)
        {
            return handler.GetBytesSent(reset);
        }

        public virtual void SetConnectionTimeout(int timeout)
        {
            connectionTimeout = timeout;
        }

        public virtual int GetConnectionTimeout()
        {
            return connectionTimeout;
        }

        public object GetSslSession()
        {
            return sslSession;
        }

        public void SetSslSession(object sslSession)
        {
            this.sslSession = sslSession;
        }

        public string GetTls12Algorithms()
        {
            return tls12SignatureAlgorithms;
        }

        public void SetTls12Algorithms(string value)
        {
            tls12SignatureAlgorithms = value;
        }

        public string GetTls12Groups()
        {
            return tls12SupportedGroups;
        }

        public void SetTls12Groups(string value)
        {
            tls12SupportedGroups = value;
        }

        public string GetTls13Algorithms()
        {
            return tls13SignatureAlgorithms;
        }

        public void SetTls13Algorithms(string value)
        {
            tls13SignatureAlgorithms = value;
        }

        public string GetTls13KeyShareGroups()
        {
            return tls13KeyShareGroups;
        }

        public void SetTls13KeyShareGroups(string value)
        {
            tls13KeyShareGroups = value;
        }

        public string GetTls13Groups()
        {
            return tls13SupportedGroups;
        }

        public void SetTls13Groups(string value)
        {
            tls13SupportedGroups = value;
        }

        public string GetServerCaCerts()
        {
            return serverCaCertificates;
        }

        public void SetServerCaCerts(string value)
        {
            serverCaCertificates = value;
        }

        public string GetAlpn()
        {
            return alpnProtocols;
        }

        public void SetAlpn(string value)
        {
            alpnProtocols = value;
        }

        public bool GetAllowWeakDhKeys()
        {
            return allowWeakDhKeys;
        }

        public void SetAllowWeakDhKeys(bool value)
        {
            allowWeakDhKeys = value;
        }

        /// <summary>
        /// Reads and writes dhKeyLength, which NegotiateSsl passes to the internal context as its
        /// ephemeral key size. The protocol mask is held by Get/SetSslProtocols.
        /// </summary>
        public int GetSslEnabledProtocols()
        {
            return dhKeyLength;
        }

        public void SetSslEnabledProtocols(int value)
        {
            dhKeyLength = value;
        }

        public void SetUseNtlmV2(bool value)
        {
            useNtlmV2 = value;
        }

        public bool GetUseNtlmV2()
        {
            return useNtlmV2;
        }

        public void SetUseIPv6(bool value)
        {
            handler.SetUseIPv6(value);
        }

        public bool GetUseIPv6()
        {
            return handler.GetUseIPv6();
        }

        public int GetIPv6Mode()
        {
            return handler.GetIPv6Mode();
        }

        public void SetIPv6Mode(int mode)
        {
            handler.SetIPv6Mode(mode);
        }

        public void SetHttpErrorEncoding(string httpErrorEncoding)
        {
            this.httpErrorEncoding = httpErrorEncoding;
        }

        public string GetHttpErrorEncoding()
        {
            return httpErrorEncoding;
        }

        public void SetMaskSensitive(bool value)
        {
            maskSensitive = value;
        }

        public virtual bool GetMaskSensitive()
        {
            return maskSensitive;
        }

        public string GetSslKeyLogFile()
        {
            return sslKeyLogFile;
        }

        public void SetSslKeyLogFile(string path)
        {
            sslKeyLogFile = path;
        }

        public DigestOptions GetCertificateSettings()
        {
            return certificateSettings;
        }

        public void SetCertificateSettings(DigestOptions settings)
        {
            certificateSettings = settings;
        }

        /// <summary>
        /// With no master thread, nothing else would run the queued callbacks, so they run here
        /// once the base class has restored its thread state.
        /// </summary>
        internal override void RestorePreviousThread()
        {
            base.RestorePreviousThread();
            if (MasterThread == null)
            {
                deferred.RunScheduled();
            }
        }

        /// <summary>
        /// Waits through the base class, then ends the connection if the idle limit has passed. The
        /// finally block pumps handler events and queued callbacks on the master thread, even when
        /// the wait throws.
        /// </summary>
        internal override void WaitAndPump(int timeout)
        {
            try
            {
                base.WaitAndPump(timeout);
                if (ExpectTimeout > 0 && MatchStartTicks > 0L && IsConnected())
                {
                    // Deadline is MatchStartTicks plus ExpectTimeout scaled by TimeoutMultiplier.
                    // For example, a start of 10000, ExpectTimeout 5 and TimeoutMultiplier 1000
                    // give 15000, so at 15001 the remaining time is -1 and the connection is
                    // closed.
                    long remaining = MatchStartTicks + ExpectTimeout * TimeoutMultiplier - Collections.ArrayUtil.CurrentTimeMillis();
                    if (remaining <= 0)
                    {
                        ConnectInternal(false, false);
                    }
                }
            }
            finally
            {
                // Only the master thread may pump. Handler events run under the lock, and then
                // deferred callbacks and base-queued events run, so marshalled work is not left
                // until a later wait.
                if (DictionaryHelper.CurrentThread() == MasterThread)
                {
                    lock (SyncLock)
                    {
                        handler.ProcessEvents();
                    }
                    deferred.RunScheduled();
                    ProcessQueuedEvents();
                }
            }
        }

        /// <summary>
        /// Lets outstanding traffic settle. It waits in 20 ms steps while connected or while a
        /// proxy is active, pumping events on the master thread, for at most the timeout scaled by
        /// TimeoutMultiplier.
        /// </summary>
        protected internal void DrainPending()
        {
            // For example, a timeout count of 5 with TimeoutMultiplier 1000 gives 5000, which
            // allows at most 250 passes of 20 ms.
            int remaining = GetTimeoutCount() * TimeoutMultiplier;
            while (remaining > 0 && (IsConnected() || (firewall != null && firewall.IsActive())))
            {
                lock (SyncLock)
                {
                    DictionaryHelper.Wait(SyncLock, 20);
                }
                remaining -= 20;
                if (DictionaryHelper.CurrentThread() == MasterThread)
                {
                    lock (SyncLock)
                    {
                        handler.ProcessEvents();
                    }
                    deferred.RunScheduled();
                }
            }
        }

        public bool GetCloseStreamAfterTransfer()
        {
            return closeStreamAfterTransfer;
        }

        public void SetCloseStreamAfterTransfer(bool value)
        {
            closeStreamAfterTransfer = value;
        }

        public bool GetSingleLineMode()
        {
            return singleLineMode;
        }

        public void SetSingleLineMode(bool value)
        {
            lock (SyncLock)
            {
                singleLineMode = value;
                // SetPaused(false) sets receiving to false, so turning line mode on while
                // raiseProxyErrors is true also stops receiving.
                if (value && raiseProxyErrors)
                {
                    SetPaused(false);
                }
                // Before the connection completes, the handler carries proxy or TLS line settings.
                // The value is only recorded then, and RestoreLineMode applies it later.
                bool connected = (connectionState == 2);
                if (connected)
                {
                    handler.SetSingleLineMode(value);
                }
            }
        }

        /// <summary>
        /// Only allowed while disconnected or disconnecting (state 0 or 3), because the SOCKS5 path
        /// reads the flag during connect.
        /// </summary>
        public void SetFirewallListener(bool value)
        {
            lock (SyncLock)
            {
                if (connectionState == 0 || connectionState == 3)
                {
                    firewallListener = value;
                }
                else
                {
                    throw new CryptoException(InvalidStateError, "Action impossible in control's present state.");
                }
            }
        }

        public bool GetFirewallListener()
        {
            return firewallListener;
        }

        public void SetProxyExceptions(string value)
        {
            proxyExceptions = value;
        }

        public string GetProxyExceptions()
        {
            return proxyExceptions;
        }

        public virtual string GetKerberosSpn()
        {
            return kerberosSpn;
        }

        /// <summary>
        /// The two TLS back ends keep separate flags, so the value read or written depends on
        /// UseInternalSsl at the time of the call. NegotiateSsl chooses between them the same way.
        /// </summary>
        public bool GetSslIncludeCertChain()
        {
            if (!UseInternalSsl())
            {
                return platformIncludeCertChain;
            }
            return includeCertChain;
        }

        public void SetSslIncludeCertChain(bool value)
        {
            if (UseInternalSsl())
            {
                includeCertChain = value;
            }
            else
            {
                platformIncludeCertChain = value;
            }
        }

        /// <summary>
        /// Copies both cert-chain flags, so the other instance's choice holds whichever back end
        /// this one uses.
        /// </summary>
        public void CopySslSettings(SecureTcpClient other)
        {
            platformIncludeCertChain = other.platformIncludeCertChain;
            includeCertChain = other.includeCertChain;
        }

        public bool GetReuseSslSession()
        {
            return reuseSslSession;
        }

        public void SetReuseSslSession(bool value)
        {
            reuseSslSession = value;
        }

        /// <summary>
        /// Refused while connecting or connected (state 1 or 2). OnSslOptionChanged fires only when
        /// the mode really changes.
        /// </summary>
        public virtual void SetSslVersion(int mode)
        {
            lock (SyncLock)
            {
                if (connectionState == 1 || connectionState == 2)
                {
                    throw new CryptoException(ConnectedStateError, "Action impossible while connected.");
                }
                if (mode != sslMode)
                {
                    sslMode = mode;
                    OnSslOptionChanged();
                }
            }
        }

        public virtual int GetSslVersion()
        {
            return sslMode;
        }

        /// <summary>
        /// Only mode 3 counts as disabled; 0, 1 and 2 all enable TLS.
        /// </summary>
        public bool IsSslEnabled()
        {
            return !(sslMode == 3);
        }

        /// <summary>
        /// Enabling uses defaultSslMode. ResetState sets that to 0, which UpdateTlsGroups later
        /// turns into 1, so TLS then starts right after connect. Disabling sets 3, and nothing
        /// changes when the state already matches.
        /// </summary>
        public void SetSslEnabled(bool enabled)
        {
            if ((IsSslEnabled() != enabled))
            {
                SetSslVersion(enabled ? defaultSslMode : 3);
            }
        }

        /// <summary>
        /// Runs at each connect to fix the mode for that connection: 0 becomes 1 and any other
        /// value is copied as is.
        /// </summary>
        internal virtual void UpdateTlsGroups()
        {
            activeSslMode = sslMode == 0 ? 1 : sslMode;
        }

        public bool GetSslClientMode()
        {
            return sslClientMode;
        }

        public void SetSslClientMode(bool value)
        {
            sslClientMode = value;
        }

        public bool GetSslRenegotiation()
        {
            return sslRenegotiation;
        }

        public void SetSslRenegotiation(bool value)
        {
            sslRenegotiation = value;
        }

        public void SetAllowPlatformAes(bool value)
        {
            allowPlatformAes = value;
        }

        public bool GetAllowPlatformAes()
        {
            return allowPlatformAes;
        }

        public bool GetUseDefaultCredentials()
        {
            return useDefaultCredentials;
        }

        public void SetUseDefaultCredentials(bool value)
        {
            useDefaultCredentials = value;
        }

        public void StartSsl()
        {
            StartSslInternal();
        }

        /// <summary>
        /// Resets TLS in the handler and clears sslState together, so a new start does not see the
        /// old progress.
        /// </summary>
        internal void ResetSslState()
        {
            handler.ResetSsl();
            sslState = 0;
        }

        /// <summary>
        /// Uses the running timeout when a clock is active (LastExpectTicks set), and 20 otherwise.
        /// NegotiateSsl treats the value as seconds.
        /// </summary>
        internal void StartSslInternal()
        {
            StartSslWithTimeout(LastExpectTicks != 0L ? TimeoutCount : 20);
        }

        /// <summary>
        /// Only valid while connected. A failed negotiation also closes the connection, and any
        /// close error is swallowed so the caller sees the original handshake error.
        /// </summary>
        internal void StartSslWithTimeout(int timeout)
        {
            lock (SyncLock)
            {
                if (!IsConnected())
                {
                    throw new CryptoException(InvalidStateError, "StartSSL can only be invoked while the control is connected.");
                }
                try
                {
                    NegotiateSsl(timeout);
                }
                catch (CryptoException error)
                {
                    try
                    {
                        ConnectInternal(false, false);
                    }
                    catch (CryptoException)
                    {
                    }
                    throw error;
                }
            }
        }

        /// <summary>
        /// Stores the certificate that CertificateCheckCore compares server certificates with;
        /// GetSslCertificate reads it back. The certificate this side presents is set with
        /// SetSslCertificate.
        /// </summary>
        public virtual void SetClientCertificate(CertificateHandle2 certificate)
        {
            acceptServerCertificate = certificate;
        }

        public virtual CertificateHandle2 GetClientCertificate()
        {
            return acceptServerCertificate;
        }

        public CertificateHandle2 GetSslCertificate()
        {
            return acceptServerCertificate;
        }

        /// <summary>
        /// Returns the certificate set by SetSslCertificate, which NegotiateSsl gives to the stream
        /// as this side's own certificate.
        /// </summary>
        public virtual CertificateHandle2 GetClientCertificateOverride()
        {
            return sslCertificate;
        }

        public int GetSslProvider()
        {
            return sslProvider;
        }

        /// <summary>
        /// Setting the current value does nothing. Provider 1 needs platform TLS allowed globally
        /// and is checked before the 0 to 2 range, so with platform TLS off a 1 gets the
        /// compatibility message.
        /// </summary>
        public void SetSslProvider(int provider)
        {
            if (provider == sslProvider)
            {
                return;
            }
            if (!ConnectionDefaults.UsePlatformSsl && provider == 1)
            {
                throw new CryptoException(202, "The value set for SSLProvider is not compatible with the value set for UseInternalSecurityAPI");
            }
            if (provider < 0 || provider > 2)
            {
                throw new CryptoException(202, "Invalid value for SSLProvider");
            }
            sslProvider = provider;
        }

        /// <summary>
        /// null clears the certificate. Otherwise it must carry a private key, must not be PKCS11,
        /// and must expose either X509 data or a native handle.
        /// </summary>
        public virtual void SetSslCertificate(CertificateHandle2 certificate)
        {
            if (certificate != null)
            {
                if (!certificate.HasPrivateKey())
                {
                    throw new CryptoException(NoPrivateKeyError, "SSLCert must have a private key.");
                }
                if (certificate.IsPkcs11())
                {
                    throw new CryptoException(UnsupportedOperationError, "PKCS11 certificates are not yet supported for this operation.");
                }
                if (!certificate.HasCertificate() && certificate.GetHandle() == System.IntPtr.Zero)
                {
                    throw new CryptoException(NoCertificateError, "SSLCert must have an X509 certificate.");
                }
            }
            sslCertificate = certificate;
        }

        public void SetSspiProvider(string provider)
        {
            lock (SyncLock)
            {
                sspiProvider = ByteUtil.TrimOrEmpty(provider);
            }
        }

        /// <summary>
        /// "*" stands for the default provider, reported by its full name. Any other stored name is
        /// returned as it is.
        /// </summary>
        public string GetSspiProvider()
        {
            if (sspiProvider.Equals("*"))
            {
                return "Microsoft Unified Security Protocol Provider";
            }
            else
            {
                return sspiProvider;
            }
        }

        /// <summary>
        /// "Internal" turns platform TLS off globally, "InternalThisInstance" switches only this
        /// instance to the internal engine, and any other name turns platform TLS on and becomes
        /// the SSPI provider name.
        /// </summary>
        public void SetSslProviderName(string providerName)
        {
            lock (SyncLock)
            {
                if (ByteUtil.EqualsIgnoreCase(providerName, "Internal"))
                {
                    // ConnectionDefaults.UsePlatformSsl is static, so this choice reaches every
                    // instance that reads it.
                    ConnectionDefaults.UsePlatformSsl = false;
                }
                else if (ByteUtil.EqualsIgnoreCase(providerName, "InternalThisInstance"))
                {
                    SetUseInternalSsl(true);
                }
                else
                {
                    ConnectionDefaults.UsePlatformSsl = true;
                    SetSspiProvider(providerName);
                }
            }
        }

        public string GetSslProviderName()
        {
            if (UseInternalSsl())
            {
                return "Internal";
            }
            return GetSspiProvider();
        }

        public void SetAcceptAnyServerCert(bool value)
        {
            acceptAnyServerCert = value;
        }

        public bool GetAcceptAnyServerCert()
        {
            return acceptAnyServerCert;
        }

        /// <summary>
        /// IsEncrypted feeds the stream's SetVerifyCertificate in NegotiateSsl. Here it is always
        /// false and the setter ignores its value, so only a derived class changes that.
        /// </summary>
        public virtual void SetEncrypted(bool value)
        {
        }

        public virtual bool IsEncrypted()
        {
            return false;
        }

        public virtual CertificateHandle2 GetServerCertificate()
        {
            return serverCertificate;
        }

        public void SetSslCipherStrength(int sslCipherStrength)
        {
            this.sslCipherStrength = sslCipherStrength;
        }

        public int GetSslCipherStrength()
        {
            return sslCipherStrength;
        }

        public string GetSslCipherSuites()
        {
            return sslEnabledCipherSuites;
        }

        public void SetSslCipherSuites(string value)
        {
            sslEnabledCipherSuites = value;
        }

        /// <summary>
        /// When both bits of 0x3000 are set, bit 2 of the inherited sslFlags is raised; otherwise
        /// it is cleared. ApplySslPolicy treats the same pair as a TLS 1.3 request. For the default
        /// 4032 (0xFC0) the pair is clear, so bit 2 is cleared.
        /// </summary>
        public void SetSslProtocols(int protocols)
        {
            if ((protocols & 0x3000) == 0x3000)
            {
                sslFlags |= 2;
            }
            else
            {
                sslFlags &= unchecked(~2);
            }
            sslEnabledProtocols = protocols;
        }

        public int GetSslProtocols()
        {
            return sslEnabledProtocols;
        }

        public void SetSslSecurityFlags(int sslSecurityFlags)
        {
            this.sslSecurityFlags = sslSecurityFlags;
        }

        public int GetSslSecurityFlags()
        {
            return sslSecurityFlags;
        }

        /// <summary>
        /// Any failure to reach the native library counts as unavailable.
        /// </summary>
        public static bool IsCfAvailable()
        {
            try
            {
                return nsoftware.Sys.Internal.Public.CFLib.IsCFAvailable();
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Errors are swallowed and leave proxyHost and proxyPort as the caller set them;
        /// DetectSystemProxy relies on its "" and -1 starting values to see that nothing was found.
        /// </summary>
        public static void GetMacProxy(string url, ref string proxyHost, ref int proxyPort)
        {
            try
            {
                nsoftware.Sys.Internal.Public.CFLib.GetMacProxy(url, ref proxyHost, ref proxyPort);
            }
            catch (System.Exception)
            {
            }
        }

        public static bool GetCipherHandle(string cipherName, ref uint cipherId)
        {
            return NativeKeychain.GetCipherId(cipherName, ref cipherId);
        }

        public SessionCache GetClientCertHolder()
        {
            return clientCertHolder;
        }

        public void SetClientCertHolder(SessionCache clientCertHolder)
        {
            this.clientCertHolder = clientCertHolder;
        }

        /// <summary>
        /// Attaches an existing socket only while fully disconnected. Unlike the host and port
        /// setters, state 3 is refused too.
        /// </summary>
        public virtual void Connect(System.Net.Sockets.Socket socket)
        {
            lock (SyncLock)
            {
                if (connectionState != 0)
                {
                    throw new CryptoException(InvalidStateError, "Action impossible in control's present state.");
                }
                handler.Attach(socket);
            }
        }

        public virtual void ConnectDefault()
        {
            ConnectTo(GetRemoteHost(), GetRemotePort());
        }

        /// <summary>
        /// The host and port setters throw while a connection is active, so in that case this fails
        /// before any connect attempt.
        /// </summary>
        public virtual void ConnectTo(string host, int port)
        {
            SetRemoteHost(host);
            SetRemotePort(port);
            Connect(true);
        }

        public virtual void Disconnect()
        {
            Connect(false);
        }

        /// <summary>
        /// Reads one response under the lock; only valid while connected (state 2).
        /// </summary>
        public string ReadLine()
        {
            string result;
            lock (SyncLock)
            {
                if (connectionState != 2)
                {
                    throw new CryptoException(NotConnectedError, "Action impossible while not connected.");
                }
                // The session is reset before waiting. The finally block hands the thread back
                // when events are synchronized, even if the read throws.
                ResetSession();
                try
                {
                    result = ReadAll();
                }
                finally
                {
                    if (SynchronizeEvents)
                    {
                        RestorePreviousThread();
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// A limit of 0 means only a complete line ends the read.
        /// </summary>
        internal string ReadAll()
        {
            return ReadUntil(0);
        }

        internal string ReadUntil(int limit)
        {
            return ReadUntilInternal(limit, null);
        }

        /// <summary>
        /// Arms the pending-read fields and waits until OnDataReceived fills responseText.
        /// readLimit and responseEncoding are cleared again only on success; a throw leaves them
        /// for the next read to overwrite.
        /// </summary>
        internal string ReadUntilInternal(int limit, string encoding)
        {
            if (connectionState != 2)
            {
                throw new CryptoException(NotConnectedError, "Action impossible while not connected.");
            }
            readLimit = limit;
            responseEncoding = encoding;
            responseText = null;
            // Drops bytes left by an earlier read. The buffer decodes as UTF-8 unless an encoding
            // name was passed, in which case OnDataReceived uses that name instead.
            receiveBuffer.Clear();
            receiveBuffer.SetEncoding(Utf8Encoder.GetDefault());
            // SetPaused(true) sets receiving to true. OnDataReceived sets it back to false once
            // the text is complete, so nothing more is read until the next call.
            SetPaused(true);
            while (responseText == null)
            {
                if (!IsConnected())
                {
                    // A disconnect during the wait ends it with the stored error if there is one,
                    // or with a generic connection-closed error.
                    if (lastError == null)
                    {
                        throw new CryptoException(connectionClosedError, "Connection closed.");
                    }
                    else
                    {
                        throw lastError;
                    }
                }
                WaitForTimeout();
            }
            readLimit = 0;
            responseEncoding = null;
            return responseText;
        }

        public virtual void SendBytes(byte[] data)
        {
            SendData(data);
        }

        public virtual void SendRaw(byte[] data)
        {
            SendData(data);
        }

        public virtual void SendRange(byte[] data, int offset, int count)
        {
            SendDataInternal(data, offset, count);
        }

        /// <summary>
        /// Encodes with the session's current encoding, while SendLine always uses UTF-8 and
        /// appends CRLF.
        /// </summary>
        public virtual void SendString(string text)
        {
            SendData(ByteUtil.Encode(text, GetEncoding()));
        }

        public void SendLine(string text)
        {
            SendData(Utf8Encoder.GetBytes(text + Crlf));
        }

        public virtual SessionState GetFirewall()
        {
            return firewall;
        }

        /// <summary>
        /// Only allowed in state 0 or 3. null turns proxy use off; any other value is copied so
        /// that later changes to the caller's object do not reach an active connection.
        /// </summary>
        public virtual void SetFirewall(SessionState firewall)
        {
            lock (SyncLock)
            {
                if (connectionState == 0 || connectionState == 3)
                {
                    if (firewall != null)
                    {
                        try
                        {
                            // If Clone fails, the caller's object is used directly and is shared
                            // from then on.
                            this.firewall = (SessionState)firewall.Clone();
                        }
                        catch (System.Exception)
                        {
                            this.firewall = firewall;
                        }
                        // A copied object may carry a connected flag from another session, so here
                        // it starts disconnected.
                        this.firewall.SetConnected(false);
                    }
                    else
                    {
                        this.firewall = null;
                    }
                }
                else
                {
                    throw new CryptoException(InvalidStateError, "Action impossible in control's present state.");
                }
            }
        }

        public byte[] GetFirewallData()
        {
            return firewallData;
        }

        /// <summary>
        /// Copies count bytes starting at offset, so later changes to the caller's array do not
        /// alter the request; null clears the data. Only allowed in state 0 or 3.
        /// </summary>
        public void SetFirewallData(byte[] data, int offset, int count)
        {
            lock (SyncLock)
            {
                if (connectionState == 0 || connectionState == 3)
                {
                    if (data == null)
                    {
                        firewallData = ConnectionDefaults.EmptyBytes;
                    }
                    else
                    {
                        firewallData = new byte[count];
                        Collections.ArrayUtil.Copy(data, offset, firewallData, 0, count);
                    }
                }
                else
                {
                    throw new CryptoException(InvalidStateError, "Action impossible in control's present state.");
                }
            }
        }

        public void SetFirewallBytes(byte[] data)
        {
            SetFirewallData(data, 0, data == null ? 0 : data.Length);
        }

        /// <summary>
        /// The raw value is kept for GetLocalHost, and the handler gets it trimmed.
        /// </summary>
        public virtual void SetLocalHost(string host)
        {
            var message = "";
            lock (SyncLock)
            {
                if (connectionState == 0 || connectionState == 3)
                {
                    localHost = host;
                    handler.SetLocalHost(ByteUtil.TrimOrEmpty(host));
                }
                else
                {
                    message = "Cannot change the LocalHost at this time. A connection is in progress.";
                    throw new CryptoException(LocalHostError, message);
                }
            }
        }

        public virtual string GetLocalHost()
        {
            string result;
            lock (SyncLock)
            {
                // While connected, a stored value (set here or from a SOCKS5 BIND reply) wins;
                // otherwise the handler's own address is reported.
                result = (connectionState == 2 && localHost.Length > 0) ? localHost : handler.GetLocalHost();
            }
            return result;
        }

        public virtual void SetLocalPort(int port)
        {
            var message = "";
            lock (SyncLock)
            {
                if (connectionState == 0 || connectionState == 3)
                {
                    handler.SetLocalPort(port);
                }
                else
                {
                    message = "Cannot change the LocalPort at this time. A connection is in progress.";
                    throw new CryptoException(LocalPortError, message);
                }
            }
        }

        /// <summary>
        /// Same rule as GetLocalHost: while connected, a non-zero stored port (for example from a
        /// BIND reply) wins over the handler's port.
        /// </summary>
        public virtual int GetLocalPort()
        {
            int result;
            lock (SyncLock)
            {
                result = (connectionState == 2 && localPort != 0) ? localPort : handler.GetLocalPort();
            }
            return result;
        }

        /// <summary>
        /// Stored trimmed, and only while disconnected or disconnecting. ConnectInternal passes it
        /// to the handler unless a proxy is used.
        /// </summary>
        public virtual void SetRemoteHost(string host)
        {
            var message = "";
            lock (SyncLock)
            {
                if (connectionState == 0 || connectionState == 3)
                {
                    remoteHost = ByteUtil.TrimOrEmpty(host);
                }
                else
                {
                    message = "Cannot change the RemoteHost at this time. A connection is in progress.";
                    throw new CryptoException(RemoteHostError, message);
                }
            }
        }

        public virtual string GetRemoteHost()
        {
            return remoteHost;
        }

        /// <summary>
        /// Any error, or a missing handler, reports an empty string.
        /// </summary>
        public string GetRemoteHostIp()
        {
            try
            {
                if (handler != null)
                {
                    return handler.GetRemoteIp();
                }
            }
            catch (System.Exception)
            {
            }
            return "";
        }

        /// <summary>
        /// targetServerName is the name NegotiateSsl uses as the TLS target host in client mode;
        /// when it is empty, RemoteHost is used. The setter turns null into "".
        /// </summary>
        public string GetDomain()
        {
            return targetServerName;
        }

        public void SetDomain(string value)
        {
            if (value == null)
            {
                value = "";
            }
            targetServerName = value;
        }

        public void SetRemotePort(int port)
        {
            var message = "";
            lock (SyncLock)
            {
                if (connectionState == 0 || connectionState == 3)
                {
                    remotePort = port;
                }
                else
                {
                    message = "Cannot change the RemotePort at this time. A connection is in progress.";
                    throw new CryptoException(RemotePortError, message);
                }
            }
        }

        public virtual int GetRemotePort()
        {
            return remotePort;
        }

        /// <summary>
        /// Also forgets any TLS start progress, so a new connect or read begins with sslState 0.
        /// </summary>
        internal override void ResetSession()
        {
            base.ResetSession();
            sslState = 0;
        }

        /// <summary>
        /// connect=true to start, false to stop
        /// </summary>
        public virtual void Connect(bool connect)
        {
            lock (SyncLock)
            {
                // The call blocks when a general timeout is set, or when connecting with a
                // ConnectionTimeout. With both at 0, a connect only starts and returns, and the
                // result arrives through events.
                var blocking = TimeoutCount > 0 || (connect && (connectionTimeout > 0));
                // A blocking call owns the timing only if no clock is running yet (LastExpectTicks
                // is 0); nested calls then share the outer window.
                bool startClock = blocking && (LastExpectTicks == 0L);
                if (connect)
                {
                    if (connectionState == 1)
                    {
                        throw new CryptoException(AlreadyConnectingError, "Already connecting. If you want to reconnect, close the current connection first.");
                    }
                    if (connectionState == 2)
                    {
                        throw new CryptoException(AlreadyConnectedError, "Already connected. If you want to reconnect, close the current connection first.");
                    }

                    // A call that does not own the clock still clears sslState, so progress from
                    // an earlier TLS start does not carry over.
                    if (startClock)
                    {
                        ResetSession();
                    }
                    else
                    {
                        sslState = 0;
                    }
                }
                try
                {
                    ConnectInternal(connect, blocking);
                }
                finally
                {
                    // Clearing LastExpectTicks closes the window this call opened, even when
                    // ConnectInternal threw.
                    if (startClock)
                    {
                        LastExpectTicks = 0;
                        if (SynchronizeEvents)
                        {
                            RestorePreviousThread();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Starts or stops the connection through the handler. In blocking mode (connectMode 1) it
        /// then waits until connectionState leaves the value it had at the start and no TLS
        /// negotiation is running. Temporary timeout changes are undone in finally.
        /// </summary>
        internal virtual void ConnectInternal(bool connect, bool blocking)
        {
            var savedTimeout = TimeoutCount;
            long savedTicks = LastExpectTicks;
            var timeoutOverridden = false;
            // For a blocking connect, ConnectionTimeout replaces TimeoutCount until the finally
            // block restores it. For example, TimeoutCount 60 with ConnectionTimeout 10 gives a
            // 10-unit connect wait, while later reads still use 60.
            if (connect && blocking != false)
            {
                if (connectionTimeout > 0)
                {
                    TimeoutCount = connectionTimeout;
                    timeoutOverridden = true;
                }
                if (TimeoutCount > 0)
                {
                    ResetSession();
                }
            }
            else if (!connect)
            {
                // A blocking disconnect with a timeout calls StartTimeoutClock before it waits.
                if (blocking && TimeoutCount > 0)
                {
                    StartTimeoutClock();
                }
            }

            try
            {
                if (connect)
                {
                    UpdateTlsGroups();
                    // Auto-detection runs only when no proxy is configured yet. A host excluded by
                    // the system bypass rules gets type 0 (no proxy) instead of a lookup.
                    if (!IsConnected() && firewall != null && firewall.GetAutoDetect() && !firewall.IsConfigured())
                    {
                        if (!ProxyCredential.IsBypassed(remoteHost, remotePort, null))
                        {
                            DetectSystemProxy();
                        }
                        else
                        {
                            firewall.SetFirewallType(0);
                        }
                    }
                    // The ProxyExceptionsList check runs on every connect and switches proxy use
                    // off for this connect when the target matches, without changing the stored
                    // proxy settings.
                    var bypassed = ProxyCredential.MatchBypassList(GetProxyExceptions(), remoteHost, remotePort, null);
                    if (firewall != null)
                    {
                        firewall.SetEnabled(!bypassed);
                    }

                    // The handler dials the proxy when one is in use; the real target then goes
                    // into the proxy handshake requests.
                    if (IsFirewallEnabled())
                    {
                        handler.SetRemoteHost(firewall.GetHost());
                        handler.SetRemotePort(firewall.GetPort());
                    }
                    else
                    {
                        handler.SetRemoteHost(remoteHost);
                        handler.SetRemotePort(remotePort);
                    }

                    // Fresh connect state: no ALPN result, connecting (1), proxy step 0, empty
                    // receive buffer, no last error, and the handler receiving.
                    negotiatedAlpn = "";
                    connectionState = 1;
                    firewallState = 0;
                    receiveBuffer.Clear();
                    SetLastError(null);

                    handler.SetReceiving(true);
                }
                else
                {
                    // Disconnecting while already disconnected only makes sure the handler is
                    // closed; no state change or event follows.
                    if (connectionState == 0)
                    {
                        handler.SetConnected(false, false);
                        return;
                    }
                    connectionState = 3;
                }

                // starts connection
                connectMode = (blocking) ? 1 : 2;
                // The loop below waits for connectionState to leave this value: connecting 1
                // becomes 2 or 0, and disconnecting 3 becomes 0.
                var startState = connectionState;
                try
                {
                    handler.SetConnected(connect, blocking);
                }
                catch (CryptoException error)
                {
                    connectionState = 0;
                    throw error;
                }
                if (connectMode == 1)
                {
                    // negotiatingSsl keeps the loop going while a TLS handshake runs inside
                    // CompleteConnection, even after the state has changed.
                    while (startState == connectionState || negotiatingSsl)
                    {
                        try
                        {
                            WaitForTimeout();
                        }
                        catch (CryptoException error)
                        {
                            // A wait failure tears the connection down. Disconnected is raised
                            // only if the connection had completed, because a failed connect never
                            // fired Connected.
                            var wasConnected = connectionState == 2;
                            connectionState = 0;
                            handler.SetConnected(false, false);
                            if (wasConnected)
                            {
                                OnDisconnected(error);
                            }
                            throw error;
                        }
                    }
                }
            }
            finally
            {
                // Restores the caller's TimeoutCount. LastExpectTicks is put back only with
                // absolute timeouts, so otherwise the clock restarts for later calls.
                if (timeoutOverridden)
                {
                    TimeoutCount = savedTimeout;
                    if (AbsoluteTimeoutEnabled)
                    {
                        LastExpectTicks = savedTicks;
                    }
                }
            }
        }

        /// <summary>
        /// Fills the firewall from the system proxy settings. On macOS the native library is asked
        /// first; otherwise the system proxy string is parsed. Leaves the firewall as it was when
        /// nothing usable is found.
        /// </summary>
        private void DetectSystemProxy()
        {
            string proxyHost;
            int proxyPort;

            if (ConnectionDefaults.IsMacOS() && IsCfAvailable())
            {
                proxyHost = "";
                proxyPort = -1;
                // An HTTPS proxy is tried first and becomes a tunnel (type 1). Only when none is
                // found is a SOCKS proxy for host:port tried, which becomes SOCKS5 (type 3).
                GetMacProxy("https://" + remoteHost, ref proxyHost, ref proxyPort);
                if (proxyHost.Length > 0 && proxyPort > -1)
                {
                    firewall.SetHost(proxyHost);
                    firewall.SetPort(proxyPort);
                    firewall.SetFirewallType(1);
                    return;
                }
                GetMacProxy("socks://" + remoteHost + ":" + remotePort, ref proxyHost, ref proxyPort);
                if (proxyHost.Length > 0 && proxyPort > -1)
                {
                    firewall.SetHost(proxyHost);
                    firewall.SetPort(proxyPort);
                    firewall.SetFirewallType(3);
                    return;
                }
            }
            // Without a system proxy, the firewall keeps its current settings.
            if (!ProxyCredential.IsProxyEnabled(raiseProxyReadErrors))
            {
                return;
            }

            // Entries are separated by ";" and look like "scheme=host:port". For example,
            // "https=proxyhost:3128;socks=sockshost:1080" gives httpsHost "proxyhost" with port
            // 3128, and socksHost "sockshost" with port 1080.
            Collections.Tokenizer tokenizer = new Collections.Tokenizer(ProxyCredential.GetProxyServer(raiseProxyReadErrors), ";");
            var socksHost = "";
            var httpsHost = "";
            var socksPort = -1;
            var httpsPort = -1;
            while (tokenizer.HasMoreTokens())
            {
                var entry = tokenizer.NextToken();
                var equalsIndex = entry.IndexOf("=", System.StringComparison.Ordinal);
                var colonIndex = entry.IndexOf(":", System.StringComparison.Ordinal);
                if (equalsIndex > -1 && colonIndex > -1 && entry.StartsWith("socks=", System.StringComparison.Ordinal))
                {
                    socksHost = ByteUtil.Substring(entry, equalsIndex + 1, colonIndex);
                    socksPort = int.Parse(ByteUtil.SubstringFrom(entry, colonIndex + 1).Trim());
                }
                else if (equalsIndex > -1 && colonIndex > -1 && entry.StartsWith("https=", System.StringComparison.Ordinal))
                {
                    httpsHost = ByteUtil.Substring(entry, equalsIndex + 1, colonIndex);
                    httpsPort = int.Parse(ByteUtil.SubstringFrom(entry, colonIndex + 1).Trim());
                }
            }
            // HTTPS wins when both are present; entries without "=" and ":", or with other
            // schemes, are ignored.
            if (httpsHost.Length > 0 && httpsPort > -1)
            {
                firewall.SetHost(httpsHost);
                firewall.SetPort(httpsPort);
                firewall.SetFirewallType(1);
            }
            else if (socksHost.Length > 0 && socksPort > -1)
            {
                firewall.SetHost(socksHost);
                firewall.SetPort(socksPort);
                firewall.SetFirewallType(3);
            }
        }

        public bool GetReduceMemory()
        {
            return reduceMemory;
        }

        public void SetReduceMemory(bool value)
        {
            reduceMemory = value;
        }

        public bool GetDebugEnabled()
        {
            return debugEnabled;
        }

        public void SetDebugEnabled(bool value)
        {
            debugEnabled = value;
        }

        public bool IsDisconnected()
        {
            return connectionState == 0;
        }

        public bool IsConnecting()
        {
            return connectionState == 1;
        }

        public virtual bool IsConnected()
        {
            return connectionState == 2;
        }

        /// <summary>
        /// True while connectionState is 3, the value ConnectInternal sets when a disconnect
        /// begins.
        /// </summary>
        public bool IsFirewallConnecting()
        {
            return connectionState == 3;
        }

        /// <summary>
        /// Pause sets receiving to false and Resume sets it to true; the handler gets the change at
        /// once only while connected.
        /// </summary>
        public virtual void Pause()
        {
            SetPaused(false);
        }

        public virtual void Resume()
        {
            SetPaused(true);
        }

        public virtual void SetPaused(bool value)
        {
            lock (SyncLock)
            {
                receiving = value;
                if (connectionState == 2)
                {
                    handler.SetReceiving(value);
                }
            }
        }

        public bool IsPaused()
        {
            return GetPaused();
        }

        public bool GetPaused()
        {
            return receiving;
        }

        /// <summary>
        /// Stores a copy of the line terminator, so later changes to the caller's array have no
        /// effect. The handler gets it at once only while connected; otherwise RestoreLineMode
        /// applies it.
        /// </summary>
        public void SetSendBuffer(byte[] terminator)
        {
            lock (SyncLock)
            {
                lineTerminator = ByteUtil.Copy(terminator);
                if (connectionState == 2)
                {
                    handler.SetLineTerminator(lineTerminator);
                }
            }
        }

        /// <summary>
        /// Stops receiving while the terminator, line length and line mode change, so no data is
        /// split under half-applied settings, then restores the previous receive state.
        /// </summary>
        public void SetSendOptions(byte[] terminator, int maxLength, bool singleLine)
        {
            lock (SyncLock)
            {
                bool wasReceiving = GetPaused();
                SetPaused(false);
                SetSendBuffer(terminator);
                SetOutBufferSize(maxLength);
                SetSingleLineMode(singleLine);
                SetPaused(wasReceiving);
            }
        }

        public void SetSendSlice(byte[] data, int offset, int count)
        {
            SetSendBuffer(ByteUtil.Slice(data, offset, count));
        }

        public byte[] GetSendBuffer()
        {
            return lineTerminator;
        }

        /// <summary>
        /// Marks a file transfer, so GetPendingBytes reports bytes sent from the file. IOExceptions
        /// that reach here come from opening the file, because read errors are converted inside
        /// SendStreamInternal.
        /// </summary>
        public virtual void SendFile(string path)
        {
            try
            {
                sendingFile = true;
                fileBytesSent = 0;
                SendStreamInternal(Collections.TransferStream.Wrap(new Collections.ReadStreamWrapper(Collections.TransferStream.FromReader(new Collections.LocalFileReader(path)))), true);
            }
            catch (System.IO.IOException error)
            {
                var message = "Could not open file: " + CryptoException.GetMessage(error);
                throw new CryptoException(FileOpenError, message);
            }
        }

        public void SendStream(Collections.TransferStream stream)
        {
            sendingFile = false;
            SendStreamInternal(stream, closeStreamAfterTransfer);
        }

        /// <summary>
        /// Copies the stream to the connection chunk by chunk. Read errors become StreamReadError,
        /// and the stream is closed afterwards when closeStream is set, with close errors ignored.
        /// </summary>
        public virtual void SendStreamInternal(Collections.TransferStream stream, bool closeStream)
        {
            try
            {
                // Refused on a non-blocking handler unless a timeout is set.
                if (!handler.GetBlocking() && GetTimeoutCount() == 0)
                {
                    throw new CryptoException(UnsupportedOperationError, "This operation cannot be performed in a non-blocking manner.");
                }
                bool startClock = TimeoutCount > 0 && (LastExpectTicks == 0L);
                if (startClock)
                {
                    ResetSession();
                }
                try
                {
                    // The buffer matches the handler's send buffer size, or 65536 bytes when that
                    // is 0.
                    var buffer = new byte[(GetSendBufferSize() == 0) ? 65536 : GetSendBufferSize()];
                    int count = -1;
                    // A Read result of 0 or less ends the transfer. Each chunk is sent under the
                    // lock, so other sends that take SyncLock wait between chunks.
                    while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        lock (SyncLock)
                        {
                            SendChunk(buffer, 0, count, 1);
                            if (sendingFile)
                            {
                                fileBytesSent += count;
                            }
                        }
                    }
                }
                finally
                {
                    if (startClock)
                    {
                        LastExpectTicks = 0;
                        if (SynchronizeEvents)
                        {
                            RestorePreviousThread();
                        }
                    }
                }
            }
            catch (System.IO.IOException error)
            {
                throw new CryptoException(StreamReadError, "Cannot read from stream: " + CryptoException.GetMessage(error));
            }
            finally
            {
                try
                {
                    if (closeStream && stream != null)
                    {
                        stream.Close();
                    }
                }
                catch (System.IO.IOException)
                {
                }
            }
        }

        public virtual void SetDataSource(Collections.TransferStream stream)
        {
            dataSink = stream;
        }

        /// <summary>
        /// Closes the connection on loss, ignoring errors from the close itself.
        /// </summary>
        protected internal virtual void OnConnectionLost()
        {
            try
            {
                ConnectInternal(false, false);
            }
            catch (CryptoException)
            {
            }
        }

        /// <summary>
        /// Skips the state check and timing of SendDataInternal and hands the array to the handler
        /// as it is. null or empty arrays are ignored.
        /// </summary>
        public void SendNoCopy(byte[] data)
        {
            if (data != null && data.Length > 0)
            {
                handler.SendDirect(data);
            }
        }

        public void SendData(byte[] data)
        {
            if (data == null || data.Length == 0)
            {
                return;
            }
            SendDataInternal(data, 0, data.Length);
        }

        /// <summary>
        /// Clears sendingFile, so GetPendingBytes goes back to the handler's count. Requires state
        /// 2 and sends the whole range in one handler call.
        /// </summary>
        public virtual void SendDataInternal(byte[] data, int offset, int count)
        {
            sendingFile = false;
            if (data == null || count == 0)
            {
                return;
            }
            bool startClock;
            lock (SyncLock)
            {
                if (connectionState == 2)
                {
                    startClock = TimeoutCount > 0 && (LastExpectTicks == 0L);
                    if (startClock)
                    {
                        ResetSession();
                    }
                    try
                    {
                        handler.Send(data, offset, count);
                    }
                    finally
                    {
                        if (startClock)
                        {
                            LastExpectTicks = 0;
                            if (SynchronizeEvents)
                            {
                                RestorePreviousThread();
                            }
                        }
                    }
                }
                else
                {
                    throw new CryptoException(NotConnectedError, "Action impossible while not connected.");
                }
            }
        }

        internal void SendBlock(byte[] data, int mode, int blockSize)
        {
            SendBlockInternal(data, 0, data.Length, mode, blockSize);
        }

        /// <summary>
        /// Splits data into blockSize pieces and checks the connection before each one. For
        /// example, 150000 bytes with blockSize 65536 go out as 65536, 65536 and 18928.
        /// </summary>
        internal void SendBlockInternal(byte[] data, int offset, int count, int mode, int blockSize)
        {
            var chunk = -1;
            lock (SyncLock)
            {
                while (count > 0)
                {
                    if (connectionState != 2)
                    {
                        throw new CryptoException(NotConnectedError, "Action impossible while not connected.");
                    }
                    chunk = ((count > blockSize) ? blockSize : count);
                    handler.SendBlock(data, offset, chunk, mode);
                    offset += chunk;
                    count -= chunk;
                }
            }
        }

        internal virtual void SendBlockDefault(byte[] data, int mode)
        {
            SendBlockInternal(data, 0, data.Length, mode, 65536);
        }

        internal void SendChunk(byte[] data, int offset, int count, int mode)
        {
            SendBlockInternal(data, offset, count, mode, 65536);
        }

        /// <summary>
        /// Not connected gives 0, a file transfer gives the bytes sent so far, a blocking timeout
        /// gives 0, and otherwise the handler's queued count is returned.
        /// </summary>
        public virtual int GetPendingBytes()
        {
            var pending = 0;
            lock (SyncLock)
            {
                if (connectionState != 2)
                {
                    pending = 0;
                }
                else if (sendingFile)
                {
                    pending = fileBytesSent;
                }
                else if (GetTimeoutCount() != 0)
                {
                    pending = 0;
                }
                else
                {
                    pending = handler.GetPendingBytes();
                }
            }
            return pending;
        }

        public virtual bool IsDirectConnect()
        {
            return isDirectConnect;
        }

        /// <summary>
        /// Applies to the handler at once, even mid-handshake, because the SOCKS paths set their
        /// own values and RestoreLineMode later reapplies this one.
        /// </summary>
        public void SetOutBufferSize(int length)
        {
            lock (SyncLock)
            {
                maxLineLength = length;
                handler.SetMaxLineLength(length);
            }
        }

        public int GetOutBufferSize()
        {
            return maxLineLength;
        }

        /// <summary>
        /// Stores the size, then flushes under the lock. If called from outside a flush it flushes
        /// once more, so when the size drops to 0 the bytes still pending are handed over.
        /// </summary>
        public void SetInBufferSize(int size)
        {
            SetInBufferSizeInternal(size);
            if (!flushingBuffer)
            {
                FlushReceived(ConnectionDefaults.EmptyBytes, 0, 0, false);
            }
        }

        /// <summary>
        /// Changing the size flushes at once: a smaller block size can release whole blocks already
        /// pending.
        /// </summary>
        public void SetInBufferSizeInternal(int size)
        {
            lock (SyncLock)
            {
                inBufferSize = size;
                if (!flushingBuffer)
                {
                    FlushReceived(ConnectionDefaults.EmptyBytes, 0, 0, false);
                }
            }
        }

        public int GetInBufferSize()
        {
            return inBufferSize;
        }

        public bool GetHttpPolicyFile()
        {
            return handler.GetHttpPolicyFile();
        }

        public void SetHttpPolicyFile(bool value)
        {
            lock (SyncLock)
            {
                handler.SetHttpPolicyFile(value);
            }
        }

        public void SetLinger(bool value)
        {
            lock (SyncLock)
            {
                handler.SetLinger(value);
            }
        }

        public bool GetLinger()
        {
            return handler.GetLinger();
        }

        public void SetLingerTime(int value)
        {
            lock (SyncLock)
            {
                handler.SetLingerTime(value);
            }
        }

        public int GetLingerTime()
        {
            return handler.GetLingerTime();
        }

        public void SetNoDelayInternal(bool value)
        {
            lock (SyncLock)
            {
                handler.SetNoDelay(value);
            }
        }

        public bool GetNoDelayInternal()
        {
            return handler.GetNoDelay();
        }

        public void SetTcpNoDelay(bool value)
        {
            lock (SyncLock)
            {
                handler.SetTcpNoDelay(value);
            }
        }

        public bool GetTcpNoDelay()
        {
            return handler.GetTcpNoDelay();
        }

        public virtual void SetKeepAlive(bool value)
        {
            lock (SyncLock)
            {
                handler.SetKeepAlive(value);
            }
        }

        public virtual bool GetKeepAlive()
        {
            return handler.GetKeepAlive();
        }

        public void SetKeepAliveTime(int value)
        {
            lock (SyncLock)
            {
                handler.SetKeepAliveTime(value);
            }
        }

        public int GetKeepAliveTime()
        {
            return handler.GetKeepAliveTime();
        }

        public virtual void SetKeepAliveInterval(int value)
        {
            lock (SyncLock)
            {
                handler.SetKeepAliveInterval(value);
            }
        }

        public virtual int GetKeepAliveInterval()
        {
            return handler.GetKeepAliveInterval();
        }

        public virtual void SetRecvBufferSize(int value)
        {
            lock (SyncLock)
            {
                handler.SetInBufferSize(value);
            }
        }

        public int GetRecvBufferSize()
        {
            return handler.GetInBufferSize();
        }

        public virtual void SetSendBufferSize(int value)
        {
            lock (SyncLock)
            {
                handler.SetSendBufferSize(value);
            }
        }

        public int GetSendBufferSize()
        {
            return handler.GetSendBufferSize();
        }

        internal void SetMaxTransferRate(long value)
        {
            lock (SyncLock)
            {
                handler.SetMaxTransferRate(value);
            }
        }

        internal long GetMaxTransferRate()
        {
            return handler.GetMaxTransferRate();
        }

        public override void SetTimeoutCount(int value)
        {
            base.SetTimeoutCount(value);
        }

        /// <summary>
        /// A proxy is used only when one exists, its type is not 0, and ConnectInternal's bypass
        /// check left it enabled.
        /// </summary>
        public bool IsFirewallEnabled()
        {
            return firewall != null && firewall.GetFirewallType() != 0 && firewall.IsEnabled();
        }

        /// <summary>
        /// Adds a User-Agent line only when the firewall has a non-empty agent string.
        /// </summary>
        private string BuildUserAgentHeader()
        {
            string userAgent = firewall.GetUserAgent();
            if (!ByteUtil.IsNullOrEmpty(userAgent))
            {
                return "User-Agent: " + userAgent + Crlf;
            }
            return "";
        }

        /// <summary>
        /// Sends a CONNECT such as "CONNECT host:443 HTTP/1.0", adding Basic credentials when an
        /// authorization string is set. OnConnectResult has already set an LF terminator so the
        /// reply arrives line by line.
        /// </summary>
        private void SendTunnelRequest()
        {
            var request = new System.Text.StringBuilder();
            request.Append("CONNECT " + remoteHost + ":" + remotePort).Append(" " + HttpVersion + "\r\n");
            var authorization = firewall.GetAuthorization();
            if (authorization.Length > 0)
            {
                request.Append("Proxy-Authorization: Basic " + authorization + Crlf);
            }
            request.Append(BuildUserAgentHeader());
            // firewallData goes out after the generated headers and before the final CRLF that
            // ends the request.
            SendRawBytes(ByteUtil.GetBytes(request.ToString()));
            if (firewallData.Length > 0)
            {
                SendRawBytes(firewallData);
            }
            SendRawBytes(ConnectionDefaults.CrlfBytes);
        }

        /// <summary>
        /// Collects the tunnel reply. The first complete line is the status line; later lines are
        /// headers until an empty one. Every block is forwarded to OnRawData, with a trailing CR
        /// trimmed from the status line.
        /// </summary>
        private void ProcessTunnelResponse(byte[] data, bool lineComplete)
        {
            int length = data.Length;
            if (proxyStatusLine == null)
            {
                if (lineComplete)
                {
                    proxyBuffer.AppendRange(data, 0, data.Length);
                    var end = proxyBuffer.GetLength();
                    // Lines end at LF, so a CR before it is removed from the stored status line
                    // and from the length forwarded below.
                    if (proxyBuffer.ByteAt(end - 1) == '\r')
                    {
                        end -= 1;
                        length -= 1;
                    }
                    proxyStatusLine = proxyBuffer.Slice(0, end);
                }
                else
                {
                    proxyBuffer.Append(data);
                }
            }
            else
            {
                if (lineComplete)
                {
                    // A line that is empty or starts with CR ends the headers, and the status
                    // decides the result.
                    if (data.Length == 0 || data[0] == '\r')
                    {
                        try
                        {
                            // Index 9 is the first digit of the status code: in "HTTP/1.0 200
                            // Connection established" position 9 holds '2'. Any other digit, or a
                            // line too short to index, becomes a FirewallError carrying the status
                            // line.
                            if (proxyStatusLine[9] == '2')
                            {
                                OnFirewallConnected();
                            }
                            else
                            {
                                throw new CryptoException(FirewallError, "Firewall error. " + ByteUtil.Decode(proxyStatusLine, httpErrorEncoding) + ".");
                            }
                        }
                        catch (System.Exception)
                        {
                            throw new CryptoException(FirewallError, "Firewall error. " + ByteUtil.Decode(proxyStatusLine, httpErrorEncoding) + ".");
                        }
                    }
                }
            }

            // Forwards the block unchanged, or without its trimmed CR when the status line was
            // just cut.
            if (length == data.Length)
            {
                OnRawData(data);
            }
            else
            {
                OnRawData(ByteUtil.Slice(data, 0, length));
            }
        }

        /// <summary>
        /// Type 4 uses "NTLM"; every other type that reaches here uses "Negotiate".
        /// </summary>
        private string GetAuthScheme()
        {
            if (firewall.GetFirewallType() != 4)
            {
                return "Negotiate";
            }
            return "NTLM";
        }

        /// <summary>
        /// Gives the NTLM token builder the TLS context when a secure stream exists, and null
        /// otherwise.
        /// </summary>
        private object GetSecurityContext()
        {
            if (handler.GetSecureStream() != null)
            {
                return handler.GetSecureStream().GetSecurityContext();
            }
            return null;
        }

        /// <summary>
        /// Turns a base64 challenge into a base64 token for a Proxy-Authorization header. Any
        /// failure is wrapped in a CryptoException with code 0.
        /// </summary>
        internal string CreateNtlmToken(string scheme, string user, string password, string host, string challenge)
        {
            // The authenticator is created once and kept, so the token for the challenge is built
            // on the state of the first round. Its NTLMv2 flag and server certificate are fixed at
            // that moment.
            if (ntlmAuthenticator == null)
            {
                ntlmAuthenticator = new NtlmAuthenticator(false, useSystemSspi, extendedProtection);
                ntlmAuthenticator.SetUseNtlmV2(GetUseNtlmV2());
                ntlmAuthenticator.SetServerCertificate(GetServerCertificate());
            }
            try
            {
                ntlmAuthenticator.SetNoLmResponse(noLmResponse);
                // The first round passes "" from SendNtlmRequest; the second passes the challenge
                // text collected from Proxy-Authenticate.
                var challengeBytes = ByteUtil.Base64Decode(ByteUtil.ToAscii(challenge));
                var token = ntlmAuthenticator.CreateToken(scheme, user, domain, password, host, challengeBytes, GetSecurityContext());
                if (token == null)
                {
                    return "";
                }
                var encoded = ByteUtil.GetString(ByteUtil.Base64Encode(token));
                // The token goes into one header line, so any CRLF in the encoded text is removed.
                return encoded.Replace(Crlf, "");
            }
            catch (System.Exception error)
            {
                throw new CryptoException(0, CryptoException.GetMessage(error));
            }
        }

        /// <summary>
        /// Empty until an authenticator exists.
        /// </summary>
        internal byte[] GetNtlmBytes()
        {
            if (ntlmAuthenticator != null)
            {
                return ntlmAuthenticator.GetSessionKey();
            }
            return ConnectionDefaults.EmptyBytes;
        }

        /// <summary>
        /// Base64 in and out around the authenticator's Decrypt. It returns "" when no
        /// authenticator exists, and wraps failures with code 0.
        /// </summary>
        internal string DecryptNtlm(string data, int sequence, bool[] result)
        {
            if (ntlmAuthenticator == null)
            {
                return "";
            }
            try
            {
                var input = ByteUtil.Base64Decode(ByteUtil.ToAscii(data));
                var output = ntlmAuthenticator.Decrypt(input, sequence, result);
                return ByteUtil.GetString(ByteUtil.Base64Encode(output));
            }
            catch (System.Exception error)
            {
                throw new CryptoException(0, CryptoException.GetMessage(error));
            }
        }

        /// <summary>
        /// Encrypts raw bytes and returns base64 without CRLF; returns "" without an authenticator.
        /// </summary>
        internal string EncryptNtlm(byte[] data, int sequence, bool seal)
        {
            if (ntlmAuthenticator == null)
            {
                return "";
            }
            try
            {
                var output = ntlmAuthenticator.Encrypt(data, sequence, seal);
                var encoded = ByteUtil.GetString(ByteUtil.Base64Encode(output));
                return encoded.Replace(Crlf, "");
            }
            catch (System.Exception error)
            {
                throw new CryptoException(0, CryptoException.GetMessage(error));
            }
        }

        /// <summary>
        /// First runs DecryptNtlm on the given data with sequence 0 and discards the output, then
        /// returns the sealed encryption of a message built from the user name.
        /// </summary>
        internal string CreateNtlmSignature(string data, string user)
        {
            if (ntlmAuthenticator == null)
            {
                return "";
            }
            bool[] result = { false };
            DecryptNtlm(data, 0, result);
            var userBytes = ByteUtil.GetBytes(user);
            // Layout is byte 0 set to 1, bytes 1 to 3 zero, then the user bytes. For example, user
            // "abc" gives 7 bytes: 1, 0, 0, 0, 'a', 'b', 'c'.
            var message = new byte[4 + userBytes.Length];
            message[0] = 1;
            Collections.ArrayUtil.Copy(userBytes, 0, message, 4, userBytes.Length);
            return EncryptNtlm(message, 0, true);
        }

        /// <summary>
        /// Bypasses the connected-state checks of the Send methods, which the proxy handshakes need
        /// while connectionState is still 1.
        /// </summary>
        protected internal virtual void SendRawBytes(byte[] data)
        {
            handler.SendRawBytes(data);
        }

        /// <summary>
        /// Opens the NTLM or Negotiate exchange with a first token built without a challenge, then
        /// waits for the proxy's status line (state 1).
        /// </summary>
        private void SendNtlmRequest()
        {
            var token = CreateNtlmToken(GetAuthScheme(), firewall.GetUser(), firewall.GetPassword(), GetRemoteHost(), "");
            LogDetail(2, GetKerberosLog(), "Info");
            var request = new System.Text.StringBuilder();
            request.Append("CONNECT " + remoteHost + ":" + remotePort).Append(" " + HttpVersion + "\r\n");
            // Keep-Alive asks the proxy to hold the connection open, because NTLM needs the
            // challenge and its answer on the same connection.
            request.Append("Proxy-Authorization: " + GetAuthScheme() + " " + token + "\r\n").Append("Proxy-Connection: Keep-Alive" + "\r\n");
            request.Append(BuildUserAgentHeader()).Append(Crlf);
            SendRawBytes(ByteUtil.GetBytes(request.ToString()));
            if (firewallData.Length > 0)
            {
                SendRawBytes(firewallData);
            }
            firewallState = 1;
        }

        /// <summary>
        /// Sends an unauthenticated CONNECT to draw the proxy's Digest challenge, then waits for
        /// the status line (state 1).
        /// </summary>
        private void SendDigestRequest()
        {
            var request = new System.Text.StringBuilder();
            request.Append("CONNECT " + remoteHost + ":" + remotePort).Append(" " + HttpVersion + "\r\nHost: " + remoteHost + ":" + remotePort).Append("\r\nContent-Length: 0\r\nProxy-Connection: Keep-Alive\r\nPragma: no-cache\r\n");
            request.Append(BuildUserAgentHeader()).Append(Crlf);
            SendRawBytes(ByteUtil.GetBytes(request.ToString()));
            if (firewallData.Length > 0)
            {
                SendRawBytes(firewallData);
            }
            firewallState = 1;
        }

        /// <summary>
        /// Runs one step of the Digest proxy handshake per call, keyed on firewallState; see the
        /// Digest state constants.
        /// </summary>
        private void ProcessDigestResponse(byte[] data, bool lineComplete)
        {
            receiveBuffer.Append(data);
            // In line mode, a partial line waits in receiveBuffer until the rest arrives.
            if (!lineComplete && handler.GetSingleLineMode())
            {
                return;
            }
            var line = "";
            var firstSpace = 0;
            var secondSpace = 0;
            var statusCode = "";
            var statusText = "";
            switch (firewallState)
            {
                case 1:
                    line = receiveBuffer.ReadLine();
                    // For "HTTP/1.0 407 Proxy Authentication Required", firstSpace is 8,
                    // secondSpace is 12, the status code is "407", and the status text is the rest
                    // of the line.
                    firstSpace = line.IndexOf(" ", System.StringComparison.Ordinal);
                    secondSpace = line.IndexOf(" ", (firstSpace + 1), System.StringComparison.Ordinal);
                    statusCode = ByteUtil.Substring(line, firstSpace + 1, secondSpace);
                    statusText = ByteUtil.SubstringFrom(line, (secondSpace + 1));
                    var code = int.Parse(statusCode.Trim());
                    // 401 and 407 are the expected challenge. A 2xx means the proxy needs no
                    // authentication, and any other code closes the connection, raises Error and
                    // throws.
                    switch (code)
                    {
                        case 401:
                            break;
                        case 407:
                            break;
                        default:
                            if (statusCode[0] != '2')
                            {
                                ConnectInternal(false, false);
                                FireError(FirewallError, line);
                                var message = "Firewall error while attempting digest authentication. " + "Expected 401 or 407 but got: " + code + " " + statusText;
                                throw new CryptoException(FirewallError, message);
                            }
                            break;
                    }
                    receiveBuffer.Clear();
                    // Success without a challenge puts the saved line settings back and completes
                    // at once (state 6).
                    if (statusCode[0] == '2') /* Firewall connection succeeded */
                    {
                        firewallState = 6;
                        handler.SetSingleLineMode(savedSingleLineMode);
                        handler.SetLineTerminator(savedLineTerminator);
                        OnFirewallConnected();
                    }
                    else
                    {
                        firewallState = 2;
                    }
                    break;
                case 2:
                    line = receiveBuffer.ReadLine();
                    // An empty line ends the headers. A chunked body reads chunk sizes in line
                    // mode (state 7); any other body is counted as raw bytes (state 3).
                    if (line.Length == 0) /* reached the end of the header */
                    {
                        if (proxyChunked)
                        {
                            firewallState = 7;
                            break;
                        }
                        // Raw counting needs line mode and the terminator off.
                        firewallState = 3;
                        handler.SetSingleLineMode(false);
                        handler.SetLineTerminator(ConnectionDefaults.EmptyBytes);
                    }
                    var headerName = HeaderCollection.ParseName(line);
                    var headerValue = HeaderCollection.ParseValue(line);
                    if (ByteUtil.EqualsIgnoreCase(headerName, "Content-Length"))
                    {
                        proxyContentLength = int.Parse(headerValue.Trim());
                        proxyBytesRead = 0;
                        proxyChunked = false;
                    }
                    else if (ByteUtil.EqualsIgnoreCase(headerName, "Proxy-Authenticate"))
                    {
                        // Only a Digest challenge is parsed; any other Proxy-Authenticate scheme
                        // is skipped.
                        if (!headerValue.ToLower(System.Globalization.CultureInfo.InvariantCulture).Trim().StartsWith("digest", System.StringComparison.Ordinal))
                        {
                            break;
                        }
                        digestAuthenticator.ParseChallenge(headerValue);
                    }
                    else if (ByteUtil.EqualsIgnoreCase(headerName, "Transfer-Encoding"))
                    {
                        if (headerValue.Length > 0 && ByteUtil.EqualsIgnoreCase(headerValue, "Chunked"))
                        {
                            proxyChunked = true;
                        }
                    }
                    break;
                case 7:
                    /* chunked length */
                    try {
                        // Chunk sizes are hexadecimal: "1a" means 26 bytes. A size of 0 ends the
                        // body and goes on to send credentials (state 4); any other size counts
                        // that chunk (state 3).
                        proxyContentLength = int.Parse(receiveBuffer.ReadLine().Trim(), System.Globalization.NumberStyles.HexNumber);
                        proxyBytesRead = 0;
                        if (proxyContentLength == 0) {
                            handler.SetSingleLineMode(false);
                            handler.SetLineTerminator(ConnectionDefaults.EmptyBytes);
                            firewallState = 4;
                        } else {
                            firewallState = 3;
                        }
                    } catch (System.Exception error) {
                        throw new CryptoException(FirewallError, "Failed to parse trunked length: " + CryptoException.GetMessage(error));
                    }
                    break;
                case 3:
                case 4:
                    // Body bytes are only counted. A plain body moves to state 4 once
                    // Content-Length is reached, and then drops into the credential step below in
                    // the same call.
                    if (firewallState == 3)
                    {
                        proxyBytesRead += data.Length;
                        if (!proxyChunked && proxyBytesRead < proxyContentLength)
                        {
                            break;
                        }
                        if (proxyChunked)
                        {
                            // For a chunk still short of its size, 2 more bytes are counted for
                            // the line's end before waiting. Once the count reaches the size, the
                            // next line is read as a chunk size (state 7).
                            if (proxyBytesRead < proxyContentLength)
                            {
                                proxyBytesRead += 2;
                                break;
                            }
                            firewallState = 7;
                            break;
                        }
                        firewallState = 4;
                    }
                    // Builds the Digest Authorization from the stored challenge and the firewall
                    // credentials, then repeats the CONNECT with it.
                    digestAuthenticator.SetCredentials(firewall.GetUser(), firewall.GetPassword());
                    digestAuthenticator.SetRequest("CONNECT", firewall.GetRequestUri(), ConnectionDefaults.EmptyBytes);
                    var authorization = digestAuthenticator.BuildAuthorizationHeader();
                    var request = "CONNECT " + GetRemoteHost() + ":" + GetRemotePort() + " HTTP/1.0\r\n" + "Content-Length: 0\r\nProxy-Connection: Keep-Alive\r\n" + "Pragma: no-cache\r\n" + "Proxy-Authorization: " + authorization + Crlf + BuildUserAgentHeader() + Crlf;
                    SendRawBytes(ByteUtil.GetBytes(request));
                    firewallState = 5;
                    break;
                case 5:
                    line = receiveBuffer.ReadLine();
                    firstSpace = line.IndexOf(" ", System.StringComparison.Ordinal);
                    secondSpace = line.IndexOf(" ", (firstSpace + 1), System.StringComparison.Ordinal);
                    statusCode = ByteUtil.Substring(line, firstSpace + 1, secondSpace);
                    statusText = ByteUtil.SubstringFrom(line, (secondSpace + 1));
                    // Any non-2xx answer to the authenticated CONNECT closes the connection,
                    // raises Error and throws. A 2xx restores the saved line settings and
                    // completes.
                    if (statusCode[0] != '2') /* Firewall connection failed */
                    {
                        ConnectInternal(false, false);
                        FireError(FirewallError, proxyBuffer.ReadLine());
                        var failure = "Firewall error after digest authentication. Expected a status code beginning with 2 but got: " + statusCode + " " + statusText;
                        throw new CryptoException(FirewallError, failure);
                    }
                    receiveBuffer.Clear();
                    firewallState = 6;
                    handler.SetSingleLineMode(savedSingleLineMode);
                    handler.SetLineTerminator(savedLineTerminator);
                    OnFirewallConnected();
                    break;
            }
            // Every pass ends with an empty receiveBuffer, so each call works only on its own line
            // or block.
            receiveBuffer.Clear();
        }

        /// <summary>
        /// Runs one step of the NTLM or Negotiate proxy handshake per call, keyed on firewallState;
        /// see the NTLM state constants. It reads the challenge from the 401/407 reply, skips its
        /// body, and then sends a second CONNECT with the answering token.
        /// </summary>
        private void ProcessNtlmResponse(byte[] data, bool lineComplete)
        {
            receiveBuffer.Append(data);
            if (!lineComplete && handler.GetSingleLineMode())
            {
                return;
            }
            var line = "";
            var firstSpace = 0;
            var secondSpace = 0;
            var statusCode = "";
            var statusText = "";
            switch (firewallState)
            {
                case 1:
                    line = receiveBuffer.ReadLine();
                    firstSpace = line.IndexOf(" ", System.StringComparison.Ordinal);
                    secondSpace = line.IndexOf(" ", (firstSpace + 1), System.StringComparison.Ordinal);
                    statusCode = ByteUtil.Substring(line, firstSpace + 1, secondSpace);
                    statusText = ByteUtil.SubstringFrom(line, (secondSpace + 1));
                    var code = int.Parse(statusCode.Trim());
                    switch (code)
                    {
                        case 401:
                            break;
                        case 407:
                            break;
                        default:
                            if (statusCode[0] != '2')
                            {
                                ConnectInternal(false, false);
                                FireError(FirewallError, line);
                                var message = "Firewall error while attempting NTLM authentication. " + "Expected 401 or 407 but got: " + code + " " + statusText;
                                throw new CryptoException(FirewallError, message);
                            }
                            break;
                    }
                    receiveBuffer.Clear();
                    // A 2xx needs no authentication and only skips the remaining headers (state
                    // 5); 401 or 407 moves on to read the challenge headers (state 2).
                    firewallState = statusCode[0] == '2' ? 5 : 2;
                    return;
                case 2:
                    /* response header line */
                    line = receiveBuffer.ReadLine();
                    var headerName = HeaderCollection.ParseName(line);
                    var headerValue = HeaderCollection.ParseValue(line);
                    if (ByteUtil.EqualsIgnoreCase(headerName, "Content-Length"))
                    {
                        proxyContentLength = int.Parse(headerValue.Trim());
                        proxyBytesRead = 0;
                    }
                    else if (ByteUtil.EqualsIgnoreCase(headerName, "Proxy-Authenticate"))
                    {
                        var scheme = GetAuthScheme();
                        // A value holding only the scheme carries no challenge. "NTLM <challenge>"
                        // gives the text from index 5, and "Negotiate <token>" the text from index
                        // 10.
                        if (headerValue.Length > scheme.Length + 1)
                        {
                            /* Not just the scheme by itself */
                            proxyBuffer.AppendText(ByteUtil.SubstringFrom(headerValue, scheme.Length + 1));
                        }
                    }
                    else if (ByteUtil.EqualsIgnoreCase(headerName, "Transfer-Encoding") && headerValue.Length > 0)
                    {
                        if (ByteUtil.EqualsIgnoreCase(headerValue, "Chunked"))
                        {
                            proxyChunked = true;
                        }
                    }

                    // An empty complete line ends the headers. A chunked body goes to chunk-size
                    // reading (state 6), while any other body is counted as raw bytes (state 3).
                    if (lineComplete && data.Length == 0) /* the end of header reached */
                    {
                        firewallState = proxyChunked ? 6 : 3;
                        if (firewallState == 3)
                        {
                            handler.SetLineTerminator(ConnectionDefaults.EmptyBytes);
                            handler.SetSingleLineMode(false);
                        }
                    }
                    receiveBuffer.Clear();
                    // Only a non-chunked response whose Content-Length is 0 or absent goes
                    // straight on to the token step below; every other case waits for more input.
                    if (firewallState != 3 || proxyContentLength != 0)
                    {
                        return;
                    }
                    break;
                // Body bytes drop to the counting step after the switch.
                case 3:
                    break;
                case 4:
                    // Status of the authenticated CONNECT. A non-2xx closes the connection, raises
                    // Error and throws; a 2xx moves on to skip the remaining headers (state 5).
                    line = receiveBuffer.ReadLine();
                    firstSpace = line.IndexOf(" ", System.StringComparison.Ordinal);
                    secondSpace = line.IndexOf(" ", (firstSpace + 1), System.StringComparison.Ordinal);
                    statusCode = ByteUtil.Substring(line, firstSpace + 1, secondSpace);
                    statusText = ByteUtil.SubstringFrom(line, (secondSpace + 1));
                    if (statusCode[0] != '2')
                    {
                        ConnectInternal(false, false);
                        FireError(FirewallError, proxyBuffer.ReadLine());
                        var failure = "Firewall error after NTLM authentication. Expected a status code beginning with 2 but got: " + statusCode + " " + statusText;
                        throw new CryptoException(FirewallError, failure);
                    }
                    receiveBuffer.Clear();
                    firewallState = 5;
                    return;
                case 5:
                    /* remaining response headers after authentication */
                    receiveBuffer.Clear();
                    // The empty line after those headers restores the saved line settings and
                    // completes the proxy connection.
                    if (lineComplete && data.Length == 0)
                    {
                        handler.SetSingleLineMode(savedSingleLineMode);
                        handler.SetLineTerminator(savedLineTerminator);
                        OnFirewallConnected(); /* connection established */
                    }
                    return;
                case 6:
                    /* chunked length */
                    if (receiveBuffer.GetLength() > 0)
                    {
                        // A size line such as "5a" gives 90 body bytes to count in raw mode.
                        proxyContentLength = int.Parse(receiveBuffer.ReadLine().Trim(), System.Globalization.NumberStyles.HexNumber);
                        proxyBytesRead = 0;
                        firewallState = 3;
                        handler.SetLineTerminator(ConnectionDefaults.EmptyBytes);
                        handler.SetSingleLineMode(false);
                    }
                    receiveBuffer.Clear();
                    return;
                default:
                    return;
            }

            /* response body */
            proxyBytesRead += receiveBuffer.GetLength();
            receiveBuffer.Clear();
            // Body bytes are discarded and only counted. For example, Content-Length 120 arriving
            // as 100 and then 20 bytes returns after the first block and continues after the
            // second.
            if (proxyBytesRead < proxyContentLength)
            {
                return;
            }
            // Line mode with a CRLF terminator returns for the next status line or chunk size.
            handler.SetLineTerminator(ConnectionDefaults.CrlfBytes);
            handler.SetSingleLineMode(true);
            // A chunked body with more chunks to come goes back to reading a size; a size of 0
            // falls through to the token step.
            if (proxyChunked && proxyContentLength > 0)
            {
                firewallState = 6;
                return;
            }
            // The challenge collected from Proxy-Authenticate now yields the answering token for
            // the second CONNECT.
            var token = CreateNtlmToken(GetAuthScheme(), firewall.GetUser(), firewall.GetPassword(), GetRemoteHost(), proxyBuffer.ReadLine());
            var request = "CONNECT " + GetRemoteHost() + ":" + GetRemotePort() + " HTTP/1.0\r\n" + "Proxy-Authorization: " + GetAuthScheme() + " " + token + "\r\nProxy-Connection: Keep-Alive" + "\r\n" + BuildUserAgentHeader() + Crlf;
            SendRawBytes(ByteUtil.GetBytes(request));
            proxyChunked = false;
            // Clears the body counters for the next response and waits for its status line (state
            // 4).
            proxyBytesRead = proxyContentLength = 0;
            firewallState = 4;
        }

        /// <summary>
        /// Builds a SOCKS4 CONNECT. SOCKS4 carries only an IPv4 address, so a host name is first
        /// resolved, and remoteHost is replaced by the resolved text.
        /// </summary>
        private void SendSocks4Request()
        {
            var address = EncodeAddress(remoteHost);
            // Resolution failure becomes a FirewallError.
            if (address[0] != AddressTypeIPv4)
            {
                try
                {
                    remoteHost = DictionaryHelper.ResolveHost(remoteHost, GetUseIPv6());
                    address = EncodeAddress(remoteHost);
                }
                catch (System.Exception)
                {
                    throw new CryptoException(FirewallError, "Firewall error. Only resolved ip addresses are accepted.");
                }
            }
            var user = ByteUtil.GetBytes(firewall.GetUser());
            // Layout is version, command, two port bytes, four address bytes, the user id, then a
            // terminating zero: 9 bytes plus the user name.
            var request = new byte[user.Length + 4 + 4 + 1];
            request[0] = 4; // socks version 4
            request[1] = 1; // establish a TCP stream connection
            // The port goes high byte first, for example 1080 gives 0x04 and 0x38; the shift pair
            // and byte cast keep only the low 8 bits.
            request[2] = (byte)(remotePort >> 8);
            request[3] = (byte)((remotePort << 24) >> 24);
            Collections.ArrayUtil.Copy(address, 1, request, 4, 4);
            Collections.ArrayUtil.Copy(user, 0, request, 8, user.Length);
            request[request.Length - 1] = 0;
            SendRawBytes(request);
        }

        /// <summary>
        /// A SOCKS4 reply's second byte is the result code. 90 completes the proxy connection; any
        /// other code throws a FirewallError naming the reason.
        /// </summary>
        private void ProcessSocks4Response(byte[] data, bool lineComplete)
        {
            if (data[1] == Socks4Granted)
            {
                OnFirewallConnected();
                return;
            }
            string reason;
            try
            {
                // 91 to 93 map to table entries 1 to 3. Codes outside the table, such as 94 or 89,
                // report "<not known>".
                reason = data[1] + ": " + Socks4Errors[data[1] - 90];
            }
            catch (System.Exception)
            {
                reason = data[1] + ": <not known>";
            }
            throw new CryptoException(FirewallError, "Firewall error. " + reason + ".");
        }

        /// <summary>
        /// Builds a SOCKS4a CONNECT, which sends the host name itself so the proxy resolves it.
        /// </summary>
        private void SendSocks4aRequest()
        {
            var user = ByteUtil.GetBytes(firewall.GetUser());
            var host = ByteUtil.GetBytes(remoteHost);
            var hostLength = host.Length;
            var request = new byte[8 + user.Length + 1 + hostLength + 1];
            request[0] = 4; // socks version 4
            request[1] = 1; // Command code 0x01 for establishing a TCP/IP stream connection.
            request[2] = (byte)(remotePort >> 8);
            request[3] = (byte)((remotePort << 24) >> 24);
            request[4] = request[5] = request[6] = 0;
            request[7] = 1;
            Collections.ArrayUtil.Copy(user, 0, request, 8, user.Length);
            request[8 + user.Length] = 0;
            Collections.ArrayUtil.Copy(host, 0, request, 9 + user.Length, hostLength);
            request[request.Length - 1] = 0;
            SendRawBytes(request);
        }

        /// <summary>
        /// Offers both "no authentication" and user/password; the proxy's two-byte reply picks one.
        /// </summary>
        private void SendSocks5Greeting()
        {
            var greeting = new byte[4];
            greeting[0] = 5; // socks version 5
            greeting[1] = 2; // number of authentication methods
            greeting[2] = 0; // no authentication
            greeting[3] = 2; // user/password auth type
            SendRawBytes(greeting);
        }

        /// <summary>
        /// User/password sub-negotiation: version 1, user length, user, password length, password.
        /// Each length is a single byte.
        /// </summary>
        private void SendSocks5Credentials()
        {
            var user = ByteUtil.GetBytes(firewall.GetUser());
            var password = ByteUtil.GetBytes(firewall.GetPassword());
            var request = new byte[user.Length + 1 + 1 + password.Length];
            request[0] = 1;
            request[1] = (byte)(user.Length);
            Collections.ArrayUtil.Copy(user, 0, request, 2, user.Length);
            request[(user.Length + 2)] = (byte)(password.Length);
            Collections.ArrayUtil.Copy(password, 0, request, (user.Length + 3), password.Length);
            SendRawBytes(request);
        }

        private byte[] EncodeAddress(string host)
        {
            var tokenizer = new Collections.Tokenizer(host, ".");
            byte[] address = { AddressTypeIPv4, 0, 0, 0, 0 };
            var index = 1;
            while (tokenizer.HasMoreTokens())
            {
                try
                {
                    if (index > 4)
                    {
                        index = 6;
                        break;
                    }
                    // index advances before int.Parse runs, so a non-numeric part such as a name
                    // label sets index to 6, and the next pass stops the loop.
                    address[index++] = (byte)int.Parse(tokenizer.NextToken().Trim());
                }
                catch (System.FormatException)
                {
                    index = 6;
                }
            }
            // Index 1 means no part was read; 6 means a non-number or more than four parts. Both
            // fall back to the name form.
            if (index == 1 || index == 6)
            {
                var length = (byte)(host.Length);
                address = new byte[length + 2];
                address[0] = AddressTypeDomain;
                address[1] = length;
                Collections.ArrayUtil.Copy(ByteUtil.GetBytes(host), 0, address, 2, length);
            }
            return address;
        }

        /// <summary>
        /// After method and credential checks, sends CONNECT, or BIND when listening. The handler
        /// first gets a 5-byte read length, which covers the fixed reply header plus the first
        /// address byte.
        /// </summary>
        private void StartSocks5Request()
        {
            boundAddress = null;
            handler.SetMaxLineLength(0x0005);
            if (firewallListener)
            {
                // A BIND learns these from the proxy's replies; clearing localHost marks that the
                // first reply has not been seen yet.
                localHost = "";
                localPort = 0;
                remoteHost = "";
                remotePort = 0;
                SendSocks5Bind();
                return;
            }
            SendSocks5Connect();
        }

        /// <summary>
        /// Request is version 5, command 1, reserved 0, the address field and the port high byte
        /// first. For a 9-character name that is 16 bytes.
        /// </summary>
        private void SendSocks5Connect()
        {
            var address = EncodeAddress(remoteHost);
            var addressLength = address.Length;
            var request = new byte[addressLength + 5];
            request[0] = 5; // socks version 5
            request[1] = AddressTypeIPv4; // Command code 0x01: establish a TCP/IP stream connection.
            request[2] = 0; // Reserved byte. Must be 0x00.
            Collections.ArrayUtil.Copy(address, 0, request, 3, addressLength);
            request[3 + addressLength] = (byte)(remotePort >> 8);
            request[4 + addressLength] = (byte)((remotePort << 24) >> 24);
            SendRawBytes(request);
        }

        /// <summary>
        /// BIND sends an empty address, encoded as a name of length 0, and port 0; the proxy's
        /// replies report the listening and then the peer address.
        /// </summary>
        private void SendSocks5Bind()
        {
            var address = EncodeAddress("");
            var addressLength = address.Length;
            var request = new byte[addressLength + 5];
            request[0] = 5; // socks version 5
            request[1] = 2; // Command code 0x02: bind, listen for an inbound connection.
            request[2] = 0; // Reserved byte. Must be 0x00.
            Collections.ArrayUtil.Copy(address, 0, request, 3, addressLength);
            request[3 + addressLength] = 0; // ignored
            request[4 + addressLength] = 0; // ignored
            SendRawBytes(request);
        }

        /// <summary>
        /// Works out how many address bytes remain after the 5-byte reply header and sets the next
        /// read to that length (state 4). For BIND it also starts the address text.
        /// </summary>
        private void ProcessSocks5Reply(byte addressType, byte firstByte)
        {
            int remaining;
            string address;
            var type = addressType;
            switch (type)
            {
                // IPv4: the first octet is already read, so 3 octets and 2 port bytes remain, 5 in
                // all.
                case 1:
                    address = (firstByte & 0xFF) + ".";
                    remaining = 0x0005;
                    break;
                // Name: the byte already read is the length, so a 12-character name leaves 14
                // bytes, the name plus the port.
                case 3:
                    address = "";
                    remaining = (byte)(firstByte + 2);
                    break;
                // IPv6: 15 of 16 address bytes plus 2 port bytes remain, 17 in all.
                case 4:
                    address = ByteUtil.ToHexByte(firstByte) + ":";
                    remaining = 0x0011;
                    break;
                default:
                    throw new CryptoException(FirewallError, "Firewall error. " + ByteUtil.FormatBytes(proxyStatusLine) + ".");
            }
            // Only a BIND keeps the address text; for CONNECT it stays null, so
            // ProcessSocks5Address just completes.
            if (firewallListener)
            {
                boundAddress = address;
            }
            firewallState = 4;
            handler.SetMaxLineLength(remaining);
        }

        /// <summary>
        /// Finishes a SOCKS5 reply from its remaining bytes. For CONNECT it completes at once; for
        /// BIND it builds the address and port, storing the first reply as the local end and the
        /// second as the peer.
        /// </summary>
        private void ProcessSocks5Address(byte[] data)
        {
            if (boundAddress == null)
            {
                OnFirewallConnected();
                return;
            }
            int port;
            try
            {
                int index;
                // IPv4 adds three octets; the port follows at index 3.
                if (boundAddress.EndsWith(".", System.StringComparison.Ordinal))
                {
                    index = 3;
                    boundAddress += (data[0] & 0xFF) + "." + (data[1] & 0xFF) + "." + (data[2] & 0xFF);
                }
                else
                {
                    // A name fills all but the last two bytes, which are the port.
                    if (boundAddress.Length == 0)
                    {
                        index = (data.Length - 2);
                        boundAddress = ByteUtil.DecodeRange(data, 0, index);
                    }
                    else
                    {
                        // IPv6 adds 15 hex bytes joined by ":"; the port follows at index 15.
                        for (index = 0; index < 15; ++index)
                        {
                            boundAddress += ByteUtil.ToHexByte(data[index]);
                            if (index < 14)
                            {
                                boundAddress += ":";
                            }
                        }
                    }
                }
                // Big-endian port: bytes 0x1F and 0x90 give 8080. Short data falls into the catch
                // and becomes a FirewallError.
                port = ((data[index] & 0xFF) << 8) | ((data[index + 1] & 0xFF));
            }
            catch (System.Exception)
            {
                throw new CryptoException(FirewallError, "Firewall error. " + ByteUtil.FormatBytes(proxyStatusLine) + ".");
            }
            // The first BIND reply gives the proxy's listening address and waits for the second
            // reply (state 3); the second gives the connecting peer and completes.
            if (localHost.Length == 0)
            {
                localHost = boundAddress;
                localPort = port;
                firewallState = 3;
            }
            else
            {
                remoteHost = boundAddress;
                remotePort = port;
                OnFirewallConnected();
            }
            boundAddress = null;
        }

        /// <summary>
        /// Routes each SOCKS5 reply block by firewallState: method choice, credential check,
        /// request reply, then the remaining address bytes.
        /// </summary>
        private void ProcessSocks5Response(byte[] data, bool lineComplete)
        {
            switch (firewallState)
            {
                case 1:
                    // Method 2 asks for user/password, method 0 needs none, and 0xFF means the
                    // proxy accepted neither offer.
                    if (data[1] == 0x0002)
                    {
                        firewallState = 2;
                        SendSocks5Credentials();
                    }
                    else if (data[1] == 0x0000)
                    {
                        firewallState = 3;
                        StartSocks5Request();
                    }
                    else if (data[1] == 0x00FF)
                    {
                        firewallState = 0;
                        throw new CryptoException(FirewallError, "Firewall error. Authentication method not accepted by server.");
                    }
                    else
                    {
                        throw new CryptoException(FirewallError, "Firewall error. Authentication method not accepted by server.");
                    }
                    break;
                case 2:
                    if (data[1] == 0x0000)
                    {
                        firewallState = 3;
                        StartSocks5Request();
                    }
                    else
                    {
                        throw new CryptoException(FirewallError, "Firewall error. User " + firewall.GetUser() + " not accepted.");
                    }
                    break;
                case 3:
                    if (data[1] == 0x0000)
                    {
                        // Bytes 3 and 4 of the header are the address type and the first address
                        // byte.
                        ProcessSocks5Reply(data[3], data[4]);
                    }
                    else
                    {
                        string reason;
                        try
                        {
                            // Codes 1 to 8 name a SOCKS5 failure; code 9 and above fall out of the
                            // table and report "Unassigned".
                            reason = data[1] + ": " + Socks5Errors[(data[1] & 0xFF)];
                        }
                        catch (System.Exception)
                        {
                            reason = data[1] + ": Unassigned";
                        }
                        throw new CryptoException(FirewallError, "Firewall error." + reason + ".");
                    }
                    break;
                case 4:
                    ProcessSocks5Address(data);
                    break;
            }
        }

        /// <summary>
        /// Puts back the user's terminator, line length and line mode after proxy and TLS steps
        /// have used their own settings.
        /// </summary>
        private void RestoreLineMode()
        {
            handler.SetLineTerminator(lineTerminator);
            handler.SetMaxLineLength(maxLineLength);
            handler.SetSingleLineMode(singleLineMode);
        }

        protected internal virtual void OnDataReady(object state)
        {
        }

        /// <summary>
        /// An error is logged, stored and reported as a failed connect. Otherwise, without an
        /// active proxy the connection completes at once; with one, the handler's line settings are
        /// saved and set for that proxy's reply format, and the first proxy request is sent.
        /// </summary>
        internal void OnConnectResult(CryptoException error)
        {
            if (error != null)
            {
                LogStatus("Remote host disconnected.", error);
                SetLastError(error);
                OnConnected(error);
                return;
            }
            // Starts the match clock and record files before any proxy traffic.
            StartMatchClock();
            OpenRecordFiles();
            try
            {
                // No proxy, type 0, or a proxy switched off by the bypass check all go straight to
                // completion.
                if (firewall == null || firewall.GetFirewallType() == 0 || !firewall.IsEnabled())
                {
                    OnFirewallConnected(); /* request connected event */
                }
                else
                {
                    // Saved here, put back by the NTLM and Digest success paths.
                    savedSingleLineMode = handler.GetSingleLineMode();
                    savedLineTerminator = handler.GetLineTerminator();
                    handler.SetSingleLineMode(false);
                    switch (firewall.GetFirewallType())
                    {
                        // Tunnel replies are read line by line at LF.
                        case 1:
                            handler.SetLineTerminator(ConnectionDefaults.LfBytes);
                            proxyBuffer.Clear();
                            proxyStatusLine = null;
                            SendTunnelRequest();
                            break;
                        // Digest reads whole lines and starts from a fresh challenge state.
                        case 8:
                            handler.SetSingleLineMode(true);
                            proxyBuffer.Clear();
                            proxyStatusLine = null;
                            digestAuthenticator.ResetAll();
                            SendDigestRequest();
                            break;
                        // NTLM and Negotiate share one flow, and GetAuthScheme picks the header
                        // scheme.
                        case 4:
                        case 5:
                            handler.SetSingleLineMode(true);
                            proxyBuffer.Clear();
                            proxyStatusLine = null;
                            SendNtlmRequest();
                            break;
                        // Lines are capped at 8 bytes with no terminator, the length of a SOCKS4
                        // reply.
                        case 2:
                            handler.SetLineTerminator(ConnectionDefaults.EmptyBytes);
                            handler.SetMaxLineLength(8);
                            SendSocks4Request();
                            break;
                        // SOCKS4a gets the same 8-byte reply length.
                        case 10:
                            handler.SetLineTerminator(ConnectionDefaults.EmptyBytes);
                            handler.SetMaxLineLength(8);
                            SendSocks4aRequest();
                            break;
                        // The SOCKS5 method reply is 2 bytes long.
                        case 3:
                            firewallState = 1;
                            handler.SetLineTerminator(ConnectionDefaults.EmptyBytes);
                            handler.SetMaxLineLength(2);
                            SendSocks5Greeting();
                            break;
                        default:
                            break;
                    }
                }
            }
            catch (CryptoException failure)
            {
                SetLastError(failure);
                // A blocking caller is released from ConnectInternal's wait by returning the state
                // to 0; the handler is then closed, ignoring close errors.
                if (connectMode == 1)
                {
                    connectionState = 0;
                }
                try
                {
                    handler.SetConnected(false, false);
                }
                catch (CryptoException)
                {
                }
            }
        }

        /// <summary>
        /// Entry point for received data. Once connected, it serves a pending ReadLine or the data
        /// sink and then DataIn. Before that it holds data until the connect completes, or feeds it
        /// to the active proxy handshake.
        /// </summary>
        internal void OnDataReceived(byte[] data, bool lineComplete)
        {
            // After any stored error, every later block is dropped.
            if (!(lastError == null))
            {
                return;
            }
            var connected = connectionState == 2;
            if (connected)
            {
                // A pending read collects the data; otherwise the data sink, if any, gets a copy.
                if (responseText == null)
                {
                    receiveBuffer.Append(data, 0, (reduceMemoryAllocation ? receivedLength : data.Length));
                    // The read completes on a full line, or once readLimit bytes have gathered.
                    // For example, with readLimit 10, blocks of 6 and 5 bytes complete it after
                    // the second.
                    if ((lineComplete || (readLimit > 0 && receiveBuffer.GetLength() >= readLimit)))
                    {
                        SetPaused(false);
                        if (responseEncoding == null)
                        {
                            responseText = receiveBuffer.ToText();
                        }
                        else
                        {
                            responseText = ByteUtil.Decode(receiveBuffer.ToArray(), responseEncoding);
                        }
                        receiveBuffer.Clear();
                        DictionaryHelper.PulseAll(SyncLock);
                    }
                }
                else
                {
                    try
                    {
                        if (dataSink != null)
                        {
                            dataSink.Write(data, 0, (reduceMemoryAllocation ? receivedLength : data.Length));
                        }
                    }
                    catch (System.Exception error)
                    {
                        SetLastError(error);
                    }
                }
                // With a block size set, DataIn gets fixed blocks through FlushReceived; otherwise
                // it gets each block as it came.
                if (inBufferSize > 0)
                {
                    FlushReceived(data, 0, (reduceMemoryAllocation ? receivedLength : data.Length), lineComplete);
                }
                else
                {
                    FireData(data, lineComplete);
                }
                return;
            }
            try
            {
                if ((firewall == null || firewall.GetFirewallType() == 0 || !firewall.IsEnabled()))
                {
                    object token = handler.GetConnectionToken();
                    // Without a proxy, data may come in before Connected. It waits in 100 ms steps
                    // until the state becomes 2, then delivers it by calling itself. It gives up
                    // if the handler's connection token changes or a disconnect starts.
                    while ((token == handler.GetConnectionToken() && connectionState != 3))
                    {
                        DictionaryHelper.Wait(SyncLock, 100);
                        if (connectionState == 2)
                        {
                            OnDataReceived(data, lineComplete);
                            break;
                        }
                    }
                }
                else
                {
                    // Every proxy type except the tunnel forwards its raw blocks here; the tunnel
                    // forwards its own after trimming the CR.
                    if (firewall.GetFirewallType() != 1)
                    {
                        OnRawData(data);
                    }
                    switch (firewall.GetFirewallType())
                    {
                        case 1:
                            ProcessTunnelResponse(data, lineComplete);
                            break;
                        case 8:
                            ProcessDigestResponse(data, lineComplete);
                            break;
                        case 4:
                        case 5:
                            ProcessNtlmResponse(data, lineComplete);
                            break;
                        case 2:
                        case 10:
                            ProcessSocks4Response(data, lineComplete);
                            break;
                        case 3:
                            ProcessSocks5Response(data, lineComplete);
                            break;
                        default:
                            break;
                    }
                }
            }
            catch (CryptoException failure)
            {
                SetLastError(failure);
                // A blocking caller is released by returning the state to 0; the handler is
                // closed, ignoring close errors.
                if (connectMode == 1)
                {
                    connectionState = 0;
                }
                try
                {
                    handler.SetConnected(false, false);
                }
                catch (CryptoException)
                {
                }
            }
        }

        /// <summary>
        /// No-op hook that sees each raw block exchanged during a proxy handshake.
        /// </summary>
        protected internal virtual void OnRawData(byte[] data)
        {
        }

        /// <summary>
        /// Stores the error, closes the record file and clears TLS progress. It then reports a
        /// failed connect if one was in progress, or a disconnect for any other active state.
        /// </summary>
        internal void OnConnectFailed(CryptoException error)
        {
            if (error != null)
            {
                SetLastError(error);
            }

            CloseRecordFile();
            sslState = 0;
            // While connecting, the error is reported as a failed connect, with a generic message
            // when none was stored.
            if (connectionState == 1)
            {
                OnConnected(((lastError == null) ? new CryptoException(connectionClosedError, "Could not establish connection.") : lastError));
            }
            else if (connectionState != 0)
            {
                OnDisconnected(lastError);
            }
            if (firewall != null)
            {
                firewall.SetConnected(false);
            }
        }

        /// <summary>
        /// Errors are reported only while fully connected.
        /// </summary>
        internal void OnConnectError(CryptoException error)
        {
            if (connectionState == 2)
            {
                ReportError(error);
            }
        }

        /// <summary>
        /// In mode 1 readiness waits for the handshake to finish (sslState 3); otherwise being
        /// connected is enough.
        /// </summary>
        internal void OnSslReady()
        {
            var isConnected = connectionState == 2;
            if (sslMode == 1)
            {
                isConnected = sslState == 3;
            }
            if (isConnected)
            {
                MarkDirectConnect();
            }
        }

        /// <summary>
        /// Clears the flag that MarkDirectConnect sets.
        /// </summary>
        internal void ClearQueued()
        {
            isDirectConnect = false;
        }

        /// <summary>
        /// Start an SSL negotiation on the current connection and wait till it completes or an error occurs.
        /// </summary>
        private bool NegotiateSsl(int timeout)
        {
            lock (SyncLock)
            {
                bool internalTls;
                // ApplySslPolicy runs first because it can switch UseInternalSsl off for the
                // platform provider, which decides the branch below.
                ApplySslPolicy();
                internalTls = UseInternalSsl();
                try
                {
                    negotiatingSsl = true;
                    ISecureStream stream = null;

                    if (!internalTls)
                    {
                        // The platform back end exists only on Windows; elsewhere it throws.
                        if (!ConnectionDefaults.IsWindows())
                        {
                            throw new CryptoException(UnsupportedOperationError, "Functionality not available on " + NetConstants.GetFrameworkName() + ".");
                        }
                        else
                        {
                            stream = new SecureChannel(sslClientMode, useDefaultCredentials, GetSslCipherStrength(), GetSspiProvider(), GetSslSecurityFlags(), reuseSslSession, certChainFlags, platformIncludeCertChain);
                            ((SecureChannel)stream).SetAlpnProtocols(alpnProtocols);
                            ((SecureChannel)stream).SetValidationOptions(certificateSettings);

                            // Platform handshakes can reuse only CredentialHandle sessions, so any
                            // other stored value is dropped.
                            if (sslSession != null && !(sslSession is CredentialHandle))
                            {
                                sslSession = null;
                            }
                            LogSslMessage("Using platform security API.");
                        }
                    }
                    else {
                        stream = new TlsHandshakeContext(sslClientMode, GetSslSecurityFlags());
                        ((TlsHandshakeContext)stream).SetStrictVersionCheck(allowPlatformAes);
                        ((TlsHandshakeContext)stream).SetTls12SignatureAlgorithms(tls12SignatureAlgorithms);
                        ((TlsHandshakeContext)stream).SetTls12SupportedGroups(tls12SupportedGroups);
                        ((TlsHandshakeContext)stream).SetTls13SignatureAlgorithms(tls13SignatureAlgorithms);
                        ((TlsHandshakeContext)stream).SetTls13SupportedGroups(tls13SupportedGroups);
                        ((TlsHandshakeContext)stream).SetKeyShareGroups(tls13KeyShareGroups);
                        ((TlsHandshakeContext)stream).SetAlpnProtocols(alpnProtocols);
                        ((TlsHandshakeContext)stream).SetExtraHandshakeData(sslExtensions);
                        ((TlsHandshakeContext)stream).SetAllowWeakKeys(allowWeakDhKeys);
                        ((TlsHandshakeContext)stream).SetEphemeralKeySize(dhKeyLength);
                        ((TlsHandshakeContext)stream).SetSniHostName(caCertFilePaths);
                        ((TlsHandshakeContext)stream).SetPacketTracing(logSslPackets);
                        ((TlsHandshakeContext)stream).SetClientCertificatePassword(caCertificates);
                        ((TlsHandshakeContext)stream).SetValidationOptions(certificateSettings);
                        ((TlsHandshakeContext)stream).SetVerifyCertificateChain(requireServerCert);
                        ((TlsHandshakeContext)stream).SetOcspUrl(serverCaCertificates);
                        ((TlsHandshakeContext)stream).SetKeyLogPath(sslKeyLogFile);

                        // The internal engine reuses only SessionEntry sessions, so any other
                        // stored value is dropped.
                        if (sslSession != null && !(sslSession is SessionEntry))
                        {
                            sslSession = null;
                        }
                        LogSslMessage("Using internal security API.");
                    }

                    // Throws before the handshake starts if a listed cipher suite is unknown to
                    // the chosen back end.
                    ValidateCipherSuites(internalTls, sslEnabledCipherSuites);

                    stream.SetLogger(this);
                    stream.SetClientCertificate(sslCertificate);
                    stream.SetVerifyCertificate(IsEncrypted());
                    stream.SetCredentials(sslSession);
                    stream.ApplyConnectionSettings(clientCertHolder);
                    stream.SetProtocols(sslEnabledProtocols);
                    // Client mode names the server from targetServerName, or RemoteHost when that
                    // is empty; server mode uses LocalHost.
                    stream.SetTargetHost(sslClientMode ? (ByteUtil.IsNullOrEmpty(targetServerName) ? GetRemoteHost() : targetServerName) : GetLocalHost());
                    stream.SetReuseSession(reuseSslSession);
                    // Each back end has its own cert-chain flag, matching GetSslIncludeCertChain.
                    stream.SetChainAsString(internalTls ? includeCertChain : platformIncludeCertChain);
                    stream.SetCertificateName(sslEnabledCipherSuites);
                    stream.SetAllowRenegotiation(sslRenegotiation);
                    stream.SetCaCertificates(serverCaCertificates);

                    handler.StartSsl(stream);
                    // With timeout 0 it returns right after starting, and completion arrives
                    // through the handshake callbacks.
                    if (timeout > 0)
                    {
                        // The timeout is in seconds: 20 gives a deadline 20000 ms ahead.
                        var deadline = Collections.ArrayUtil.CurrentTimeMillis() + (timeout * MillisecondsPerSecond);
                        var startState = connectionState;
                        // Waits until the handshake sets sslState 3 or the connection state
                        // changes, pumping events so that callbacks can run.
                        while ((sslState != 3 && connectionState == startState))
                        {
                            WaitAndPump((int)(deadline - Collections.ArrayUtil.CurrentTimeMillis()));
                        }
                        // A drop to 0 reports the back end's own error if it has one, or a generic
                        // disconnect error.
                        if (connectionState == 0)
                        {
                            if (!internalTls)
                            {
                                var platform = (SecureChannel)stream;
                                if (platform.GetError() != null)
                                {
                                    throw platform.GetError();
                                }
                            }
                            else
                            {
                                var context = (TlsHandshakeContext)stream;
                                if (context.fatalError != null)
                                {
                                    throw context.fatalError;
                                }
                            }
                            throw new CryptoException(connectionClosedError, "Remote host disconnected during SSL negotiation.");
                        }
                        // On success negotiatedAlpn is filled from the back end: the internal one
                        // reports its ALPN result, the platform one a value from
                        // GetNegotiatedCipher.
                        if (!internalTls)
                        {
                            negotiatedAlpn = ((SecureChannel)stream).GetNegotiatedCipher();
                        }
                        else
                        {
                            negotiatedAlpn = ((TlsHandshakeContext)stream).GetNegotiatedAlpn();
                        }
                    }
                }
                finally
                {
                    // Always cleared, so ConnectInternal's blocking loop can end even after a
                    // failure.
                    negotiatingSsl = false;
                }
            }
            return true;
        }

        /// <summary>
        /// Checks the provider choice against global settings and sets the inherited sslFlags for
        /// it: provider 0 clears bit 0x8, provider 1 forces the platform engine and clears bits
        /// 0x9, and provider 2 sets bit 0x8. Platform TLS 1.3 requests are checked against the OS
        /// first.
        /// </summary>
        public void ApplySslPolicy()
        {
            if (!ConnectionDefaults.UsePlatformSsl && sslProvider == 1)
            {
                throw new CryptoException(202, "The value set for SSLProvider is not compatible with the value set for UseInternalSecurityAPI");
            }
            var platformTls13 = false;
            // Only the platform provider (1) with both 0x3000 bits set needs the OS check.
            if (sslProvider == 1 && ((GetSslProtocols() & 0x3000) == 0x3000))
            {
                // The result is cached in the static tls13Support, so the OS is queried once per
                // process.
                if (tls13Support < 0)
                {
                    tls13Support = (IsTls13Supported() ? 1 : 0);
                }
                if (tls13Support == 1)
                {
                    platformTls13 = true;
                }
                else if (!ignoreUnsupportedTls)
                {
                    throw new CryptoException(202, "TLS1.3 is not supported on the current version of Windows.");
                }
            }
            if (sslProvider == 0)
            {
                if ((sslFlags & 0x8) != 0)
                {
                    sslFlags &= ~0x8;
                }
            }
            else if (sslProvider == 1)
            {
                SetUseInternalSsl(false);
                sslFlags &= ~0x9;
                if (platformTls13)
                {
                    SetPlatformTlsMode(0);
                }
            }
            else if (sslProvider == 2)
            {
                sslFlags |= 0x8;
            }
        }

        public bool IsTls13Supported()
        {
            if (!ConnectionDefaults.IsWindows())
            {
                return false;
            }
            var isServer = NativeKeychain.IsServer();
            var version = NativeKeychain.GetOsVersion();
            // Requires major version 10 or more and a build (version[2]) of at least 20348 on
            // servers or 22000 on clients; for example, client build 19045 fails.
            return version[0] >= 10 && ((isServer && version[2] >= 20348) || (!isServer && !(version[2] < 22000)));
        }

        /// <summary>
        /// "*" accepts anything. Otherwise each ";"-separated name must be known to the chosen back
        /// end, or the call throws error 202 naming the first bad entry.
        /// </summary>
        public static void ValidateCipherSuites(bool internalTls, string cipherSuites)
        {
            if (ByteUtil.EqualsIgnoreCase(cipherSuites.Trim(), "*"))
            {
                return;
            }
            var suites = ByteUtil.Split(cipherSuites, ";", true);
            for (var i = 0; i < suites.Length; ++i)
            {
                var valid = true;
                if (internalTls)
                {
                    valid = CipherSuite.GetCipherId(suites[i], ConnectionDefaults.DefaultCipherSet) > 0;
                }
                else
                {
                    if (!ConnectionDefaults.IsWindows())
                    {
                        throw new CryptoException(UnsupportedOperationError, "Functionality not available on " + NetConstants.GetFrameworkName() + ".");
                    }
                    uint cipherId = 0;
                    // Platform names are looked up in upper case.
                    valid = GetCipherHandle(suites[i].ToUpper(), ref cipherId);
                }
                if (!valid)
                {
                    throw new CryptoException(202, "Invalid SSLEnabledCipherSuites Value: " + suites[i] + ".");
                }
            }
        }

        /// <summary>
        /// Marks the end of the TCP and proxy phase: the clock restarts, status lines are logged,
        /// and CompleteConnection finishes any TLS work.
        /// </summary>
        private void OnFirewallConnected()
        {
            StartMatchClock();
            if (IsFirewallEnabled())
            {
                LogStatus("Firewall connection complete.", null);
            }
            LogStatus("Remote host connection complete.", null);
            CompleteConnection();
        }

        /// <summary>
        /// Finishes a connection after the proxy phase. It negotiates TLS if the mode asks for it,
        /// restores the user's line settings, fires Connected and resumes receiving. Any failure is
        /// reported as a failed connect and closes the handler.
        /// </summary>
        private void CompleteConnection()
        {
            try {
                // Receiving stops so that no application data is read while TLS may still need the
                // raw stream.
                handler.SetReceiving(false);
                var completed = true;
                // Uses the running timeout when a clock is active, and 20 seconds otherwise; a
                // ConnectionTimeout overrides both.
                var timeout = LastExpectTicks != 0 ? TimeoutCount : 20;
                if (GetConnectionTimeout() > 0) {
                    timeout = GetConnectionTimeout();
                }
                // Mode 1 negotiates now and mode 3 skips TLS. Mode 2 depends on sslState: 0
                // completes without TLS, 1 moves to 2 and waits for further lines with a CRLF
                // terminator, and 2 negotiates.
                var mode = activeSslMode;
                switch (mode) {
                    case 1:
                        completed = NegotiateSsl(timeout);
                        break;
                    case 2:
                        switch (sslState) {
                            case 0:
                                break;
                            // Returns without completing: Connected is not fired yet and receiving
                            // is on, so a later line can drive the next step.
                            case 1:
                                sslState = 2;
                                handler.SetLineTerminator(ConnectionDefaults.CrlfBytes);
                                handler.SetReceiving(true);
                                return;
                            case 2:
                                completed = NegotiateSsl(timeout);
                                break;
                        }
                        break;
                    case 3:
                        break;
                }
                // completed is false only if NegotiateSsl says so; then nothing is fired here.
                if (completed) {
                    RestoreLineMode();
                    OnConnected(null);
                    handler.SetReceiving(receiving);
                    DictionaryHelper.PulseAll(SyncLock);
                }
            }
            catch (System.Exception error) {
                // The failure becomes the last error and a failed Connected event, and the handler
                // is closed, ignoring close errors.
                SetLastError(error);
                OnConnected(GetLastError());
                try {
                    handler.SetConnected(false, false);
                }
                catch (CryptoException) {
                }
            }
        }

        /// <summary>
        /// Wakes any waiters on SyncLock, then waits in 20 ms steps until the deferred queue is
        /// idle or an error is stored; the marshalling methods call it after scheduling work.
        /// </summary>
        protected internal virtual void WaitForCompletion()
        {
            DictionaryHelper.PulseAll(SyncLock);
            while (lastError == null && !deferred.IsIdle())
            {
                DictionaryHelper.Wait(SyncLock, 20);
            }
        }

        /// <summary>
        /// Appends the new bytes and hands pendingData to DataIn. With a block size, only whole
        /// blocks go out and the rest stays pending; with size 0, everything goes out in one call.
        /// </summary>
        private void FlushReceived(byte[] data, int offset, int count, bool lineComplete)
        {
            // The guard stops a nested flush from a SetInBufferSize call inside a DataIn handler;
            // finally clears it.
            flushingBuffer = true;
            try
            {
                if (data != null && count > 0)
                {
                    pendingData.AppendRange(data, offset, offset + count);
                }
                // For example, block size 4 with 10 pending bytes fires 4 and 4 and keeps 2. Three
                // more bytes then make 5, so one more block of 4 fires and 1 byte stays.
                while (pendingData.GetLength() >= inBufferSize && pendingData.GetLength() > 0)
                {
                    if (inBufferSize > 0)
                    {
                        var block = pendingData.Slice(0, inBufferSize);
                        pendingData = pendingData.RemoveRange(0, inBufferSize);
                        if (reduceMemoryAllocation)
                        {
                            receivedLength = block.Length;
                        }
                        FireData(block, false);
                    }
                    else
                    {
                        // With block size 0 the whole buffer goes out at once, and lineComplete is
                        // passed through.
                        data = pendingData.ToArray();
                        pendingData.Clear();
                        if ((reduceMemoryAllocation))
                        {
                            receivedLength = data.Length;
                        }
                        FireData(data, lineComplete);
                    }
                }
            }
            finally
            {
                flushingBuffer = false;
            }
        }

        /// <summary>
        /// Closes the connection, ignoring errors, and then interrupts the base session, all under
        /// the lock.
        /// </summary>
        public override void Interrupt()
        {
            lock (SyncLock)
            {
                try
                {
                    ConnectInternal(false, false);
                }
                catch (CryptoException)
                {
                }
                InterruptSession();
            }
        }

        internal void LogMessageInternal(string message)
        {
            LogSslMessage(message);
        }

        public virtual void OnSslOptionChanged()
        {
        }

        /// <summary>
        /// Away from the master thread, the message is queued and this call waits for it to be
        /// handled; on the master thread it goes to the observer, if any.
        /// </summary>
        public virtual void LogSslMessage(string message)
        {
            if (MasterThread != null && DictionaryHelper.CurrentThread() != MasterThread)
            {
                deferred.ScheduleSendText(message);
                WaitForCompletion();
            }
            else if (observer != null) {
                observer.LogMessage(message);
            }
        }

        /// <summary>
        /// Observer callbacks from the TLS stream come back here and take the same thread-aware
        /// path.
        /// </summary>
        void IHandshakeObserver.LogMessage(string message)
        {
            LogSslMessage(message);
        }

        internal void CertificateCheckInternal(byte[] certEncoded, string certSubject, string certIssuer, string certStatus, bool[] accept)
        {
            CertificateCheckCore(certEncoded, certSubject, certIssuer, certStatus, accept);
        }

        /// <summary>
        /// Decides whether to accept the server certificate. accept[0] arrives with the caller's
        /// verdict and is only ever raised here, never lowered, before the observer gets the final
        /// say. Off the master thread, the check is queued and awaited.
        /// </summary>
        public virtual void CertificateCheckCore(byte[] certEncoded, string certSubject, string certIssuer, string certStatus, bool[] accept)
        {
            if (MasterThread != null && DictionaryHelper.CurrentThread() != MasterThread)
            {
                deferred.ScheduleWrite(certEncoded, certSubject, certIssuer, certStatus, accept);
                WaitForCompletion();
            }
            else
            {
                var expected = GetSslCertificate();
                var received = new CertificateHandle2(certEncoded);
                // AcceptAnyServerCert accepts every certificate without comparing.
                if (acceptAnyServerCert)
                {
                    accept[0] = true;
                }
                else
                {
                    // The stored expected certificate accepts when it is the AnyCertificate marker
                    // or matches the received certificate byte for byte through CertificatesMatch.
                    // An empty encoding is skipped.
                    if (expected != null)
                    {
                        var expectedBytes = expected.GetEncoded();
                        if (!accept[0] && expectedBytes.Length > 0)
                        {
                            if (ByteUtil.ArraysEqual(expectedBytes, CryptoErrorNames.AnyCertificate))
                            {
                                accept[0] = true;
                            }
                            else
                            {
                                accept[0] = ByteUtil.CertificatesMatch(expectedBytes, received.GetEncoded());
                            }
                        }
                    }
                    // clientCertificate is checked the same way when the first check did not
                    // accept.
                    if (!accept[0] && clientCertificate != null)
                    {
                        var expectedBytes = clientCertificate.GetEncoded();
                        if (expectedBytes.Length > 0)
                        {
                            if (ByteUtil.ArraysEqual(expectedBytes, CryptoErrorNames.AnyCertificate))
                            {
                                accept[0] = true;
                            }
                            else
                            {
                                accept[0] = ByteUtil.CertificatesMatch(expectedBytes, received.GetEncoded());
                            }
                        }
                    }
                }
                // The received certificate is kept for GetServerCertificate and the NTLM
                // authenticator, whether or not it is accepted.
                serverCertificate = received;
                // The observer sees the same accept array and may change it.
                if (observer != null)
                {
                    observer.CertificateCheck(certEncoded, certSubject, certIssuer, certStatus, accept);
                }
            }
        }

        void IHandshakeObserver.CertificateCheck(byte[] certEncoded, string certSubject, string certIssuer, string certStatus, bool[] accept)
        {
            CertificateCheckCore(certEncoded, certSubject, certIssuer, certStatus, accept);
        }

        /// <summary>
        /// Handles the end of a handshake on the master thread. Success takes over the stream's
        /// credentials; failure stores the error and closes the connection. It then reports the
        /// result and sets sslState 3, which ends NegotiateSsl's wait.
        /// </summary>
        public virtual void HandshakeCompleteCore(CryptoException error)
        {
            if (MasterThread != null && DictionaryHelper.CurrentThread() != MasterThread)
            {
                deferred.ScheduleDispose(error);
                WaitForCompletion();
            }
            else
            {
                if (error == null)
                {
                    LogStatus("SSL handshake complete.", lastError);
                    if (handler.GetSecureStream() != null)
                    {
                        var credentials = handler.GetSecureStream().GetCredentials();
                        // New credentials that differ from sslSession replace the owned object,
                        // and the old one is disposed first.
                        if (credentials != null && !credentials.Equals(sslSession))
                        {
                            if (ownedSslSession is System.IDisposable)
                            {
                                ((System.IDisposable)ownedSslSession).Dispose();
                            }
                            ownedSslSession = credentials;
                        }
                        sslSession = credentials;
                    }
                }
                else
                {
                    SetLastError(error);
                    LogStatus("SSL connection broken.", lastError);
                    try
                    {
                        ConnectInternal(false, false);
                    }
                    catch (CryptoException)
                    {
                    }
                }

                // Connected fires when the connection is up or a failure is reported.
                if (connectionState == 2 || error != null)
                {
                    OnConnected(error);
                }
                // Set last, so NegotiateSsl wakes only after events and state have been updated.
                sslState = 3;
            }
        }

        void IHandshakeObserver.HandshakeComplete(CryptoException error)
        {
            HandshakeCompleteCore(error);
        }

        /// <summary>
        /// Clears TLS progress, like ResetSslState, without touching the handler.
        /// </summary>
        internal void ResetQueue()
        {
            sslState = 0;
        }

        /// <summary>
        /// Logs the outcome, storing any error first, then finishes through HandshakeFinish. Off
        /// the master thread it is queued and awaited instead.
        /// </summary>
        internal void HandshakeFailed(CryptoException error, object state, object context)
        {
            if (MasterThread != null && DictionaryHelper.CurrentThread() != MasterThread)
            {
                deferred.ScheduleRead(error, state, context);
                WaitForCompletion();
            }
            else
            {
                if (error != null)
                {
                    SetLastError(error);
                    LogStatus("SSL connection broken.", lastError);
                }
                else
                {
                    LogStatus("SSL handshake complete.", lastError);
                }
                HandshakeFinish(error, state, context, false);
            }
        }

        /// <summary>
        /// Same as HandshakeFailed but without moving to the master thread.
        /// </summary>
        internal void HandshakeFinished(CryptoException error, object state, object context)
        {
            if (error != null)
            {
                SetLastError(error);
                LogStatus("SSL connection broken.", lastError);
            }
            else
            {
                LogStatus("SSL handshake complete.", lastError);
            }
            HandshakeFinish(error, state, context, true);
        }

        /// <summary>
        /// With no stored error, marks the handler secure and lets it process TLS traffic;
        /// otherwise it closes the connection, ignoring close errors. It then reports the result
        /// and sets sslState 3.
        /// </summary>
        internal void HandshakeFinish(CryptoException error, object state, object context, bool finished)
        {
            if (lastError == null)
            {
                handler.SetSecure(true);
                handler.ProcessSsl();
            }
            else
            {
                try
                {
                    ConnectInternal(false, false);
                }
                catch (CryptoException)
                {
                }
            }
            if (lastError == null)
            {
                handler.SetSecure(true);
                handler.ProcessSsl();
            }
            else
            {
                try
                {
                    ConnectInternal(false, false);
                }
                catch (CryptoException)
                {
                }
            }
            // Connected fires when the connection is up or an error was passed in.
            if (connectionState == 2 || error != null)
            {
                OnConnected(error);
            }
            sslState = 3;
        }

        /// <summary>
        /// Marks the connection ready for sending and raises ReadyToSend.
        /// </summary>
        private void MarkDirectConnect()
        {
            isDirectConnect = true;
            FireRequest();
        }

        /// <summary>
        /// Raises a status event with code 0 and "OK", or with the error's code and text. It goes
        /// to the master thread only when synchronizeStatusEvent is set.
        /// </summary>
        public void LogStatus(string message, CryptoException error)
        {
            if (synchronizeStatusEvent && MasterThread != null && DictionaryHelper.CurrentThread() != MasterThread)
            {
                deferred.ScheduleOpen(message, error);
                WaitForCompletion();
            }
            else
            {
                if (error == null)
                {
                    FireStatus(message, 0, "OK", "");
                }
                else
                {
                    FireStatus(message, error.GetCode(), error.GetMessageText(), "");
                }
            }
        }

        /// <summary>
        /// Sets the final connect state (2 on success, 0 on error), mirrors it into the proxy
        /// settings and raises Connected. Off the master thread it is queued and awaited instead.
        /// </summary>
        public void OnConnected(CryptoException error)
        {
            if (MasterThread != null && DictionaryHelper.CurrentThread() != MasterThread)
            {
                deferred.ScheduleConnect(error);
                WaitForCompletion();
            }
            else
            {
                connectionState = error == null ? 2 : 0;
                if (firewall != null)
                {
                    firewall.SetConnected(connectionState == 2);
                }
                if (error != null)
                {
                    FireConnected(error.GetCode(), error.GetMessageText());
                }
                else
                {
                    FireConnected(0, "OK");
                    // Through a proxy, the connection is also marked ready to send here.
                    if (IsFirewallEnabled())
                    {
                        MarkDirectConnect();
                    }
                }
            }
        }

        /// <summary>
        /// Clears TLS progress and the connection state, marks the proxy disconnected, logs and
        /// raises Disconnected. Off the master thread it is queued and awaited instead.
        /// </summary>
        public void OnDisconnected(CryptoException error)
        {
            if (MasterThread != null && DictionaryHelper.CurrentThread() != MasterThread)
            {
                deferred.ScheduleClose(error);
                WaitForCompletion();
            }
            else
            {
                sslState = 0;
                connectionState = 0;
                if (firewall != null)
                {
                    firewall.SetConnected(false);
                }
                LogStatus("Remote host disconnected.", error);
                if (error != null)
                {
                    FireDisconnected(error.GetCode(), error.GetMessageText());
                }
                else
                {
                    FireDisconnected(0, "OK");
                }
            }
        }

        public virtual void FireConnected(int code, string description)
        {
            if (eventSink != null)
            {
                eventSink.OnConnected(code, description);
            }
        }

        /// <summary>
        /// Forwards to the sink's connection-status event; the detail argument is not passed on.
        /// </summary>
        public virtual void FireStatus(string message, int code, string description, string detail)
        {
            if (eventSink != null)
            {
                eventSink.OnConnectionStatus(message, code, description);
            }
        }

        public virtual void FireData(byte[] data, bool lineComplete)
        {
            if (eventSink != null)
            {
                eventSink.OnDataIn(data, lineComplete);
            }
        }

        public virtual void OnNotify(int code, byte[] data)
        {
        }

        public override void FireError(int code, string description)
        {
            if (eventSink != null)
            {
                eventSink.OnError(code, description);
            }
        }

        public virtual void FireRequest()
        {
            if (eventSink != null)
            {
                eventSink.OnReadyToSend();
            }
        }

        public virtual void FireDisconnected(int code, string description)
        {
            if (eventSink != null)
            {
                eventSink.OnDisconnected(code, description);
            }
        }

        /// <summary>
        /// No-op here. SendNtlmRequest passes the authenticator's log to it, so only a derived
        /// class sees that log.
        /// </summary>
        public virtual void LogDetail(int level, string message, string category)
        {
        }

        /// <summary>
        /// Indexed by SOCKS5 reply code. Entry 0 (success) is never shown, and codes past the end
        /// are reported as "Unassigned".
        /// </summary>
        private static string[] Socks5Errors = { "", "General SOCKS server failure.", "Connection not allowed by ruleset.", "Network unreachable.", "Host unreachable.", "Connection refused.", "TTL expired.", "Command not supported.", "Address type not supported." };

        /// <summary>
        /// Indexed by SOCKS4 reply code minus 90. Entry 0 (granted) is never shown because granted
        /// replies return earlier.
        /// </summary>
        private static string[] Socks4Errors = { "", "Request rejected or failed.", "Request rejected because SOCKS server cannot connect to identd on the client.", "Request rejected because the client program and identd report different user-ids." };

        /// <summary>
        /// Cached TLS 1.3 platform check shared by all instances: -1 not yet checked, 1 supported,
        /// 0 not supported.
        /// </summary>
        private static int tls13Support = -1;
    }
}
