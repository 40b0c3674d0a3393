/*
 * Runs one QUIC connection over UDP on top of ConnectionBase. Public calls such as connect,
 * disconnect, stream writes and stream resets store their arguments and go through RunOperation,
 * which holds SyncRoot and pumps DoEvents until the work is done. A background thread in
 * SenderLoop queues ACK and blocked frames, fires the loss timer and sends at most one packet per
 * pass, trying Initial, then Handshake, then 1-RTT. Incoming datagrams reach ProcessDatagram and
 * are parsed with the TLS keys, and HandlePacket passes each frame to the TLS handshake, stream
 * manager, flow controllers or loss detector. Packets that arrive before their keys exist are
 * buffered and replayed by OnKeyAvailable. InitializeState builds the helper objects that nearly
 * every method uses, and the empty virtual hooks at the end report events to subclasses.
 */
using System;
using System.Collections;
using System.Text;
using System.Net.Sockets;


namespace Sftp
{
	/// <summary>
	/// Quic 连接
	/// </summary>
	internal class QuicConnection : ConnectionBase
	{
		public const int MillisecondsPerSecond = 1000;
		/// <summary>
		/// Connection-level error codes passed to RaiseError or OnError, or thrown inside
		/// CryptoException. CheckIdleTimeout throws ErrorIdleTimeout, and a send before the
		/// connection is up throws ErrorNotConnected.
		/// </summary>
		public const int ErrorStreamState = 1001;
		public const int ErrorDuplicateRetry = 1002;
		public const int ErrorFlowControl = 1003;
		public const int ErrorFinalSize = 1004;
		public const int ErrorIdleTimeout = 1005;
		public const int ErrorNotConnected = 1006;
		public const int ErrorProtocol = 1999;
		/// <summary>
		/// QuicStream.Write and SendBytes report this code when they cannot take data yet.
		/// WriteStreamBlocking and SendPacket catch exactly this code and wait; any other code is
		/// rethrown.
		/// </summary>
		public const int ErrorWouldBlock = 135;

		/// <summary>
		/// Frame byte budget for one packet. BuildAppPacket uses it as its ceiling, or the
		/// congestion window when that is smaller, and Initial and Handshake packets are padded up
		/// to it.
		/// </summary>
		public const int MaxPacketPayload = 1200;
		
		public const int MaxVarIntBytes = 0x08;

		/// <summary>
		/// 数据包空间：Initial
		/// </summary>
		public const int LevelInitial = 0;
		/// <summary>
		/// 数据包空间：Handshake
		/// </summary>
		public const int LevelHandshake = 1;
		/// <summary>
		/// 数据包空间：1-RTT
		/// </summary>
		public const int LevelOneRtt = 2;

		/// <summary>
		/// Operation codes for RunOperation. ResetStream passes the literal 4, which RunOperation's
		/// switch handles as the stream-abort case.
		/// </summary>
		public const int OperationConnect = 0;
		public const int OperationDisconnect = 1;
		public const int OperationSend = 2;
		public const int OperationAbort = 3;

		public const long ErrorMaskValue = 4278190109;

		public const long DefaultVersion = 1;

		// 内部会话状态
		private const int StateStopped = 0;
		/// <summary>
		/// Connecting and Retried both make SendCryptoData build a ClientHello Initial. Handshake
		/// is entered on the first Handshake packet, Connected ends the wait in RunOperation, and
		/// Stopped makes SenderLoop exit. CloseConnection finally stores 7, which matches none of
		/// these names.
		/// </summary>
		private const int StateConnecting = 1;
		private const int StateRetried = 2;
		private const int StateHandshake = 3;
		private const int StateConnected = 4;
		private const int StateClosing = 5;

		// 内部收发线程的工作状态
		private const int SenderNormal = 0;
		/// <summary>
		/// SetProbeMode stores one of the probe modes, SenderLoop acts on it for a single pass, and
		/// then it falls back to SenderNormal.
		/// </summary>
		private const int SenderProbeInitial = 1;
		private const int SenderProbeHandshake = 2;
		private const int SenderProbeOneRtt = 3;
		private const int SenderMode4 = 4;
		private const int SenderMode5 = 5;
		private const int SenderMode6 = 6;
		private const int SenderMode7 = 7;

		// 内部收发线程的工作操作
		private const int TaskNone = 0;
		private const int TaskInitial = 1;
		private const int TaskHandshake = 2;
		private const int TaskOneRtt = 3;


		/// <summary>
		/// 服务器端管理器
		/// </summary>
		private IDatagramSender datagramSender;
		/// <summary>
		/// 是否为UDP Only
		/// </summary>
		private bool udpOnly;

		/// <summary>
		/// 加密管理器
		/// </summary>
		private TlsHandshake tlsHandshake;
		/// <summary>
		/// 远程端传输参数
		/// </summary>
		private TransportParameters peerParameters;
		/// <summary>
		/// 流管理器
		/// </summary>
		private StreamManager streamManager;
		/// <summary>
		/// 丢包检测管理器
		/// </summary>
		private LossDetector lossDetector;
		/// <summary>
		/// 数据包累积确认管理器
		/// </summary>
		private ReceiveManager receiveManager;
		/// <summary>
		/// 拥塞控制管理器
		/// </summary>
		private CongestionController congestionController;

		/// <summary>
		/// 管理需要接收并发送MAX_DATA信息的变量
		/// </summary>
		private ConnectionFlowController connectionFlowController;

		private bool firstSend;

		/// <summary>
		/// 会话当前状态
		/// </summary>
		private int connectionState;

		/// <summary>
		/// 发送线程
		/// </summary>
		private System.Threading.Thread senderThread;
		/// <summary>
		/// 收发线程当前状态
		/// </summary>
		private int senderMode;

		/// <summary>
		/// 握手已确认
		/// </summary>
		private bool handshakeConfirmed;
		/// <summary>
		/// Set when an ACK arrives in the Handshake space. CanSendData lets a connection without a
		/// datagram sender send once this or handshakeConfirmed is true.
		/// </summary>
		private bool handshakeAcked;
		/// <summary>
		/// Initial Key 已丢弃
		/// </summary>
		private bool initialKeyDiscarded;
		/// <summary>
		/// Handshake Key 已丢弃
		/// </summary>
		private bool handshakeKeyDiscarded;
		/// <summary>
		/// 空闲时发送PING保活
		/// </summary>
		private bool keepAlive;

		/// <summary>
		/// 连接超时的时间
		/// </summary>
		private int connectionTimeout;

		/// <summary>
		/// Written into the version field of every Initial, Handshake and Retry packet built here.
		/// SetQuicVersion changes it.
		/// </summary>
		private long quicVersion = 1;

		/// <summary>
		/// 需发送流ID
		/// </summary>
		private long pendingStreamId;
		/// <summary>
		/// 需发送的数据缓冲区
		/// </summary>
		private byte[] pendingBuffer;
		/// <summary>
		/// 需发送的数据起始位置
		/// </summary>
		private int pendingOffset;
		/// <summary>
		/// 需发送的数据长度
		/// </summary>
		private int pendingLength;
		/// <summary>
		/// pendingStreamId through pendingFin form a parameter block. QueueStreamWrite fills it
		/// just before RunOperation(OperationSend) reads it, and ResetStream reuses pendingStreamId
		/// together with pendingErrorCode.
		/// </summary>
		private bool pendingFin;
		/// <summary>
		/// 是否立即发送
		/// </summary>
		private bool sendInline;

		/// <summary>
		/// 关闭流的错误码
		/// </summary>
		private long pendingErrorCode;

		/// <summary>
		/// 本地传输参数
		/// </summary>
		private TransportParameters localParameters = new TransportParameters();
		/// <summary>
		/// 连接ID管理
		/// </summary>
		private ConnectionIdSet connectionIds = new ConnectionIdSet();
		/// <summary>
		/// Rebuilt by InitializeState. CloseConnection takes its probe timeout to size the wait for
		/// the peer's close acknowledgement.
		/// </summary>
		private RttStats rttStats = new RttStats();

		/// <summary>
		/// 套接字当前状态
		/// </summary>
		private bool socketReady = true;


		/// <summary>
		/// 已排队的流ID
		/// </summary>
		private Hashtable queuedStreamIds = new Hashtable();
		/// <summary>
		/// 待发送的流队列
		/// </summary>
		private Runtime2.ObjectList sendQueue = new Runtime2.ObjectList();
		/// <summary>
		/// 待发送的控制帧
		/// </summary>
		private Runtime2.ObjectList pendingFrames = new Runtime2.ObjectList();
		/// <summary>
		/// 待发送的Initial/Handshake数据包
		/// </summary>
		private Runtime2.ObjectList handshakeQueue = new Runtime2.ObjectList();


		/// <summary>
		/// 空闲超时时间
		/// </summary>
		private long idleTimeout = -1;
		/// <summary>
		/// -1 until idle tracking is armed. HandlePacket sets it on each received packet while an
		/// idle timeout is in force, and SendPacket uses a positive value to restart
		/// lastActivityTime on the first retransmittable send after a receive, then zeroes it so
		/// later sends do not extend the timer again.
		/// </summary>
		private long lastReceiveTime = -1;
		/// <summary>
		/// 最后活跃时间
		/// </summary>
		private long lastActivityTime = -1;

		/// <summary>
		/// Copied into the token field of every Initial packet. It stays empty until a Retry whose
		/// integrity tag checks out supplies a token.
		/// </summary>
		private byte[] retryToken = ConnectionDefaults.EmptyConnectionId;

		/// <summary>
		/// 初始化接收包缓冲区大小
		/// </summary>
		private long initialStreamWindow = 512 * 1024;

		/// <summary>
		/// 最大接收包缓冲区大小
		/// </summary>
		private long maxStreamWindow = 15 * 1024 * 1024;

		/// <summary>
		/// 初始化期望接收包缓冲区大小
		/// </summary>
		private long initialConnectionWindow = 512 * 1024;

		/// <summary>
		/// 最大期望接收包缓冲区大小
		/// </summary>
		private long maxConnectionWindow = 6 * 1024 * 1024;

		/// <summary>
		/// 输出拥塞数据
		/// </summary>
		private bool logCongestion = true;

		/// <summary>
		/// 输出流控数据
		/// </summary>
		private bool logFlow = true;

		/// <summary>
		/// 输出RTT数据
		/// </summary>
		private bool logRtt = true;

		/// <summary>
		/// 输出丢包检测数据
		/// </summary>
		private bool logLoss = true;

		/// <summary>
		/// 输出对端数据包数据
		/// </summary>
		private bool logReceivedPackets = true;

		/// <summary>
		/// 使用双向流
		/// </summary>
		private bool useBidirectionalStream = true;
		
		/// <summary>
		/// 连接关闭延时时间
		/// </summary>
		private int maxCloseDelay = 3;

		/// <summary>
		/// 发送缓冲区
		/// </summary>
		private FrameBuffer sendBuffer = new FrameBuffer(new byte[1500]);

		/// <summary>
		/// Reassembles CRYPTO frame data from Initial packets by offset, so the TLS layer only ever
		/// sees contiguous bytes.
		/// </summary>
		private CryptoStream initialCryptoStream = new CryptoStream();

		/// <summary>
		/// Same reassembly for CRYPTO frames carried in Handshake packets.
		/// </summary>
		private CryptoStream handshakeCryptoStream = new CryptoStream();

		/// <summary>
		/// 队列未解密的握手数据包
		/// </summary>
		private Runtime2.ObjectList pendingHandshakePackets = new Runtime2.ObjectList();

