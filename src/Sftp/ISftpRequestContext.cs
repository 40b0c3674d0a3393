using System;
using System.Collections;
using System.Security.Cryptography;
using System.Threading;
using App.Crypto.Support;
using Certificates;

namespace Sftp
{
	/// <summary>
	/// The SSH transport (RFC 4253) and connection layer (RFC 4254) over a SecureTcpClient: the
	/// version exchange, KEXINIT and the choice of algorithms, the binary packet layer (padding,
	/// encryption, MAC, sequence numbers), NEWKEYS and rekeying, the service request, the channel
	/// table with its windows, and the message loop that routes what arrives. The key exchange
	/// itself (its messages, the exchange hash and the host-key check) belongs to the client
	/// class above, which App.Crypto.Support names SshTransport and SshClient.
	///
	/// Messages are buffers whose payload (the message type first) starts after the five bytes of
	/// the packet header: received packets are read in place, and SshTransport.CreateMessage starts new ones that
	/// way. RequestFieldCodec.CreateFromByte starts its messages after eight reserved bytes.
	/// Received messages reach their handlers positioned after the message type.
	/// </summary>
	internal class ISftpRequestContext : SecureTcpClient
	{
		public const int MsgDisconnect = 1;
		public const int MsgIgnore = 2;
		public const int MsgUnimplemented = 3;
		public const int MsgDebug = 4;
		public const int MsgServiceRequest = 5;
		public const int MsgServiceAccept = 6;
		public const int MsgExtInfo = 7;
		public const int MsgKexInit = 20;
		public const int MsgNewKeys = 21;
		public const int MsgUserAuthSuccess = 52;
		public const int MsgGlobalRequest = 80;
		public const int MsgRequestSuccess = 81;
		public const int MsgRequestFailure = 82;
		public const int MsgChannelOpen = 90;
		public const int MsgChannelOpenConfirmation = 91;
		public const int MsgChannelOpenFailure = 92;
		public const int MsgChannelWindowAdjust = 93;
		public const int MsgChannelData = 94;
		public const int MsgChannelExtendedData = 95;
		public const int MsgChannelEof = 96;
		public const int MsgChannelClose = 97;
		public const int MsgChannelRequest = 98;
		public const int MsgChannelSuccess = 99;
		public const int MsgChannelFailure = 100;

		public const int HeaderLength = 5;
		public const int CodecHeaderLength = 8;

		public const int ErrorProtocol = 1100;
		public const int ErrorDisconnected = 1101;
		public const int ErrorMac = 1102;
		public const int ErrorNoAlgorithm = 1103;
		public const int ErrorChannelOpen = 1104;
		public const int ErrorBadPacket = 1105;
		public const int ErrorNoChannels = 1106;
		public const int ErrorServerDisconnect = 1112;

		public const string DefaultKexAlgorithms = "curve25519-sha256,curve25519-sha256@libssh.org,ecdh-sha2-nistp256,ecdh-sha2-nistp384,ecdh-sha2-nistp521,diffie-hellman-group-exchange-sha256,diffie-hellman-group16-sha512,diffie-hellman-group18-sha512,diffie-hellman-group14-sha256,diffie-hellman-group14-sha1,diffie-hellman-group-exchange-sha1,diffie-hellman-group1-sha1";
		public const string DefaultHostKeyAlgorithms = "ssh-ed25519,ecdsa-sha2-nistp256,ecdsa-sha2-nistp384,ecdsa-sha2-nistp521,rsa-sha2-512,rsa-sha2-256,ssh-rsa,ssh-dss";
		public const string DefaultCiphers = "aes256-ctr,aes192-ctr,aes128-ctr,aes256-gcm@openssh.com,aes128-gcm@openssh.com,chacha20-poly1305@openssh.com,aes256-cbc,aes192-cbc,aes128-cbc,3des-ctr,3des-cbc,blowfish-cbc,arcfour256,arcfour128,arcfour";
		public const string DefaultMacs = "hmac-sha2-256,hmac-sha2-512,hmac-sha1,hmac-ripemd160,hmac-sha1-96,hmac-md5,hmac-md5-96";
		public const string DefaultCompression = "none";
		public const string DefaultPubKeyAlgorithms = "rsa-sha2-256,rsa-sha2-512,ssh-rsa,ssh-dss,ecdsa-sha2-nistp256,ecdsa-sha2-nistp384,ecdsa-sha2-nistp521,ssh-ed25519,ssh-ed448";

		private const int MaxPacketLength = 256 * 1024 + 64;
		private const long RekeyBytes = 1L << 30;

		// settings
		protected internal string ClientVersion = "SSH-2.0-SSH Client";
		protected internal string KexAlgorithms = DefaultKexAlgorithms;
		protected internal string HostKeyAlgorithms = DefaultHostKeyAlgorithms;
		protected internal string Ciphers = DefaultCiphers;
		protected internal string Macs = DefaultMacs;
		protected internal string Compressions = DefaultCompression;
		protected internal string PubKeyAlgorithms = DefaultPubKeyAlgorithms;
		protected internal bool SendExtInfo = true;
		protected internal bool FlowControl = true;
		protected internal int ExtendedDataType;
		protected internal int LocalWindow = 2 * 1024 * 1024;
		protected internal int LocalMaxPacket = 32768;
		protected internal int MaxChannels = 1024;
		protected internal long RekeyLimit = RekeyBytes;

		// negotiated
		protected internal string ServerVersion = "";
		protected internal string KexAlgorithm = "";
		protected internal string HostKeyAlgorithm = "";
		protected internal string CipherOut = "none";
		protected internal string CipherIn = "none";
		protected internal string MacOut = "none";
		protected internal string MacIn = "none";
		protected internal string CompressionOut = "none";
		protected internal string CompressionIn = "none";
		protected internal byte[] ClientKexInitPayload = new byte[0];
		protected internal byte[] ServerKexInitPayload = new byte[0];
		protected internal byte[] SessionId = new byte[0];
		protected internal byte[] ServerHostKey = new byte[0];
		protected internal string ServerSigAlgs = "";
		protected internal bool StrictKex;

		// the key exchange in progress: 0 none, 1 KEXINIT exchanged, 2 group received, 3 reply
		// verified, 4 new keys in use
		protected internal int KexState;
		protected internal bool KexInProgress;
		protected internal bool KexInitSent;
		protected internal bool NewKeysSent;
		protected internal bool Authenticated;
		protected internal bool FirstKex = true;
		private bool versionReceived;
		private bool serviceAccepted;
		private bool closing;
		private readonly ArrayList heldMessages = new ArrayList();

		// derived keys: client to server, then server to client
		protected internal byte[] IvOut = new byte[0];
		protected internal byte[] KeyOut = new byte[0];
		protected internal byte[] MacKeyOut = new byte[0];
		protected internal byte[] IvIn = new byte[0];
		protected internal byte[] KeyIn = new byte[0];
		protected internal byte[] MacKeyIn = new byte[0];

		// packet layer
		private readonly PacketState outgoing = new PacketState();
		private readonly PacketState incoming = new PacketState();
		private readonly ByteBuffer input = new ByteBuffer();
		private byte[] firstBlock;
		private long bytesSinceKex;

		// channels, keyed by the local channel number as a string
		protected internal Hashtable Channels = new Hashtable();
		protected internal int NextChannel;
		private readonly ArrayList waiters = new ArrayList();

