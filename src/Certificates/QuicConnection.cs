/*
 * Runs one QUIC connection over UDP datagrams. Public calls such as ConnectToServer,
 * SendStreamData, CloseStream and Disconnect store their arguments in fields and then call
 * RunAction, which works under _syncLock and pumps DoEvents until the state it waits for is
 * reached. A background SenderLoop drains three queues on each pass: whole Initial and Handshake
 * packets in _pendingPackets, loose frames in _pendingFrames, and stream data from the round-robin
 * _activeStreams list. Packet numbers for these packets come from counters held on the
 * LossDetectionManager. Incoming datagrams go through OnDataReceived into HandlePacket, which
 * hands each frame to the stream, flow-control, loss-detection or TLS objects; datagrams that
 * arrive before their keys exist are queued and replayed by OnKeyAvailable. ResetState rebuilds
 * every per-connection manager, and each connect attempt calls it before sending anything.
 */
namespace Certificates
{
    /// <summary>
    /// QUIC connection used by both ends of a connection.
    /// </summary>
    class QuicConnection : ProtocolAdapter
    {

        /// <summary>
        /// Converts second-based settings (_connectionTimeout, GetTimeout, _maxCloseDelay) into
        /// milliseconds, because every deadline here is compared with StreamUtil.CurrentMillis.
        /// </summary>
        public const int MsPerSecond = 1000;
        /// <summary>
        /// These error codes are raised through QuicException or reported through OnError/OnError2,
        /// and ErrorWouldBlock is the one code the send and write loops catch so they can wait and
        /// retry instead of failing.
        /// </summary>
        public const int ErrorProtocolViolation = 1001;
        public const int ErrorRetryRepeated = 1002;
        public const int ErrorStreamLimit = 1003;
        public const int ErrorFlowControl = 1004;
        public const int ErrorIdleTimeout = 1005;
        public const int ErrorInvalidState = 1006;
        public const int ErrorUnsupported = 1999;
        public const int ErrorWouldBlock = 135;
        /// <summary>
        /// BuildAppPacket never packs more than this many bytes of frames, and the handshake
        /// builders pad their Initial packets toward this size.
        /// </summary>
        public const int MaxPacketSize = 1200;
        public const int PacketNumberLength = 8;
        /// <summary>
        /// Packet number space indexes. DiscardKeys compares them directly with
        /// Packet.GetPacketType(), so they must match the values packets report for Initial,
        /// Handshake and 1-RTT.
        /// </summary>
        public const int SpaceInitial = 0;
        public const int SpaceHandshake = 1;
        public const int SpaceApp = 2;
        /// <summary>
        /// A log call is emitted only when the configured level is at least the call's own level;
        /// with LogLevelVerbose, for example, LogInfo and LogVerbose print and LogDebug does not.
        /// </summary>
        public const int LogLevelNone = 0;
        public const int LogLevelInfo = 1;
        public const int LogLevelVerbose = 2;
        public const int LogLevelDebug = 3;
        public const long FinalAckErrorCode = 0xFF00001DL;
        public const long DefaultVersion = 0x1L;

        /// <summary>
        /// Selects the branch that RunAction runs while holding _syncLock.
        /// </summary>
        private const int ActionConnect = 0;
        private const int ActionDisconnect = 1;
        private const int ActionSend = 2;
        private const int ActionResetStream = 3;
        private const int ActionCloseStream = 4;
        private const int ActionFlush = 5;

        /// <summary>
        /// Connection states kept in _state. ProcessHandshakeState acts only on StateInitialSent,
        /// StateRetryReceived, StateHandshake and StateConnected, and SenderLoop keeps running
        /// until _state becomes StateNone.
        /// </summary>
        private const int StateNone = 0;
        private const int StateInitialSent = 1;
        private const int StateRetryReceived = 2;
        private const int StateHandshake = 3;
        private const int StateConnected = 4;
        private const int StateClosing = 5;
        private const int StateDraining = 6;
        private const int StateClosed = 7;

        /// <summary>
        /// Probe requests set by SetSendMode; SenderLoop serves at most one of them per pass and
        /// then sets _probeMode back to ProbeNone.
        /// </summary>
        private const int ProbeNone = 0;
        private const int ProbeInitial = 1;
        private const int ProbeHandshake = 2;
        private const int ProbeApp = 3;

        /// <summary>
        /// A null dispatcher makes IsServer() true, and SendPacket then writes datagrams itself
        /// with WriteDatagram instead of handing them to the dispatcher.
        /// </summary>
        private ConnectionDispatcher _dispatcher;
        private bool _sslEnabled;
        private TlsHandshake _tls;
        private TransportParameters _peerParameters;
        private StreamManager _streams;
        private LossDetectionManager _lossDetection;
        private ReceiveManager _receiveManager;
        private CongestionController _congestion;
        private ConnectionFlowController _flowControl;
        private bool _disposed;
        /// <summary>
        /// The sender thread reads this in its loop condition, and RunAction, HandlePacket,
        /// CloseConnection and StopSenderThread write it.
        /// </summary>
        private int _state = 0;
        /// <summary>
        /// SenderLoop sets this back to null as it exits, and StopSenderThread waits for exactly
        /// that.
        /// </summary>
        private System.Threading.Thread _senderThread = null;
        private int _probeMode = 0;
        private bool _handshakeComplete = false;
        private bool _handshakeAckReceived = false;
        private bool _initialKeyDiscarded = false;
        private bool _handshakeKeyDiscarded = false;
        private bool _keepAlive;
        private int _connectionTimeout;
        /// <summary>
        /// These carry the arguments of SendStreamData and CloseStream into RunAction, which reads
        /// them under the lock; each new call overwrites them.
        /// </summary>
        private long _pendingStreamId;
        private byte[] _pendingData;
        private int _pendingOffset;
        private int _pendingCount;
        private bool _pendingFin;
        private bool _sendImmediately = false;
        private long _pendingErrorCode;

        /// <summary>
        /// Written into the version field of every long-header packet built here, and also read and
        /// written by GetPacketNumberStart and SetPacketNumberStart.
        /// </summary>
        private long _version = 1;     // Version

        private TransportParameters _localParameters = new TransportParameters();
        private ConnectionIdManager _connectionIds = new ConnectionIdManager();
        private RttEstimator _rtt = new RttEstimator();

        /// <summary>
        /// WriteDatagram reporting ErrorWouldBlock clears this, SendPacket then spins until OnClose
        /// sets it again, and GetSendableBytes reports 0 while it is false.
        /// </summary>
        private bool _canSend = true;
        /// <summary>
        /// The table keeps stream IDs unique and the list holds the send order: ActivateStream adds
        /// to both, and BuildAppPacket rotates the list and drops an ID from the table once its
        /// stream has nothing left to send.
        /// </summary>
        private System.Collections.Hashtable _activeStreamIds = new System.Collections.Hashtable();
        private FileSystem.ObjectList _activeStreams = new FileSystem.ObjectList();
        /// <summary>
        /// _pendingFrames holds single frames for the next 1-RTT packet, and _pendingPackets holds
        /// fully built Initial and Handshake packets waiting for SenderLoop.
        /// </summary>
        private FileSystem.ObjectList _pendingFrames = new FileSystem.ObjectList();
        private FileSystem.ObjectList _pendingPackets = new FileSystem.ObjectList();
        /// <summary>
        /// _idleTimeout is -1 until ApplyPeerTransportParameters sets it, and 0 there means no idle
        /// timeout. The two timestamps drive both CheckIdleTimeout and the keep-alive test in
        /// SenderLoop.
        /// </summary>
        private long _idleTimeout = -1;
        private long _lastReceiveTime = -1;
        private long _lastActivityTime = -1;

        /// <summary>
        /// The token taken from a Retry packet; BuildInitialPacket copies it into every Initial
        /// packet sent afterwards.
        /// </summary>
        private byte[] _token = ConfigurableProvider.EmptyBytes;

        /// <summary>
        /// Defaults are 512*32*32 = 524288 bytes and 15*1024*1024 = 15728640 bytes. ResetState
        /// passes _initialMaxData and _maxData to the ConnectionFlowController it creates, so a new
        /// value takes effect only at the next reset.
        /// </summary>
        private long _initialMaxData = 512 * 32 * 32;
        private long _maxData = 15 * 1024 * 1024;
        private long _initialMaxStreamData = 512 * 32 * 32;
        private long _maxStreamData = 6 * 1024 * 1024;

        /// <summary>
        /// Each flag adds to the debug log level in the matching ShouldLog method; one of them on
        /// its own logs nothing.
        /// </summary>
        private bool _logCongestionControl = true;
        private bool _logFlowControl = true;
        private bool _logRtt = true;
        private bool _logLossDetection = true;
        private bool _logReceivedPackets = true;
        private bool _useBidirectionalStream = true;
        /// <summary>
        /// Caps the closing wait in CloseConnection, in seconds; a negative value removes the cap.
        /// </summary>
        private int _maxCloseDelay = 3;
        /// <summary>
        /// One 1500-byte buffer is reused by every SendPacket call, so a packet's bytes stay valid
        /// only until the next send resets it.
        /// </summary>
        private FrameBuffer _sendBuffer = new FrameBuffer(new byte[1500]);
        /// <summary>
        /// Crypto data arrives in pieces at different offsets, so each space has its own reassembly
        /// buffer. HandlePacket passes the TLS object only the contiguous prefix.
        /// </summary>
        private ReassemblyBuffer _initialCrypto = new ReassemblyBuffer();
        private ReassemblyBuffer _handshakeCrypto = new ReassemblyBuffer();
        /// <summary>
        /// Whole datagrams that arrived before the matching keys existed; OnKeyAvailable replays
        /// them and then clears the list.
        /// </summary>
        private FileSystem.ObjectList _queuedHandshakePackets = new FileSystem.ObjectList();
        private FileSystem.ObjectList _queuedAppPackets = new FileSystem.ObjectList();

        /// <summary>
        /// Creates the connection.
        /// </summary>
        public QuicConnection(object owner, object parent, ConnectionDispatcher dispatcher) : base(owner, parent)
        {
            // ResetState creates the TLS object and every manager, so the cipher, stream and flow
            // accessors work as soon as the constructor returns.
            _dispatcher = dispatcher;
            ResetState();
        }

        /// <summary>
        /// Get the dispatcher.
        /// </summary>
        public ConnectionDispatcher GetHandler()
        {
            return (_dispatcher);
        }

        /// <summary>
        /// Get the version.
        /// </summary>
        public int GetPacketNumberStart()
        {
            // Returns _version narrowed to int, so a value outside the int range would lose its
            // high bits.
            return ((int)_version);
        }

        /// <summary>
        /// Set the version.
        /// </summary>
        public void SetPacketNumberStart(int value)
        {
            _version = value;
            return;
        }

        /// <summary>
        /// Get the stream IDs.
        /// </summary>
        public FileSystem.ObjectList GetStreamIds()
        {
            // _streams is replaced on every ResetState, so the list covers only streams of the
            // current connection.
            return (_streams.GetStreamIds());
        }

        /// <summary>
        /// Connect or Disconnect to a remote server.
        /// This function is for "Client" only.
        /// </summary>
        public void Connect(bool connect)
        {
            // Connecting uses the remote host and port already set on the adapter and does nothing
            // if the connection is already up.
            if (connect)
            {
                ConnectToServer(GetRemoteHost(), GetRemotePort());
            }
            else
            {
                Disconnect();
            }
            return;
        }