		/// <summary>
		/// 队列未解密的应用数据包
		/// </summary>
		private Runtime2.ObjectList pendingAppPackets = new Runtime2.ObjectList();

		/// <summary>
		/// 构造函数
		/// </summary>
		public QuicConnection(object a, object b, IDatagramSender c)
			: base(a, b)
		{
			// Whether this is null decides IsServer, whether ProcessDatagram parses anything, and
			// which transmit path SendPacket takes.
			datagramSender = c;

			// Creates the TLS, stream, loss, ACK, congestion and flow objects that the rest of the
			// class dereferences without null checks.
			InitializeState();
		}

		/// <summary>
		/// 取服务器端的管理器
		/// </summary>
		public IDatagramSender GetSender()
		{
			return datagramSender;
		}

		public int GetQuicVersion()
		{
			// The version is held as a long and narrowed to int here.
			return (int)quicVersion;
		}
		public void SetQuicVersion(int a)
		{
			quicVersion = a;
		}

		public Runtime2.ObjectList GetStreamLimits()
		{
			// Hands back the stream manager's stream list itself.
			return streamManager.GetStreams();
		}

		public void SetConnectionState(bool a)
		{
			// true connects to the host and port already stored on the base class; false
			// disconnects.
			if (a)
			{
				ConnectToServer(GetRemoteHost(), GetRemotePort());
			}
			else
			{
				Disconnect();
			}
		}

		/// <summary>
		/// 判断QUIC连接是否正常
		/// </summary>
		public bool IsConnected()
		{
			// Only the fully connected state counts, so Connecting, Handshake and Closing all
			// report false.
			return connectionState == StateConnected;
		}

		public bool SupportsMigration()
		{
			return false;
		}
		public bool IsEncrypted()
		{
			return true;
		}
		public void EnsureSslEnabled(bool a)
		{
			// QUIC traffic is always encrypted, so asking to turn encryption off throws code 202.
			if (!a)
			{
				throw new CryptoException(202, "Cannot disable SSL for QUIC");
			}
		}

		/// <summary>
		/// 取TLS信息
		/// </summary>
		public Certificate GetClientCertificate()
		{
			// These certificate and server-name accessors delegate to tlsHandshake, which the
			// constructor has already created.
			return tlsHandshake.GetClientCertificate();
		}
		public Certificate GetServerCertificate()
		{
			return tlsHandshake.GetServerCertificate();
		}
		public void SetClientCertificate(Certificate a)
		{
			tlsHandshake.SetClientCertificate(a);
		}
		public Certificate GetPeerCertificate()
		{
			return tlsHandshake.GetPeerCertificate();
		}
		public void SetPeerCertificate(Certificate a)
		{
			tlsHandshake.SetPeerCertificate(a);
		}
		public string GetServerName()
		{
			return tlsHandshake.GetServerName();
		}
		public void SetServerName(string a)
		{
			tlsHandshake.SetServerName(a);
		}

        public int GetSendWindow()
        {
            return localParameters.MaxAckDelay;
        }
        public void SetSendWindow(int a)
        {
            localParameters.MaxAckDelay = a;
        }

        public int GetReceiveWindow()
        {
            return localParameters.AckDelayExponent;
        }
        public void SetReceiveWindow(int a)
        {
            localParameters.AckDelayExponent = a;
        }

        public long GetInitialStreamWindow()
        {
            return initialStreamWindow;
        }
        /// <summary>
        /// The stream window values only take effect when InitializeState next builds the
        /// ConnectionFlowController, that is, on the next connect or Reset.
        /// </summary>
        public void SetInitialStreamWindow(long a)
        {
            initialStreamWindow = a;
        }

        public long GetMaxStreamWindow()
        {
            return maxStreamWindow;
        }
        public void SetMaxStreamWindow(long a)
        {
            maxStreamWindow = a;
        }

        public long GetInitialConnectionWindow()
        {
            return initialConnectionWindow;
        }
        public void SetInitialConnectionWindow(long a)
        {
            initialConnectionWindow = a;
        }

        public long GetMaxConnectionWindow()
        {
            return maxConnectionWindow;
        }
        public void SetMaxConnectionWindow(long a)
        {
            maxConnectionWindow = a;
        }

		public override void Reset()
		{
			// Reset restores the timeout, stream direction and close delay defaults and rebuilds
			// all session state. Log flags, keepAlive and the window settings keep their current
			// values.
			connectionTimeout = 0;
			useBidirectionalStream = true;
			maxCloseDelay = 3;
			InitializeState();
		}

		/// <summary>
		/// 断开QUIC连接
		/// </summary>
		public void Disconnect()
		{
			// A no-op unless the state is exactly Connected.
			if (!IsConnected())
			{
				return;
			}

			RunOperation(OperationDisconnect);
		}

		/// <summary>
		/// 创建一个双向数据流
		/// </summary>
		public long OpenBidirectionalStream()
		{
			// The direction follows the UseBidirectionalStream option, so with that option off
			// this also creates a unidirectional stream. A null result means the stream limit was
			// reached.
			QuicStream a = streamManager.CreateStream(useBidirectionalStream, IsServer());
			if (a == null)
			{
				throw new CryptoException(202, "The number of streams created exceeded the maximum allowed value");
			}
			return a.GetStreamId();
		}
		/// <summary>
		/// 创建一个单向数据流
		/// </summary>
		public long OpenUnidirectionalStream()
		{
			// Always unidirectional, whatever the UseBidirectionalStream option says.
			QuicStream a = streamManager.CreateStream(false, IsServer());
			if (a == null)
			{
				throw new CryptoException(202, "The number of streams created exceeded the maximum allowed value");
			}
			return a.GetStreamId();
		}

		public void WriteStringToStream(long a, string b)
		{
			// A null or empty string returns at once and queues nothing.
			if (ByteUtil.IsNullOrEmpty(b))
			{
                return;
            }
			// The text is sent as UTF-8 bytes.
			byte[] c = Utf8Encoder.GetBytes(b);

            WriteToStream(a, c, 0, c.Length);
        }

        public void WriteToStream(long a, byte[] b, int c, int d)
        {
			// A null or zero-length buffer queues nothing, so this method never sends a bare FIN.
			if (b == null || b.Length == 0)
			{
				// 没有数据需要发送（缓冲区没有数据或长度为0），不做任何操作
				return;
			}

            // Plain writes never set FIN; callers that need FIN use QueueStreamWrite or
            // WriteStreamInline.
            QueueStreamWrite(a, b, c, d, false);
        }

		public void QueueStreamWrite(long a, byte[] b, int c, int d, bool e)
        {
			// These fields are read by RunOperation(OperationSend), which looks up the stream and
			// picks the direct or blocking path.
			pendingStreamId = a;
			pendingBuffer = b;
			pendingOffset = c;
			pendingLength = d;
			pendingFin = e;
			RunOperation(OperationSend);
		}

		public void WriteStreamInline(long a, byte[] b, int c, int d, bool e)
		{
			// While this flag is set, RunOperation takes the direct path that returns without
			// waiting for ACKs. The finally block clears it even when the write throws.
			sendInline = true;
			try
			{
				QueueStreamWrite(a, b, c, d, e);
			}
			finally
			{
				sendInline = false;
			}
		}

		public void ResetStream(long a, long b)
		{
			pendingStreamId = a;
			pendingErrorCode = b;

			// RunOperation treats 4 as aborting pendingStreamId with pendingErrorCode.
			RunOperation(4);
		}

		public void ConnectToServer(string a, int b)
		{
			// Calling this when already connected changes neither the stored host nor the stored
			// port.
			if (IsConnected())
			{
				return;
			}

			SetRemoteHost(a);
			SetRemotePort(b);

			RunOperation(OperationConnect);
		}

        internal override void CheckIdleTimeout(int a)
		{
			// Example: with idleTimeout 30000 and the last activity at 100000 ms, a check at
			// 130001 ms throws ErrorIdleTimeout.
			base.CheckIdleTimeout(a);

			// 检查有无空闲超时断开
			if (idleTimeout > 0 && lastActivityTime > 0 && idleTimeout + lastActivityTime < Runtime2.BufferOps.GetTimeMillis())
			{
				// Zeroing it before the throw makes later checks fail the lastActivityTime > 0
				// test, so the timeout is raised once.
				lastActivityTime = 0;
				throw new CryptoException(ErrorIdleTimeout, "Idle timeout");
			}
		}

        protected internal override string GetConfigurationOption(ConfigAccessor a)
        {
			// Each branch returns the current value as a string for a get. For a set it stores the
			// value and falls through to the final return of an empty string.
			if (a.Matches("ConnectionTimeout"))
            {
                if (a.IsGet())
                {
                    return connectionTimeout + "";
                }
                connectionTimeout = a.GetIntValue();
            }
            else if (a.Matches("IdleTimeout"))
            {
                if (a.IsGet())
                {
                    // IdleTimeout maps to the local MaxIdleTimeout transport parameter. It goes to
                    // the peer in the ClientHello and is compared with the peer's value in
                    // ApplyPeerTransportParameters.
                    return localParameters.MaxIdleTimeout + "";
                }
                localParameters.MaxIdleTimeout = a.GetIntValue();
            }
            else if (a.Matches("KeepAlive"))
            {
                if (a.IsGet())
                {
                    if (!keepAlive)
                    {
                        return "False";
                    }
                    else
                    {
                        return "True";
                    }
                }
                // SenderLoop reads this to decide whether to send a PING shortly before the idle
                // timeout expires.
                keepAlive = a.GetBoolValue();
            }
			else if (a.Matches("LogCongestionControl"))
			{
                if (a.IsGet())
                {
                    if (!logCongestion)
                    {
                        return "False";
                    }
                    else
                    {
						return "True";
					}
                }
                logCongestion = a.GetBoolValue();
            }
			else if (a.Matches("LogFlowControl"))
            {
                if (a.IsGet())
                {
                    if (!logFlow)
                    {
                        return "False";
                    }
                    else
                    {
						return "True";
					}
                }
                logFlow = a.GetBoolValue();
			}
			else if (a.Matches("LogRTT"))
            {
                if (a.IsGet())
                {
                    if (!logRtt)
                    {
                        return "False";
                    }
                    else
                    {
						return "True";
					}
                }
                logRtt = a.GetBoolValue();
			}
			else if (a.Matches("LogLossDetection"))
            {
                if (a.IsGet())
                {
                    if (!logLoss)
                    {
                        return "False";
                    }
                    else
                    {
						return "True";
					}
                }
                logLoss = a.GetBoolValue();
			}
			else if (a.Matches("LogReceivedPackets"))
			{
				if (a.IsGet())
				{
					if (!logReceivedPackets)
					{
						return "False";
					}
					else
					{
						return "True";
					}
				}
				logReceivedPackets = a.GetBoolValue();
			}
			else if (a.Matches("UseBidirectionalStream"))
			{
				if (a.IsGet())
                {
                    if (!useBidirectionalStream)
                    {
                        return "False";
                    }
                    else
                    {
						return "True";
					}
                }
                useBidirectionalStream = a.GetBoolValue();
            }
			else if (a.Matches("MaxCloseDelay"))
			{
                if (a.IsGet())
                {
                    return maxCloseDelay + "";
                }
                // Given in seconds. CloseConnection caps its close wait at this value, and a
                // negative value removes the cap.
                maxCloseDelay = a.GetIntValue();
            }
            else
            {
                if (a.IsGet())
                {
                    // These names are answered from the TLS layer's negotiated parameters. An
                    // empty string comes back when there is no handshake object, no parameter
                    // table, or no entry for the name.
                    if (a.Matches("SSLNegotiatedVersion") || a.Matches("SSLNegotiatedCipher") || a.Matches("SSLNegotiatedCipherEncAlg") ||
                        a.Matches("SSLNegotiatedCipherSuite") || a.Matches("SSLNegotiatedKeySize") ||
                        a.Matches("SSLNegotiatedKeyExchange") || a.Matches("SSLNegotiatedKeyExchangeSize"))
                    {
                        Hashtable b = null;
                        if (tlsHandshake != null)
                        {
                            b = tlsHandshake.GetNegotiatedParameters();
                        }
                        if (b == null)
                        {
							return "";
                        }

						// SSLNegotiatedCipherEncAlg has no entry of its own and is answered with
						// the SSLNegotiatedCipher value.
						if (a.Matches("SSLNegotiatedCipherEncAlg") && b.ContainsKey("SSLNegotiatedCipher"))
						{
							return (string)DictionaryHelper.Get(b, "SSLNegotiatedCipher");
						}

						if (!b.ContainsKey(a.GetName()))
                        {
                            return "";
                        }
                        return (string)DictionaryHelper.Get(b, a.GetName());
                    }
                }
                // Any other name, and any set of an SSLNegotiated name, is left to the base class.
                return base.GetConfigurationOption(a);
            }
			// Reached by every set handled above.
			return "";
        }