		private sealed class PacketState
		{
			public uint Sequence;
			public string CipherName = "none";
			public ICryptoTransform Cipher;
			public PacketCipher Aead;
			public byte[] Nonce;
			public int BlockSize = 8;
			public KeyedHashAlgorithm Mac;
			public int MacLength;

			public void Clear()
			{
				CipherName = "none";
				Cipher = null;
				Aead = null;
				Nonce = null;
				BlockSize = 8;
				Mac = null;
				MacLength = 0;
			}
		}

		private sealed class Waiter
		{
			public byte[] Types;
			public int Channel = -1;
			public DataBuffer Reply;
		}

		public ISftpRequestContext(object owner, System.Net.Sockets.Socket socket, object context) : base(owner, socket, context)
		{
		}

		// ---- message buffers

		/// <summary>
		/// A new outgoing message: room for the packet header, then the message type.
		/// </summary>
		public static BinaryBuffer CreateMessage(int type)
		{
			BinaryBuffer message = new BinaryBuffer();
			message.WriteUInt32(0);
			message.WriteByteValue(0);
			message.WriteByteValue(type);
			return message;
		}

		/// <summary>
		/// The type of a received or new message.
		/// </summary>
		public static int GetMessageType(DataBuffer message)
		{
			return message.GetByte(PayloadOffset(message)) & 0xFF;
		}

		/// <summary>
		/// The first byte of a buffer that holds a bare packet (an SFTP packet, for instance).
		/// </summary>
		public static int GetPacketType(DataBuffer packet)
		{
			return packet.GetByte(0) & 0xFF;
		}

		public static void IncrementNonce(byte[] nonce)
		{
			for (int i = nonce.Length - 1; i >= nonce.Length - 8 && i >= 0; i--)
			{
				if (++nonce[i] != 0)
				{
					break;
				}
			}
		}

		private static int PayloadOffset(DataBuffer message)
		{
			return message is BinaryBuffer ? HeaderLength : CodecHeaderLength;
		}

		private static byte[] Payload(DataBuffer message)
		{
			int offset = PayloadOffset(message);
			return message.GetBytes(offset, message.GetLength() - offset);
		}

		// ---- settings

		public void SetKexAlgorithms(string value) { KexAlgorithms = CheckList(value, "KexAlgorithms"); }

		public void SetHostKeyAlgorithms(string value) { HostKeyAlgorithms = CheckList(value, "SSHHostKeyAlgorithms"); }

		public void SetCiphers(string value) { Ciphers = CheckList(value, "SSHEncryptionAlgorithms"); }

		public void SetMacs(string value) { Macs = CheckList(value, "SSHMacAlgorithms"); }

		public void SetCompressions(string value) { Compressions = CheckList(value, "SSHCompressionAlgorithms"); }

		private static string CheckList(string value, string name)
		{
			string list = (value ?? "").Replace(" ", "");
			if (list.Length == 0)
			{
				throw new CryptoException(ErrorInvalidArgument, name + " cannot be empty.");
			}
			return list;
		}

		public bool IsFlowControlEnabled() { return FlowControl; }

		public void SetFlowControlEnabled(bool value) { FlowControl = value; }

		public int GetExtendedDataType() { return ExtendedDataType; }

		public bool IsAuthenticated() { return Authenticated; }

		/// <summary>
		/// Ready for channel traffic: connected, logged in and not between key exchanges.
		/// </summary>
		protected internal virtual bool IsReady()
		{
			return IsConnected() && Authenticated && !closing;
		}

		protected internal virtual void LogMessage(string message)
		{
			WriteLog(2, message);
		}

		/// <summary>
		/// A log line at a level (1 info, 2 verbose, 3 debug); it is passed on when the log level
		/// reaches it.
		/// </summary>
		protected internal void WriteLog(int level, string message)
		{
			if (level <= GetLogLevel())
			{
				LogDetail(level, message, "SSH");
			}
		}

		protected internal override string GetOrSetOption(ConfigAccessor option)
		{
			if (option.Is("SSHKeyExchangeAlgorithms") || option.Is("KexAlgorithms"))
			{
				if (option.IsGet())
				{
					return KexAlgorithms;
				}
				SetKexAlgorithms(option.GetRawValue());
				return "";
			}
			if (option.Is("SSHHostKeyAlgorithms"))
			{
				if (option.IsGet())
				{
					return HostKeyAlgorithms;
				}
				SetHostKeyAlgorithms(option.GetRawValue());
				return "";
			}
			if (option.Is("SSHEncryptionAlgorithms"))
			{
				if (option.IsGet())
				{
					return Ciphers;
				}
				SetCiphers(option.GetRawValue());
				return "";
			}
			if (option.Is("SSHMacAlgorithms"))
			{
				if (option.IsGet())
				{
					return Macs;
				}
				SetMacs(option.GetRawValue());
				return "";
			}
			if (option.Is("SSHCompressionAlgorithms"))
			{
				if (option.IsGet())
				{
					return Compressions;
				}
				SetCompressions(option.GetRawValue());
				return "";
			}
			if (option.IsGet())
			{
				if (option.Is("KeyExchangeAlgorithm"))
				{
					return KexAlgorithm;
				}
				if (option.Is("ServerHostKeyAlgorithm"))
				{
					return HostKeyAlgorithm;
				}
				if (option.Is("OutboundEncryptionAlgorithm"))
				{
					return CipherOut;
				}
				if (option.Is("InboundEncryptionAlgorithm"))
				{
					return CipherIn;
				}
				if (option.Is("OutboundMacAlgorithm"))
				{
					return MacOut;
				}
				if (option.Is("InboundMacAlgorithm"))
				{
					return MacIn;
				}
			}
			if (option.Is("MaxWindowSize"))
			{
				if (option.IsGet())
				{
					return "" + LocalWindow;
				}
				LocalWindow = option.GetInt();
				return "";
			}
			if (option.Is("MaxPacketSize"))
			{
				if (option.IsGet())
				{
					return "" + LocalMaxPacket;
				}
				LocalMaxPacket = option.GetInt();
				return "";
			}
			if (option.Is("RekeyLimit"))
			{
				if (option.IsGet())
				{
					return "" + RekeyLimit;
				}
				RekeyLimit = option.GetLong();
				return "";
			}
			return base.GetOrSetOption(option);
		}

		// ---- connection

		/// <summary>
		/// Opens the TCP connection and runs the version exchange and the first key exchange. It
		/// returns once the new keys are in use in both directions.
		/// </summary>
		protected internal virtual void EstablishSession()
		{
			ResetTransport();
			bool clock = TimeoutCount > 0 && LastExpectTicks == 0L;
			if (clock)
			{
				StartTimeoutClock();
			}
			try
			{
				ConnectTo(GetRemoteHost(), GetRemotePort() == 0 ? 22 : GetRemotePort());
				WaitUntil(delegate { return KexState == 4 && !KexInProgress; });
				LogMessage("Key exchange complete: " + KexAlgorithm + ", " + HostKeyAlgorithm + ", " + CipherOut + "/" + MacOut + ".");
			}
			finally
			{
				if (clock)
				{
					LastExpectTicks = 0L;
				}
			}
		}