        /// <summary>
        /// Check whether we are connected.
        /// </summary>
        public bool IsConnected()
        {
            // Only StateConnected counts, so the closing, draining and handshake states all report
            // false.
            return (_state == StateConnected);
        }

        public bool IsSecure()
        {
            return (false);
        }

        public bool IsQuic()
        {
            return (true);
        }

        /// <summary>
        /// QUIC requires SSL to be enabled.
        /// </summary>
        public void SetSslRequired(bool required)
        {
            // Passing false throws with code 202, and passing true has no effect.
            if (!required)
            {
                throw new QuicException(202, "Cannot disable SSL for QUIC");
            }
        }

        public CertificateManager GetLocalCipher()
        {
            // These cipher and server-name accessors pass straight through to the TlsHandshake
            // object, which ResetState keeps and resets rather than replacing.
            return (_tls.GetLocalCipher());
        }

        public CertificateManager GetPeerCipher()
        {
            return (_tls.GetPeerCipher());
        }

        public void SetLocalCipher(CertificateManager cipher)
        {
            _tls.SetLocalCipher(cipher);
            return;
        }

        public CertificateManager GetCipher()
        {
            return (_tls.GetCipher());
        }

        public void SetCipher(CertificateManager cipher)
        {
            _tls.SetCipher(cipher);
            return;
        }

        public string GetServerName()
        {
            return (_tls.GetServerName());
        }

        public void SetServerName(string name)
        {
            _tls.SetServerName(name);
            return;
        }

        public int GetIdleTimeoutMs()
        {
            // Reads the same local transport parameter that the IdleTimeout configuration item
            // reads, narrowed to int; ApplyPeerTransportParameters later combines it with the
            // peer's value.
            return ((int)_localParameters.MaxIdleTimeout);
        }

        public void SetIdleTimeoutMs(int value)
        {
            _localParameters.MaxIdleTimeout = value;
            return;
        }

        public int GetMaxIdle()
        {
            // GetMaxIdle and SetMaxIdle read and write the AckDelayExponent transport parameter,
            // not MaxIdleTimeout.
            return (_localParameters.AckDelayExponent);
        }

        public void SetMaxIdle(int value)
        {
            _localParameters.AckDelayExponent = value;
            return;
        }

        public long GetInitialMaxData()
        {
            // Changing this after connecting has no effect until ResetState builds a new
            // ConnectionFlowController.
            return (_initialMaxData);
        }

        public void SetInitialMaxData(long value)
        {
            _initialMaxData = value;
            return;
        }

        public long GetMaxData()
        {
            return (_maxData);
        }

        public void SetMaxData(long value)
        {
            _maxData = value;
            return;
        }

        public long GetInitialMaxStreamData()
        {
            return (_initialMaxStreamData);
        }

        public void SetInitialMaxStreamData(long value)
        {
            _initialMaxStreamData = value;
            return;
        }

        public long GetMaxStreamData()
        {
            return (_maxStreamData);
        }

        public void SetMaxStreamData(long value)
        {
            _maxStreamData = value;
            return;
        }

        /// <summary>
        /// Reset the connection settings.
        /// </summary>
        public override void Reset()
        {
            // Restores only the connection timeout, stream kind and close delay; keep-alive, the
            // logging flags and the flow-control limits keep their current values.
            _connectionTimeout = 0;
            _useBidirectionalStream = true;
            _maxCloseDelay = 3;
            ResetState();
            return;
        }

        /// <summary>
        /// Cause the client to initiate a graceful close of the connection.
        /// </summary>
        public void Disconnect()
        {
            // Returns without effect unless connected, so calling it before connecting or a second
            // time sends nothing.
            if (!IsConnected())
            {
                return;
            }

            RunAction(ActionDisconnect);

            return;
        }

        /// <summary>
        /// Create a bi-direction stream.
        /// </summary>
        /// <returns>The ID of the created stream.</returns>
        public long OpenBidirectionalStream()
        {
            // The stream kind follows _useBidirectionalStream, so when that is false this creates
            // the same kind of stream as OpenUnidirectionalStream. A null result means the stream
            // limit is reached, which is reported as code 202.
            QuicStream stream = _streams.CreateStream(_useBidirectionalStream, IsServer());
            if (stream == null)
            {
                throw new QuicException(202, "The number of streams created exceeded the maximum allowed value");
            }
            return (stream.GetId());
        }

        /// <summary>
        /// Create a uni-direction stream.
        /// </summary>
        /// <returns>The ID of the created stream.</returns>
        public long OpenUnidirectionalStream()
        {
            QuicStream stream = _streams.CreateStream(false, IsServer());
            if (stream == null)
            {
                throw new QuicException(202, "The number of streams created exceeded the maximum allowed value");
            }
            return (stream.GetId());
        }

        /// <summary>
        /// Send an encoded string on the specified stream.
        /// </summary>
        public void SendString(long streamId, string text)
        {
            // Null or empty text sends nothing; otherwise the text is encoded with TextEncoder and
            // sent without the fin flag.
            if (StringUtil.IsNullOrEmpty(text))
            {
                return;
            }

            byte[] data = TextEncoder.GetBytes(text);
            SendBytes(streamId, data, 0, data.Length);

            return;
        }

        /// <summary>
        /// Send data on the specified stream without the fin flag.
        /// </summary>
        public void SendBytes(long streamId, byte[] data, int offset, int count)
        {
            // Only the array is checked, so a non-empty array with count 0 still goes through
            // SendStreamData.
            if (data == null || data.Length == 0)
            {
                return;
            }

            SendStreamData(streamId, data, offset, count, false);

            return;
        }

        /// <summary>
        /// Send data to remote host on the specified stream.
        /// </summary>
        public void SendStreamData(long streamId, byte[] data, int offset, int count, bool fin)
        {
            // RunAction takes no parameters, so the arguments are parked in fields first;
            // RunAction then chooses between immediate and blocking sending.
            _pendingStreamId = streamId;
            _pendingData = data;
            _pendingOffset = offset;
            _pendingCount = count;
            _pendingFin = fin;
            RunAction(ActionSend);

            return;
        }

        /// <summary>
        /// Send data on the specified stream without waiting for it to be sent.
        /// </summary>
        public void SendStreamDataRetransmit(long streamId, byte[] data, int offset, int count, bool fin)
        {
            // Forces the immediate path in RunAction for this one call, and the finally clears the
            // flag even when sending throws.
            _sendImmediately = true;
            try
            {
                SendStreamData(streamId, data, offset, count, fin);
            }
            finally
            {
                _sendImmediately = false;
            }

            return;
        }

        /// <summary>
        /// Close the specified stream with an error code.
        /// </summary>
        public void CloseStream(long streamId, long errorCode)
        {
            _pendingStreamId = streamId;
            _pendingErrorCode = errorCode;
            RunAction(ActionCloseStream);

            return;
        }

        /// <summary>
        /// Connect to the remote host.
        /// </summary>
        public void ConnectToServer(string host, int port)
        {
            // An already connected call returns early and leaves the stored remote host and port
            // unchanged.
            if (IsConnected())
            {
                return;
            }

            SetRemoteHost(host);
            SetRemotePort(port);
            RunAction(ActionConnect);

            return;
        }

        /// <summary>
        /// Check whether the idle timeout has elapsed.
        /// This function doesn't close the connection.
        /// </summary>
        internal override void CheckIdleTimeout(int timeout)
        {
            // The base check runs first. Example: with _idleTimeout 30000 and last activity at
            // time 1000, this throws once the clock passes 31000.
            base.CheckIdleTimeout(timeout);

            if (_idleTimeout > 0 &&
                _lastActivityTime > 0 &&
                _idleTimeout + _lastActivityTime < FileSystem.StreamUtil.CurrentMillis())
            {
                // Zeroing the timestamp makes the `_lastActivityTime > 0` test fail on later
                // calls, so the exception is raised only once until a received packet sets the
                // time again.
                _lastActivityTime = 0;       // Make we will only close once.
                throw new QuicException(ErrorIdleTimeout, "Idle timeout");
            }

            return;
        }

        protected internal override string ProcessMessage(ConfigItem item)
        {
            // A bare item name reads the setting and returns it as text; a name with a value
            // stores it, and the method then returns "" at the end.
            if (item.NameEquals("ConnectionTimeout"))
            {
                if (item.IsBareName())
                {
                    return (_connectionTimeout.ToString());
                }
                else
                {
                    _connectionTimeout = item.GetIntValue();
                }
            }
            else if (item.NameEquals("IdleTimeout"))
            {
                if (item.IsBareName())
                {
                    return (_localParameters.MaxIdleTimeout.ToString());
                }
                else
                {
                    _localParameters.MaxIdleTimeout = item.GetIntValue();
                }
            }
            else if (item.NameEquals("KeepAlive"))
            {
                if (item.IsBareName())
                {
                    return (_keepAlive ? "True" : "False");
                }
                else
                {
                    _keepAlive = item.GetBoolValue();
                }
            }
            else if (item.NameEquals("LogCongestionControl"))
            {
                if (item.IsBareName())
                {
                    return (_logCongestionControl ? "True" : "False");
                }
                else
                {
                    _logCongestionControl = item.GetBoolValue();
                }
            }
            else if (item.NameEquals("LogFlowControl"))
            {
                if (item.IsBareName())
                {
                    return (_logFlowControl ? "True" : "False");
                }
                else
                {
                    _logFlowControl = item.GetBoolValue();
                }
            }
            else if (item.NameEquals("LogRTT"))
            {
                if (item.IsBareName())
                {
                    return (_logRtt ? "True" : "False");
                }
                else
                {
                    _logRtt = item.GetBoolValue();
                }
            }
            else if (item.NameEquals("LogLossDetection"))
            {
                if (item.IsBareName())
                {
                    return (_logLossDetection ? "True" : "False");
                }
                else
                {
                    _logLossDetection = item.GetBoolValue();
                }
            }
            else if (item.NameEquals("LogReceivedPackets"))
            {
                if (item.IsBareName())
                {
                    return (_logReceivedPackets ? "True" : "False");
                }
                else
                {
                    _logReceivedPackets = item.GetBoolValue();
                }
            }
            else if (item.NameEquals("UseBidirectionalStream"))
            {
                if (item.IsBareName())
                {
                    return (_useBidirectionalStream ? "True" : "False");
                }
                else
                {
                    _useBidirectionalStream = item.GetBoolValue();
                }
            }
            else if (item.NameEquals("MaxCloseDelay"))
            {
                if (item.IsBareName())
                {
                    return (_maxCloseDelay.ToString());
                }
                else
                {
                    _maxCloseDelay = item.GetIntValue();
                }
            }
            else
            {
                if (item.IsBareName())
                {
                    // The negotiated-TLS names are read-only: they are answered from the TLS
                    // negotiated-info table, or with "" when there is no TLS object or no table.
                    if (item.NameEquals("SSLNegotiatedVersion") ||
                        item.NameEquals("SSLNegotiatedCipher") ||
                        item.NameEquals("SSLNegotiatedCipherEncAlg") ||
                        item.NameEquals("SSLNegotiatedCipherSuite") ||
                        item.NameEquals("SSLNegotiatedKeySize") ||
                        item.NameEquals("SSLNegotiatedKeyExchange") ||
                        item.NameEquals("SSLNegotiatedKeyExchangeSize"))
                    {
                        System.Collections.Hashtable info = null;

                        if (_tls != null)
                        {
                            info = _tls.GetNegotiatedInfo();
                        }

                        if (info == null)
                        {
                            return ("");
                        }

                        // SSLNegotiatedCipherEncAlg has no entry of its own, so it is answered
                        // from the SSLNegotiatedCipher entry.
                        if (item.NameEquals("SSLNegotiatedCipherEncAlg") && info.ContainsKey("SSLNegotiatedCipher"))
                        {
                            return ((string)PlatformUtil.SyncedGet(info, "SSLNegotiatedCipher"));
                        }
                        else if (info.ContainsKey(item.GetName()))
                        {
                            return ((string)PlatformUtil.SyncedGet(info, item.GetName()));
                        }
                        else
                        {
                            return ("");
                        }
                    }
                }

                // Any other name, and any attempt to set one of the SSL names, goes to the base
                // adapter.
                return (base.ProcessMessage(item));
            }
            return ("");
        }