		protected internal bool IsServer()
		{
			// True exactly when the constructor received no datagram sender.
			return datagramSender == null;
		}

		public override void ProcessDatagram(byte[] a, string b, int c)
		{
			try
			{
				// Wraps the datagram so packets can be parsed one after another. The sender's host
				// and port are stored so that replies go back to them.
				FrameBuffer d = new FrameBuffer(a);
				SetRemoteHost(b);
				SetRemotePort(c);

				// Datagrams are only parsed on a connection without a datagram sender; otherwise
				// the datagram is left alone apart from the stored address.
				if (IsServer())
				{
					// 一个UDP数据包里可能有多个串包的QUIC数据包，所以需要循环处理
					while (d.Remaining() > 0)
					{
						if (!handshakeConfirmed)
						{
							// When the packet type needs a key that TLS does not have yet, the
							// whole datagram is copied, not only its unread part, and parsing
							// stops. OnKeyAvailable later feeds the copy back through this method.
							int f = Packet.PeekPacketType(d);
							if (f == 0xe0 && !tlsHandshake.HasHandshakeKey())
							{
								pendingHandshakePackets.Add(ByteUtil.Copy(a));
								LogDebug("Queueing handshake packet (" + a.Length + "bytes) for later decryption");
								break;
							}
							if (f == 0x40 && !tlsHandshake.HasAppKey()) 
							{
								pendingAppPackets.Add(ByteUtil.Copy(a));
								LogDebug("Queueing app packet (" + a.Length + "bytes) for later decryption");
								break;
							}
						}

						// 解出接收包的数据
						Packet e = null;
						try
						{
							// A parse failure is reported and stops this datagram. Packets earlier
							// in the same datagram have already been handled.
							e = Packet.ParsePacket(d, tlsHandshake);
						}
						catch (Exception x)
						{
							RaiseError(CryptoException.GetErrorCode(x), "Failed to parse the received packet: " + CryptoException.GetMessage(x));
							break;
						}
						// Exceptions thrown by HandlePacket, such as a version negotiation or a
						// peer close, leave the loop and reach HandleException below.
						HandlePacket(e);
					}
				}
            }
			catch (Exception x)
			{
				// Nothing escapes to the caller; every failure goes through HandleException.
				HandleException(x);
			}
        }

		/// <summary>
		/// 启动网络操作
		/// </summary>
		/// <param name="a">网络操作标识</param>
		private void RunOperation(int a)
		{
			// Every public operation runs under SyncRoot, the same lock SenderLoop takes for each
			// pass, and CheckBusy runs before any work.
			lock (SyncRoot)
			{
				CheckBusy();

				switch (a)
				{
				case OperationConnect:
					// 检查重复调用
					if (IsConnected())
					{
						return;
					}

					LogInfo("Start to connect to the remote server");
					// 连接服务器前初始化缓冲区和会话状态
					InitializeState();

					// 初始化超时
					long b = Runtime2.BufferOps.GetTimeMillis() + 60000;
					// The deadline defaults to 60 s. connectionTimeout, in seconds, takes priority
					// over the base timeout: for example connectionTimeout 10 gives now + 10000
					// ms.
					if (connectionTimeout > 0)
					{
						b = Runtime2.BufferOps.GetTimeMillis() + connectionTimeout * MillisecondsPerSecond;
					}
					else if (GetTimeout() > 0)
					{
						b = Runtime2.BufferOps.GetTimeMillis() + GetTimeout() * MillisecondsPerSecond;
					}
					// Set before SendCryptoData so that it builds a ClientHello Initial packet.
					connectionState = StateConnecting;

					// The sender thread is started only when the connection is not already active,
					// so reconnecting on an active connection reuses the running thread.
					if (!IsActive())
                    {
                        SetActive(true);
                        StartSenderThread();
                    }

					// Only queues the Initial packet on handshakeQueue; the sender thread
					// transmits it, and the loop below waits until HandlePacket reaches the
					// Connected state.
					SendCryptoData(null);

					// 等待链接建立
					while (!IsConnected() && Runtime2.BufferOps.GetTimeMillis() < b)
					{
						DoEvents();
					}
					// Raised as code 201 once the deadline passes without a connection.
					if (!IsConnected())
					{
						// 连接超时
						throw new CryptoException(201, "Connection timeout");
					}
					LogInfo("Connected to the remote server successfully");
					break;

				case OperationSend:
					// Stream writes need a Connected state, otherwise ErrorNotConnected is thrown.
					if (!IsConnected())
					{
						throw new CryptoException(ErrorNotConnected, "Action impossible while not connected.");
					}

					// An unknown or already removed stream id throws code 202.
					QuicStream c = streamManager.GetStream(pendingStreamId);
					if (c == null)
					{
						throw new CryptoException(202, "invalid stream id");
					}
					
					// The direct path returns once the data is handed to the stream. The blocking
					// path also waits for flow control and then for every byte to be acknowledged.
					if (sendInline || GetTimeout() <= 0)
					{
				        WriteStreamDirect(c, pendingBuffer, pendingOffset, pendingLength, pendingFin);
	                }
					else
					{
				        WriteStreamBlocking(c, pendingBuffer, pendingOffset, pendingLength, pendingFin);
					}
					break;

				// Aborting marks the stream and enqueues it so that BuildAppPacket emits its close
				// frames. BuildAppPacket then removes the stream from the manager, which ends the
				// wait loop.
				case 4:
					LogInfo("Close stream: " + pendingStreamId + ", Error: " + pendingErrorCode);
					QuicStream d = streamManager.GetStream(pendingStreamId);
					if (d == null)
					{
						throw new CryptoException(202, "invalid stream id");
					}
					// A stream that is no longer open skips the abort and the wait and is only
					// removed below.
					if (d.IsOpen())
					{
						// 告知对端可以终止
						d.Abort(pendingErrorCode);
						EnqueueStream(d);

						// 等待对端确认通知
						while (streamManager.GetStream(d.GetStreamId()) != null)
						{
							DoEvents();
						}
					}
					// Runs in both cases, so the stream id is always gone from the manager
					// afterwards.
					streamManager.RemoveStream(d.GetStreamId());
					break;

				case OperationDisconnect:
					LogInfo("Start to disconnect from the remote server");
					// 断开服务器
					ConnectionCloseFrame e = new ConnectionCloseFrame(29, 0, "", 0);

					// A local close: sends the close frame, waits for the peer's acknowledgement
					// window, then tears down.
					CloseConnection(true, e);
					LogInfo("Disconnect from the remote server successfully");
					break;
				}
				
			}
		}

		/// <summary>
		/// 发送数据包并等待发送完成
		/// </summary>
		private void WriteStreamBlocking(QuicStream a, byte[] b, int c, int d, bool e)
		{
			// x counts bytes the stream has accepted so far. Example: writing 10000 bytes where
			// the first call accepts 4000 gives x = 4000, and the next call writes 6000 bytes from
			// c + 4000. The loop also ends early once the stream starts closing.
			for (int x = 0; x < d && !a.IsClosing(); )
			{
				try
				{
					// 发送数据
					EnqueueStream(a);
					a.Write(b, c + x, d - x, e);
				}
				catch (CryptoException ex)
				{
					// Only a would-block result is waited out; it spins DoEvents until the
					// stream's flow window reopens and then retries the remainder.
					if (ex.GetCode() != ErrorWouldBlock)
					{
						throw ex;
					}
					// 流控制阻塞，等待可写
					while (!a.IsWritable())
					{
						DoEvents();
					}
				}
				// GetWrittenCount reports how many bytes the last Write accepted. After the loop,
				// the method waits until none of the stream's data is still unacknowledged.
				x += a.GetWrittenCount();
			}

			// 等待所有数据发送成功
			while (a.HasUnackedData()) {
				DoEvents();
			}
		}

		/// <summary>
		/// 发送数据包
		/// </summary>
		private void WriteStreamDirect(QuicStream a, byte[] b, int c, int d, bool e)
		{
			// Enqueueing before writing lets the sender thread's next BuildAppPacket pass pick the
			// new data up.
			EnqueueStream(a);
			a.Write(b, c, d, e);
		}

		private void LogWarning(String a)
		{
		}

		/// <summary>
		/// 关闭链接
		/// </summary>
		/// <param name="a">true-本地关闭；false-对端关闭</param>
		/// <param name="b">关闭原因</param>
		private void CloseConnection(bool a, ConnectionCloseFrame b)
		{
			// The sender thread is stopped first, so no further packets from SenderLoop overlap
			// the close.
			try
			{
				StopSenderThread();
				// A local close sends the close frame at once in a 1-RTT packet, outside the
				// sender thread's queues.
				if (a)
				{
					SendPacket(CreateOneRttPacketWithFrame(b));
					connectionState = StateClosing;
				}
				else
				{
					// For a peer close on a connection that is not Connected, the method returns;
					// the finally block still releases resources and calls OnDisconnected.
					if (!IsConnected())
					{
						return;
					}

					// 通知APP连接已关闭
					throw new CryptoException((int)b.ErrorCode, b.GetErrorDescription());
				}

				// 等待对端关闭确认
				long c = 3 * rttStats.GetProbeTimeout((GetPeerParameters()==null?0:GetPeerParameters().MaxAckDelay));
				// The wait is three probe timeouts, capped at maxCloseDelay seconds. Example: a
				// 2000 ms probe timeout gives 6000 ms, which a maxCloseDelay of 3 cuts to 3000 ms;
				// a 400 ms probe timeout gives 1200 ms, under the cap.
				if (maxCloseDelay >= 0 && c > maxCloseDelay * MillisecondsPerSecond)
				{
					c = maxCloseDelay * MillisecondsPerSecond;
				}
				// Incoming packets keep being handled through DoEvents until the deadline passes.
				long d = c + Runtime2.BufferOps.GetTimeMillis();
				while (Runtime2.BufferOps.GetTimeMillis() < d)
				{
					DoEvents();
				}
			}
			finally
			{
				// 关闭连接后释放资源，不能报错
				try
				{
					// Each cleanup step has its own try, so a failure in one does not skip the
					// others or stop OnDisconnected from firing.
					streamManager.CloseAll();
				}
				catch (Exception)
				{
				}
				try
				{
					base.SetActive(false);
				}
				catch (Exception)
				{
				}

				// Stored after teardown, so IsConnected stays false until the next connect.
				connectionState = 7;
				// 通知APP断开完毕
				OnDisconnected((int)b.ErrorCode, ByteUtil.ToSafeString(b.ReasonPhrase));
			}
		}