		/// <summary>
		/// Clears every per-connection value: negotiated algorithms, keys, the packet layer and the
		/// channel table.
		/// </summary>
		protected internal void ResetTransport()
		{
			lock (SyncLock)
			{
				ServerVersion = "";
				KexAlgorithm = "";
				HostKeyAlgorithm = "";
				CipherOut = CipherIn = MacOut = MacIn = "none";
				CompressionOut = CompressionIn = "none";
				ClientKexInitPayload = new byte[0];
				ServerKexInitPayload = new byte[0];
				SessionId = new byte[0];
				ServerHostKey = new byte[0];
				ServerSigAlgs = "";
				StrictKex = false;
				KexState = 0;
				KexInProgress = false;
				KexInitSent = false;
				NewKeysSent = false;
				Authenticated = false;
				FirstKex = true;
				versionReceived = false;
				serviceAccepted = false;
				closing = false;
				heldMessages.Clear();
				outgoing.Clear();
				outgoing.Sequence = 0;
				incoming.Clear();
				incoming.Sequence = 0;
				input.Clear();
				firstBlock = null;
				bytesSinceKex = 0;
				Channels.Clear();
				waiters.Clear();
			}
		}

		/// <summary>
		/// Sends SSH_MSG_DISCONNECT (when the connection is still up) and closes the socket.
		/// </summary>
		protected internal void SendDisconnect(int reason, string description)
		{
			lock (SyncLock)
			{
				if (!IsConnected() || closing)
				{
					return;
				}
				BinaryBuffer message = CreateMessage(MsgDisconnect);
				message.WriteUInt32(reason);
				message.WriteStringWithEncoding(description, "UTF-8");
				message.WriteString("");
				try
				{
					WritePacket(Payload(message));
				}
				catch (CryptoException)
				{
				}
				closing = true;
			}
		}

		/// <summary>
		/// Closes the transport: the socket is shut and waiters are woken.
		/// </summary>
		protected internal void CloseTransport()
		{
			lock (SyncLock)
			{
				closing = true;
				try
				{
					ConnectInternal(false, false);
				}
				catch (CryptoException)
				{
				}
				Monitor.PulseAll(SyncLock);
			}
		}

		/// <summary>
		/// Pumps events until the condition holds. A recorded error, a closed connection or the
		/// timeout ends the wait with an exception.
		/// </summary>
		protected internal void WaitUntil(Func<bool> condition)
		{
			lock (SyncLock)
			{
				while (true)
				{
					ThrowPendingErrors();
					if (condition())
					{
						return;
					}
					if (!IsConnected() && !IsConnecting())
					{
						throw new CryptoException(ErrorDisconnected, "Connection closed.");
					}
					if (LastExpectTicks != 0L)
					{
						WaitForTimeout();
					}
					else
					{
						WaitAndPump(20);
					}
				}
			}
		}

		/// <summary>
		/// One round of waiting for network events (at most 20 ms); it throws an error recorded
		/// by the receiving side, or when the connection has closed.
		/// </summary>
		public virtual void ProcessEvents()
		{
			lock (SyncLock)
			{
				ThrowPendingErrors();
				if (!IsConnected())
				{
					throw new CryptoException(ErrorDisconnected, "Connection closed.");
				}
				if (LastExpectTicks != 0L)
				{
					WaitForTimeout();
				}
				else
				{
					WaitAndPump(20);
				}
				ThrowPendingErrors();
			}
		}

		// ---- receiving

		/// <summary>
		/// Everything the socket delivers once connected arrives here: first the server's
		/// identification line, then binary packets.
		/// </summary>
		public override void FireData(byte[] data, bool lineComplete)
		{
			lock (SyncLock)
			{
				try
				{
					input.Append(data);
					if (!versionReceived)
					{
						ReadVersion();
					}
					while (versionReceived && IsConnected())
					{
						BinaryBuffer message = ReadPacket();
						if (message == null)
						{
							break;
						}
						Dispatch(message);
					}
				}
				catch (Exception error)
				{
					Fail(error);
				}
				finally
				{
					Monitor.PulseAll(SyncLock);
				}
			}
		}

		/// <summary>
		/// Records a fatal error for the waiting thread, tells the server, and closes.
		/// </summary>
		protected internal void Fail(Exception error)
		{
			CryptoException failure = error is CryptoException ? (CryptoException)error : new CryptoException(error, ErrorProtocol, "SSH protocol error: " + error.Message);
			LogMessage("Closing the connection: " + failure.GetMessageText());
			SetLastError(failure);
			if (!(error is CryptoException && ((CryptoException)error).GetCode() == ErrorServerDisconnect))
			{
				SendDisconnect(2, failure.GetMessageText());
			}
			CloseTransport();
		}

		/// <summary>
		/// Lines before the one that starts with "SSH-" are skipped (RFC 4253 4.2).
		/// </summary>
		private void ReadVersion()
		{
			while (!versionReceived)
			{
				int end = input.FindIndex(new byte[] { 10 });
				if (end < 0)
				{
					if (input.GetLength() > 8192)
					{
						throw new CryptoException(ErrorProtocol, "No SSH identification received from the server.");
					}
					return;
				}
				int length = end > 0 && input.ByteAt(end - 1) == 13 ? end - 1 : end;
				string line = System.Text.Encoding.UTF8.GetString(input.GetBuffer(), 0, length);
				input.RemoveRange(0, end + 1);
				if (!line.StartsWith("SSH-", StringComparison.Ordinal))
				{
					continue;
				}
				if (!line.StartsWith("SSH-2.0-", StringComparison.Ordinal) && !line.StartsWith("SSH-1.99-", StringComparison.Ordinal))
				{
					throw new CryptoException(ErrorProtocol, "Unsupported SSH protocol version: " + line);
				}
				versionReceived = true;
				ServerVersion = line;
				OnServerVersion(line);
				LogMessage("Server identification: " + line);
				if (!KexInitSent)
				{
					SendKexInit();
				}
			}
		}

		/// <summary>
		/// Reads one whole packet from the input, decrypting and checking its MAC, or returns null
		/// while bytes are missing. The result holds the packet header and the payload, positioned
		/// after the message type.
		/// </summary>
		private BinaryBuffer ReadPacket()
		{
			PacketState state = incoming;
			byte[] data = input.GetBuffer();
			int count = input.GetLength();
			byte[] packet;
			int total;
			if (state.Aead != null)
			{
				if (count < 4)
				{
					return null;
				}
				byte[] output = new byte[count];
				total = state.Aead.TransformPacket(state.Nonce, data, 0, count, output, 0);
				if (total == 0)
				{
					return null;
				}
				// The length field of the output may still be encrypted (chacha20-poly1305), so the
				// packet length is what remains without the tag.
				int length = total - 4 - 16;
				packet = new byte[4 + length];
				Buffer.BlockCopy(output, 4, packet, 4, length);
				ByteUtil.WriteBigEndian(length, packet, 0, 4);
			}
			else
			{
				int block = Math.Max(8, state.BlockSize);
				if (firstBlock == null)
				{
					if (count < block)
					{
						return null;
					}
					firstBlock = Transform(state, data, 0, block);
				}
				int length = ByteUtil.ToInt32(firstBlock, 0, 4);
				if (length < 5 || length > MaxPacketLength || (state.Cipher != null && (4 + length) % block != 0))
				{
					throw new CryptoException(ErrorBadPacket, "Received invalid packet length from server (" + length + ").");
				}
				total = 4 + length + state.MacLength;
				if (count < total)
				{
					return null;
				}
				packet = new byte[4 + length];
				Buffer.BlockCopy(firstBlock, 0, packet, 0, block);
				if (4 + length > block)
				{
					byte[] rest = Transform(state, data, block, 4 + length - block);
					Buffer.BlockCopy(rest, 0, packet, block, rest.Length);
				}
				firstBlock = null;
				if (state.Mac != null && !ByteBuffer.RegionEquals(ComputeMac(state, packet), 0, data, 4 + length, state.MacLength))
				{
					throw new CryptoException(ErrorMac, "Received packet with an invalid MAC.");
				}
			}
			input.RemoveRange(0, total);
			state.Sequence++;
			int padding = packet[4];
			int packetLength = packet.Length - 4;
			if (padding < 4 || padding >= packetLength)
			{
				throw new CryptoException(ErrorBadPacket, "Received packet with invalid padding.");
			}
			bytesSinceKex += packet.Length;
			BinaryBuffer message = new BinaryBuffer(packet);
			message._length = packet.Length - padding;
			message.SetPosition(HeaderLength + 1);
			return message;
		}

