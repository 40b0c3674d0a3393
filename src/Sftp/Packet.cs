/*
 * Builds, parses, encrypts and decrypts QUIC-style packets over a FrameBuffer. Packet holds the
 * header byte, packet number and frames, plus the shared crypto steps: packet-number encoding and
 * recovery, nonce building, AEAD through a CryptoContext, and header-protection masking.
 * ParsePacket reads the first byte and version to pick a subclass, whose ReadFrom reads its header
 * and then its payload with the matching TlsHandshake read context. WriteTo writes the header and
 * the encrypted payload, then masks the header in place. OneRttPacket uses a short header and also
 * switches keys when the key phase changes.
 */
using System;
using System.Text;

namespace Sftp {
	//////////////////////////////////////////////////////////////
	/////////// MESSAGE STRUCT ///////////////////////////////////
	internal class Packet {
		public const int MaxPacketSize = 1500;
		/// <summary>
		/// Top bit marks a long header. The type constants are compared after masking with
		/// RetryType (0xf0), so first bytes 0xc0–0xff map to Initial, 0-RTT, Handshake and Retry.
		/// </summary>
		public const int LongHeaderFlag = 0x80;
		public const int InitialType = 0xc0;
		public const int ZeroRttType = 0xd0;
		public const int HandshakeType = 0xe0;
		public const int RetryType = 0xf0;
		public const int ShortHeaderType = 0x40;

		/// <summary>
		/// Defaults to a bare long-header byte. Subclass constructors replace it, and reading
		/// overwrites it with the received byte.
		/// </summary>
		protected internal int HeaderByte = LongHeaderFlag;
		protected internal long PacketNumber;
		/// <summary>
		/// Stays -1 until the packet is read or written.
		/// </summary>
		protected internal int PacketLength = -1;
		protected internal Runtime2.ObjectList Frames;

		public int GetHeaderByte() {
			return HeaderByte;
		}

		public long GetPacketNumber() {
			return PacketNumber;
		}

		public void SetPacketNumber(long a) {
			PacketNumber = a;
		}

		public int GetFrameCount() {
			if (Frames != null) {
				return Frames.Count;
			}

			return 0;
		}

		public int GetPacketLength() {
			return PacketLength;
		}

		public Runtime2.ObjectList GetFrames() {
			return Frames;
		}

		public bool IsLongHeader() {
			return (HeaderByte & LongHeaderFlag) == LongHeaderFlag;
		}

		public void AddFrame(QuicFrame a) {
			if (Frames == null) {
				Frames = new Runtime2.ObjectList();
			}

			Frames.Add(a);
		}

		/// <summary>
		/// The base returns -1. Initial returns 0, Handshake 1, and both 0-RTT and 1-RTT return 2.
		/// </summary>
		public virtual int GetPacketSpace() {
			return -1;
		}

		/// <summary>
		/// Relies on each frame's own IsAckEliciting and returns false for null or empty frames.
		/// </summary>
		public bool HasRetransmittableFrame() {
			for (int a = 0; Frames != null && a < Frames.Count; a++) {
				QuicFrame b = (QuicFrame)Frames[a];
				if (b.IsAckEliciting())
					return true;
			}
			return false;
		}

		/// <summary>
		/// Counts every frame except acks and connection-close as ack-eliciting, so a packet
		/// holding only those returns false.
		/// </summary>
		public virtual bool IsAckEliciting() {
			for (int a = 0; Frames != null && a < Frames.Count; a++) {
				QuicFrame b = (QuicFrame)Frames[a];
				if (!(b is AckFrame) && !(b is ConnectionCloseFrame))
					return true;
			}
			return false;
		}