        /// <summary>
        /// Check whether no dispatcher is attached to this connection.
        /// </summary>
        protected internal bool IsServer()
        {
            // The role is decided only by whether a dispatcher was passed to the constructor.
            return (_dispatcher == null);
        }

        /// <summary>
        /// Process a received datagram.
        /// </summary>
        public override void OnDataReceived(byte[] data, string host, int port)
        {
            // The sender's host and port are stored first, so replies go back to the last address
            // a datagram came from. Packets are parsed only when IsServer() is true.
            try
            {
                FrameBuffer buffer = new FrameBuffer(data);
                SetRemoteHost(host);
                SetRemotePort(port);
                if (IsServer())
                {
                    // One datagram can hold several coalesced packets, so parsing continues until
                    // the buffer is used up or a break stops it.
                    while (buffer.GetRemaining() > 0)
                    {
                        // Before the handshake completes, a packet whose keys do not exist yet
                        // cannot be decrypted. A copy of the whole datagram, including any packets
                        // already handled from it, is queued for OnKeyAvailable, and the rest is
                        // skipped.
                        if (!_handshakeComplete)
                        {
                            int packetType = Packet.PeekPacketType(buffer);
                            if (packetType == 0xE0 && !_tls.HasHandshakeKeys())
                            {
                                _queuedHandshakePackets.Add(StringUtil.CopyBytes(data));
                                LogDebug("Queueing handshake packet (" + data.Length + "bytes) for later decryption");
                                break;
                            }
                            else if (packetType == 0x40 && !_tls.HasAppKeys())
                            {
                                _queuedAppPackets.Add(StringUtil.CopyBytes(data));
                                LogDebug("Queueing app packet (" + data.Length + "bytes) for later decryption");
                                break;
                            }
                        }

                        Packet packet = null;
                        try
                        {
                            // A packet that fails to parse is reported through OnError2, and the
                            // rest of the datagram is dropped.
                            packet = Packet.ReadPacket(buffer, _tls);
                        }
                        catch (System.Exception ex)
                        {
                            OnError2(QuicException.GetErrorCode(ex), "Failed to parse the received packet: " + QuicException.GetErrorMessage(ex));
                            break;
                        }

                        HandlePacket(packet);
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Any other failure is recorded with SetLastError instead of reaching the caller.
                SetLastError(ex);
            }

            return;
        }

        /// <summary>
        /// Run the requested action while holding the lock.
        /// </summary>
        private void RunAction(int action)
        {
            // Every action runs under _syncLock after CheckState; the connect, stream-reset and
            // disconnect branches then pump DoEvents until their condition is met or their
            // deadline passes.
            lock (_syncLock)
            {
                CheckState();

                switch (action)
                {
                    case ActionConnect:
                        {
                            if (IsConnected())
                            {
                                return;
                            }

                            LogInfo("Start to connect to the remote server");
                            ResetState();

                            // The deadline comes from _connectionTimeout first, then GetTimeout(),
                            // then the fixed default. Example: with _connectionTimeout 10, the
                            // deadline is now + 10 * 1000 ms.
                            long deadline = FileSystem.StreamUtil.CurrentMillis() + 0x0000EA60;
                            if (_connectionTimeout > 0)
                            {
                                deadline = FileSystem.StreamUtil.CurrentMillis() + _connectionTimeout * MsPerSecond;
                            }
                            else if (GetTimeout() > 0)
                            {
                                deadline = FileSystem.StreamUtil.CurrentMillis() + GetTimeout() * MsPerSecond;
                            }

                            // The state must be StateInitialSent before ProcessHandshakeState,
                            // because that method switches on _state to decide to build the
                            // ClientHello Initial packet.
                            _state = StateInitialSent;
                            // The sender thread starts only on the first connect, while the
                            // adapter is inactive; later connects reuse the running thread.
                            if (!IsActive())
                            {
                                SetActive(true);         // Start worker thread after we are ready.
                                StartSenderThread();     // Start a worker thread to deal with UDP sending job.
                            }
                            ProcessHandshakeState(null);

                            // HandlePacket switches the state to StateConnected when it handles
                            // frame type 30; otherwise the connect attempt times out with code
                            // 201.
                            while (!IsConnected() && FileSystem.StreamUtil.CurrentMillis() < deadline)
                            {
                                DoEvents();
                            }

                            if (!IsConnected())
                            {
                                throw new QuicException(201, "Connection timeout");
                            }

                            LogInfo("Connected to the remote server successfully");
                        }
                        break;

                    case ActionSend:
                        {

                            // Stream data can only be written on an established connection, and an
                            // unknown stream ID fails with code 202.
                            if (!IsConnected())
                            {
                                throw new QuicException(ErrorInvalidState, "Action impossible while not connected.");
                            }

                            QuicStream stream = _streams.GetStream(_pendingStreamId);
                            if (stream == null)
                            {
                                throw new QuicException(202, "invalid stream id");
                            }

                            // With no timeout configured, or during a retransmit, the data is
                            // handed to the stream and the call returns at once; otherwise the
                            // caller waits until the stream has sent it.
                            if (_sendImmediately || GetTimeout() <= 0)
                            {
                                SendStreamNow(stream, _pendingData, _pendingOffset, _pendingCount, _pendingFin);
                            }
                            else
                            {
                                SendStreamBlocking(stream, _pendingData, _pendingOffset, _pendingCount, _pendingFin);
                            }
                        }
                        break;

                    case ActionCloseStream:
                        {
                            LogInfo("Close stream: " + _pendingStreamId + ", Error: " + _pendingErrorCode);

                            QuicStream stream = _streams.GetStream(_pendingStreamId);
                            if (stream == null)
                            {
                                throw new QuicException(202, "invalid stream id");
                            }

                            // A stream that can be reset gets the reset queued and activated, and
                            // the call waits until BuildAppPacket has sent its close frames and
                            // removed it. RemoveStream then runs in every case.
                            if (stream.CanReset())
                            {
                                stream.Reset(_pendingErrorCode);
                                ActivateStream(stream);
                                while (_streams.GetStream(stream.GetId()) != null)
                                {
                                    DoEvents();
                                }
                            }

                            _streams.RemoveStream(stream.GetId());
                        }
                        break;

                    case ActionDisconnect:
                        {
                            LogInfo("Start to disconnect from the remote server");
                            // A locally started close: CloseConnection sends this frame in a 1-RTT
                            // packet and then waits out the closing delay.
                            ConnectionCloseFrame frame = new ConnectionCloseFrame(0x1D, 0, "", 0);
                            CloseConnection(true, frame);
                            LogInfo("Disconnect from the remote server successfully");
                        }
                        break;

                    default:
                        break;
                }
            }
            return;
        }

        private void SendStreamBlocking(QuicStream stream, byte[] data, int offset, int count, bool fin)
        {
            // Loops until all count bytes are accepted or the stream starts closing. Each Write
            // passes the fin flag together with the remaining slice, which begins at offset +
            // sent.
            int sent = 0;
            while (sent < count && !stream.IsClosing())
            {
                try
                {
                    ActivateStream(stream);
                    stream.Write(data, offset + sent, count - sent, fin);
                }
                catch (QuicException ex)
                {
                    // Only ErrorWouldBlock is absorbed: the loop waits until the stream can take
                    // data and then tries again. Any other QuicException propagates to the caller.
                    if (ex.GetCode() != ErrorWouldBlock)
                    {
                        throw ex;
                    }

                    while (!stream.CanWrite())
                    {
                        DoEvents();
                    }
                }

                // The bytes accepted by the last attempt are added even after a would-block.
                // Example: count 5000 with 3000 accepted leaves a next Write of 2000 bytes from
                // offset + 3000.
                sent += stream.GetLastWritten();
            }

            // After everything is handed over, this waits until the stream reports no pending data
            // before returning.
            while (stream.HasPendingData())
            {
                DoEvents();
            }

            return;
        }

        private void SendStreamNow(QuicStream stream, byte[] data, int offset, int count, bool fin)
        {
            // Activating before writing puts the stream on the sender's round-robin list; any
            // exception from Write, including would-block, goes to the caller.
            ActivateStream(stream);
            stream.Write(data, offset, count, fin);
            return;
        }

        private void AbortConnection(string reason)
        {
            return;
        }

        /// <summary>
        /// Used both for a close this side starts and for a peer's CONNECTION_CLOSE frame.
        /// Whichever branch is taken, the finally block closes all streams, deactivates the
        /// adapter, sets StateClosed and calls OnDisconnected with the frame's code and reason.
        /// </summary>
        private void CloseConnection(bool local, ConnectionCloseFrame frame)
        {
            try
            {
                // StopSenderThread sets _state to StateNone before the branches below are tested,
                // and then waits for the sender thread to exit.
                StopSenderThread();
                if (local)
                {
                    SendPacket(BuildShortPacket(frame));
                    _state = StateClosing;
                }
                else if (!IsConnected())
                {
                    return;
                }
                else
                {
                    throw new QuicException((int)frame.ErrorCode, frame.GetErrorDescription());
                }

                // The wait is three probe timeouts, capped at _maxCloseDelay seconds. Example: a
                // probe timeout of 400 gives 1200 ms, which is under the 3000 ms cap; a probe
                // timeout of 1500 gives 4500 ms, which is cut to 3000.
                long delay = 3 * _rtt.GetProbeTimeout(GetPeerTransportParameters() == null ? 0 : GetPeerTransportParameters().MaxAckDelay);
                if (_maxCloseDelay >= 0 && delay > _maxCloseDelay * MsPerSecond)
                {
                    delay = _maxCloseDelay * MsPerSecond;
                }

                long deadline = delay + FileSystem.StreamUtil.CurrentMillis();
                while (FileSystem.StreamUtil.CurrentMillis() < deadline)
                {
                    DoEvents();
                }
            }
            finally
            {
                // Failures from CloseAll and SetActive are swallowed, so the final state change
                // and the OnDisconnected callback always happen.
                try
                {
                    _streams.CloseAll();
                }
                catch (System.Exception)
                {
                }

                try
                {
                    base.SetActive(false);
                }
                catch (System.Exception)
                {
                }

                _state = StateClosed;
                OnDisconnected((int)frame.ErrorCode, StringUtil.NullToEmpty(frame.ReasonPhrase));
            }

            return;
        }

        /// <summary>
        /// Handles one decrypted packet: checks that depend on the packet type come first, then
        /// each frame is dispatched by its QUIC frame type number, and finally the packet is
        /// recorded for acknowledgement and the activity time is updated.
        /// </summary>
        private void HandlePacket(Packet packet)
        {
            if (GetLogLevel() >= LogLevelVerbose)
            {
                LogVerbose("<==" + packet.ToString());
            }

            if (packet is InitialPacket)
            {
                // Initial packets with no frames, or arriving after the Initial keys were
                // discarded, are dropped before any state changes.
                if (packet.GetFrameCount() == 0)
                {
                    LogVerbose("Receive Initial packet without any frames, drop it");
                    return;
                }
                else if (_initialKeyDiscarded)
                {
                    LogVerbose("Receive Initial packet after the InitialKey has been discarded, drop it");
                    return;
                }

                // The peer's source connection ID becomes the destination ID for every later
                // packet built here.
                _connectionIds.UpdateCurrentId(((InitialPacket)packet).GetSourceConnectionId());
            }
            else if (packet is RetryPacket)
            {
                RetryPacket retry = (RetryPacket)packet;
                // A Retry is accepted only while the first Initial is outstanding; a second Retry,
                // or one arriving later, is reported and ignored.
                if (_state != StateInitialSent)
                {
                    OnError2(ErrorRetryRepeated, "Ignore duplicated RETRY packet.");
                    return;
                }

                // Sent-packet tracking starts over, but the packet numbers (RecoveryStartTime,
                // CongestionWindowBytes and BytesInFlight count them per space) go on.
                LossDetectionManager oldLossDetection = _lossDetection;
                _lossDetection = new LossDetectionManager(this);
                _lossDetection.RecoveryStartTime = oldLossDetection.RecoveryStartTime;
                _lossDetection.CongestionWindowBytes = oldLossDetection.CongestionWindowBytes;
                _lossDetection.BytesInFlight = oldLossDetection.BytesInFlight;
                _connectionIds.UpdateCurrentId(retry.GetSourceConnectionId());

                // The integrity tag is recomputed from the connection ID that was current before
                // the Retry and from the Retry bytes. A mismatch ends handling here without
                // storing the token.
                byte[] retryBytes = retry.GetPacketBytes();
                byte[] tag = retry.GetIntegrityTag();
                byte[] originalId = _connectionIds.GetPreviousId();
                byte[] expectedTag = _tls.ComputeRetryIntegrityTag(originalId, retryBytes);
                if (!ByteBuffer.ContentEquals(tag, expectedTag))
                {
                    AbortConnection("Failed to verify RETRY INTEGRITY TAG. Abort the connection.");
                    return;
                }

                // The token is stored before ProcessHandshakeState builds a new Initial packet,
                // because BuildInitialPacket copies _token. The method returns before any frames
                // are read or the packet is recorded for acking.
                _token = retry.GetToken();
                _state = StateRetryReceived;
                ProcessHandshakeState(null);
                return;
            }
            else if (packet is HandshakePacket)
            {
                // Handshake packets are dropped once their keys are gone; otherwise they move the
                // connection into StateHandshake.
                if (_handshakeKeyDiscarded)
                {
                    LogVerbose("Receive Handshake packet after the HandshakeKey has been discarded, drop it");
                    return;
                }

                _state = StateHandshake;
            }
            else if (packet is VersionNegotiationPacket)
            {
                // Version negotiation is reported and then thrown as ErrorUnsupported, which ends
                // handling of the datagram.
                OnError2(0, "Version negotiate is not supported, drop the connect");
                throw new QuicException(ErrorUnsupported, "Unsupported QUIC version");
            }

            FileSystem.ObjectList frames = packet.GetFrames();
            for (int i = 0; i < frames.Count; i++)
            {
                Frame frame = (Frame)frames[i];
                int frameType = frame.GetFrameType();
                switch (frameType)
                {
                    // Types 0 and 1 carry no data to act on; the packet is still recorded for
                    // acknowledgement after the loop.
                    case 0:
                    case 1:
                        {
                        }
                        break;

                    case 2:
                        {
                            // An acknowledged handshake-space packet sets the flag that
                            // IsHandshakeAwaited reads on the server side.
                            if (packet.GetPacketType() == SpaceHandshake)
                            {
                                _handshakeAckReceived = true;
                            }
                            _lossDetection.OnAckReceived(packet.GetPacketType(), (AckFrame)frame, FileSystem.StreamUtil.CurrentMillis());
                        }
                        break;

                    case 3:
                        {
                            OnError2(ErrorUnsupported, "Receive unsupported frame: ACK_ECN");
                        }
                        break;

                    case 4:
                        {
                            // A reset for an unknown stream is reported as a protocol violation,
                            // and the rest of the packet's frames are still processed.
                            ResetStreamFrame reset = (ResetStreamFrame)frame;
                            QuicStream stream = _streams.GetStream(reset.StreamId);
                            if (stream == null)
                            {
                                OnError2(ErrorProtocolViolation, "Received a RESET_STREAM for an unknow stream: " + reset.StreamId);
                                break;
                            }

                            stream.OnResetStream(reset);
                        }
                        break;

                    case 5:
                        {
                            StopSendingFrame stopSending = (StopSendingFrame)frame;
                            // On STOP_SENDING, the 1-RTT packets still holding this stream's data
                            // are treated as acknowledged, so they leave congestion accounting.
                            // The stream is then told to stop and taken off both active-stream
                            // collections, which ends its sending.
                            FileSystem.ObjectList sentPackets = _lossDetection.GetAppPacketsForStream(stopSending.StreamId);
                            QuicStream stream = _streams.GetStream(stopSending.StreamId);
                            if (stream == null)
                            {
                                OnError2(ErrorProtocolViolation, "Received a STOP_SENDING for an unknow stream: " + stopSending.StreamId);
                                break;
                            }

                            HandleAckedPackets(sentPackets);
                            stream.OnStopSending(stopSending);
                            _activeStreamIds.Remove(stream.GetId());
                            for (int j = 0; j < _activeStreams.Count; j++)
                            {
                                if (((QuicStream)_activeStreams[j]).GetId() == stream.GetId())
                                {
                                    _activeStreams.RemoveAt(j);
                                    break;
                                }
                            }
                        }
                        break;

                    case 6:
                        {
                            CryptoFrame crypto = (CryptoFrame)frame;

                            if (packet is InitialPacket || packet is HandshakePacket)
                            {
                                // Each space has its own reassembly buffer. Receive returns -1 for
                                // a duplicate and 1 for a gap; any other result means new
                                // contiguous bytes are ready.
                                ReassemblyBuffer reassembly = (packet is InitialPacket ? _initialCrypto : _handshakeCrypto);
                                int result = reassembly.Receive(crypto.Offset, crypto.Data);
                                if (result == -1)               // Duplicated frame
                                {
                                    LogVerbose("Duplicated Crypto frame: " + crypto);
                                }
                                else if (result == 1)           // Out of order frame
                                {
                                    LogVerbose("Out of order Crypto frame: " + crypto);
                                }
                                else
                                {
                                    byte[] assembled = reassembly.Assembled();
                                    // The TLS object gets the whole contiguous crypto data
                                    // assembled so far, not only the new frame.
                                    _tls.ProcessCryptoData(assembled);
                                    // When the assembled Initial crypto data reaches the buffer's
                                    // next offset, the handshake keys are treated as ready, and
                                    // queued handshake datagrams are replayed.
                                    if (packet is InitialPacket && _initialCrypto.NextOffset() == assembled.Length)
                                    {
                                        OnKeyAvailable(SpaceHandshake);
                                    }
                                    if (packet is HandshakePacket)
                                    {
                                        // Every contiguous Handshake crypto frame re-reads the
                                        // peer transport parameters from TLS and reapplies the
                                        // limits.
                                        ApplyPeerTransportParameters();
                                    }
                                }
                            }

                            // CRYPTO frames are handled only in Initial and Handshake packets; one
                            // in a 0-RTT packet is reported and its data is not used.
                            if (packet is ZeroRttPacket)
                            {
                                OnError(ErrorProtocolViolation, "Ignore CRYPTO frame in the 0RTT packet.");
                            }
                        }
                        break;

                    case 7:
                        {
                            // NEW_TOKEN is only logged in the server role; in the client role it
                            // is reported as a protocol violation.
                            if (IsServer())
                            {
                                LogVerbose("Receive NEW_TOKEN frame, ignore it");
                            }
                            else
                            {
                                OnError(ErrorProtocolViolation, "Ignore NEW_TOKEN frame sent by the client.");
                            }
                        }
                        break;

                    case 8:
                    case 9:
                    case 10:
                    case 11:
                    case 12:
                    case 13:
                    case 14:
                    case 15:
                        {
                            StreamFrame streamFrame = (StreamFrame)frame;

                            QuicStream stream = _streams.GetStream(streamFrame.StreamId);
                            // An unknown stream ID opens a peer stream, unless the ID belongs to a
                            // stream that was already closed, or the stream manager refuses to
                            // create it.
                            if (stream == null)                   // New received stream ID.
                            {
                                if (_streams.IsClosedStream(streamFrame.StreamId))
                                {
                                    LogVerbose("Recv STREAM frame for an old stream: " + streamFrame.StreamId + ", ignore it");
                                    break;
                                }
                                else
                                {
                                    LogVerbose("Open stream: " + streamFrame.StreamId);
                                    stream = _streams.OpenPeerStream(streamFrame.StreamId);
                                    if (stream == null)
                                    {
                                        LogVerbose("Cannot create the stream for '" + streamFrame.StreamId + "'");
                                        break;
                                    }
                                }
                            }

                            // A frame without an offset, or at offset 0, signals the start of the
                            // stream's data to the application.
                            if (!streamFrame.HasOffset() || streamFrame.Offset == 0)
                            {
                                OnStreamDataStarted(streamFrame.StreamId);
                            }

                            if (streamFrame.Data.Length > 0)
                            {
                                // Receive returns only bytes that can be delivered in order, or
                                // null while a gap remains. Receive credit is still counted from
                                // the full frame length, even when the bytes stay buffered.
                                byte[] received = stream.Receive(streamFrame);
                                if (received != null)
                                {
                                    OnStreamDataReceived(streamFrame.StreamId, received, 0, received.Length);
                                }

                                stream.GetFlowController().AddBytesRead(streamFrame.Data.Length);
                            }

                            // A fin frame closes the stream only when the stream's state value is
                            // 3; the stream is then announced as finished and removed.
                            if (streamFrame.IsFin() && stream.GetState() == 3)     // Receive fin flag
                            {
                                OnStreamFinished(streamFrame.StreamId);
                                _streams.RemoveStream(streamFrame.StreamId);
                            }
                        }
                        break;

                    case 16:
                        {
                            MaxDataFrame maxData = (MaxDataFrame)frame;
                            // MAX_DATA updates the connection-wide send window; a stream's
                            // MAX_STREAM_DATA is ignored when the stream is unknown.
                            _flowControl.UpdateSendWindow(maxData.MaximumData);
                        }
                        break;

                    case 17:
                        {
                            MaxStreamDataFrame maxStreamData = (MaxStreamDataFrame)frame;
                            QuicStream stream = _streams.GetStream(maxStreamData.StreamId);
                            if (stream != null)
                            {
                                stream.GetFlowController().UpdateSendWindow(maxStreamData.MaximumStreamData);
                            }
                        }
                        break;

                    case 18:
                        {
                            MaxStreamsFrame maxStreams = (MaxStreamsFrame)frame;
                            // Stream limits only grow: a MAX_STREAMS value at or below the current
                            // limit is logged and ignored, for both bidirectional (18) and
                            // unidirectional (19).
                            if (maxStreams.MaximumStreams > _streams.GetMaxBidiStreams())
                            {
                                _streams.SetMaxBidiStreams(maxStreams.MaximumStreams);
                            }
                            else
                            {
                                LogVerbose("Received a MAX_STREAMS frame that does not increase the stream limit, ignore it");
                            }
                        }
                        break;

                    case 19:
                        {
                            MaxStreamsFrame maxStreams = (MaxStreamsFrame)frame;
                            if (maxStreams.MaximumStreams > _streams.GetMaxUniStreams())
                            {
                                _streams.SetMaxUniStreams(maxStreams.MaximumStreams);
                            }
                            else
                            {
                                LogVerbose("Received a MAX_STREAMS frame that does not increase the stream limit, ignore it");
                            }
                        }
                        break;

                    case 20:
                        {
                            // When the peer reports DATA_BLOCKED, a MAX_DATA frame is queued only
                            // if the flow controller says the receive window needs raising.
                            if (_flowControl.ShouldUpdateReceiveWindow())
                            {
                                SendBlockedFrame(false, -1);
                            }
                            else
                            {
                                LogVerbose("Received a DATA_BLOCKED frame, but the receive window is large enough, ignore it");
                            }
                        }
                        break;

                    case 21:
                        {
                            StreamDataBlockedFrame blocked = (StreamDataBlockedFrame)frame;

                            QuicStream stream = _streams.GetStream(blocked.StreamId);
                            if (stream == null)
                            {
                                OnError2(ErrorProtocolViolation, "Received a STREAM_DATA_BLOCKED for an unknow stream: " + blocked.StreamId);
                                break;
                            }

                            // Same rule per stream: a MAX_STREAM_DATA frame is queued only when
                            // that stream's receive window needs an update.
                            if (stream.GetFlowController().NeedsWindowUpdate())
                            {
                                SendBlockedFrame(true, blocked.StreamId);
                            }
                            else
                            {
                                LogVerbose("Received a STREAM_DATA_BLOCKED frame for stream: " + blocked.StreamId + ", but the receive window is large enough, ignore it");

                            }
                        }
                        break;

                    case 22:
                    case 23:
                        {
                            OnError(ErrorUnsupported, "Received STREAMS_BLOCKED frame");
                        }
                        break;

                    case 24:
                        {
                            NewConnectionIdFrame newId = (NewConnectionIdFrame)frame;
                            // The new connection ID is stored by sequence number; retiring IDs and
                            // path validation are only reported as unsupported.
                            _connectionIds.AddEntry(newId.ConnectionId, newId.SequenceNumber);
                        }
                        break;

                    case 25:
                        {
                            OnError2(ErrorUnsupported, "Receive unsupported frame: RETIRE_CONN_ID");
                        }
                        break;

                    case 26:
                        {
                            OnError2(ErrorUnsupported, "Receive unsupported frame: PATH_CHALLENGE");
                        }
                        break;

                    case 27:
                        {
                            OnError2(ErrorUnsupported, "Receive unsupported frame: PATH_RESPONSE");
                        }
                        break;

                    case 28:
                    case 29:
                        {
                            ConnectionCloseFrame close = (ConnectionCloseFrame)frame;
                            // Both close frame types go to CloseConnection as a remote close.
                            CloseConnection(false, close);
                        }
                        break;

                    case 30:
                        {
                            // HANDSHAKE_DONE in the server role (no dispatcher) completes the
                            // handshake, sets StateConnected and calls OnConnected; this is what
                            // ends the wait loop in RunAction's connect branch.
                            if (IsServer())
                            {
                                OnHandshakeCompleted();
                                _state = StateConnected;
                                OnConnected(0, "OK");
                            }
                            else
                            {
                                OnError(ErrorProtocolViolation, "Ignore HANDSHAKE_DONE frame sent by the client.");
                            }
                        }
                        break;

                    default:
                        break;
                }
            }

            // The packet is recorded only after all frames are handled, so the acks built by
            // QueueAcks and BuildShortPacketFromFrames include it; packets dropped or returned
            // above are never acked.
            _receiveManager.OnPacketReceived(packet);

            // Receiving refreshes both timestamps. SendPacket later uses _lastReceiveTime to
            // refresh the activity time once, on the first ack-eliciting send.
            if (_idleTimeout > 0)
            {
                _lastActivityTime = FileSystem.StreamUtil.CurrentMillis();
                _lastReceiveTime = _lastActivityTime;
            }

            return;
        }

        public void OnError2(int code, string message)
        {
            // Calls the overridable OnError hook and also writes the message to the info log.
            OnError(code, message);
            LogInfo("ERROR: " + message);
            return;
        }

        public void LogDebug(string message)
        {
            // Each helper checks the level itself, so callers can log without testing the level
            // first.
            if (GetLogLevel() >= LogLevelDebug)
            {
                OnLog(LogLevelDebug, message, "DEBUG");
            }
            return;
        }

        public void LogVerbose(string message)
        {
            if (GetLogLevel() >= LogLevelVerbose)
            {
                OnLog(LogLevelVerbose, message, "VERB");
            }

            return;
        }

        public void LogInfo(string message)
        {
            if (GetLogLevel() >= LogLevelInfo)
            {
                OnLog(LogLevelInfo, message, "INFO");
            }

            return;
        }

        public bool ShouldLogCongestionControl()
        {
            // These guards read the _logLevel field directly and need both the debug level and the
            // matching flag.
            return (_logLevel >= LogLevelDebug && _logCongestionControl);
        }

        public bool ShouldLogFlowControl()
        {
            return (_logLevel >= LogLevelDebug && _logFlowControl);
        }

        public bool ShouldLogRtt()
        {
            return (_logLevel >= LogLevelDebug && _logRtt);
        }

        public bool ShouldLogLossDetection()
        {
            return (_logLevel >= LogLevelDebug && _logLossDetection);
        }

        public bool ShouldLogReceivedPackets()
        {
            return (_logLevel >= LogLevelDebug && _logReceivedPackets);
        }

        private void StartSenderThread()
        {
            // The thread takes its background setting from the inherited _threadIsBackground
            // field.
            _senderThread = new System.Threading.Thread(SenderLoop);
            _senderThread.IsBackground = _threadIsBackground;
            _senderThread.Name = "QUIC-Sender-Thread";
            _senderThread.Start();

            return;
        }

        private void StopSenderThread()
        {
            // Setting StateNone makes the SenderLoop condition fail; the loop then exits and
            // clears _senderThread, which ends this wait.
            _state = StateNone;
            lock (_syncLock)
            {
                while (_senderThread != null)
                {
                    DoEvents();
                }
            }
            return;
        }

        private void SenderLoop()
        {
            // Each pass runs under _syncLock: it queues blocked and ack frames, fires the loss
            // timer if it is due, sends at most one packet chosen by _probeMode, and waits only
            // when nothing was sent.
            while (_state != StateNone)
            {
                lock (_syncLock)
                {
                    QueueBlockedFrames();
                    QueueAcks();
                    CheckLossDetectionTimer();

                    bool sent = false;
                    switch (_probeMode)
                    {
                        case ProbeNone:
                            {
                                // The `sent || TrySend(...)` chain stops at the first space that
                                // sends, so a normal pass sends at most one packet, trying
                                // Initial, then Handshake, then App or a bare ack.
                                sent = TrySend(SpaceInitial, false);              // Loss detection.
                                sent = sent || TrySend(SpaceHandshake, false);    // Loss detection.

                                if (_handshakeComplete)
                                {
                                    sent = sent || TrySend(SpaceApp, false);
                                }
                                else
                                {
                                    // Until the handshake completes, 1-RTT stream data is not
                                    // sent; only a pending ack frame may go out in a short packet.
                                    sent = sent || SendPendingAck();
                                }
                            }
                            break;
                        case ProbeInitial:
                            {
                                sent = TrySend(SpaceInitial, true);
                            }
                            break;
                        case ProbeHandshake:
                            {
                                sent = TrySend(SpaceHandshake, true);
                            }
                            break;
                        case ProbeApp:
                            {
                                sent = TrySend(SpaceApp, true);
                            }
                            break;
                    }

                    // A probe request is served once and then cleared, even when no packet could
                    // be sent.
                    _probeMode = ProbeNone;

                    if (!sent &&
                        _idleTimeout > 0 && _lastActivityTime > 0 && _keepAlive)        // Idle timeout
                    {
                        // Keep-alive: when idle timeout and keep-alive are enabled and less than
                        // 0x03E8 ms is left, a forced App send goes out, which becomes a PING
                        // probe if there is no data. Example: timeout 30000 with last activity
                        // 1000 triggers between 30001 and 31000.
                        long remaining = _idleTimeout + _lastActivityTime - FileSystem.StreamUtil.CurrentMillis();
                        if (remaining > 0 && remaining < 0x03E8)
                        {
                            sent = TrySend(SpaceApp, true);
                        }
                    }

                    if (!sent)
                    {
                        // Waiting only happens when the pass sent nothing and GetWaitTime is
                        // positive; otherwise the loop starts the next pass at once.
                        int waitTime = GetWaitTime();
                        if (waitTime > 0)
                        {
                            PlatformUtil.WaitWithTimeout(_syncLock, waitTime);
                        }
                    }
                }
            }

            LogDebug("Sender thread exited.");

            _senderThread = null;

            return;
        }

        private int GetWaitTime()
        {
            // Returns 0 until the handshake is complete, so handshake passes never wait.
            if (!_handshakeComplete)
            {
                return (0);
            }

            long deadline = _receiveManager.NextAckDeadline();
            // With no ack deadline, the wait is 0x14 ms. Otherwise it is the time left until the
            // deadline, capped at 0x14. Example: a deadline 7 ms away gives 7, and a deadline
            // already past gives a negative value, so there is no wait.
            if (deadline == 0)
            {
                return (0x14);
            }
            return (System.Math.Min(0x14, (int)(deadline - FileSystem.StreamUtil.CurrentMillis())));
        }

        private bool TrySend(int space, bool force)
        {
            bool sent = false;

            // Initial and Handshake spaces send pre-built packets; the App space builds a short
            // packet from the pending frames and the active streams.
            if (space == SpaceInitial || space == SpaceHandshake)
            {
                sent = SendHandshakePacket(space, force);
            }
            else if (space == SpaceApp)
            {
                sent = SendAppPacket();
            }

            if (sent || !force)
            {
                return (sent);
            }

            // A forced send that found nothing falls back to a PING probe, so a forced TrySend
            // always reports true.
            SendProbe(space);
            return (true);
        }

        private bool SendPendingAck()
        {
            AckFrame ack = null;
            Packet packet = null;
            // Only the newest AckFrame is taken, searching from the end; older ack frames stay
            // queued for BuildAppPacket.
            for (int i = _pendingFrames.Count - 1; i >= 0; i--)
            {
                Frame frame = (Frame)_pendingFrames[i];
                if (frame is AckFrame)
                {
                    ack = (AckFrame)frame;
                    _pendingFrames.RemoveAt(i);
                    break;
                }
            }

            if (ack == null)
            {
                return (false);
            }

            packet = BuildShortPacket(ack);          // 1-RTT ack packet.

            SendPacket(packet);

            return (true);
        }

        private bool SendHandshakePacket(int space, bool force)
        {
            // The first queued packet of the given space is sent as it is. Only a forced send with
            // nothing queued goes on to retransmit.
            int index = FindPacketIndex(_pendingPackets, space);
            Packet packet = null;

            if (index < 0)
            {
                if (!force)
                {
                    return (false);
                }

                // With nothing queued, a probe resends the frames of an unacknowledged
                // ack-eliciting packet from loss detection; if there is none, nothing is sent.
                SentPacket sentPacket = _lossDetection.DequeueAckEliciting(space);
                if (sentPacket == null)
                {
                    return (false);
                }

                index = _pendingPackets.Count;

                FileSystem.ObjectList frames = sentPacket.GetPacket().GetFrames();
                // The last AckFrame in the old packet is removed before rebuilding, because an old
                // ack carries outdated ranges.
                for (int i = frames.Count - 1; i >= 0; i--)
                {
                    if (frames[i] is AckFrame)
                    {
                        frames.RemoveAt(i);
                        break;
                    }
                }

                // The frames are rebuilt into a new packet with a fresh packet number. index was
                // set to the list count before this Add, so it points at the rebuilt packet.
                Packet resent = (space == SpaceInitial ? (Packet)BuildInitialPacket(frames) : (Packet)BuildHandshakePacket(frames));
                if (ShouldLogLossDetection())
                {
                    LogDebug("PTO timeout during handshake, resent an unacked packet: " + sentPacket.GetPacket());
                }
                _pendingPackets.Add(resent);
            }

            packet = (Packet)_pendingPackets[index];
            _pendingPackets.RemoveAt(index);

            SendPacket(packet);
            return (true);
        }

        private bool SendAppPacket()
        {
            ShortHeaderPacket packet = BuildAppPacket();
            if (packet == null)
            {
                return (false);
            }

            SendPacket(packet);
            return (true);
        }

        private ShortHeaderPacket BuildAppPacket()
        {
            // The congestion window can shrink the packet: a window of 0 or less allows only one
            // ack frame, and a window below 1200 becomes the size limit. Example: window 800 gives
            // maxSize 800.
            int maxSize = MaxPacketSize;
            int size = 0;
            FileSystem.ObjectList frames = new FileSystem.ObjectList();

            bool ackOnly = false;
            long window = _congestion.GetAvailableCongestionWindow();

            if (window <= 0)
            {
                ackOnly = true;
            }
            else if (window < maxSize)
            {
                maxSize = (int)window;             // The peer is too busy to handle more data.
            }

            // Pending frames are taken newest first until the next one would exceed maxSize.
            // Example: with maxSize 800 and three 100-byte frames, size reaches 300 before the
            // streams are filled.
            for (int i = _pendingFrames.Count - 1; i >= 0; i--)
            {
                Frame frame = (Frame)_pendingFrames[i];
                if (ackOnly && !(frame is AckFrame))
                {
                    continue;
                }

                int length = frame.GetEncodedLength();
                if (size + length > maxSize)
                {
                    break;
                }

                frames.Add(frame);
                size += length;
                _pendingFrames.RemoveAt(i);

                if (ackOnly)
                {
                    break;
                }
            }

            // Stream data is added only when connection flow control has credit, the packet is not
            // ack-only and some stream is active.
            if (_flowControl.GetAvailableSendWindow() > 0 && !ackOnly && _activeStreams.Count > 0)
            {
                while (_activeStreams.Count > 0)
                {
                    // Send the first stream with data to be sent.
                    if (128 + size > maxSize)
                    {
                        break;
                    }

                    int index = 0;
                    QuicStream stream = (QuicStream)_activeStreams[index];
                    // Streams whose own send window is 0 are skipped. If every remaining stream is
                    // blocked, filling stops and their order is left unchanged.
                    if (stream.GetFlowController().GetAvailableSendWindow() == 0)
                    {
                        while (stream.GetFlowController().GetAvailableSendWindow() == 0)
                        {
                            index++;
                            if (index >= _activeStreams.Count)
                            {
                                break;
                            }
                            stream = (QuicStream)_activeStreams[index];
                        }

                        if (index >= _activeStreams.Count)
                        {
                            break;
                        }
                    }

                    // The chosen stream is removed here and, if it still has work, appended at the
                    // end of the list, which rotates the streams in round-robin order.
                    _activeStreams.RemoveAt(index);

                    int remaining = maxSize - size;
                    // The stream frame is limited to the room left in the packet. Example: maxSize
                    // 800 with size 300 gives a frame of at most 500 bytes.
                    StreamFrame streamFrame = stream.NextStreamFrame(remaining);
                    if (streamFrame != null)
                    {
                        frames.Add(streamFrame);
                        size += streamFrame.GetEncodedLength();
                    }
                    else if (stream.IsClosing())         // Add close stream
                    {
                        // A closing stream with no data left gets its close frames added, is
                        // announced as finished and is removed from the stream manager.
                        FileSystem.ObjectList closeFrames = stream.GetCloseFrames();
                        for (int j = 0; j < closeFrames.Count; j++)
                        {
                            Frame closeFrame = (Frame)closeFrames[j];
                            frames.Add(closeFrame);
                            size += closeFrame.GetEncodedLength();
                        }

                        OnStreamFinished(stream.GetId());
                        _streams.RemoveStream(stream.GetId());
                    }

                    // `&&` binds tighter than `||`: an open stream is requeued while it has data,
                    // and a closing stream only when it just produced a data frame. Otherwise its
                    // ID leaves the active table so ActivateStream can add it again later.
                    if (!stream.IsClosing() && stream.HasDataToSend() ||
                        stream.IsClosing() && streamFrame != null)
                    {
                        _activeStreams.Add(stream);
                    }
                    else
                    {
                        _activeStreamIds.Remove(stream.GetId());
                    }
                }
            }

            // Returning null tells SendAppPacket and TrySend that nothing was sent in this space.
            if (frames.Count == 0)
            {
                return (null);
            }

            return (BuildShortPacketFromFrames(frames));
        }

        private void SendProbe(int space)
        {
            FileSystem.ObjectList frames = new FileSystem.ObjectList();

            // Probes are a PING plus padding. The Initial probe takes a 1199 padding frame, the
            // other spaces a padding frame of 3.
            frames.Add(new PingFrame());
            Packet packet = null;
            switch (space)
            {
                case SpaceInitial:
                    {
                        frames.Add(new PaddingFrame(1199));
                        packet = BuildInitialPacket(frames);
                    }
                    break;

                case SpaceHandshake:
                    {
                        frames.Add(new PaddingFrame(3));
                        packet = BuildHandshakePacket(frames);
                    }
                    break;

                case SpaceApp:
                    {
                        frames.Add(new PaddingFrame(3));
                        packet = BuildShortPacketFromFrames(frames);
                    }
                    break;
            }

            SendPacket(packet);
        }

        private void QueueBlockedFrames()
        {
            // Runs every sender pass: when flow control reports it is blocked, a DATA_BLOCKED or
            // STREAM_DATA_BLOCKED frame with the blocked offset is queued for the next 1-RTT
            // packet.
            if (_flowControl.ShouldSendBlocked())
            {
                QueueFrame(new DataBlockedFrame(_flowControl.GetBlockedOffset()));
            }

            for (int i = 0; i < _activeStreams.Count; i++)
            {
                QuicStream stream = (QuicStream)_activeStreams[i];
                if (stream.GetFlowController().ShouldSendBlocked())
                {
                    QueueFrame(new StreamDataBlockedFrame(stream.GetId(), stream.GetFlowController().GetBlockedOffset()));
                }
            }
        }

        private void QueueAcks()
        {
            // Before the handshake completes, Initial and Handshake acks go out as their own
            // packets through _pendingPackets; the 1-RTT ack always joins the loose frame queue.
            if (!_handshakeComplete)
            {
                AckFrame initialAck = _receiveManager.BuildAck(SpaceInitial, true);
                if (initialAck != null)
                {
                    _pendingPackets.Add(BuildInitialAckPacket(initialAck));
                }
                AckFrame handshakeAck = _receiveManager.BuildAck(SpaceHandshake, true);
                if (handshakeAck != null)
                {
                    _pendingPackets.Add(BuildHandshakeAckPacket(handshakeAck));
                }
            }

            AckFrame appAck = _receiveManager.BuildAck(SpaceApp, true);
            if (appAck != null)
            {
                QueueFrame(appAck);
            }

            return;
        }

        private void CheckLossDetectionTimer()
        {
            // A timer value of 0 or less means no timer is armed; otherwise loss detection runs
            // once the clock has passed it.
            long timer = _lossDetection.LossDetectionTimer;
            if (timer > 0 && FileSystem.StreamUtil.CurrentMillis() > timer)
            {
                _lossDetection.OnLossDetectionTimeout();
            }
        }

        private void HandleRetry()
        {
            // Acts only when a dispatcher is attached: it fills a RetryPacket with the version,
            // connection IDs and a token from QuicHelpers.BuildRetryToken, then runs
            // ProcessHandshakeState for the current state.
            if (_dispatcher != null)
            {
                RetryPacket retry = new RetryPacket();
                retry.SetVersion(_version);
                retry.SetDestinationConnectionId(_connectionIds.GetCurrentId());
                retry.SetSourceConnectionId(_connectionIds.GetFirstId());
                byte[] token = QuicHelpers.BuildRetryToken(true, GetRemoteAddress(), _connectionIds.GetInitialId(), _connectionIds.GetFirstId());
                retry.SetToken(token);
                ProcessHandshakeState(null);
            }
        }

        public void ProcessHandshakeState(byte[] data)
        {
            Packet packet = null;
            // Builds the next handshake flight for _state and queues it. Only the StateConnected
            // branch sends right away, and states not listed do nothing.
            switch (_state)
            {
                case StateInitialSent:
                case StateRetryReceived:
                    {
                        FileSystem.ObjectList frames = new FileSystem.ObjectList();
                        // The local parameters carry the first local connection ID as the initial
                        // source ID inside the ClientHello.
                        _localParameters.InitialSourceConnectionId = _connectionIds.GetFirstId();
                        LogVerbose("Transport Parameter: " + _localParameters);


                        byte[] hello = _tls.BuildClientHello(_localParameters);
                        CryptoFrame crypto = new CryptoFrame(0, hello);
                        frames.Add(crypto);

                        AckFrame ack = _receiveManager.BuildAck(SpaceInitial, true);
                        if (ack != null)
                        {
                            frames.Add(ack);
                        }

                        // The padding argument is 1200 minus the hello and ack lengths. Example: a
                        // 300-byte hello with no ack gives padding 900.
                        frames.Add(new PaddingFrame(MaxPacketSize - hello.Length - (ack == null ? 0 : ack.GetEncodedLength())));
                        InitialPacket initial = BuildInitialPacket(frames);

                        // Initial keys are derived from the destination ID of the packet just
                        // built, before the packet is queued, so SendPacket can encrypt it.
                        _tls.DeriveInitialKeys(initial.GetDestinationConnectionId());

                        _pendingPackets.Add(initial);
                    }
                    break;

                case StateHandshake:
                    {
                        FileSystem.ObjectList frames = new FileSystem.ObjectList();
                        // The caller's data becomes a CRYPTO frame at offset 0 with padding sized
                        // the same way as the Initial flight.
                        CryptoFrame crypto = new CryptoFrame(0, data);
                        frames.Add(crypto);
                        AckFrame ack = _receiveManager.BuildAck(SpaceHandshake, true);
                        if (ack != null)
                        {
                            frames.Add(ack);
                        }

                        frames.Add(new PaddingFrame(MaxPacketSize - data.Length - (ack == null ? 0 : ack.GetEncodedLength())));
                        HandshakePacket handshake = BuildHandshakePacket(frames);
                        _pendingPackets.Add(handshake);

                        // In the server role, sending the handshake flight is the point where the
                        // Initial keys and any queued Initial packets are dropped.
                        if (IsServer())
                        {
                            DiscardKeys(SpaceInitial);
                        }
                    }
                    break;

                case StateConnected:
                    {
                        // In the connected state, an empty short-header packet is sent at once,
                        // numbered from the 1-RTT counter.
                        ShortHeaderPacket shortPacket = new ShortHeaderPacket();
                        shortPacket.SetConnectionId(_connectionIds.GetCurrentId());
                        shortPacket.SetPacketNumber(_lossDetection.BytesInFlight++);
                        shortPacket.SetConnectionId(_connectionIds.GetCurrentId());
                        packet = shortPacket;
                        SendPacket(packet);
                    }
                    break;
            }
        }

        private void SendPacket(Packet packet)
        {
            try
            {
                // The shared buffer is cleared and the packet is encrypted into it using the
                // current TLS keys.
                _sendBuffer.Reset();
                packet.Write(_sendBuffer, _tls);
                // Loss detection records the packet before it goes out, so an ack that arrives
                // quickly always finds it.
                _lossDetection.OnPacketSent(packet);
                if (GetLogLevel() >= LogLevelVerbose)
                {
                    LogVerbose("==>" + packet.ToString());
                }

                byte[] bytes = _sendBuffer.ToArray();
                // With a dispatcher, a copy of the bytes goes to the dispatcher. Without one, the
                // raw buffer is written directly, and a would-block clears _canSend and retries
                // after OnClose sets it again.
                if (_dispatcher != null)
                {
                    _dispatcher.SendDatagram(bytes, GetPeerHost(), GetPeerPort());
                }
                else
                {
                    while (true)
                    {
                        try
                        {
                            while (!_canSend)
                            {
                                DoEvents();
                            }
                            WriteDatagram(_sendBuffer.GetRawBuffer(), 0, _sendBuffer.GetLength());

                            break;
                        }
                        catch (QuicException ex)
                        {
                            if (ex.GetCode() == ErrorWouldBlock)
                            {
                                _canSend = false;
                            }
                            else
                            {
                                throw ex;
                            }
                        }
                    }
                }

                // Only the first ack-eliciting send after a receive refreshes the activity time;
                // clearing _lastReceiveTime stops later sends from extending the idle deadline.
                if (_lastReceiveTime > 0 && packet.HasAckElicitingFrame())
                {
                    _lastActivityTime = FileSystem.StreamUtil.CurrentMillis();
                    _lastReceiveTime = 0;
                }
            }
            catch (System.Exception)
            {
                // Send failures are reported through OnError and not rethrown, so the caller
                // carries on as if the packet was sent.
                OnError(ErrorSendFailed, "Failed to send packet.");
            }

            return;
        }

        private int FindPacketIndex(FileSystem.ObjectList packets, int space)
        {
            // Returns the index of the first packet belonging to the space, or -1. Example: for
            // [Handshake, Initial], SpaceInitial gives 1 and SpaceApp gives -1 unless a
            // short-header packet is queued.
            if (packets == null || packets.Count == 0)
            {
                return (-1);
            }

            int index = 0;
            for (; index < packets.Count; index++)
            {
                Packet packet = (Packet)packets[index];
                if (space == SpaceInitial)
                {
                    if (packet is InitialPacket)
                    {
                        break;
                    }
                }
                else if (space == SpaceHandshake)
                {
                    if (packet is HandshakePacket)
                    {
                        break;
                    }
                }
                else if (space != SpaceApp || packet is ShortHeaderPacket)
                {
                    break;
                }
            }

            if (index < packets.Count)
            {
                return (index);
            }
            else
            {
                return (-1);
            }
        }

        private InitialPacket BuildInitialAckPacket(Frame frame)
        {
            FileSystem.ObjectList frames = new FileSystem.ObjectList();
            frames.Add(frame);
            // The ack is padded by 1200 minus its encoded length. Example: a 10-byte ack gets a
            // 1190 padding frame.
            frames.Add(new PaddingFrame(MaxPacketSize - frame.GetEncodedLength()));        // 1200 - packet size.
            return (BuildInitialPacket(frames));
        }

        private InitialPacket BuildInitialPacket(FileSystem.ObjectList frames)
        {
            InitialPacket packet = new InitialPacket();
            packet.SetVersion(_version);
            packet.SetSourceConnectionId(_connectionIds.GetFirstId());
            packet.SetDestinationConnectionId(_connectionIds.GetCurrentId());
            // Initial packet numbers come from RecoveryStartTime, which is advanced by one per
            // packet built, including retransmissions renumbered in HandleLostPackets.
            packet.SetPacketNumber(_lossDetection.RecoveryStartTime++);
            packet.SetToken(_token);

            for (int i = 0; i < frames.Count; i++)
            {
                Frame frame = (Frame)frames[i];
                packet.AddFrame(frame);
            }

            return (packet);
        }

        private HandshakePacket BuildHandshakeAckPacket(Frame frame)
        {
            FileSystem.ObjectList frames = new FileSystem.ObjectList();
            frames.Add(frame);
            return (BuildHandshakePacket(frames));
        }

        private HandshakePacket BuildHandshakePacket(FileSystem.ObjectList frames)
        {
            HandshakePacket packet = new HandshakePacket();
            packet.SetVersion(_version);
            packet.SetSourceConnectionId(_connectionIds.GetFirstId());
            packet.SetDestinationConnectionId(_connectionIds.GetCurrentId());
            // Handshake packet numbers come from CongestionWindowBytes, advanced by one per packet
            // built or renumbered.
            packet.SetPacketNumber(_lossDetection.CongestionWindowBytes++);
            packet.SetSourceConnectionId(_connectionIds.GetFirstId());
            packet.SetDestinationConnectionId(_connectionIds.GetCurrentId());

            for (int i = 0; i < frames.Count; i++)
            {
                Frame frame = (Frame)frames[i];
                packet.AddFrame(frame);
            }

            return (packet);
        }

        private ShortHeaderPacket BuildShortPacket(Frame frame)
        {
            FileSystem.ObjectList frames = new FileSystem.ObjectList();
            frames.Add(frame);
            return (BuildShortPacketFromFrames(frames));
        }

        private ShortHeaderPacket BuildShortPacketFromFrames(FileSystem.ObjectList frames)
        {
            // Any due 1-RTT ack is appended to the caller's frame list, so close and probe packets
            // also carry acknowledgements. The list passed in is changed.
            AckFrame ack = _receiveManager.BuildAck(SpaceApp, true);
            if (ack != null)
            {
                frames.Add(ack);
            }

            ShortHeaderPacket packet = new ShortHeaderPacket();
            packet.SetConnectionId(_connectionIds.GetCurrentId());
            packet.SetPacketNumber(_lossDetection.BytesInFlight++);
            packet.SetConnectionId(_connectionIds.GetCurrentId());

            for (int i = 0; i < frames.Count; i++)
            {
                packet.AddFrame((Frame)frames[i]);
            }

            return (packet);
        }

        public bool IsHandshakeAwaited()
        {
            // In the server role this is true once the handshake completed or a handshake-space
            // ack was received; in the client role it is always true.
            if (IsServer())
            {
                return (_handshakeComplete || _handshakeAckReceived);
            }
            else
            {
                return (true);
            }
        }

        public bool IsHandshakeComplete()
        {
            return (_handshakeComplete);
        }

        public bool CanSendPackets()
        {
            return (_canSend);
        }

        public TlsHandshake GetTlsHandshake()
        {
            return (_tls);
        }

        public RttEstimator GetRttEstimator()
        {
            return (_rtt);
        }

        public ConnectionFlowController GetFlowController()
        {
            return (_flowControl);
        }

        public TransportParameters GetPeerTransportParameters()
        {
            return (_peerParameters);
        }

        public long GetSendableBytes()
        {
            // No bytes can be sent while a write is blocked; otherwise the limit is the smaller of
            // the congestion window and the connection send window. Example: windows 5000 and 3000
            // give 3000.
            if (!CanSendPackets())
            {
                return (0);
            }

            return (System.Math.Min(_congestion.GetAvailableCongestionWindow(), _flowControl.GetAvailableSendWindow()));
        }

        public void AckPacketsSent(SentPacket sentPacket)
        {
            // Adds the sent packet's size to the congestion controller.
            _congestion.OnPacketSent(sentPacket.PacketSize);
            return;
        }

        public void HandleAckedPackets(FileSystem.ObjectList sentPackets)
        {
            // The congestion controller is updated first. Then each stream frame in acked 1-RTT
            // packets is confirmed to its stream, and each ack frame they carried is passed to the
            // receive manager.
            _congestion.OnPacketsAcked(sentPackets);
            for (int i = 0; i < sentPackets.Count; i++)
            {
                Packet packet = ((SentPacket)sentPackets[i]).GetPacket();
                if (packet is ShortHeaderPacket)
                {
                    FileSystem.ObjectList frames = packet.GetFrames();
                    for (int j = 0; j < frames.Count; j++)
                    {
                        Frame frame = (Frame)frames[j];
                        if (frame is StreamFrame)
                        {
                            StreamFrame streamFrame = (StreamFrame)frame;
                            QuicStream stream = _streams.GetStream(streamFrame.StreamId);
                            if (stream != null)
                            {
                                stream.OnFrameAcked(streamFrame);
                            }
                            else
                            {
                                LogVerbose("Discard Ack Frames: " + frame);
                            }
                        }
                        else if (frame is AckFrame)
                        {

                            // An AckFrame inside one of our own acked packets shows which ranges
                            // the peer has seen acknowledged; the receive manager applies them.
                            _receiveManager.ApplyAckRanges(packet.GetPacketType(), (AckFrame)frame);
                        }
                    }
                }
            }

            return;
        }

        public void HandleLostPackets(FileSystem.ObjectList sentPackets)
        {
            // Lost Initial and Handshake packets are renumbered in their own space and queued
            // again whole. Lost 1-RTT packets are split up: stream data goes back to its stream,
            // and every other frame returns to the pending-frame queue.
            _congestion.OnPacketsLost(sentPackets);
            for (int i = 0; i < sentPackets.Count; i++)
            {
                Packet packet = ((SentPacket)sentPackets[i]).GetPacket();
                long oldNumber = packet.GetPacketNumber();
                if (packet is InitialPacket)
                {
                    packet.SetPacketNumber(_lossDetection.RecoveryStartTime++);
                    _pendingPackets.Add(packet);
                    LogVerbose("Retransmit packet: OldPkNum(" + oldNumber + "), NewPkNum(" + packet.GetPacketNumber() + ")");
                }
                else if (packet is HandshakePacket)
                {
                    packet.SetPacketNumber(_lossDetection.CongestionWindowBytes++);
                    _pendingPackets.Add(packet);
                    LogVerbose("Retransmit packet: OldPkNum(" + oldNumber + "), NewPkNum(" + packet.GetPacketNumber() + ")");
                }
                else if (packet is ShortHeaderPacket)
                {
                    FileSystem.ObjectList frames = packet.GetFrames();
                    for (int j = 0; j < frames.Count; j++)
                    {
                        Frame frame = (Frame)frames[j];
                        if (frame is StreamFrame)
                        {
                            StreamFrame streamFrame = (StreamFrame)frame;
                            QuicStream stream = _streams.GetStream(streamFrame.StreamId);
                            if (stream != null)
                            {
                                stream.OnFrameLost(streamFrame);
                                // The stream is reactivated so BuildAppPacket will pick up the
                                // returned data.
                                ActivateStream(stream);
                            }
                        }
                        else
                        {
                            _pendingFrames.Add(frame);
                        }
                    }
                }
                else
                {
                    // Any other packet type is only reported, with code -1.
                    OnError2(-1, "Unhandled loss packet for: " + packet.GetHeaderFlags());
                }
            }

            return;
        }

        public void SetSendMode(int space, bool probeTimeout)
        {
            lock (_syncLock)
            {
                // An App-space request without a probe timeout is refused and reported. Otherwise
                // the space is stored for SenderLoop to serve on its next pass.
                if (!probeTimeout && space == SpaceApp)
                {
                    OnError2(-1, "Error: Required to sending APP ack eliciting packet when it's not PTO timeout");
                    return;
                }

                switch (space)
                {
                    case SpaceInitial:
                        _probeMode = ProbeInitial;
                        break;
                    case SpaceHandshake:
                        _probeMode = ProbeHandshake;
                        break;
                    case SpaceApp:
                        _probeMode = ProbeApp;
                        break;
                }
            }

            return;
        }

        public void Flush()
        {
            return;
        }

        public void DiscardKeys(int space)
        {
            // Discarding a space drops its sent-packet tracking, removes those bytes from
            // congestion accounting and deletes its queued packets. The flag then makes
            // HandlePacket drop any later packets of that type.
            FileSystem.ObjectList discarded = _lossDetection.DiscardSpace(space);
            _congestion.RemoveBytesInFlight(discarded);

            for (int i = _pendingPackets.Count - 1; i >= 0; i--)
            {
                if (((Packet)_pendingPackets[i]).GetPacketType() == space)
                {
                    _pendingPackets.RemoveAt(i);
                }
            }

            if (space == SpaceInitial)
            {
                _initialKeyDiscarded = true;
                LogVerbose("Discard Initial Key");
            }
            else if (space == SpaceHandshake)
            {
                _handshakeKeyDiscarded = true;
                LogVerbose("Discard Handshake Key");
            }

            return;
        }

        public bool IsMultiplexed()
        {
            return (false);
        }

        public void SendBlockedFrame(bool forStream, long streamId)
        {
            // Despite its name, this queues a window update: MAX_DATA for the connection, or
            // MAX_STREAM_DATA for the given stream. It is called when the peer reports being
            // blocked.
            if (!forStream)
            {
                QueueFrame(new MaxDataFrame(_flowControl.GetReceiveWindowUpdate()));
            }
            else
            {
                QuicStream stream = _streams.GetStream(streamId);
                QueueFrame(new MaxStreamDataFrame(streamId, stream.GetFlowController().GetReceiveWindowUpdate()));
            }

            return;
        }

        public void ApplyPeerTransportParameters()
        {
            // Peer limits come from the TLS handshake; the connection send window is set from the
            // peer's initial max data.
            _peerParameters = _tls.GetPeerTransportParameters();
            LogVerbose("Transport Parameter (Peer): " + _peerParameters);

            _flowControl.UpdateSendWindow(_peerParameters.InitialMaxData);

            // The idle timeout is the smaller of the two values that are not zero. Example: peer
            // 30000 and local 0 gives 30000; peer 30000 and local 10000 gives 10000; both 0 gives
            // 0, which turns it off.
            if (_peerParameters.MaxIdleTimeout != 0 || _localParameters.MaxIdleTimeout != 0)
            {
                _idleTimeout = (_peerParameters.MaxIdleTimeout != 0 && (_localParameters.MaxIdleTimeout == 0 || _peerParameters.MaxIdleTimeout < _localParameters.MaxIdleTimeout) ? _peerParameters.MaxIdleTimeout : _localParameters.MaxIdleTimeout);
            }
            else
            {
                _idleTimeout = 0;
            }

            // Local limits cap the streams the peer may open, and peer limits cap the streams this
            // side may open.
            _streams.SetLocalMaxBidiStreams(_localParameters.InitialMaxStreamsBidi);
            _streams.SetLocalMaxUniStreams(_localParameters.InitialMaxStreamsUni);
            _streams.SetMaxBidiStreams(_peerParameters.InitialMaxStreamsBidi);
            _streams.SetMaxUniStreams(_peerParameters.InitialMaxStreamsUni);
        }

        public void OnHandshakeDone()
        {
            // Queued App datagrams are replayed first. In the client role (with a dispatcher) the
            // handshake is then marked complete here; in the server role that happens when
            // HANDSHAKE_DONE arrives.
            OnKeyAvailable(SpaceApp);

            if (!IsServer())
            {
                OnHandshakeCompleted();
            }

            return;
        }

        public void OnHandshakeCompleted()
        {
            // Completing the handshake clears both crypto reassembly buffers and discards the
            // Handshake keys. It also unlocks 1-RTT stream sending and the sender's idle waiting.
            _handshakeComplete = true;
            _initialCrypto.Reset();
            _handshakeCrypto.Reset();
            DiscardKeys(SpaceHandshake);
            return;
        }

        public void QueueFrame(Frame frame)
        {
            // Queued frames leave in BuildAppPacket (newest first) or in SendPendingAck, only in
            // 1-RTT packets.
            _pendingFrames.Add(frame);
            return;
        }

        public void OnKeyAvailable(int space)
        {
            // Replays datagrams that were queued while these keys were missing. Each one goes back
            // through OnDataReceived, so a datagram that still cannot be decrypted is queued again
            // before the list is cleared.
            switch (space)
            {
                case SpaceInitial:
                    break;

                case SpaceHandshake:
                    {
                        LogDebug("Handshake key is available");
                        if (_queuedHandshakePackets.Count > 0)
                        {
                            LogDebug("Pending Handshake packets count: " + _queuedHandshakePackets.Count + ", try to decrypt them");
                            for (int i = 0; i < _queuedHandshakePackets.Count; i++)
                            {
                                try
                                {
                                    // ThrowPendingErrors after each replay surfaces errors stored
                                    // during it, so one bad datagram is reported without stopping
                                    // the rest.
                                    OnDataReceived((byte[])_queuedHandshakePackets[i], GetRemoteAddress(), GetRemotePort());
                                    ThrowPendingErrors();
                                }
                                catch (System.Exception ex)
                                {
                                    OnError2(QuicException.GetErrorCode(ex), "Failed to parse the queued handshake packet: " + QuicException.GetErrorMessage(ex));
                                }
                            }
                            _queuedHandshakePackets.Clear();
                        }
                    }
                    break;

                case SpaceApp:
                    {
                        LogDebug("App key is available");
                        if (_queuedAppPackets.Count > 0)
                        {
                            LogDebug("Pending App packets count: " + _queuedAppPackets.Count + ", try to decrypt them");

                            for (int i = 0; i < _queuedAppPackets.Count; i++)
                            {
                                try
                                {
                                    OnDataReceived((byte[])_queuedAppPackets[i], GetRemoteAddress(), GetRemotePort());
                                    ThrowPendingErrors();
                                }
                                catch (System.Exception ex)
                                {
                                    OnError2(QuicException.GetErrorCode(ex), "Failed to parse the queued App packet: " + QuicException.GetErrorMessage(ex));
                                }
                            }

                            _queuedAppPackets.Clear();
                        }
                    }
                    break;

                default:
                    break;
            }
        }

        private void ActivateStream(QuicStream stream)
        {
            // The ID table prevents duplicates, so activating a stream that is already queued
            // leaves the round-robin order unchanged.
            if (PlatformUtil.SyncedGet(_activeStreamIds, stream.GetId()) == null)
            {
                PlatformUtil.SyncedSet(_activeStreamIds, stream.GetId(), stream.GetId());
                _activeStreams.Add(stream);
            }

            return;
        }

        private void ResetState()
        {
            // The TLS object is kept across resets so its configured cipher settings and server
            // name are not lost. Every other per-connection manager and queue is rebuilt, and
            // _state and _localParameters are left as they are.
            if (_tls == null)
            {
                _tls = new TlsHandshake(this);
            }
            else
            {
                _tls.Reset();
            }
            _peerParameters = null;
            _connectionIds = new ConnectionIdManager();
            _streams = new StreamManager(this);
            _lossDetection = new LossDetectionManager(this);
            _receiveManager = new ReceiveManager(this);
            _rtt = new RttEstimator();
            _congestion = new CongestionController(this);
            // The flow controller takes _initialMaxData and _maxData as they are now, which is
            // when SetInitialMaxData and SetMaxData take effect.
            _flowControl = new ConnectionFlowController(this, _initialMaxData, _maxData);
            _probeMode = ProbeNone;
            _handshakeComplete = false;
            _handshakeAckReceived = false;
            _activeStreamIds = new System.Collections.Hashtable();
            _activeStreams = new FileSystem.ObjectList();
            _pendingFrames = new FileSystem.ObjectList();
            _pendingPackets = new FileSystem.ObjectList();
            _initialKeyDiscarded = false;
            _handshakeKeyDiscarded = false;
            _idleTimeout = -1;
            _lastReceiveTime = -1;
            _lastActivityTime = -1;
            _token = ConfigurableProvider.EmptyBytes;
            _initialCrypto.Reset();
            _handshakeCrypto.Reset();
            _queuedHandshakePackets.Clear();
            _queuedAppPackets.Clear();
        }

        /// <summary>
        /// To be rewrite by user.
        /// This function will be called when the connection is ready for stream operations.
        /// </summary>
        public virtual void OnConnected(int code, string message)
        {
            // These callbacks do nothing here and are meant to be overridden; they are called from
            // the sender thread or the receiving path while _syncLock may be held.
            return;
        }

        /// <summary>
        /// To be rewrite by user.
        /// </summary>
        public virtual void OnConnectionClosed(string host, int code, string message)
        {
            return;
        }

        /// <summary>
        /// To be rewrite by user.
        /// This function will be called when the connection is closed.
        /// </summary>
        public virtual void OnDisconnected(int code, string reason)
        {
            return;
        }

        /// <summary>
        /// To be rewrite by user.
        /// This function will be called when there is error happened.
        /// </summary>
        public override void OnError(int code, string message)
        {
            return;
        }

        /// <summary>
        /// This function will be called when sending buffer is available.
        /// </summary>
        public override void OnClose()
        {
            // Marks sending as possible again, which releases the spin in SendPacket and makes
            // GetSendableBytes report the window again.
            _canSend = true;
            return;
        }

        /// <summary>
        /// To be rewrite by user.
        /// This function will be called when there is a log message.
        /// </summary>
        public virtual void OnLog(int level, string message, string levelName)
        {
            return;
        }

        /// <summary>
        /// To be rewrite by user.
        /// </summary>
        public virtual void OnStreamOpened(long streamId)
        {
            return;
        }

        /// <summary>
        /// To be rewrite by user.
        /// This function will be called when the first data of a stream is received.
        /// </summary>
        public virtual void OnStreamDataStarted(long streamId)
        {
            return;
        }

        /// <summary>
        /// To be rewrite by user.
        /// This function will be called when a data received.
        /// </summary>
        public virtual void OnStreamDataReceived(long streamId, byte[] data, int offset, int count)
        {
            return;
        }

        public virtual void OnStreamFinished(long streamId)
        {
            return;
        }

        public virtual void OnWarning(string message)
        {
            return;
        }

        public virtual void OnStatusInfo(byte[] data, string first, string second, string third, bool[] flags)
        {
            return;
        }

        public virtual void OnDetailedInfo(string first, byte[] data, string second, string third, string fourth, bool[] flags)
        {
            return;
        }

        public virtual void OnValueInfo(string name, string value)
        {
            return;
        }

        public virtual void OnFullInfo(string first, string second, string third, int[] numbers, string[] names, string[] values, string[] extra)
        {
            return;
        }
    }
}