		private static byte[] Transform(PacketState state, byte[] data, int offset, int count)
		{
			byte[] result = new byte[count];
			if (state.Cipher == null)
			{
				Buffer.BlockCopy(data, offset, result, 0, count);
			}
			else
			{
				state.Cipher.TransformBlock(data, offset, count, result, 0);
			}
			return result;
		}

		private static byte[] ComputeMac(PacketState state, byte[] packet)
		{
			byte[] sequence = ByteUtil.ToBigEndian(state.Sequence, 4);
			return state.Mac.ComputeHash(ByteUtil.Concat(sequence, packet));
		}

		// ---- sending

		/// <summary>
		/// Sends a message built after a packet header (or after RequestFieldCodec's eight
		/// reserved bytes). During a key exchange, messages that do not belong to it wait until
		/// the new keys are in use.
		/// </summary>
		public virtual void SendMessage(DataBuffer message)
		{
			SendPayload(Payload(message));
		}

		/// <summary>
		/// Sends a message; the first flag sends it ahead of messages held for a key exchange,
		/// and the second waits for the key exchange to end before sending.
		/// </summary>
		public virtual void SendMessageWith(DataBuffer message, bool immediate, bool waitForKex)
		{
			byte[] payload = Payload(message);
			lock (SyncLock)
			{
				if (waitForKex)
				{
					WaitUntil(delegate { return !KexInProgress; });
				}
				if (immediate)
				{
					WritePacket(payload);
					return;
				}
				SendPayload(payload);
			}
		}

		protected internal void SendPayload(byte[] payload)
		{
			lock (SyncLock)
			{
				int type = payload[0];
				bool kexMessage = (type >= 1 && type <= 4) || (type >= 20 && type <= 49);
				if (KexInProgress && !kexMessage && !NewKeysSent)
				{
					heldMessages.Add(payload);
					return;
				}
				WritePacket(payload);
				if (!KexInProgress && RekeyLimit > 0 && bytesSinceKex > RekeyLimit && KexState == 4)
				{
					LogMessage("Rekeying after " + bytesSinceKex + " bytes.");
					SendKexInit();
				}
			}
		}

		/// <summary>
		/// Frames, pads, MACs and encrypts one payload and writes it to the socket.
		/// </summary>
		private void WritePacket(byte[] payload)
		{
			lock (SyncLock)
			{
				if (!IsConnected())
				{
					throw new CryptoException(ErrorDisconnected, "Connection closed.");
				}
				PacketState state = outgoing;
				int block = Math.Max(8, state.BlockSize);
				bool lengthInClear = state.Aead != null;
				int unpadded = (lengthInClear ? 1 : 5) + payload.Length;
				int padding = block - unpadded % block;
				if (padding < 4)
				{
					padding += block;
				}
				int length = 1 + payload.Length + padding;
				byte[] packet = new byte[4 + length];
				ByteUtil.WriteBigEndian(length, packet, 0, 4);
				packet[4] = (byte)padding;
				Buffer.BlockCopy(payload, 0, packet, 5, payload.Length);
				byte[] random = new byte[padding];
				if (state.Cipher != null || state.Aead != null)
				{
					CryptoCompat.FillRandomBytes(random);
				}
				Buffer.BlockCopy(random, 0, packet, 5 + payload.Length, padding);
				byte[] wire;
				if (state.Aead != null)
				{
					int tag = 16;
					byte[] framed = new byte[packet.Length + tag];
					Buffer.BlockCopy(packet, 0, framed, 0, packet.Length);
					wire = new byte[framed.Length];
					state.Aead.TransformPacket(state.Nonce, framed, 0, framed.Length, wire, 0);
				}
				else
				{
					byte[] mac = state.Mac != null ? ComputeMac(state, packet) : null;
					byte[] encrypted = Transform(state, packet, 0, packet.Length);
					wire = new byte[encrypted.Length + state.MacLength];
					Buffer.BlockCopy(encrypted, 0, wire, 0, encrypted.Length);
					if (mac != null)
					{
						Buffer.BlockCopy(mac, 0, wire, encrypted.Length, state.MacLength);
					}
				}
				state.Sequence++;
				bytesSinceKex += packet.Length;
				OnPacketSent(payload);
				SendRange(wire, 0, wire.Length);
			}
		}

		protected internal virtual void OnPacketSent(byte[] payload)
		{
		}

		// ---- key exchange

		/// <summary>
		/// Sends our KEXINIT (a new key exchange, or the answer to the server's).
		/// </summary>
		protected internal void SendKexInit()
		{
			lock (SyncLock)
			{
				BinaryBuffer message = CreateMessage(MsgKexInit);
				message.WriteRandomBytes(16);
				string kex = KexAlgorithms;
				if (FirstKex)
				{
					// ext-info-c asks for SSH_MSG_EXT_INFO (server-sig-algs) and the strict-kex
					// marker makes the server reset sequence numbers with NEWKEYS.
					if (SendExtInfo)
					{
						kex += ",ext-info-c";
					}
					kex += ",kex-strict-c-v00@openssh.com";
				}
				message.WriteString(kex);
				message.WriteString(HostKeyAlgorithms);
				message.WriteString(Ciphers);
				message.WriteString(Ciphers);
				message.WriteString(Macs);
				message.WriteString(Macs);
				message.WriteString(Compressions);
				message.WriteString(Compressions);
				message.WriteString("");
				message.WriteString("");
				message.WriteBool(false);
				message.WriteUInt32(0);
				ClientKexInitPayload = Payload(message);
				OnClientKexInit(ClientKexInitPayload);
				KexInProgress = true;
				KexInitSent = true;
				NewKeysSent = false;
				WritePacket(ClientKexInitPayload);
			}
		}

		/// <summary>
		/// The first algorithm of the client's list that the server also names (RFC 4253 7.1).
		/// </summary>
		public static string ChooseAlgorithm(string[] client, string[] server)
		{
			for (int i = 0; i < client.Length; i++)
			{
				for (int j = 0; j < server.Length; j++)
				{
					if (client[i].Length > 0 && client[i] == server[j])
					{
						return client[i];
					}
				}
			}
			return null;
		}

		protected internal static string[] SplitList(string list)
		{
			return (list ?? "").Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
		}

		protected internal virtual string CombineAlgorithmLists(string[] client, string[] server)
		{
			return ChooseAlgorithm(client, server);
		}