		/// <summary>
		/// Reads without advancing. The four bytes after the first byte are the version, and
		/// version 0 is reported as LongHeaderFlag. Long-header bytes 0x80–0xbf with a nonzero
		/// version return -1. Example: 0xc3 gives 0xc0.
		/// </summary>
		public static int PeekPacketType(FrameBuffer a) {
			int b = a.GetPosition();
			int c = a.GetByte(b) & 0xff;
			if ((c & LongHeaderFlag) == LongHeaderFlag) {
				int d = a.GetInt(b + 1);
				if (d == 0) {
					return LongHeaderFlag;
				} else {
					if ((c & RetryType) == InitialType) {
						return InitialType;
					} else if ((c & RetryType) == ZeroRttType) {
						return ZeroRttType;
					} else if ((c & RetryType) == HandshakeType) {
						return HandshakeType;
					} else if ((c & RetryType) == RetryType) {
						return RetryType;
					}
				}
			} else {
				return ShortHeaderType;
			}

			return -1;
		}

		/// <summary>
		/// Uses the same dispatch as PeekPacket. It returns null where PeekPacketType would return
		/// -1, and parses any byte without the top bit as a 1-RTT packet.
		/// </summary>
		public static Packet ParsePacket(FrameBuffer a, TlsHandshake b) {
			int c = a.GetPosition();
			int d = a.GetByte(c) & 0xff;
			if ((d & LongHeaderFlag) == LongHeaderFlag) {
				int e = a.GetInt(c + 1);
				if (e == 0) {
					VersionNegotiationPacket o = new VersionNegotiationPacket();
					o.ReadFrom(a, b);
					return o;
				} else {
					if ((d & RetryType) == InitialType) {
						InitialPacket p = new InitialPacket();
						p.ReadFrom(a, b);
						return p;
					} else if ((d & RetryType) == ZeroRttType) {
						ZeroRttPacket s = new ZeroRttPacket();
						s.ReadFrom(a, b);
						return s;
					} else if ((d & RetryType) == HandshakeType) {
						HandshakePacket x = new HandshakePacket();
						x.ReadFrom(a, b);
						return x;
					} else if ((d & RetryType) == RetryType) {
						RetryPacket y = new RetryPacket();
						y.ReadFrom(a, b);
						return y;
					}
				}
			} else {
				OneRttPacket @as = new OneRttPacket();
				@as.ReadFrom(a, b);
				return @as;
			}

			return null;
		}

		public virtual void ReadFrom(FrameBuffer a, TlsHandshake b) { }

		public virtual void WriteTo(FrameBuffer a, TlsHandshake b) { }

		/// <summary>
		/// b is the packet's start offset. The varint length covers the packet number, ciphertext
		/// and tag, and must fit in the remaining bytes. Any decryption failure is rethrown as
		/// CryptoException with the original message.
		/// </summary>
		protected internal void ReadProtectedPayload(FrameBuffer a, int b, CryptoContext c) {
			long n = a.ReadVarInt();
			if (n < 0 || n > a.GetRemaining()) {
				throw new CryptoException("Failed to parse payload: invalid payload length " + n);
			}
			int d = (int)n;

			try {
				DecryptPayload(a, b, d, c);
			} catch (Exception ex) {
				throw new CryptoException("Failed to parse payload: " + CryptoException.GetMessage(ex));
			}
		}

		/// <summary>
		/// Lets a caller learn the packet number before decrypting, so it can choose the keys
		/// first.
		/// </summary>
		protected internal void ReadPacketNumber(FrameBuffer a, int b, CryptoContext c) {
			PacketNumber = RemoveHeaderProtection(a, b, c);
		}

		/// <summary>
		/// Expects the packet number to be unmasked and read already. c counts from the
		/// packet-number start, so the ciphertext is c minus the number length minus the 16-byte
		/// tag. The associated data runs from b to the current position, packet number included.
		/// </summary>
		protected internal void DecryptPayloadFrames(FrameBuffer a, int b, int c, CryptoContext d) {
			int e = (HeaderByte & 0x3) + 1;

			byte[] o = a.GetBytes(b, a.GetPosition() - b);
			byte[] p = BuildNonce(d.Iv, PacketNumber);
			byte[] s = a.ReadBytes(c - e - 16);
			byte[] x = a.ReadBytes(16);

			byte[] y = d.Decrypt(s, o, p, x);

			Frames = QuicFrame.ParseFrames(y);
		}