		private void HandlePacket(Packet a)
		{
			// At log level 2 or higher, every arriving packet is logged before it is handled.
			if (GetLogLevel() >= 2)
			{
				// 记录到达的数据包
				LogVerbose("<==" + a.ToString());
			}

			if (a is InitialPacket)
            {
                // An Initial packet with no frames is dropped before any state changes.
                if (a.GetFrameCount() == 0)
                {
					LogVerbose("Receive Initial packet without any frames, drop it");
					return;
				}

				// Once the Initial keys are discarded, late Initial packets are dropped.
				if (initialKeyDiscarded)
                {
                    LogVerbose("Receive Initial packet after the InitialKey has been discarded, drop it");
                    return;
                }

                InitialPacket c = (InitialPacket)a;
                // The peer's source connection id becomes the destination id for everything sent
                // from now on.
                connectionIds.UpdateDestinationConnectionId(c.GetSourceConnectionId());
            }
            else if (a is RetryPacket)
            {
				RetryPacket d = (RetryPacket)a;
				// Only a connection still in Connecting accepts a Retry. The first Retry moves it
				// to Retried, so any later Retry is rejected.
				if (connectionState != StateConnecting)
                {
                    // 只接收第一个Retry包
                    RaiseError(ErrorDuplicateRetry, "Ignore duplicated RETRY packet.");
                    return;
                }
				// Sent-packet tracking starts over, but the packet numbers (LatestRtt, SmoothedRtt
				// and MinRtt count them per space) go on.
				LossDetector g = lossDetector;
				lossDetector = new LossDetector(this);
				lossDetector.LatestRtt = g.LatestRtt;
				lossDetector.SmoothedRtt = g.SmoothedRtt;
				lossDetector.MinRtt = g.MinRtt;
                // The destination id is updated first, so the previous id that the integrity tag
                // is computed with is the one used before this Retry.
                connectionIds.UpdateDestinationConnectionId(d.GetSourceConnectionId());

                byte[] e = d.GetRawBytes();
                byte[] o = d.GetIntegrityTag();

                byte[] f = connectionIds.GetPreviousDestinationConnectionId();
                byte[] p = tlsHandshake.ComputeRetryTag(f, e);
                // If the tag does not match the one computed from the packet's raw bytes, the
                // packet is dropped without taking its token.
                if (!ByteBuffer.AreEqual(o, p))
                {
                    LogWarning("Failed to verify RETRY INTEGRITY TAG. Abort the connection.");
                    return;
                }

                // The token is put into every Initial from now on, starting with the new
                // ClientHello that SendCryptoData queues just below.
                retryToken = d.GetToken();

                connectionState = StateRetried;
				SendCryptoData(null);
				return;
			}
			else if (a is HandshakePacket)
			{
				// After the Handshake keys are discarded, late Handshake packets are dropped.
				if (handshakeKeyDiscarded)
				{
					LogVerbose("Receive Handshake packet after the HandshakeKey has been discarded, drop it");
					return;
				}
				// Any Handshake packet moves the state to Handshake, which makes SendCryptoData
				// build Handshake packets instead of Initial ones.
				connectionState = StateHandshake;
			}
			else if (a is OneRttPacket)
			{
			}
			else if (a is VersionNegotiationPacket)
			{
				// Version negotiation is reported and then thrown, which ends processing of the
				// datagram.
				RaiseError(0, "Version negotiate is not supported, drop the connect");
				// 版本不匹配
				throw new CryptoException(ErrorProtocol, "Unsupported QUIC version");
			}

			// 处理接收到的包
			Runtime2.ObjectList h =  a.GetFrames();
			// Frames are handled in the order they appear in the packet. Types 0 and 1 need
			// nothing beyond the packet being recorded by receiveManager after the loop.
			for (int r = 0; r < h.Count; r++)
            {
				QuicFrame s = (QuicFrame)h[r];
				
				int t = s.GetFrameType();
                switch(t)
                {
					case 0:
						break;
                    case 1:
						break;
                    case 2:
						// ACK
						if (a.GetPacketSpace() == LevelHandshake) {
							// An ACK in the Handshake space is what lets CanSendData pass before
							// the handshake is confirmed.
							handshakeAcked = true;
						}

						// The loss detector matches the ACK against the packets it tracks, using
						// the current time.
						lossDetector.OnAckFrameReceived(a.GetPacketSpace(), (AckFrame)s, Runtime2.BufferOps.GetTimeMillis());
                        break;
                    case 3:
						RaiseError(ErrorProtocol, "Receive unsupported frame: ACK_ECN");
						break;
                    case 4:
						ResetStreamFrame resetFrame = (ResetStreamFrame)s;

						// A RESET_STREAM for an unknown stream is reported, and the rest of the
						// packet's frames are still handled.
						QuicStream resetStream = streamManager.GetStream(resetFrame.StreamId);
						if (resetStream == null) {
							RaiseError(ErrorStreamState, "Received a RESET_STREAM for an unknow stream: " + resetFrame.StreamId);
							break;
						}

						resetStream.OnResetStream(resetFrame);
						break;
                    case 5:
						StopSendingFrame stopFrame = (StopSendingFrame)s;

						// Packets still tracked for this stream are passed to HandleAckedPackets,
						// so congestion control and stream bookkeeping release them before the
						// stream stops writing.
						Runtime2.ObjectList ackedPackets = lossDetector.GetAppStreamPackets(stopFrame.StreamId);
						QuicStream stopStream = streamManager.GetStream(stopFrame.StreamId);
						if (stopStream == null) {
							RaiseError(ErrorStreamState, "Received a STOP_SENDING for an unknow stream: " + stopFrame.StreamId);
							break;
						}
						HandleAckedPackets(ackedPackets);

						// 对端不再接收该流的数据，终止写入
						stopStream.OnStopSending(stopFrame);

						// Removing the id from both the dedup table and sendQueue stops
						// BuildAppPacket from serving this stream and lets EnqueueStream add it
						// again later.
						queuedStreamIds.Remove(stopStream.GetStreamId());
						for (int q = 0; q < sendQueue.Count; q++) {
							QuicStream queued = (QuicStream)sendQueue[q];
							if (queued.GetStreamId() == stopStream.GetStreamId()) {
								sendQueue.RemoveAt(q);
								break;
							}
						}

						break;
                    case 6:
						// 握手数据
						CryptoFrame cryptoFrame = (CryptoFrame)s;
						// CRYPTO frames from Initial and Handshake packets each go to their own
						// reassembly buffer.
						if (a is InitialPacket || a is HandshakePacket) {
							CryptoStream cryptoStream = a is InitialPacket ? initialCryptoStream : handshakeCryptoStream;
							// Add returns -1 for data already held and 1 for data beyond a gap.
							// Any other value means contiguous bytes are ready to read.
							int cryptoResult = cryptoStream.Add(cryptoFrame.Offset, cryptoFrame.Data);
							if (cryptoResult == -1) {
								LogVerbose("Duplicated Crypto frame: " + cryptoFrame.ToString());
							} else if (cryptoResult == 1) {
								LogVerbose("Out of order Crypto frame: " + cryptoFrame.ToString());
							} else {
								// All contiguous bytes are drained and handed to TLS in one call.
								byte[] cryptoData = cryptoStream.ReadAll();
								// 收到连续数据包进行处理
								tlsHandshake.ProcessCryptoData(cryptoData);

								// When the bytes just read equal the Initial crypto stream's
								// length, Handshake keys are expected, and queued Handshake
								// packets are replayed.
								if (a is InitialPacket && initialCryptoStream.GetLength() == cryptoData.Length)
								{
									OnKeyAvailable(LevelHandshake);
								}

								if (a is HandshakePacket)
								{
									// The peer's transport parameters are re-read after each
									// Handshake CRYPTO delivery.
									ApplyPeerTransportParameters();
								}
							}
						} else if (a is ZeroRttPacket) {
							// CRYPTO frames in 0-RTT packets are only reported.
							OnError(ErrorStreamState, "Ignore CRYPTO frame in the 0RTT packet.");
						}
						break;
                    case 7:
						// NEW_TOKEN is only logged on a connection without a datagram sender; on
						// the other side it is reported through OnError.
						if (IsServer()) {
							LogVerbose("Receive NEW_TOKEN frame, ignore it");
						} else {
							OnError(ErrorStreamState, "Ignore NEW_TOKEN frame sent by the client.");
						}
						break;
					// Types 8 to 15 are all STREAM frames; the offset and FIN variants are read
					// through HasOffset and IsFin.
					case 8:
					case 9:
					case 10:
					case 11:
					case 12:
					case 13:
					case 14:
					case 15:
						// 流数据包
						StreamFrame streamFrame = (StreamFrame)s;
						QuicStream stream = streamManager.GetStream(streamFrame.StreamId);
						if (stream == null) {
							// Frames for streams that were already closed are ignored, so a
							// retransmission cannot reopen them.
							if (streamManager.IsClosedStream(streamFrame.StreamId)) {
								LogVerbose("Recv STREAM frame for an old stream: " + streamFrame.StreamId + ", ignore it");
								break;
							}
							LogVerbose("Open stream: " + streamFrame.StreamId);
							// A null result means the peer's stream could not be created, for
							// example over the stream limit, and the frame is skipped.
							stream = streamManager.OpenRemoteStream(streamFrame.StreamId);
							if (stream == null) {
								LogVerbose("Cannot create the stream for '" + streamFrame.StreamId + "'");
								break;
							}
						}
						// Fires for every frame that starts at offset 0, including the first frame
						// of a stream this side opened.
						if (!streamFrame.HasOffset() || streamFrame.Offset == 0) {
							OnStreamOpened(streamFrame.StreamId);
						}

						if (streamFrame.Data.Length > 0) {
							// ReceiveData returns the contiguous bytes now deliverable, or null
							// while the frame waits behind a gap.
							byte[] streamData = stream.ReceiveData(streamFrame);
							if (streamData != null) {
								OnStreamData(streamFrame.StreamId, streamData, 0, streamData.Length);
							}
							// The frame's full length counts as read for flow control, even when
							// its bytes are still buffered.
							stream.GetFlowController().AddBytesRead(streamFrame.Data.Length);
						}
						
						// Only a FIN frame that finds the stream in state 3 finishes and removes
						// it.
						if (streamFrame.IsFin() && stream.GetState() == 3) {
							OnStreamFinished(streamFrame.StreamId);
							streamManager.RemoveStream(streamFrame.StreamId);
						}
						break;
					case 16:
						MaxDataFrame maxDataFrame = (MaxDataFrame)s;
                        // MAX_DATA raises the connection-wide send window.
                        connectionFlowController.UpdateSendWindow(maxDataFrame.MaxData);
						break;
					case 17:
						MaxStreamDataFrame maxStreamDataFrame = (MaxStreamDataFrame)s;
                        QuicStream maxDataStream = streamManager.GetStream(maxStreamDataFrame.StreamId);
                        if (maxDataStream == null)
                        {
                            RaiseError(ErrorStreamState, "Received a MAX_STREAM_DATA for an unknow stream: " + maxStreamDataFrame.StreamId);
                            break;
                        }
                        maxDataStream.GetFlowController().UpdateSendWindow(maxStreamDataFrame.MaxStreamData);
						break;
					case 18:
						// MAX_STREAMS for bidirectional streams only ever raises the limit; an
						// equal or lower value is logged and ignored.
						MaxStreamsFrame maxStreamsBidi = (MaxStreamsFrame)s;
						// 保证只有比原来限制多时才更改
						if (maxStreamsBidi.MaxStreams > streamManager.GetMaxBidiStreams())
						{
							streamManager.SetMaxBidiStreams(maxStreamsBidi.MaxStreams);
							break;
						}
						LogVerbose("Received a MAX_STREAMS frame that does not increase the stream limit, ignore it");
						break;
					case 19:
                        MaxStreamsFrame maxStreamsUni = (MaxStreamsFrame)s;
                        // 保证只有比原来限制多时才更改
                        if (maxStreamsUni.MaxStreams > streamManager.GetMaxUniStreams())
                        {
                            streamManager.SetMaxUniStreams(maxStreamsUni.MaxStreams);
                            break;
                        }
                        LogVerbose("Received a MAX_STREAMS frame that does not increase the stream limit, ignore it");
                        break;
                    // DATA_BLOCKED is answered with a MAX_DATA frame only when the connection flow
                    // controller says an update is due.
                    case 20:
                        // 需要时发送MAX_DATA
                        if (connectionFlowController.ShouldSendWindowUpdate())
                        {
                            SendFlowControlUpdate(false, -1);
                            break;
                        }

                        LogVerbose("Received a DATA_BLOCKED frame, but the receive window is large enough, ignore it");
                        break;
					case 21:
						// 需要时发送MAX_STREAM_DATA
						StreamDataBlockedFrame blockedFrame = (StreamDataBlockedFrame)s;
                        QuicStream blockedStream = streamManager.GetStream(blockedFrame.StreamId);
                        if (blockedStream == null)
                        {
                            RaiseError(ErrorStreamState, "Received a STREAM_DATA_BLOCKED for an unknow stream: " + blockedFrame.StreamId);
                            break;
                        }
                        // STREAM_DATA_BLOCKED gets a MAX_STREAM_DATA frame only when that stream's
                        // controller says its window needs updating.
                        if (blockedStream.GetFlowController().IsWindowUpdateNeeded())
                        {
                            SendFlowControlUpdate(true, blockedFrame.StreamId);
                            break;
                        }
                        LogVerbose("Received a STREAM_DATA_BLOCKED frame for stream: " + blockedFrame.StreamId + ", but the receive window is large enough, ignore it");
                        break;
                    case 22:
                        // Types 22 and 23 are both only reported.
                        OnError(ErrorProtocol, "Received STREAMS_BLOCKED frame");
                        break;
                    case 23:
                        OnError(ErrorProtocol, "Received STREAMS_BLOCKED frame");
                        break;
                    case 24:
						NewConnectionIdFrame newIdFrame = (NewConnectionIdFrame)s;
						// Peer-issued connection ids are stored with their sequence numbers.
						connectionIds.AddRemoteConnectionId(newIdFrame.ConnectionId, newIdFrame.SequenceNumber);
						break;
                    case 25:
                        RaiseError(ErrorProtocol, "Receive unsupported frame: RETIRE_CONN_ID");
						break;
                    case 26:
						RaiseError(ErrorProtocol, "Receive unsupported frame: PATH_CHALLENGE");
						break;
                    case 27:
						RaiseError(ErrorProtocol, "Receive unsupported frame: PATH_RESPONSE");
						break;
                    case 28:
					case 29:
						// Both close frame types end the connection from the peer side. On a
						// connected session CloseConnection throws, so the remaining frames and
						// the receive bookkeeping below are skipped.
						ConnectionCloseFrame closeFrame = (ConnectionCloseFrame)s;
						
						CloseConnection(false, closeFrame);
						break;
					case 30:
                        // HANDSHAKE_DONE confirms the handshake only on a connection without a
                        // datagram sender; the other side reports it.
                        if (IsServer())
                        {
							// 握手完毕
							ConfirmHandshake();

							connectionState = StateConnected;
							// 通知连接已建立
							OnConnectionClosed(0, "OK");
						}
						else
						{
							OnError(ErrorStreamState, "Ignore HANDSHAKE_DONE frame sent by the client.");
						}
						break;

                    default:
                        break;
				}
            }
		
			// Recording the packet here is what later produces ACK frames for it.
			receiveManager.OnPacketReceived(a);

			// Activity is tracked only while a positive idle timeout was negotiated.
			if (idleTimeout > 0)
			{
				lastActivityTime = Runtime2.BufferOps.GetTimeMillis();
				lastReceiveTime = lastActivityTime;
			}
		}