		private string Negotiate(string what, string client, string server)
		{
			string chosen = CombineAlgorithmLists(SplitList(client), SplitList(server));
			if (chosen == null)
			{
				throw new CryptoException(ErrorNoAlgorithm, "No matching " + what + " algorithm (client: " + client + "; server: " + server + ").");
			}
			return chosen;
		}

		/// <summary>
		/// Handles the server's KEXINIT: answers it when the server started the exchange, picks
		/// the algorithms and lets the key exchange send its first message.
		/// </summary>
		private void ReceiveKexInit(BinaryBuffer message)
		{
			ServerKexInitPayload = Payload(message);
			OnServerKexInit(ServerKexInitPayload);
			if (!KexInitSent)
			{
				SendKexInit();
			}
			message.SetPosition(HeaderLength + 1 + 16);
			string[] lists = new string[10];
			for (int i = 0; i < 10; i++)
			{
				lists[i] = message.ReadStringDefault();
			}
			bool guessFollows = message.ReadBool();
			if (FirstKex)
			{
				StrictKex = Array.IndexOf(SplitList(lists[0]), "kex-strict-s-v00@openssh.com") >= 0;
				if (StrictKex && incoming.Sequence != 1)
				{
					throw new CryptoException(ErrorProtocol, "KEXINIT was not the first packet of a strict key exchange.");
				}
			}
			KexAlgorithm = Negotiate("key exchange", KexAlgorithms, lists[0]);
			HostKeyAlgorithm = Negotiate("host key", HostKeyAlgorithms, lists[1]);
			CipherOut = Negotiate("client-to-server cipher", Ciphers, lists[2]);
			CipherIn = Negotiate("server-to-client cipher", Ciphers, lists[3]);
			MacOut = IsAead(CipherOut) ? "" : Negotiate("client-to-server MAC", Macs, lists[4]);
			MacIn = IsAead(CipherIn) ? "" : Negotiate("server-to-client MAC", Macs, lists[5]);
			CompressionOut = Negotiate("client-to-server compression", Compressions, lists[6]);
			CompressionIn = Negotiate("server-to-client compression", Compressions, lists[7]);
			LogMessage("Negotiated " + KexAlgorithm + ", " + HostKeyAlgorithm + ", " + CipherOut + ", " + (MacOut.Length > 0 ? MacOut : "(AEAD)") + ".");
			if (guessFollows)
			{
				string[] serverKex = SplitList(lists[0]);
				string[] serverHostKey = SplitList(lists[1]);
				ignoreGuess = serverKex.Length == 0 || serverKex[0] != KexAlgorithm || serverHostKey.Length == 0 || serverHostKey[0] != HostKeyAlgorithm;
			}
			KexState = 1;
			StartKeyExchange();
		}

		private bool ignoreGuess;

		protected internal static bool IsAead(string cipher)
		{
			return cipher.EndsWith("-gcm@openssh.com", StringComparison.Ordinal) || cipher == "chacha20-poly1305@openssh.com";
		}

		/// <summary>
		/// Switches the outgoing direction to new keys (right after our NEWKEYS); messages held
		/// during the key exchange go out with them.
		/// </summary>
		protected internal void ActivateOutgoingKeys(string cipher, byte[] iv, byte[] key, string mac, byte[] macKey, string compression)
		{
			lock (SyncLock)
			{
				CheckCompression(compression);
				ActivateKeys(outgoing, cipher, key, iv, mac, macKey, true);
				if (StrictKex)
				{
					outgoing.Sequence = 0;
				}
				NewKeysSent = true;
				ArrayList held = (ArrayList)heldMessages.Clone();
				heldMessages.Clear();
				foreach (byte[] payload in held)
				{
					WritePacket(payload);
				}
			}
		}

		/// <summary>
		/// Switches the incoming direction to new keys (on the server's NEWKEYS).
		/// </summary>
		protected internal void ActivateIncomingKeys(string cipher, byte[] iv, byte[] key, string mac, byte[] macKey, string compression)
		{
			lock (SyncLock)
			{
				CheckCompression(compression);
				ActivateKeys(incoming, cipher, key, iv, mac, macKey, false);
				if (StrictKex)
				{
					incoming.Sequence = 0;
				}
				firstBlock = null;
			}
		}

		/// <summary>
		/// No compression is offered, so only "none" (or zlib@openssh.com, which starts only after
		/// login) can have been negotiated from a configured list.
		/// </summary>
		private static void CheckCompression(string compression)
		{
			if (compression != "none" && compression != "zlib@openssh.com")
			{
				throw new CryptoException(ErrorNoAlgorithm, "Compression \"" + compression + "\" is not supported.");
			}
		}

		/// <summary>
		/// The server's NEWKEYS: the incoming direction switches to the new keys and the exchange
		/// ends.
		/// </summary>
		private void ReceiveNewKeysMessage()
		{
			if (!NewKeysSent)
			{
				throw new CryptoException(ErrorProtocol, "Received SSH_MSG_NEWKEYS before the key exchange completed.");
			}
			OnNewKeysReceived();
			KexState = 4;
			KexInProgress = false;
			KexInitSent = false;
			FirstKex = false;
			bytesSinceKex = 0;
			Monitor.PulseAll(SyncLock);
		}

		/// <summary>
		/// The number of key bytes, IV bytes and MAC key bytes an algorithm needs.
		/// </summary>
		protected internal static int GetKeySize(string cipher)
		{
			return cipher == "none" ? 0 : CipherSizes.GetCipherKeySize(cipher);
		}

		protected internal static int GetIvSize(string cipher)
		{
			if (cipher == "none" || cipher.StartsWith("arcfour", StringComparison.Ordinal) || cipher == "chacha20-poly1305@openssh.com")
			{
				return 0;
			}
			return CipherSizes.GetCipherBlockSize(cipher);
		}

		protected internal static int GetMacKeySize(string mac)
		{
			switch (mac)
			{
				case "hmac-sha1":
				case "hmac-sha1-96":
				case "hmac-ripemd160":
					return 20;
				case "hmac-md5":
				case "hmac-md5-96":
					return 16;
				case "hmac-sha2-256":
					return 32;
				case "hmac-sha2-512":
					return 64;
				default:
					return 0;
			}
		}

		private static int GetMacLength(string mac)
		{
			return mac.EndsWith("-96", StringComparison.Ordinal) ? 12 : GetMacKeySize(mac);
		}

		private static string GetMacProviderName(string mac)
		{
			switch (mac)
			{
				case "hmac-sha1":
				case "hmac-sha1-96":
					return "hmacsha1";
				case "hmac-md5":
				case "hmac-md5-96":
					return "hmacmd5";
				case "hmac-sha2-256":
					return "hmacsha256";
				case "hmac-sha2-512":
					return "hmacsha512";
				case "hmac-ripemd160":
					return "hmacripemd160";
				default:
					throw new CryptoException(ErrorNoAlgorithm, "MAC algorithm \"" + mac + "\" not supported.");
			}
		}