		/// <summary>
		/// The length field is the frame bytes plus the number length plus the 16-byte tag, written
		/// before the number. Example: 100 bytes of frames with a 2-byte number gives 118.
		/// </summary>
		protected internal void WriteEncryptedPayload(FrameBuffer a, int b, CryptoContext c) {
			byte[] d = SerializeFrames();
			int e = d.Length + GetPacketNumberLength(PacketNumber, c) + 16;
			a.WriteVarInt(e);

			try {
				EncryptAndWrite(a, b, d, c);
			} catch (Exception ex) {
				throw new CryptoException(ex);
			}
		}

		/// <summary>
		/// Writes no length field, so the payload runs to the end of what is written.
		/// </summary>
		protected internal void WriteEncryptedPayloadUnsized(FrameBuffer a, int b, CryptoContext c) {
			byte[] d = SerializeFrames();
			GetEncodedPacketNumberLength();

			try {
				EncryptAndWrite(a, b, d, c);
			} catch (Exception ex) {
				throw new CryptoException(ex);
			}
		}

		protected internal void AppendFrames(StringBuilder a) {
			if (Frames != null && Frames.Count > 0) {
				for (int b = 0; b < Frames.Count; b++) {
					QuicFrame c = (QuicFrame)Frames[b];

					a.Append(" " + c.ToString());
				}
			}
		}

		/// <summary>
		/// Same as DecryptPayloadFrames, but removes header protection first.
		/// </summary>
		private void DecryptPayload(FrameBuffer a, int b, int c, CryptoContext d) {
			PacketNumber = RemoveHeaderProtection(a, b, d);
			int e = (HeaderByte & 0x3) + 1;

			byte[] o = a.GetBytes(b, a.GetPosition() - b);
			byte[] p = BuildNonce(d.Iv, PacketNumber);
			byte[] s = a.ReadBytes(c - e - 16);
			byte[] x = a.ReadBytes(16);

			byte[] y = d.Decrypt(s, o, p, x);

			Frames = QuicFrame.ParseFrames(y);
		}

		/// <summary>
		/// e marks where the packet number starts and is later the base for the mask sample. The
		/// number length minus one goes into the low two bits of the header byte at b before the
		/// header is taken as associated data, so it matches what the receiver rebuilds. Masking
		/// comes last because its sample is taken from the ciphertext.
		/// </summary>
		private void EncryptAndWrite(FrameBuffer a, int b, byte[] c, CryptoContext d) {
			int e = a.GetPosition();
			int o = GetPacketNumberLength(PacketNumber, d);

			if (o == 1) {
				a.WriteByte((int)(PacketNumber & 0xff));
			} else if (o == 2) {
				a.WriteShort((int)(PacketNumber & 0xffff));
			} else if (o == 3) {
				a.WriteInt24((int)(PacketNumber & 0xffffff));
			} else if (o == 4) {
				a.WriteInt(PacketNumber);
			}

			int p = HeaderByte | (byte)(o - 1);
			a.SetByte(b, (byte)(p & 0xff));
			byte[] s = a.GetBytes(b, a.GetPosition() - b);
			byte[] x = BuildNonce(d.Iv, PacketNumber);
			byte[] y = d.Encrypt(c, s, x);

			a.WriteBytes(y);
			ApplyHeaderProtection(a, b, e, d);
		}