		/// <summary>
		/// Errors go both to the OnError hook and to the INFO log.
		/// </summary>
		public void RaiseError(int a, string b)
		{
			OnError(a, b);

			LogInfo("ERROR: " + b);
		}

		/// <summary>
		/// Log levels: 3 for DEBUG, 2 for VERB, 1 for INFO. A message is emitted only when the
		/// configured level is at least its own.
		/// </summary>
		public void LogDebug(string a)
		{
			if (GetLogLevel() >= 3)
			{
				OnLogMessage(3, a, "DEBUG");
			}
		}

		public void LogVerbose(string a)
		{
			if (GetLogLevel() >= 2)
			{
				OnLogMessage(2, a, "VERB");
			}
		}

		public void LogInfo(string a)
		{
			if (GetLogLevel() >= 1)
			{
				OnLogMessage(1, a, "INFO");
			}
		}
		
		/// <summary>
		/// Each of these detail switches needs log level 3 as well as its own flag, and all flags
		/// default to true.
		/// </summary>
		public bool IsCongestionLoggingEnabled()
		{
			return LogLevel >= 3 && logCongestion;
		}

		public bool IsFlowLoggingEnabled()
		{
			return LogLevel >= 3 && logFlow;
        }

        public bool IsRttLoggingEnabled()
        {
            return LogLevel >= 3 && logRtt;
        }

        public bool IsLossLoggingEnabled()
        {
            return LogLevel >= 3 && logLoss;
        }

        public bool IsReceivedPacketLoggingEnabled()
        {
            return LogLevel >= 3 && logReceivedPackets;
        }

		/// <summary>
		/// 启动收发工作者线程
		/// </summary>
        private void StartSenderThread()
        {
            senderThread = new System.Threading.Thread(new System.Threading.ThreadStart(SenderLoop));
            // Whether the thread keeps the process alive follows the base class's RunInBackground
            // setting.
            senderThread.IsBackground = RunInBackground;
			senderThread.Name = "QUIC-Sender-Thread";
			senderThread.Start();
        }
        /// <summary>
        /// 关闭收发工作者线程
        /// </summary>
        private void StopSenderThread()
        {
            // 通知关闭收发线程
			connectionState = StateStopped;
			// Setting Stopped first makes SenderLoop's next loop test fail. The loop then clears
			// senderThread, which ends the wait here; if no thread was ever started, the wait ends
			// at once.
			lock (SyncRoot)
			{
				while (senderThread != null)
				{
					DoEvents();
				}
			}
		}
        /// <summary>
        /// 数据发送线程
        /// </summary>
        private void SenderLoop()
        {
            // Each pass holds SyncRoot for its whole body, so it never overlaps a RunOperation
            // step.
            while (connectionState != StateStopped)
            {
				lock (SyncRoot)
				{
					// Blocked and ACK frames are queued and the loss timer is checked before
					// choosing what to send, so this pass can already carry retransmissions or
					// probes.
					QueueBlockedFrames();
					QueueAckFrames();
					CheckLossTimer();
					bool a = false;

					switch (senderMode)
					{
					// At most one packet goes out per pass, because each || stops at the first
					// success. For example, a queued Initial is sent and any queued Handshake
					// packet waits for the next pass.
					case SenderNormal:
						// 优先发送Initial包
						a = SendPackets(LevelInitial, false);

						// 其次发送Handshake包
						a = a || SendPackets(LevelHandshake, false);

						// 1-RTT data only flows after handshake confirmation. Before that, only a
						// pending 1-RTT ACK can go out through SendPendingAck.
						if (handshakeConfirmed)
						{
							// 握手完毕，开始发正常包
							a = a || SendPackets(LevelOneRtt, false);
						}
						else
						{
							a = a || SendPendingAck();
						}
						break;

					// A probe mode lasts a single pass; senderMode is set back to SenderNormal
					// right after the switch.
					case SenderProbeInitial:
						a = SendPackets(LevelInitial, true);
						break;

					case SenderProbeHandshake:
						a = SendPackets(LevelHandshake, true);
						break;

					case SenderProbeOneRtt:
						a = SendPackets(LevelOneRtt, true);
						break;
					}

					// 恢复状态
					senderMode = SenderNormal;

					// 空闲超时时，无包时发送PING保活
					if (!a)
					{
						// Keepalive applies only when the pass sent nothing and idle tracking is
						// armed.
						if (idleTimeout > 0 && lastActivityTime > 0 && keepAlive)
						{
							// Example: idleTimeout 30000 with lastActivity at 100000 ms; at 129500
							// ms, 500 ms remain, so a 1-RTT probe is sent, which becomes a PING
							// when there is no data.
							long b = idleTimeout + lastActivityTime - Runtime2.BufferOps.GetTimeMillis();
							if (b > 0 && b < 1000)
							{
								a = SendPackets(LevelOneRtt, true);
							}
						}
					}

					if (!a)
					{
						// 计算下一次
						int d = GetNextWakeup();
						// Zero or negative means no wait, so before confirmation the thread loops
						// without sleeping.
						if (d > 0)
						{
							DictionaryHelper.Wait(SyncRoot, d);
						}
					}
				}
            }

			LogDebug("Sender thread exited.");
			senderThread = null;
		}
		/// <summary>
		/// 计算下一次唤醒的超时时间
		/// </summary>
		private int GetNextWakeup()
		{
			// Before the handshake is confirmed, the sender loop never sleeps.
			if (!handshakeConfirmed)
			{
				return 0;
			}

			// 检查是否已设置定时器
			long a = receiveManager.GetNextAckAlarm();
			// Without an ACK alarm, the thread sleeps at most 20 ms per pass.
			if (a == 0)
			{
				return 20;
			}
			// Example: an alarm 7 ms away gives 7. An alarm already past gives zero or less, and
			// the caller skips the wait.
			return System.Math.Min(20, (int)(a - Runtime2.BufferOps.GetTimeMillis()));
		}

		/// <summary>
		/// 发送一个或多个数据
		/// </summary>
		private bool SendPackets(int a, bool b)
		{
			bool c = false;

			// Initial and Handshake take packets from handshakeQueue; 1-RTT builds a fresh packet
			// from pending frames and stream data.
			if (a == LevelInitial || a == LevelHandshake)
			{
				c = SendHandshakePacket(a, b);
			}
			else if (a == LevelOneRtt)
			{
				c = SendAppPacket();
			}
			if (c)
			{
				return true;
			}

			// A probe that found nothing to send still sends a PING probe, so probe passes always
			// report true.
			if (!b)
			{
				return false;
			}

			// 立即发送Ping
			SendProbe(a);

			return true;
		}