		/// <summary>
		/// Builds the cipher and MAC of one direction from the derived keys. Counter mode is the
		/// crypto provider's mode 6; arcfour128/256 discard the first 1536 bytes of key stream
		/// (RFC 4345).
		/// </summary>
		private void ActivateKeys(PacketState state, string cipher, byte[] key, byte[] iv, string mac, byte[] macKey, bool encrypt)
		{
			state.Clear();
			state.CipherName = cipher;
			if (IsAead(cipher))
			{
				bool chacha = cipher == "chacha20-poly1305@openssh.com";
				byte[] nonce;
				if (chacha)
				{
					nonce = ByteUtil.ToBigEndian(StrictKex ? 0 : state.Sequence, 8);
				}
				else
				{
					nonce = (byte[])iv.Clone();
				}
				state.Aead = new PacketCipher(key, nonce, 128, encrypt, chacha);
				state.Nonce = nonce;
				state.BlockSize = chacha ? 8 : 16;
				return;
			}
			if (cipher != "none")
			{
				string provider;
				CipherMode mode;
				if (cipher.StartsWith("aes", StringComparison.Ordinal))
				{
					provider = "aes";
				}
				else if (cipher.StartsWith("3des", StringComparison.Ordinal))
				{
					provider = "3des";
				}
				else if (cipher.StartsWith("blowfish", StringComparison.Ordinal))
				{
					provider = "blowfish";
				}
				else if (cipher.StartsWith("cast128", StringComparison.Ordinal))
				{
					provider = "cast128";
				}
				else if (cipher.StartsWith("arcfour", StringComparison.Ordinal))
				{
					provider = "arcfour";
				}
				else
				{
					throw new CryptoException(ErrorNoAlgorithm, "Cipher algorithm \"" + cipher + "\" not supported.");
				}
				if (cipher.EndsWith("-ctr", StringComparison.Ordinal))
				{
					mode = (CipherMode)6;
				}
				else if (provider == "arcfour")
				{
					mode = CipherMode.ECB;
				}
				else
				{
					mode = CipherMode.CBC;
				}
				state.Cipher = CryptoCompat.CreateSymmetricTransform(provider, key, provider == "arcfour" ? null : iv, mode, PaddingMode.None, 0, encrypt);
				int blockSize = CipherSizes.GetCipherBlockSize(cipher);
				state.BlockSize = blockSize > 0 ? blockSize : 8;
				if (cipher == "arcfour128" || cipher == "arcfour256")
				{
					byte[] discard = new byte[1536];
					state.Cipher.TransformBlock(discard, 0, discard.Length, new byte[discard.Length], 0);
				}
			}
			if (mac.Length > 0 && mac != "none")
			{
				state.Mac = CryptoCompat.CreateKeyedHashAlgorithm(GetMacProviderName(mac));
				CryptoCompat.SetKeyedHashKey(state.Mac, macKey);
				state.MacLength = GetMacLength(mac);
			}
		}

		/// <summary>
		/// RFC 4253 7.2: HASH(K || H || letter || session_id), extended by HASH(K || H || so far)
		/// until long enough.
		/// </summary>
		protected internal static byte[] DeriveKey(HashAlgorithm hash, byte[] sharedSecret, byte[] exchangeHash, char letter, byte[] sessionId, int size)
		{
			if (size == 0)
			{
				return new byte[0];
			}
			byte[] seed = ByteUtil.Concat(sharedSecret, exchangeHash, new byte[] { (byte)letter }, sessionId);
			byte[] key = hash.ComputeHash(seed);
			while (key.Length < size)
			{
				key = ByteUtil.Concat(key, hash.ComputeHash(ByteUtil.Concat(sharedSecret, exchangeHash, key)));
			}
			byte[] result = new byte[size];
			Buffer.BlockCopy(key, 0, result, 0, size);
			return result;
		}

		/// <summary>
		/// Derives all six keys for the negotiated algorithms from K (as an mpint) and H; the
		/// first H of the connection becomes the session identifier.
		/// </summary>
		protected internal void DeriveKeys(HashAlgorithm hash, byte[] sharedSecretMpint, byte[] exchangeHash)
		{
			if (SessionId.Length == 0)
			{
				SessionId = exchangeHash;
			}
			IvOut = DeriveKey(hash, sharedSecretMpint, exchangeHash, 'A', SessionId, GetIvSize(CipherOut));
			IvIn = DeriveKey(hash, sharedSecretMpint, exchangeHash, 'B', SessionId, GetIvSize(CipherIn));
			KeyOut = DeriveKey(hash, sharedSecretMpint, exchangeHash, 'C', SessionId, GetKeySize(CipherOut));
			KeyIn = DeriveKey(hash, sharedSecretMpint, exchangeHash, 'D', SessionId, GetKeySize(CipherIn));
			MacKeyOut = DeriveKey(hash, sharedSecretMpint, exchangeHash, 'E', SessionId, GetMacKeySize(MacOut));
			MacKeyIn = DeriveKey(hash, sharedSecretMpint, exchangeHash, 'F', SessionId, GetMacKeySize(MacIn));
		}

		/// <summary>
		/// An unsigned big-endian number as an SSH mpint body (RFC 4251 5): no leading zero bytes,
		/// except one when the high bit is set.
		/// </summary>
		protected internal static byte[] ToMpint(byte[] magnitude)
		{
			int start = 0;
			while (start < magnitude.Length && magnitude[start] == 0)
			{
				start++;
			}
			int length = magnitude.Length - start;
			bool pad = length > 0 && (magnitude[start] & 0x80) != 0;
			byte[] result = new byte[length + (pad ? 1 : 0)];
			Buffer.BlockCopy(magnitude, start, result, pad ? 1 : 0, length);
			return result;
		}

		// hooks of the key exchange, which the client class above implements

		protected internal virtual void OnServerVersion(string version) { }

		protected internal virtual void OnClientVersion(string version) { }

		/// <summary>
		/// Once the TCP connection (and any proxy) is up, our identification line goes out first
		/// (RFC 4253 4.2).
		/// </summary>
		public override void FireConnected(int code, string description)
		{
			if (code == 0)
			{
				OnClientVersion(ClientVersion);
				byte[] line = System.Text.Encoding.UTF8.GetBytes(ClientVersion + "\r\n");
				SendRange(line, 0, line.Length);
			}
			base.FireConnected(code, description);
		}

		protected internal virtual void OnClientKexInit(byte[] payload) { }

		protected internal virtual void OnServerKexInit(byte[] payload) { }

		/// <summary>
		/// Sends the first message of the negotiated key exchange.
		/// </summary>
		protected internal virtual void StartKeyExchange() { }

		protected internal virtual void OnNewKeysReceived() { }

		// ---- the message loop

		/// <summary>
		/// Routes one received message. Transport messages are handled here; the rest go through
		/// HandleMessage, which the client class above extends for key exchange and login.
		/// </summary>
		private void Dispatch(BinaryBuffer message)
		{
			int type = GetMessageType(message);
			if (KexState < 4 && FirstKex && StrictKex && !(type == MsgKexInit || type == MsgNewKeys || (type >= 30 && type <= 49) || type == MsgDisconnect))
			{
				throw new CryptoException(ErrorProtocol, "Unexpected message " + type + " during a strict key exchange.");
			}
			switch (type)
			{
				case MsgDisconnect:
					{
						int reason = message.ReadUInt32();
						string description = message.ReadStringWithEncoding("UTF-8");
						closing = true;
						OnServerDisconnect(reason, description);
						throw new CryptoException(ErrorServerDisconnect, "Server disconnected: " + description + " (" + reason + ").");
					}
				case MsgIgnore:
				case MsgDebug:
				case MsgUnimplemented:
					return;
				case MsgKexInit:
					ReceiveKexInit(message);
					return;
				case MsgNewKeys:
					ReceiveNewKeysMessage();
					return;
				case MsgExtInfo:
					ReadExtInfo(message);
					return;
			}
			if (ignoreGuess && type >= 30 && type <= 49)
			{
				ignoreGuess = false;
				return;
			}
			if (!HandleMessage(message))
			{
				message.SetPosition(HeaderLength + 1);
				if (!Deliver(message, type))
				{
					LogMessage("Ignored message " + type + ".");
				}
			}
		}