		/// <summary>
		/// Samples 16 bytes starting 4 past the number offset, whatever the actual number length,
		/// to build the mask. Long headers unmask the low 4 bits, short headers the low 5. The
		/// clear byte is written back at b; its low two bits give the length (1–4), and that many
		/// bytes are unmasked in place, read and expanded.
		/// </summary>
		private long RemoveHeaderProtection(FrameBuffer a, int b, CryptoContext c) {
			int d = a.GetPosition();
			byte[] e = a.GetBytes(d + 4, 16);
			byte[] o = c.ComputeHeaderMask(e);

			if (IsLongHeader()) {
				HeaderByte ^= (o[0] & 0xf);
			} else {
				HeaderByte ^= (o[0] & 0x1f);
			}

			a.SetByte(b, (byte)(HeaderByte & 0xff));
			int p = (HeaderByte & 0x3);
			d = a.GetPosition();
			int s;
			for (s = 0; s <= p; s++) {
				a.SetByte(d + s, (byte)(((int)a.GetByte(d + s) ^ o[1 + s]) & 0xff));
			}

			long x = 0;
			if (p == 0) {
				x = a.ReadByte() & 0xff;
			} else if (p == 1) {
				x = a.ReadShort() & 0xffff;
			} else if (p == 2) {
				x = a.ReadInt24();
			} else if (p == 3) {
				x = a.ReadInt();
			}

			return DecodePacketNumber(x, p + 1, c);
		}

		/// <summary>
		/// Reads the length bits from the still-clear first byte before masking it, because masking
		/// hides them.
		/// </summary>
		private void ApplyHeaderProtection(FrameBuffer a, int b, int c, CryptoContext d) {
			int e = a.GetByte(b);
			int o = e & 0x3;
			byte[] p = a.GetBytes(c + 4, 16);
			byte[] s = d.ComputeHeaderMask(p);

			if (IsLongHeader()) {
				e ^= (s[0] & 0xf);
			} else {
				e ^= (s[0] & 0x1f);
			}

			a.SetByte(b, (byte)(e & 0xff));
			int x;
			for (x = 0; x <= o; x++) {
				a.SetByte(c + x, (byte)(((int)a.GetByte(c + x) ^ s[1 + x]) & 0xff));
			}
		}

		/// <summary>
		/// Bytes needed for the gap from the context's largest number, or a+1 if it has none. Bits
		/// are counted from d=1 and rounded up to bytes. Example: gap 200 gives d=8 and 1 byte; gap
		/// 256 gives d=9 and 2 bytes.
		/// </summary>
		private int GetPacketNumberLength(long a, CryptoContext b) {
			long c = (b.LargestPacketNumber >= 0 ? a - b.LargestPacketNumber : a + 1);

			int d = 1;
			for (; c > 1;) {
				c >>= 1;
				d++;
			}

			return (d + 7) / 8;
		}

		/// <summary>
		/// Rebuilds the full number nearest the expected one (largest+1) from its low bits. The
		/// candidate takes the expected value's high bits and shifts by one window when it is more
		/// than half a window away; an upward shift stays below 2^62. Example: largest 0x2fe with
		/// 1-byte 0x01 gives expected 0x2ff and candidate 0x201, which becomes 0x301.
		/// </summary>
		private long DecodePacketNumber(long a, int b, CryptoContext c) {
			int d = b * 8;
			long e = c.LargestPacketNumber + 1;
			long o = (1L << d);
			long p = o / 2;
			long s = o - 1;
			long x = (e & ~s) | a;
			if (x <= e - p && x < (4611686018427387904L - o)) {
				return x + o;
			}

			if (x > e + p) {
				return x - o;
			}

			return x;
		}

		/// <summary>
		/// The nonce is the IV XORed with the packet number placed in its last 8 bytes, so the IV
		/// must be at least 8 bytes long.
		/// </summary>
		private byte[] BuildNonce(byte[] a, long b) {
			byte[] c = new byte[a.Length];
			ByteUtil.WriteLong(b, c, c.Length - 8, 8);
			for (int d = 0; d < c.Length; d++) {
				c[d] ^= a[d];
			}
			return c;
		}