		/// <summary>
		/// 发送一个等待的确认数据包
		/// </summary>
		private bool SendPendingAck()
		{
			// Only the newest ACK frame in pendingFrames is taken and sent alone in a 1-RTT
			// packet.
			AckFrame a = null;
			int b;

			// 查找是否有Ack数据
			for (b = pendingFrames.Count - 1; b >= 0; b--)
			{
				QuicFrame c = (QuicFrame)pendingFrames[b];
                if (c is AckFrame)
                {
					a = (AckFrame)c;
					pendingFrames.RemoveAt(b);
					break;
                }
			}

			if (a == null)
            {
                return false;
            }

			// 发送
			Packet d = CreateOneRttPacketWithFrame(a);
			SendPacket(d);
			return true;
		}

		/// <summary>
		/// 发送一个Initial或Handshake数据包
		/// </summary>
		private bool SendHandshakePacket(int a, bool b)
		{
			// The first queued packet of the requested space is sent as it is.
			int c = FindQueuedPacket(handshakeQueue, a);
			SentPacket d;
			if (c < 0)
			{
				if (!b)
				{
					return false;
				}

				// 检查是否需要重发未确认的数据包
				d = lossDetector.DequeueAckElicitingPacket(a);
				// With nothing queued, a probe resends the frames of an unacknowledged
				// ack-eliciting packet in a new packet of the same space.
				if (d == null)
				{
					return false;
				}

				// The rebuilt packet is added at the end, and this index makes it the one sent
				// below.
				c = handshakeQueue.Count;
				Runtime2.ObjectList e = d.GetPacket().GetFrames();
				// 移除原来的Ack数据
				for (int f = e.Count - 1; f >= 0; f--)
				{
					if (e[f] is AckFrame)
					{
						e.RemoveAt(f);
						break;
					}
				}
				// Only the last ACK frame is removed from the old frame list; a current ACK comes
				// from the queues instead.
				Packet g;
				if (a != LevelInitial)
				{
					g = CreateHandshakePacket(e);
				}
				else
				{
					g = CreateInitialPacket(e);
				}

	            if (IsLossLoggingEnabled())
	            {
		            LogDebug("PTO timeout during handshake, resent an unacked packet: " + d.GetPacket().ToString());
	            }
				handshakeQueue.Add(g);
			}

			// The packet leaves the queue before SendPacket, so a failed send does not put it
			// back.
			Packet h = (Packet)handshakeQueue[c];
			handshakeQueue.RemoveAt(c);
			SendPacket(h);
			return true;
		}

		/// <summary>
		/// 发送一个应用相关数据
		/// </summary>
		private bool SendAppPacket()
		{
			OneRttPacket a = BuildAppPacket();
			if (a == null)
			{
				return false;
			}
			SendPacket(a);
			return true;
		}

		/// <summary>
		/// 取应用相关数据
		/// </summary>
		private OneRttPacket BuildAppPacket()
		{
			// The packet budget starts at MaxPacketPayload and shrinks to the congestion window
			// when that is smaller: a 500-byte window gives a budget of 500.
			int a = MaxPacketPayload;
			int b = 0;
			Runtime2.ObjectList c = new Runtime2.ObjectList();
            bool d = false;

            // With no congestion window left, d limits this packet to a single ACK frame and no
            // stream data.
            long e = congestionController.GetAvailableWindow();
			if (e <= 0)
            {
                d = true;
            }
            else if (e < a)
            {
				a = (int)e;
			}

			// 查看待发送的控制帧
			for (int f = pendingFrames.Count - 1; f >= 0; f--)
			{
				// Pending control frames are scanned from newest to oldest.
				QuicFrame g = (QuicFrame)pendingFrames[f];
                if (!d || g is AckFrame)
                {
					int h = g.GetEncodedSize();
					// The first frame that does not fit stops the scan and stays queued, together
					// with every older one.
					if (b + h > a)
					{
						// 没有空余空间了
						break;
					}
					c.Add(g);
					b += h;
					pendingFrames.RemoveAt(f);

                    if (d)
                    {
                        break;
                    }
				}
			}

			// Stream data needs both connection send credit and congestion room.
			if (connectionFlowController.GetAvailableSendWindow() > 0 && !d)
            {
                // Stream frames stop being added once fewer than 128 bytes of the budget remain.
                // Example: with a 1200-byte budget and 1100 used, the loop stops.
                while (sendQueue.Count > 0)
                {
                    // 多个流时，轮询每个流
                    if (128 + b > a)
                    {
                        // 没有可用空间
                        break;
                    }

                    // The first queued stream that still has send window is served. If none has
                    // any, no more stream data goes into this packet.
                    int index = 0;
                    QuicStream stream = (QuicStream)sendQueue[index];
					// 如果该流没有可用窗口就查找下一个
                    if (stream.GetFlowController().GetAvailableSendWindow() == 0)
                    {
						while (stream.GetFlowController().GetAvailableSendWindow() == 0) {
							index++;
							if (index >= sendQueue.Count) {
								break;
							}
							stream = (QuicStream)sendQueue[index];
						}
						if (index >= sendQueue.Count) {
							break;
						}
					}                        

					// Removing the stream and adding it back at the tail below rotates service
					// among streams.
					sendQueue.RemoveAt(index);

					// The stream is offered every byte the packet still has free.
					int room = a - b;
					StreamFrame frame = stream.NextStreamFrame(room);
					if (frame != null)
					{
						c.Add(frame);
						b += frame.GetEncodedSize();
					} else if (stream.IsClosing()) {
						// A closing stream with no data left emits its close frames without a
						// budget check, is reported finished, and is removed from the manager.
						Runtime2.ObjectList closeFrames = stream.GetCloseFrames();
						for (int k = 0; k < closeFrames.Count; k++)
						{
							QuicFrame closeFrame = (QuicFrame)closeFrames[k];
							c.Add(closeFrame);
							b += closeFrame.GetEncodedSize();
						}
						OnStreamFinished(stream.GetStreamId());
						streamManager.RemoveStream(stream.GetStreamId());
					}

					// 数据没有发送完重排队
					if ((!stream.IsClosing() && stream.HasPendingData()) || (stream.IsClosing() && frame != null))
					{
						// A stream goes back on the queue while it still has data. A closing
						// stream goes back only if it just produced a frame; otherwise its id
						// leaves the dedup table.
						sendQueue.Add(stream);
					} else {
						queuedStreamIds.Remove(stream.GetStreamId());
					}
				}
			}

			// Null tells SendAppPacket that there was nothing to send.
			if (c.Count == 0)
			{
				return null;
			}

			// 生成应用数据包
			return CreateOneRttPacket(c);
		}

		/// <summary>
		/// 发出探测数据
		/// </summary>
		private void SendProbe(int a)
		{
			// A probe carries a PING plus padding.
			Runtime2.ObjectList b = new Runtime2.ObjectList();
			b.Add(new PingFrame());

			Packet c = null;
			switch (a)
			{
			case LevelInitial:
				// The Initial probe is padded with 1199 bytes, which with the PING fills the
				// 1200-byte payload.
				b.Add(new PaddingFrame(1199));
				c = CreateInitialPacket(b);
				break;

			case LevelHandshake:
				// Handshake and 1-RTT probes take only 3 bytes of padding.
				b.Add(new PaddingFrame(3));
				c = CreateHandshakePacket(b);
				break;

			case LevelOneRtt:
				b.Add(new PaddingFrame(3));
				c = CreateOneRttPacket(b);
				break;
			}
            SendPacket(c);
		}

		/// <summary>
		/// 发送流控阻塞信息
		/// </summary>
		private void QueueBlockedFrames()
		{
			// A DATA_BLOCKED frame is queued only when the connection controller reports a new
			// blocked offset.
			if (connectionFlowController.UpdateBlockedOffset())
			{
				QueueFrame(new DataBlockedFrame(connectionFlowController.GetBlockedOffset()));
			}
			// Only streams waiting in sendQueue are checked for STREAM_DATA_BLOCKED.
			for (int a = 0; a < sendQueue.Count; a++)
			{
				QuicStream b = (QuicStream)sendQueue[a];
				if (b.GetFlowController().UpdateBlockedOffset())
				{
					QueueFrame(new StreamDataBlockedFrame(b.GetStreamId(), b.GetFlowController().GetBlockedOffset()));
				}
			}
		}

		/// <summary>
		/// 生成确认数据
		/// </summary>
		private void QueueAckFrames()
		{
			AckFrame a, d;

			// Before confirmation, Initial and Handshake ACKs become standalone packets on
			// handshakeQueue, and the Initial ones are padded to 1200 bytes.
			if (!handshakeConfirmed)
			{
				a = receiveManager.BuildAckFrame(LevelInitial, true);
				if (a != null)
                {
					handshakeQueue.Add(CreateInitialPacketWithFrame(a));
				}
				
				d = receiveManager.BuildAckFrame(LevelHandshake, true);
				if (d != null)
                {
					handshakeQueue.Add(CreateHandshakePacketWithFrame(d));
				}
            }
			// 1-RTT ACKs always go into pendingFrames, to be carried by the next 1-RTT packet.
			AckFrame f = receiveManager.BuildAckFrame(LevelOneRtt, true);
			if (f != null)
			{
				QueueFrame(f);
			}
		}

		/// <summary>
		/// 丢包检测定时器到期时处理
		/// </summary>
        private void CheckLossTimer()
        {
			// A timer value of 0 means no timer is set; the timeout fires only once the current
			// time is past it.
			long a = lossDetector.LossDetectionTimer;
			if (a > 0 && Runtime2.BufferOps.GetTimeMillis() > a)
			{
				lossDetector.OnLossDetectionTimeout();
            }
		}

		/// <summary>
		/// 发送Retry信息
		/// </summary>
		private void SendRetry()
		{
			if (datagramSender != null)
			{
				RetryPacket a = new RetryPacket();
				a.SetVersion(quicVersion);
				a.SetDestConnectionId(connectionIds.GetDestinationConnectionId());
				a.SetSourceConnectionId(connectionIds.GetSourceConnectionId());

				byte[] b = HexFormatter.BuildToken(true, GetRemoteAddress(), connectionIds.GetLocalConnectionId(), connectionIds.GetSourceConnectionId());

				a.SetToken(b);
				
				SendCryptoData(null);
			}
		}