		private void ReadExtInfo(BinaryBuffer message)
		{
			int count = message.ReadUInt32();
			for (int i = 0; i < count; i++)
			{
				string name = message.ReadStringDefault();
				byte[] value = message.ReadBlob();
				if (name == "server-sig-algs")
				{
					ServerSigAlgs = System.Text.Encoding.ASCII.GetString(value);
				}
			}
		}

		/// <summary>
		/// Handles the connection-layer messages; the client class above handles key exchange and
		/// login messages before calling this. Returns false for a message that nothing here
		/// consumes, so that a waiting caller may take it.
		/// </summary>
		protected internal virtual bool HandleMessage(DataBuffer message)
		{
			int type = GetMessageType(message);
			switch (type)
			{
				case MsgServiceAccept:
					serviceAccepted = true;
					return false;
				case MsgGlobalRequest:
					{
						string name = message.ReadStringDefault();
						bool wantReply = message.ReadBool();
						if (wantReply)
						{
							SendPayload(new byte[] { MsgRequestFailure });
						}
						return true;
					}
				case MsgChannelOpen:
					RefuseChannelOpen(message);
					return true;
				case MsgChannelOpenConfirmation:
					{
						int local = message.ReadUInt32();
						SshChannel channel = GetChannelById(local);
						if (channel == null)
						{
							throw new CryptoException(ErrorProtocol, "Open confirmation for unknown channel " + local + ".");
						}
						int remote = message.ReadUInt32();
						long window = message.ReadUInt32() & 0xFFFFFFFFL;
						int maxPacket = message.ReadUInt32();
						channel.SetRemoteWindowInfo(remote, window, maxPacket);
						channel.SetClosed(false);
						return false;
					}
				case MsgChannelOpenFailure:
					{
						int local = message.ReadUInt32();
						SshChannel channel = GetChannelById(local);
						if (channel != null)
						{
							lock (Channels.SyncRoot) { Channels.Remove("" + local); }
						}
						return false;
					}
				case MsgChannelWindowAdjust:
					{
						SshChannel channel = GetChannelById(message.ReadUInt32());
						if (channel != null)
						{
							channel.IncreaseSendWindow(message.ReadUInt32());
						}
						return true;
					}
				case MsgChannelData:
				case MsgChannelExtendedData:
					{
						SshChannel channel = GetChannelById(message.ReadUInt32());
						if (channel == null)
						{
							return true;
						}
						int position = message.GetPosition();
						if (type == MsgChannelExtendedData)
						{
							message.ReadUInt32();
						}
						int length = message.ReadUInt32();
						message.SetPosition(position);
						ConsumeWindow(channel, length);
						OnChannelMessage(channel, message, type == MsgChannelExtendedData);
						return true;
					}
				case MsgChannelEof:
					{
						SshChannel channel = GetChannelById(message.ReadUInt32());
						if (channel != null)
						{
							OnChannelEndOfFile(channel);
						}
						return true;
					}
				case MsgChannelClose:
					{
						int local = message.ReadUInt32();
						SshChannel channel = GetChannelById(local);
						if (channel != null)
						{
							lock (Channels.SyncRoot) { Channels.Remove("" + local); }
							channel.SendClose();
							OnChannelClosing(channel);
						}
						return true;
					}
				case MsgChannelRequest:
					{
						SshChannel channel = GetChannelById(message.ReadUInt32());
						string request = message.ReadStringDefault();
						bool wantReply = message.ReadBool();
						bool[] success = new bool[] { false };
						if (channel != null)
						{
							OnChannelRequestReceived(channel, request, message, success);
						}
						if (wantReply && channel != null)
						{
							BinaryBuffer reply = CreateMessage(success[0] ? MsgChannelSuccess : MsgChannelFailure);
							reply.WriteUInt32(channel.GetChannelNumber());
							SendMessage(reply);
						}
						return true;
					}
			}
			return false;
		}

		/// <summary>
		/// Channels the server opens towards us (forwarded connections, agent, X11) are refused.
		/// </summary>
		private void RefuseChannelOpen(DataBuffer message)
		{
			string channelType = message.ReadStringDefault();
			int sender = message.ReadUInt32();
			BinaryBuffer reply = CreateMessage(MsgChannelOpenFailure);
			reply.WriteUInt32(sender);
			reply.WriteUInt32(1);
			reply.WriteString("Channel type " + channelType + " is not accepted.");
			reply.WriteString("");
			SendMessage(reply);
		}

		/// <summary>
		/// Counts received data against the local window and, when less than half of it is left
		/// and flow control does not hold it back, restores it with SSH_MSG_CHANNEL_WINDOW_ADJUST.
		/// </summary>
		private void ConsumeWindow(SshChannel channel, int length)
		{
			channel.ReduceLocalWindow(length);
			if (channel.GetLocalWindow() < LocalWindow / 2 && (!FlowControl || channel.IsReceiveEnabled()))
			{
				AdjustWindow(channel);
			}
		}

		/// <summary>
		/// Restores the channel's local window to its full size.
		/// </summary>
		public virtual void AdjustWindow(SshChannel channel)
		{
			int add = LocalWindow - channel.GetLocalWindow();
			if (add <= 0 || channel.IsClosedChannel())
			{
				return;
			}
			channel.IncreaseLocalWindow(add);
			BinaryBuffer message = CreateMessage(MsgChannelWindowAdjust);
			message.WriteUInt32(channel.GetChannelNumber());
			message.WriteUInt32(add);
			SendMessage(message);
		}