		/// <summary>
		/// Chosen by magnitude alone and -1 past 32 bits.
		/// </summary>
		private int GetEncodedPacketNumberLength() {
			if (PacketNumber <= 0xff)
				return 1;

			if (PacketNumber <= 0xffff)
				return 2;

			if (PacketNumber <= 0xffffff)
				return 3;

			if (PacketNumber <= 0xffffffff)
				return 4;

			return -1;
		}

		/// <summary>
		/// Frames must have been added first. The frames' payloads are concatenated in list order.
		/// </summary>
		private byte[] SerializeFrames() {
			FrameBuffer a = new FrameBuffer();

			for (int b = 0; b < Frames.Count; b++) {
				QuicFrame c = (QuicFrame)Frames[b];
				c.WritePayload(a);
			}

			return a.ToByteArray();
		}

		protected internal void AppendDebugNote(string a) { }
	}

	///////////////////////////////////////////////////////////
	//////////// MESSAGES ///////////////////////////////////
	/// ///////////////////////////////////////////////////
	//////////// HEADERS ///////////////////////////////////

	class LongHeaderPacket : Packet {
		protected internal byte[] DestConnectionId = ConnectionDefaults.EmptyBytes;
		protected internal byte[] SourceConnectionId = ConnectionDefaults.EmptyBytes;
		protected internal long Version;

		public long GetVersion() {
			return Version;
		}

		public byte[] GetSourceConnectionId() {
			return SourceConnectionId;
		}

		public byte[] GetDestConnectionId() {
			return DestConnectionId;
		}

		public void SetVersion(long a) {
			Version = a;
		}

		public void SetSourceConnectionId(byte[] a) {
			SourceConnectionId = a;
		}

		public void SetDestConnectionId(byte[] a) {
			DestConnectionId = a;
		}

		/// <summary>
		/// The header byte is read still masked and is unmasked later. The version is kept as
		/// unsigned 32 bits. Each connection id follows a one-byte length, and a length of 0 maps
		/// to the shared empty array.
		/// </summary>
		protected internal void ReadLongHeaderFields(FrameBuffer a) {
			HeaderByte = a.ReadByte() & 0xff;
			Version = a.ReadInt() & 0xffffffff;
			int b = a.ReadByte() & 0xff;

			if (b == 0) {
				DestConnectionId = ConnectionDefaults.EmptyBytes;
			} else {
				DestConnectionId = a.ReadBytes(b);
			}

			b = a.ReadByte() & 0xff;
			if (b == 0) {
				SourceConnectionId = ConnectionDefaults.EmptyBytes;
			}
			else
			{
				SourceConnectionId = a.ReadBytes(b);
			}
		}

		/// <summary>
		/// The header byte is written without number-length bits; EncryptAndWrite sets them later.
		/// </summary>
		protected internal void WriteLongHeaderFields(FrameBuffer a) {
			a.WriteByte(HeaderByte);
			a.WriteInt(Version);
			a.WriteByte(DestConnectionId.Length);
			a.WriteBytes(DestConnectionId);
			a.WriteByte(SourceConnectionId.Length);
			a.WriteBytes(SourceConnectionId);
		}

		protected internal void AppendHeaderDescription(StringBuilder a) {
			a.Append("Ver(0x" + ByteUtil.ToHexString(Version, 4) + "), Src(" + HexFormatter.ToHex(SourceConnectionId) + "), Dest(" + HexFormatter.ToHex(DestConnectionId) + ")");
		}
	}

	//////////// MESSAGES ///////////////////////////////////
	//////////// VERSION NEGOTIATION ////////////////////////
	class VersionNegotiationPacket : LongHeaderPacket {
		private long[] SupportedVersions;

		public VersionNegotiationPacket() { }

		/// <summary>
		/// The version stays 0, so ParsePacket and PeekPacketType treat the written packet as
		/// version negotiation.
		/// </summary>
		public VersionNegotiationPacket(long[] a) {
			HeaderByte = 128;
			SupportedVersions = a;
		}