		/// <summary>
		/// 按当前会话状态发送握手数据
		/// </summary>
		/// <param name="a">握手数据</param>
		public void SendCryptoData(byte[] a)
		{
			Packet b = null;

			// What gets built depends on the connection state; other states send nothing.
			switch (connectionState)
			{
			case StateConnecting:
			case StateRetried:
				// 发送初始化连接包
				Runtime2.ObjectList c = new Runtime2.ObjectList();
				// The current source id is recorded as InitialSourceConnectionId before the
				// ClientHello carries the local transport parameters.
				localParameters.InitialSourceConnectionId = connectionIds.GetSourceConnectionId();
				LogVerbose("Transport Parameter: " + localParameters.ToString());
				byte[] d = tlsHandshake.CreateClientHello(localParameters);
				CryptoFrame e = new CryptoFrame(0, d);
				c.Add(e);

				AckFrame o = receiveManager.BuildAckFrame(LevelInitial, true);
				if (o != null)
                {
					c.Add(o);
                }

				// 长度不够时补充PADDING
				c.Add(new PaddingFrame(MaxPacketPayload - d.Length - (o == null ? 0 : o.GetEncodedSize())));

				// Padding fills the payload to 1200 bytes. Example: a 300-byte ClientHello with a
				// 10-byte ACK gets 890 bytes of padding.
				InitialPacket p = CreateInitialPacket(c);
				// Initial secrets come from this packet's destination id and are derived before
				// the sender thread writes the packet.
				tlsHandshake.DeriveInitialSecrets(p.GetDestConnectionId());
				handshakeQueue.Add(p);
				break;

			case StateHandshake:
				// 握手包
				Runtime2.ObjectList s = new Runtime2.ObjectList();
				// The given handshake bytes always go at crypto offset 0, padded the same way as
				// the Initial.
				CryptoFrame x = new CryptoFrame(0, a);
				s.Add(x);

				AckFrame y = receiveManager.BuildAckFrame(LevelHandshake, true);
				if (y != null)
                {
					s.Add(y);
                }
				s.Add(new PaddingFrame(MaxPacketPayload - a.Length - (y == null ? 0 : y.GetEncodedSize())));

				HandshakePacket handshakePacket = CreateHandshakePacket(s);
				handshakeQueue.Add(handshakePacket);

				// A connection without a datagram sender drops its Initial keys and queued Initial
				// packets once its first Handshake packet is queued.
				if (IsServer())
				{
					DiscardKeys(LevelInitial);
				}
				break;

			case StateConnected:
				// In the Connected state the argument is not used; an empty 1-RTT packet is sent
				// at once.
				OneRttPacket hr = new OneRttPacket();
				hr.SetDestConnectionId(connectionIds.GetDestinationConnectionId());
				hr.SetPacketNumber(lossDetector.MinRtt++);
				hr.SetDestConnectionId(connectionIds.GetDestinationConnectionId());
				b = hr;
				SendPacket(b);
				break;
			}
		}


		/// <summary>
		/// 发送一个数据包
		/// </summary>
		private void SendPacket(Packet a)
		{
			try
			{
				// The one 1500-byte buffer is reused for every packet, so sends depend on the
				// callers holding SyncRoot.
				sendBuffer.Reset();
				a.WriteTo(sendBuffer, tlsHandshake);
				// The packet is tracked for loss detection before it is transmitted.
				lossDetector.TrackSentPacket(a);

				if (GetLogLevel() >= 2)
				{
					// 记录发出的数据包
					LogVerbose("==>" + a.ToString());
				}

				// With a datagram sender, the bytes are copied out and handed to it with the
				// peer's address.
				if (datagramSender != null)
				{
					byte[] b = sendBuffer.ToArray();
	                datagramSender.SendDatagram(b, GetPeerHost(), GetPeerPort());
				}
				else
				{
					while (true)
					{
						try
						{
							// On the other path, a would-block result marks the socket not ready,
							// and sending waits until OnRestart sets it ready again before
							// retrying.
							while (!socketReady)
							{
								DoEvents();
							}
							SendBytes(sendBuffer.GetBuffer(), 0, sendBuffer.GetLength());
							break;
						}
						catch (CryptoException x)
						{
							if (x.GetCode() == ErrorWouldBlock)
							{
								socketReady = false;
								continue;
							}
							throw x;
						}
					}
				}
				
				// 判断是否启动超时计时器
				if (lastReceiveTime > 0 && a.HasRetransmittableFrame())
				{
					// Only the first retransmittable send after a receive restarts the idle clock.
					lastActivityTime = Runtime2.BufferOps.GetTimeMillis();
					lastReceiveTime = 0;
				}
			}
			catch (Exception)
			{
				// No send failure is thrown; it only reaches the OnError hook.
				OnError(ErrorSendFailed, "Failed to send packet.");
			}
		}

		/// <summary>
		/// 检查指定类型的数据包是否已经在队列中
		/// </summary>
		private int FindQueuedPacket(Runtime2.ObjectList a, int b)
		{
			// Returns the index of the first queued packet in the requested space, or -1 when
			// there is none.
			if (a == null || a.Count == 0)
			{
				return -1;
			}

			int c = 0;
			for (; c < a.Count; c++)
			{
				Packet d = (Packet)a[c];
				if (b == LevelInitial)
				{
					if (!(d is InitialPacket))
					{
						continue;
					}
					break;
				}
				else if (b == LevelHandshake)
				{
					if (!(d is HandshakePacket))
					{
						continue;
					}
					break;
				}
				else if (b == LevelOneRtt && !(d is OneRttPacket))
				{
					continue;
				}
				// A space value other than the three known ones matches the first packet in the
				// list.
				break;
			}

			if (c < a.Count)
			{
				return c;
			}

			return -1;
		}

		/// <summary>
		/// 生成初始化数据包
		/// </summary>
		private InitialPacket CreateInitialPacketWithFrame(QuicFrame a)
		{
			Runtime2.ObjectList b = new Runtime2.ObjectList();
			b.Add(a);
			// The padding makes the frames add up to the 1200-byte payload.
			b.Add(new PaddingFrame(MaxPacketPayload - a.GetEncodedSize()));

			return CreateInitialPacket(b);
		}

		/// <summary>
		/// 封装一个初始包
		/// </summary>
		private InitialPacket CreateInitialPacket(Runtime2.ObjectList a)
		{
			InitialPacket b = new InitialPacket();
			b.SetVersion(quicVersion);
			b.SetSourceConnectionId(connectionIds.GetSourceConnectionId());
			b.SetDestConnectionId(connectionIds.GetDestinationConnectionId());
			// Initial packet numbers come from the loss detector's LatestRtt counter, which is
			// increased after each use.
			b.SetPacketNumber(lossDetector.LatestRtt++);
			// Every Initial carries the current retry token, which is empty before a Retry.
			b.SetToken(retryToken);
		
			for (int d = 0; d < a.Count; d++)
			{
				QuicFrame f = (QuicFrame)a[d];
				b.AddFrame(f);
			}
			return b;
		}

		/// <summary>
		/// 生成握手数据包
		/// </summary>
		private HandshakePacket CreateHandshakePacketWithFrame(QuicFrame a)
		{
			Runtime2.ObjectList b = new Runtime2.ObjectList();
			b.Add(a);
			return CreateHandshakePacket(b);
		}

		/// <summary>
		/// 封装一个握手包
		/// </summary>
		private HandshakePacket CreateHandshakePacket(Runtime2.ObjectList a)
		{
			HandshakePacket b = new HandshakePacket();
			b.SetVersion(quicVersion);
			b.SetSourceConnectionId(connectionIds.GetSourceConnectionId());
			b.SetDestConnectionId(connectionIds.GetDestinationConnectionId());
			// Handshake packet numbers come from the SmoothedRtt counter, and 1-RTT packets from
			// MinRtt.
			b.SetPacketNumber(lossDetector.SmoothedRtt++);
			b.SetSourceConnectionId(connectionIds.GetSourceConnectionId());
			b.SetDestConnectionId(connectionIds.GetDestinationConnectionId());
            
            for (int d = 0; d < a.Count; d++)
			{
				QuicFrame f = (QuicFrame)a[d];
				b.AddFrame(f);
			}
			return b;
		}

		/// <summary>
		/// 生成应用数据包
		/// </summary>
		private OneRttPacket CreateOneRttPacketWithFrame(QuicFrame a)
		{
			Runtime2.ObjectList b = new Runtime2.ObjectList();
			b.Add(a);
			return CreateOneRttPacket(b);
		}

		/// <summary>
		/// 封装一个1-RTT包
		/// </summary>
		private OneRttPacket CreateOneRttPacket(Runtime2.ObjectList a)
		{
			// Any due 1-RTT ACK is appended to the caller's own list before the packet is built.
			AckFrame b = receiveManager.BuildAckFrame(LevelOneRtt, true);
			if (b != null)
			{
				a.Add(b);
			}
			OneRttPacket c = new OneRttPacket();
			c.SetDestConnectionId(connectionIds.GetDestinationConnectionId());
			c.SetPacketNumber(lossDetector.MinRtt++);
			c.SetDestConnectionId(connectionIds.GetDestinationConnectionId());
            
            for (int f = 0; f < a.Count; f++)
			{
				c.AddFrame((QuicFrame)a[f]);
			}
			return c;
		}


		public bool CanSendData()
		{
			// A connection with a datagram sender can always send; the other side must first have
			// its handshake confirmed or a Handshake ACK.
			return !IsServer() || (handshakeConfirmed || handshakeAcked);
		}
		public bool IsHandshakeConfirmed()
		{
			return handshakeConfirmed;
		}
		public bool IsRunning()
		{
			// False while SendPacket is waiting out a would-block result.
			return socketReady;
		}

		public TlsHandshake GetHandshake()
		{
			return tlsHandshake;
		}
		public RttStats GetRttEstimator()
		{
			return rttStats;
		}
		public ConnectionFlowController GetFlowController()
		{
			return connectionFlowController;
		}
		public TransportParameters GetPeerParameters()
		{
			return peerParameters;
		}

		public long GetAvailableCredit()
		{
			// No credit is offered while the socket is blocked.
			if (!IsRunning())
			{
				return 0;
			}

			// Credit is the smaller of the congestion room and the connection flow window: a
			// 3000-byte window with 1000 bytes of flow credit gives 1000.
			return System.Math.Min(congestionController.GetAvailableWindow(), connectionFlowController.GetAvailableSendWindow());
		}
		
		public void MarkSentPacketAcked(SentPacket a)
		{
			congestionController.OnPacketSent(a.PacketSize);
		}
		public void HandleAckedPackets(Runtime2.ObjectList a)
		{
			// Congestion control sees every acknowledged packet; only 1-RTT packets are also
			// walked frame by frame.
			congestionController.OnPacketsAcked(a);
		
			// Stream frames tell their stream which bytes arrived; frames for removed streams are
			// only logged.
			for (int c = 0; c < a.Count; c++)
			{
				SentPacket d = (SentPacket)a[c];

				Packet e = d.GetPacket();
                if (e is OneRttPacket)
                {
					// 根据确认的数据包，删除对端已收到的内容
					Runtime2.ObjectList f = e.GetFrames();
					for (int o = 0; o < f.Count; o++)
					{
						QuicFrame p = (QuicFrame)f[o];
						if (p is StreamFrame)
						{
							// 流数据
							StreamFrame s = (StreamFrame)p;
							QuicStream x = streamManager.GetStream(s.StreamId);
							if (x != null)
							{
								x.OnFrameAcked(s);
							}
							else
							{
								LogVerbose("Discard Ack Frames: " + s.ToString());
							}
						}
						else if (p is AckFrame)
						{
							// receiveManager learns that an ACK frame it sent was itself
							// acknowledged.
							receiveManager.OnAckFrameSent(e.GetPacketSpace(), (AckFrame)p);
						}
					}
                }
            }
		}
		public void HandleLostPackets(Runtime2.ObjectList a)
		{
			// Congestion control is told about the losses before anything is queued for resending.
			congestionController.OnPacketsLost(a);
			for (int c = 0; c < a.Count; c++)
			{
				SentPacket d = (SentPacket)a[c];

				// 重发丢失的数据
				Packet e = d.GetPacket();
				long oldNumber = e.GetPacketNumber();
                // Lost Initial and Handshake packets are re-queued whole as the same object, with
                // a new number from their space's counter.
                if (e is InitialPacket)
                {
					e.SetPacketNumber(lossDetector.LatestRtt++);
					handshakeQueue.Add(e);
					LogVerbose("Retransmit packet: OldPkNum(" + oldNumber + "), NewPkNum(" + e.GetPacketNumber() + ")");
                }
				else if (e is HandshakePacket)
				{
					e.SetPacketNumber(lossDetector.SmoothedRtt++);
					handshakeQueue.Add(e);
					LogVerbose("Retransmit packet: OldPkNum(" + oldNumber + "), NewPkNum(" + e.GetPacketNumber() + ")");
                }
				else if (e is OneRttPacket)
				{
					// 逐个分析各数据块，准备重发
					Runtime2.ObjectList frames = e.GetFrames();
					// Lost 1-RTT packets are split up: stream frames go back to their stream and
					// the stream is re-queued, while every other frame, ACKs included, returns to
					// pendingFrames.
					for (int k = 0; k < frames.Count; k++)
					{
						QuicFrame frame = (QuicFrame)frames[k];
						if (frame is StreamFrame)
						{
							// 流数据
							StreamFrame streamFrame = (StreamFrame)frame;

							QuicStream stream = streamManager.GetStream(streamFrame.StreamId);
							if (stream != null)
							{
								stream.OnFrameLost(streamFrame);

								// 重新排队发送
								EnqueueStream(stream);
							}
						}
						else
						{
							this.pendingFrames.Add(frame);
						}
					}
				}
				else
				{
					// Packets of any other type are only reported with code -1.
					RaiseError(-1, "Unhandled loss packet for: " + e.GetHeaderByte());
				}
			}
		}
		