		/// <summary>
		/// Gives a message to the oldest caller waiting for its type (and, for channel replies,
		/// its channel).
		/// </summary>
		private bool Deliver(DataBuffer message, int type)
		{
			int channel = -1;
			if (type == MsgChannelOpenConfirmation || type == MsgChannelOpenFailure || type == MsgChannelSuccess || type == MsgChannelFailure)
			{
				channel = message.GetInt32(HeaderLength + 1);
			}
			foreach (Waiter waiter in waiters)
			{
				if (waiter.Reply != null)
				{
					continue;
				}
				bool typeMatches = waiter.Types.Length == 0 || Array.IndexOf(waiter.Types, (byte)type) >= 0;
				if (typeMatches && (waiter.Channel < 0 || channel < 0 || waiter.Channel == channel))
				{
					waiter.Reply = message;
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Sends a message and waits for the reply of one of the given types (any type when none
		/// is given). A channel request or open waits for the reply on its own channel.
		/// </summary>
		public DataBuffer SendAndWait(DataBuffer request, byte[] types)
		{
			Waiter waiter = new Waiter();
			waiter.Types = types ?? new byte[0];
			byte[] payload = Payload(request);
			if (payload.Length >= 5 && payload[0] == MsgChannelRequest)
			{
				SshChannel target = GetChannelByRemote(ByteUtil.ToInt32(payload, 1, 4));
				if (target != null)
				{
					waiter.Channel = target.GetLocalChannelId();
				}
			}
			lock (SyncLock)
			{
				bool clock = TimeoutCount > 0 && LastExpectTicks == 0L;
				if (clock)
				{
					StartTimeoutClock();
				}
				waiters.Add(waiter);
				try
				{
					SendPayload(payload);
					WaitUntil(delegate { return waiter.Reply != null; });
				}
				finally
				{
					waiters.Remove(waiter);
					if (clock)
					{
						LastExpectTicks = 0L;
					}
				}
			}
			return waiter.Reply;
		}

		/// <summary>
		/// SSH_MSG_SERVICE_REQUEST for a service ("ssh-userauth").
		/// </summary>
		protected internal void RequestService(string service)
		{
			BinaryBuffer request = CreateMessage(MsgServiceRequest);
			request.WriteString(service);
			DataBuffer reply = SendAndWait(request, new byte[] { MsgServiceAccept });
			LogMessage("Service \"" + service + "\" accepted.");
		}

		// ---- channels

		public Hashtable GetChannels() { return Channels; }

		public SshChannel GetChannelById(int local)
		{
			lock (Channels.SyncRoot) { return (SshChannel)Channels["" + local]; }
		}

		public SshChannel GetChannelByRemote(int remote)
		{
			lock (Channels.SyncRoot)
			{
				foreach (SshChannel channel in Channels.Values)
				{
					if (channel.GetChannelNumber() == remote)
					{
						return channel;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// The lowest free local channel number from the rotating start.
		/// </summary>
		protected internal int AllocateChannelNumber()
		{
			lock (SyncLock)
			{
				int number = NextChannel;
				while (Channels.ContainsKey("" + number))
				{
					number = (number + 1) % MaxChannels;
					if (number == NextChannel)
					{
						throw new CryptoException(ErrorNoChannels, "No channels available.");
					}
				}
				NextChannel = (number + 1) % MaxChannels;
				return number;
			}
		}

		/// <summary>
		/// Opens a channel object on the server: SSH_MSG_CHANNEL_OPEN with its type and extra
		/// data, then waits for the confirmation. A channel without a local number gets one.
		/// </summary>
		public void OpenChannelOn(SshChannel channel, byte[] extra)
		{
			lock (SyncLock)
			{
				if (!IsConnected())
				{
					throw new CryptoException(ErrorDisconnected, "Connection closed.");
				}
				int local = channel.GetLocalChannelId();
				if (GetChannelById(local) != channel)
				{
					if (Channels.ContainsKey("" + local) || channel.GetLocalWindow() == 0)
					{
						local = AllocateChannelNumber();
					}
					channel.SetLocalWindowInfo(local, LocalWindow, LocalMaxPacket);
					lock (Channels.SyncRoot) { Channels["" + local] = channel; }
				}
				channel.SetHost(this);
				channel.SetClosed(true);
				BinaryBuffer request = CreateMessage(MsgChannelOpen);
				request.WriteString(channel.GetChannelType());
				request.WriteUInt32(local);
				request.WriteUInt32(channel.GetLocalWindow());
				request.WriteUInt32(channel.GetLocalMaxPacket());
				if (extra != null)
				{
					request.AppendBytes(extra);
				}
				Waiter waiter = new Waiter();
				waiter.Types = new byte[] { MsgChannelOpenConfirmation, MsgChannelOpenFailure };
				waiter.Channel = local;
				waiters.Add(waiter);
				DataBuffer reply;
				try
				{
					SendPayload(Payload(request));
					WaitUntil(delegate { return waiter.Reply != null; });
					reply = waiter.Reply;
				}
				finally
				{
					waiters.Remove(waiter);
				}
				if (GetMessageType(reply) == MsgChannelOpenFailure)
				{
					lock (Channels.SyncRoot) { Channels.Remove("" + local); }
					reply.SetPosition(HeaderLength + 1 + 4);
					int reason = reply.ReadUInt32();
					string description = reply.ReadStringWithEncoding("UTF-8");
					throw new CryptoException(ErrorChannelOpen, "Could not open \"" + channel.GetChannelType() + "\" channel: " + description + " (" + reason + ").");
				}
				LogMessage("Opened \"" + channel.GetChannelType() + "\" channel [" + local + "].");
				OnChannelOpenedEvent(channel);
			}
		}

		/// <summary>
		/// SSH_MSG_CHANNEL_REQUEST; with a reply wanted it waits for it and throws on failure.
		/// </summary>
		public bool SendChannelRequestMessage(SshChannel channel, string request, byte[] data, bool wantReply)
		{
			BinaryBuffer message = CreateMessage(MsgChannelRequest);
			message.WriteUInt32(channel.GetChannelNumber());
			message.WriteString(request);
			message.WriteBool(wantReply);
			if (data != null)
			{
				message.AppendBytes(data);
			}
			if (!wantReply)
			{
				SendMessage(message);
				return true;
			}
			DataBuffer reply = SendAndWait(message, new byte[] { MsgChannelSuccess, MsgChannelFailure });
			return GetMessageType(reply) == MsgChannelSuccess;
		}

		/// <summary>
		/// Sends channel data in pieces that fit the server's window and maximum packet, waiting
		/// for a window adjustment when the window is used up.
		/// </summary>
		public virtual void SendChannelData(SshChannel channel, byte[] data, int offset, int count)
		{
			SendData(channel, -1, data, offset, count);
		}

		/// <summary>
		/// Sends channel data with the configured extended data type; with none (0) it is plain
		/// channel data, which is how SftpSession and SftpFileSession send their packets.
		/// </summary>
		public virtual void SendExtendedData(SshChannel channel, byte[] data, int offset, int count)
		{
			SendData(channel, ExtendedDataType > 0 ? ExtendedDataType : -1, data, offset, count);
		}

		private void SendData(SshChannel channel, int dataType, byte[] data, int offset, int count)
		{
			lock (SyncLock)
			{
				while (count > 0)
				{
					int piece = 0;
					WaitUntil(delegate
					{
						if (channel.IsClosedChannel())
						{
							throw new CryptoException(ErrorDisconnected, "The channel is closed.");
						}
						piece = channel.GetSafeLength(count, LocalMaxPacket);
						return piece > 0;
					});
					BinaryBuffer message = CreateMessage(dataType < 0 ? MsgChannelData : MsgChannelExtendedData);
					message.WriteUInt32(channel.GetChannelNumber());
					if (dataType >= 0)
					{
						message.WriteUInt32(dataType);
					}
					message.WriteBlobRange(data, offset, piece);
					channel.ReduceSendWindow(piece);
					SendMessage(message);
					offset += piece;
					count -= piece;
				}
			}
		}

		// hooks of the connection layer

		/// <summary>
		/// Data for a channel (raw bytes, as SshChannel.ProcessInput hands them on).
		/// </summary>
		public virtual void OnChannelData(SshChannel channel, DataBuffer data) { }

		/// <summary>
		/// SSH_MSG_CHANNEL_DATA or EXTENDED_DATA, positioned after the recipient channel.
		/// </summary>
		protected internal virtual void OnChannelMessage(SshChannel channel, DataBuffer message, bool extended) { }

		protected internal virtual void OnChannelEndOfFile(SshChannel channel) { }

		protected internal virtual void OnChannelClosing(SshChannel channel) { }

		protected internal virtual void OnChannelOpenedEvent(SshChannel channel) { }

		protected internal virtual void OnChannelRequestReceived(SshChannel channel, string request, DataBuffer message, bool[] success) { }

		protected internal virtual void OnServerDisconnect(int reason, string description) { }
	}
}