		public override void WriteTo(FrameBuffer a, TlsHandshake b) {
			WriteLongHeaderFields(a);

			for (int c = 0; c < SupportedVersions.Length; c++) {
				a.WriteInt(SupportedVersions[c]);
			}

			PacketLength = a.GetPosition();
		}

		/// <summary>
		/// All remaining bytes are read as 4-byte versions; a trailing partial group is dropped by
		/// the integer division.
		/// </summary>
		public override void ReadFrom(FrameBuffer a, TlsHandshake b) {
			ReadLongHeaderFields(a);
			SupportedVersions = new long[a.GetRemaining() / 4];
			for (int c = 0; c < SupportedVersions.Length; c++) {
				SupportedVersions[c] = a.ReadInt() & 0xffffffff;
			}

			PacketLength = a.GetPosition();
		}

		public override string ToString() {
			StringBuilder a = new StringBuilder();
			a.Append("[VERSION_NEG] ");
			AppendHeaderDescription(a);
			a.Append(", SupportedVers(");

			for (int b = 0; b < SupportedVersions.Length; b++) {
				a.Append((b > 0 ? ", " : ""));
				a.Append(ByteUtil.ToHexString(SupportedVersions[b], 4));
			}

			a.Append(")");
			return a.ToString();
		}
	}

	//////////// MESSAGES ///////////////////////////////////
	//////////// INITIAL /////////////////////////////////
	class InitialPacket : LongHeaderPacket {
		private byte[] Token = ConnectionDefaults.EmptyBytes;

		public byte[] GetToken() {
			return Token;
		}

		public void SetToken(byte[] a) {
			Token = a;
		}

		public InitialPacket() {
			HeaderByte = 192;
		}

		public InitialPacket(byte[] a) {
			HeaderByte = 192;
			Token = a;
		}

		public override int GetPacketSpace() {
			return 0;
		}

		/// <summary>
		/// ReadFrom expects a varint length before the token.
		/// </summary>
		public override void WriteTo(FrameBuffer a, TlsHandshake b) {
			int c = a.GetPosition();
			WriteLongHeaderFields(a);
			a.WriteLengthPrefixedBytes(Token);
			WriteEncryptedPayload(a, c, b.GetInitialWriteContext());
			PacketLength = a.GetPosition() - c;
		}

		/// <summary>
		/// The token length is checked against the remaining bytes before the token is read.
		/// </summary>
		public override void ReadFrom(FrameBuffer a, TlsHandshake b) {
			int c = a.GetPosition();
			ReadLongHeaderFields(a);

			long d = a.ReadVarInt();
			if (d < 0 || d > a.GetRemaining()) {
				throw new CryptoException("Invalid token length " + d);
			}

			Token = a.ReadBytes((int)d);

			ReadProtectedPayload(a, c, b.GetInitialReadContext());

			PacketLength = a.GetPosition() - c;
		}

		public override string ToString() {
			StringBuilder a = new StringBuilder();
			a.Append("[INITIAL    ] ");
			AppendHeaderDescription(a);
			a.Append(", Token(" + HexFormatter.ToHex(Token) + ")");
			a.Append(", PkNum(" + PacketNumber + ")");
			AppendFrames(a);

			return a.ToString();
		}
	}

	//////////// MESSAGES ///////////////////////////////////
	//////////// RETRY ///////////////////////////////////////
	class RetryPacket : LongHeaderPacket {
		/// <summary>
		/// Header and token bytes as received, without the final 16-byte tag.
		/// </summary>
		private byte[] RawBytes = ConnectionDefaults.EmptyBytes;
		private byte[] Token = ConnectionDefaults.EmptyBytes;
		private byte[] IntegrityTag = ConnectionDefaults.EmptyBytes;