		public void SetProbeMode(int a, bool b)
		{
			lock (SyncRoot)
			{
				// A non-probe request for the 1-RTT space is reported and ignored.
				if (!b && a == LevelOneRtt)
				{
					RaiseError(-1, "Error: Required to sending APP ack eliciting packet when it's not PTO timeout");
					return;
				}
				// The mode is taken up by the next SenderLoop pass, which holds the same lock.
				switch (a)
				{
				case LevelInitial:
					senderMode = SenderProbeInitial;
					break;
				case LevelHandshake:
					senderMode = SenderProbeHandshake;
					break;
				case LevelOneRtt:
					senderMode = SenderProbeOneRtt;
					break;
				}
			}
		}

		public void OnIdle()
		{
		} 
		/// <summary>
		/// 丢弃指定数据包空间的密钥和待发送数据包
		/// </summary>
		/// <param name="a">数据包空间</param>
		public void DiscardKeys(int a)
		{
			// Sent-packet tracking for the space is dropped, and the dropped packets are handed to
			// congestion control.
			Runtime2.ObjectList b = lossDetector.DiscardSpace(a);
			congestionController.OnPacketsDiscarded(b);

			// Queued packets of the space are removed back to front, so that removing one does not
			// shift the indexes still to be checked.
			for (int c = handshakeQueue.Count - 1; c >= 0; c--)
			{
				Packet d = (Packet)handshakeQueue[c];
				if (d.GetPacketSpace() == a)
				{
					handshakeQueue.RemoveAt(c);
				}
			}
			// These flags make HandlePacket drop later packets from the discarded space.
			if (a == LevelInitial)
			{
				initialKeyDiscarded = true;
				LogVerbose("Discard Initial Key");
            }
            else if (a == LevelHandshake)
            {
                handshakeKeyDiscarded = true;
				LogVerbose("Discard Handshake Key");
			}
		}

		public bool IsMigrating()
		{
			return false;
		}

		public void SendFlowControlUpdate(bool a, long b)
		{
			// false queues a connection MAX_DATA; true queues MAX_STREAM_DATA for stream b.
			if (!a)
			{
				QueueFrame(new MaxDataFrame(connectionFlowController.GetReceiveWindowUpdate()));
			}
			else
			{
				// The stream is looked up and used without a null check.
				QuicStream c = streamManager.GetStream(b);
				QueueFrame(new MaxStreamDataFrame(b, c.GetFlowController().GetReceiveWindowUpdate()));
			}
		}

		public void ApplyPeerTransportParameters()
		{
			// 确定对端传输参数
			peerParameters = tlsHandshake.GetPeerTransportParameters();
			LogVerbose("Transport Parameter (Peer): " + peerParameters.ToString());

			// The peer's initial MAX_DATA becomes the connection send window.
			connectionFlowController.UpdateSendWindow(peerParameters.InitialMaxData);

			// The idle timeout is the smaller of the two nonzero values: peer 30000 and local 0
			// give 30000, peer 30000 and local 10000 give 10000, and both 0 give 0, which disables
			// it.
			if (peerParameters.MaxIdleTimeout != 0 || localParameters.MaxIdleTimeout != 0)
			{
				idleTimeout = (peerParameters.MaxIdleTimeout != 0 && (localParameters.MaxIdleTimeout == 0 || peerParameters.MaxIdleTimeout < localParameters.MaxIdleTimeout) ? peerParameters.MaxIdleTimeout : localParameters.MaxIdleTimeout);
			}
			else
			{
				idleTimeout = 0;
			}
			
			// 流数量限制
			streamManager.SetLocalMaxBidiStreams(localParameters.InitialMaxStreamsBidi);
			streamManager.SetLocalMaxUniStreams(localParameters.InitialMaxStreamsUni);
			// Local limits cap the streams the peer may open, and the peer's limits cap the
			// streams this side may open.
			streamManager.SetMaxBidiStreams(peerParameters.InitialMaxStreamsBidi);
			streamManager.SetMaxUniStreams(peerParameters.InitialMaxStreamsUni);
		}

		public void OnHandshakeConfirmed()
		{
			// Queued 1-RTT packets are replayed first; only a connection with a datagram sender
			// confirms the handshake here.
			OnKeyAvailable(LevelOneRtt);
            if (!IsServer())
            {
                ConfirmHandshake();
			}
		}

		public void ConfirmHandshake()
		{
			// Setting this switches SenderLoop to sending 1-RTT data and to the timed waits in
			// GetNextWakeup.
			handshakeConfirmed = true;

			// 重置加密缓冲区
			initialCryptoStream.Reset();
			// Both crypto reassembly buffers are emptied before the Handshake keys and queued
			// Handshake packets are dropped.
			handshakeCryptoStream.Reset();
			// 丢掉Handshake Key
			DiscardKeys(LevelHandshake);
		}

		public void QueueFrame(QuicFrame a)
		{
			pendingFrames.Add(a);
		}

		/// <summary>
		/// 密钥可用时，解密之前缓存的数据包
		/// </summary>
		/// <param name="a">数据包空间</param>
		public void OnKeyAvailable(int a)
		{
			// Nothing is ever queued for the Initial space, so there is nothing to replay.
			if (a == LevelInitial)
			{
				return;
			}
			else if (a == LevelHandshake)
			{
				LogDebug("Handshake key is available");
				if (pendingHandshakePackets.Count > 0)
				{
					LogDebug("Pending Handshake packets count: " + pendingHandshakePackets.Count + ", try to decrypt them");
					// Each queued datagram goes back through ProcessDatagram, and events are fired
					// after each one. A failure is reported and the rest are still tried.
					for (int x = 0; x < pendingHandshakePackets.Count; x++)
					{
						try
						{
							ProcessDatagram((byte[])pendingHandshakePackets[x], GetRemoteAddress(), GetRemotePort());
							FireEvents();
						}
						catch (Exception a2)
						{
							RaiseError(CryptoException.GetErrorCode(a2), "Failed to parse the queued handshake packet: " + CryptoException.GetMessage(a2));
						}
					}
					// The list is cleared after the replay, whether or not the replays succeeded.
					pendingHandshakePackets.Clear();
				}
            }
			else if (a == LevelOneRtt)
            {
				LogDebug("App key is available");
				if (pendingAppPackets.Count > 0)
				{
					LogDebug("Pending App packets count: " + pendingAppPackets.Count + ", try to decrypt them");
					for (int y = 0; y < pendingAppPackets.Count; y++)
					{
						try
						{
							ProcessDatagram((byte[])pendingAppPackets[y], GetRemoteAddress(), GetRemotePort());
							FireEvents();
						}
						catch (Exception a3)
						{
							RaiseError(CryptoException.GetErrorCode(a3), "Failed to parse the queued App packet: " + CryptoException.GetMessage(a3));
						}
					}
					pendingAppPackets.Clear();
				}
			}
		}

		private void EnqueueStream(QuicStream a)
		{
			// 检查去重
			if (DictionaryHelper.Get(queuedStreamIds, a.GetStreamId()) == null)
			{
				// The id table keeps a stream on sendQueue at most once; BuildAppPacket or a
				// STOP_SENDING removes the id again.
				DictionaryHelper.Put(queuedStreamIds, a.GetStreamId(), a.GetStreamId());
				sendQueue.Add(a);
			}
		}
		private void InitializeState()
		{
			// The TLS object is created once and reset on later calls, so a set certificate or
			// server name is kept if Reset leaves it.
			if (tlsHandshake == null)
			{
				tlsHandshake = new TlsHandshake(this);
			}
			else
			{
				tlsHandshake.Reset();
			}

			// Peer parameters and connection ids start over on every connect.
			peerParameters = null;
			connectionIds = new ConnectionIdSet();
			
			streamManager = new StreamManager(this);
			lossDetector = new LossDetector(this);
			receiveManager = new ReceiveManager(this);
			rttStats = new RttStats();

			congestionController = new CongestionController(this);

			// The connection flow controller is built from the stream window settings.
			connectionFlowController = new ConnectionFlowController(this, initialStreamWindow, maxStreamWindow);

			// 发送线程
			senderMode = SenderNormal;

			handshakeConfirmed = false;
			handshakeAcked = false;

			// New queues drop any frames, packets or streams still pending from an earlier
			// session.
			queuedStreamIds = new Hashtable();
			sendQueue = new Runtime2.ObjectList();
			pendingFrames = new Runtime2.ObjectList();
			handshakeQueue = new Runtime2.ObjectList();

			initialKeyDiscarded = false;
			handshakeKeyDiscarded = false;

			idleTimeout = -1;
			lastReceiveTime = -1;
			lastActivityTime = -1;

			retryToken = ConnectionDefaults.EmptyConnectionId;

			initialCryptoStream.Reset();
			handshakeCryptoStream.Reset();

			pendingHandshakePackets.Clear();
			pendingAppPackets.Clear();
		}
		
		/// <summary>
		/// Event hooks with empty bodies; subclasses override them to receive connection, stream
		/// and log events.
		/// </summary>
		public virtual void OnConnectionClosed(int code, String msg)
		{
		}

		public virtual void OnLog(string host, int port, string params0) {
		}
		
		public virtual void OnDisconnected(int code, String msg)
		{
		}

		public override void OnError(int code, String msg)
		{
		}

		public override void OnRestart()
		{
			// Marking the socket ready ends the wait in SendPacket after a would-block result.
			socketReady = true;
		}
		
		public virtual void OnLogMessage(int level, String log, String tag)
		{
		}

		public virtual void OnStreamClosed(long sid)
		{
		}
		public virtual void OnStreamOpened(long sid)
		{
		}
		public virtual void OnStreamData(long sid, byte[] buf, int offset, int len)
		{
		}
		
		public virtual void OnStreamFinished(long sid)
		{
		}

		public virtual void OnStatusMessage(String thumb)
		{
		}

		public virtual void OnHandshakeData(byte[] rid, String remoteHost, string remoteIP, String localHost, bool[] turn)
		{
		}
		public virtual void OnTlsData(String key, byte[] rid, String remoteHost, string remoteIP, String localHost, bool[] turn)
		{
		}
		
		public virtual void OnHeaderEvent(String subServer, String params0)
		{
		}
		
		public virtual void OnSessionEvent(String notiServer, String subServer, String subParams, int[] serverports, String[] subServerIP, String[] params1, String[] params2)
		{
		}
	}
}