		public RetryPacket() {
			HeaderByte = 240;
		}

		public RetryPacket(byte[] a) {
			HeaderByte = 240;
			Token = a;
		}

		public byte[] GetRawBytes() {
			return RawBytes;
		}

		public byte[] GetToken() {
			return Token;
		}

		public void SetToken(byte[] a) {
			Token = a;
		}

		public byte[] GetIntegrityTag() {
			return IntegrityTag;
		}

		public void SetIntegrityTag(byte[] a) {
			IntegrityTag = a;
		}

		/// <summary>
		/// Written in the clear, with no payload encryption or header protection.
		/// </summary>
		public override void WriteTo(FrameBuffer a, TlsHandshake b) {
			WriteLongHeaderFields(a);
			a.WriteBytes(Token);
			a.WriteBytes(IntegrityTag);
			PacketLength = a.GetPosition();
		}

		/// <summary>
		/// The last 16 bytes are the tag and the token is everything between the header and the
		/// tag. At least 16 bytes must remain after the header.
		/// </summary>
		public override void ReadFrom(FrameBuffer a, TlsHandshake b) {
			int c = a.GetPosition();
			ReadLongHeaderFields(a);
			Token = a.ReadBytes(a.GetRemaining() - 16);
			RawBytes = a.GetBytes(c, a.GetPosition() - c);
			IntegrityTag = a.ReadRemaining();

			PacketLength = a.GetPosition() - c;
		}

		public override string ToString() {
			StringBuilder a = new StringBuilder();
			a.Append("[RETRY      ] ");
			AppendHeaderDescription(a);
			a.Append(", Token(" + HexFormatter.ToHex(Token) + ")");

			return a.ToString();
		}
	}

	//////////// MESSAGES ///////////////////////////////////
	//////////// HANDSHAKE /////////////////////////////////
	class HandshakePacket : LongHeaderPacket {
		public HandshakePacket() {
			HeaderByte = 224;
		}

		public override int GetPacketSpace() {
			return 1;
		}

		public override void WriteTo(FrameBuffer a, TlsHandshake b) {
			int c = a.GetPosition();
			WriteLongHeaderFields(a);
			WriteEncryptedPayload(a, c, b.GetHandshakeWriteContext());
			PacketLength = a.GetPosition() - c;
		}

		/// <summary>
		/// Handshake keys are computed before the payload is read, and a failure becomes
		/// CryptoException.
		/// </summary>
		public override void ReadFrom(FrameBuffer a, TlsHandshake b) {
			int c = a.GetPosition();
			ReadLongHeaderFields(a);

			try {
				b.ComputeHandshakeKeys();
			} catch (Exception ex) {
				throw new CryptoException("Failed to compute handshake keys: " + CryptoException.GetMessage(ex));
			}

			ReadProtectedPayload(a, c, b.GetHandshakeReadContext());

			PacketLength = a.GetPosition() - c;
		}

		public override string ToString() {
			StringBuilder a = new StringBuilder();
			a.Append("[HANDSHAKE  ] ");
			AppendHeaderDescription(a);
			a.Append(", PkNum(" + PacketNumber + ")");
			AppendFrames(a);

			return a.ToString();
		}
	}

	//////////// MESSAGES ///////////////////////////////////
	//////////// 0-RTT /////////////////////////////////
	class ZeroRttPacket : LongHeaderPacket {
		/// <summary>
		/// Shares packet space 2 with 1-RTT packets.
		/// </summary>
		public ZeroRttPacket() {
			HeaderByte = 208;
		}

		public override int GetPacketSpace() {
			return 2;
		}

		public override void WriteTo(FrameBuffer a, TlsHandshake b) {
			int c = a.GetPosition();
			WriteLongHeaderFields(a);
			WriteEncryptedPayload(a, c, b.GetZeroRttWriteContext());
			PacketLength = a.GetPosition() - c;
		}

		public override void ReadFrom(FrameBuffer a, TlsHandshake b) {
			int c = a.GetPosition();
			ReadLongHeaderFields(a);
			ReadProtectedPayload(a, c, b.GetZeroRttReadContext());

			PacketLength = a.GetPosition() - c;
		}

		public override string ToString() {
			StringBuilder a = new StringBuilder();
			a.Append("[0-RTT      ] ");
			AppendHeaderDescription(a);
			a.Append(", PkNum(" + PacketNumber + ")");
			AppendFrames(a);

			return a.ToString();
		}
	}

	//////////// MESSAGES ///////////////////////////////////
	//////////// ONE RTT /////////////////////////////////
	class OneRttPacket : Packet {
		protected internal byte[] DestConnectionId = ConnectionDefaults.EmptyBytes;

		public OneRttPacket() {
			HeaderByte = 64;
		}

		public override int GetPacketSpace() {
			return 2;
		}

		public byte[] GetDestConnectionId() {
			return DestConnectionId;
		}

		public void SetDestConnectionId(byte[] a) {
			DestConnectionId = a;
		}

		/// <summary>
		/// The key phase sits in bit 0x4. With no length field, the payload runs to the end of what
		/// is written.
		/// </summary>
		public override void WriteTo(FrameBuffer a, TlsHandshake b) {
			int c = a.GetPosition();
			HeaderByte |= (b.GetKeyPhase() << 2);
			a.WriteByte(HeaderByte);
			a.WriteBytes(DestConnectionId);

			try {
				b.ComputeApplicationKeys();
			} catch (Exception) { }

			WriteEncryptedPayloadUnsized(a, c, b.GetApplicationWriteContext());

			PacketLength = a.GetPosition() - c;
		}

		/// <summary>
		/// The connection id is read as exactly 8 bytes, because a short header carries no length.
		/// </summary>
		public override void ReadFrom(FrameBuffer a, TlsHandshake b) {
			int c = a.GetPosition();

			HeaderByte = a.ReadByte() & 0xff;
			DestConnectionId = a.ReadBytes(8);

			try {
				b.ComputeApplicationKeys();
			} catch (Exception c2) {
				throw new CryptoException("Failed to compute app keys: " + CryptoException.GetMessage(c2));
			}

			CryptoContext d = b.GetApplicationReadContext();

			// Everything after the connection id, that is the number, ciphertext and tag, is
			// passed on as the payload length.
			int e = a.GetRemaining();
			try {
				ReadPacketNumber(a, c, d);
				// While an update is pending, the old keys are dropped once their discard time
				// passes. Before that, packets numbered below the update point use the previous
				// keys. Without a pending update, a phase bit that differs from the current phase
				// triggers new keys and records the number where the switch happened.
				if (b.IsKeyUpdatePending()) {
					if (Runtime2.BufferOps.CurrentTimeMillis() >= b.GetPreviousKeysDiscardTime()) {
						b.DiscardPreviousKeys();
					} else {
						d = PacketNumber < b.GetKeyUpdatePacketNumber() ? b.GetPreviousReadContext() : d;
					}
				} else if (((HeaderByte & 0x4) >> 2) != b.GetKeyPhase()) {
					b.UpdateKeys();
					b.OnKeyPhaseChanged(PacketNumber, ((HeaderByte & 0x4) >> 2));
					d = b.GetApplicationReadContext();
				}

				DecryptPayloadFrames(a, c, e, d);
			} catch (Exception c3) {
				throw new CryptoException(c3);
			}

			PacketLength = a.GetPosition() - c;
		}

		public override string ToString() {
			StringBuilder a = new StringBuilder();
			a.Append("[APP        ] ");

			a.Append("PkNum(" + PacketNumber + ") ");
			a.Append("KeyPhaseBit(" + ((HeaderByte & 0x4) >> 2) + ")");
			
			AppendFrames(a);

			return a.ToString();
		}
	}

}
