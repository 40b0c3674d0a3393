/*
 * Long-header packet types share one header layout: a flags byte, a 32-bit version, then the
 * destination and source connection IDs, each preceded by a one-byte length.
 * VersionNegotiationPacket follows the header with a bare list of 32-bit versions. RetryPacket
 * follows it with a token and a trailing 16-byte integrity tag. Initial, Handshake and 0-RTT
 * packets follow it with a length-prefixed protected payload built and parsed by the Packet base
 * methods. Those three remember the position of the first byte, because header protection and
 * EncodedLength are both measured from there.
 */
using System;
using System.Text;

namespace Certificates
{
    /// <summary>
    /// Base for packets whose first byte has the long-header bit set. Both connection IDs start as
    /// the shared empty array until read or set.
    /// </summary>
    class LongHeaderPacket : Packet
    {
        protected internal long Version;
        protected internal byte[] SourceConnectionId = ConfigurableProvider.EmptyBytes;
        protected internal byte[] DestinationConnectionId = ConfigurableProvider.EmptyBytes;

        public long GetVersion()
        {
            return Version;
        }

        public byte[] GetSourceConnectionId()
        {
            return SourceConnectionId;
        }

        public byte[] GetDestinationConnectionId()
        {
            return DestinationConnectionId;
        }

        public void SetVersion(long version)
        {
            Version = version;
        }

        public void SetSourceConnectionId(byte[] src)
        {
            SourceConnectionId = src;
        }

        public void SetDestinationConnectionId(byte[] dest)
        {
            DestinationConnectionId = dest;
        }

        protected internal void ReadHeader(FrameBuffer reader)
        {
            // The masks keep values unsigned: a first byte of 0xC3 stays 195, and a version with
            // its top bit set stays positive in the long.
            HeaderFlags = reader.ReadByte() & 0xff;
            Version = reader.ReadUInt32() & 0xFFFFFFFFL;

            int cidLen = reader.ReadByte() & 0xff;
            // A zero length yields the shared empty array rather than a zero-length read.
            if (cidLen == 0)
            {
                DestinationConnectionId = ConfigurableProvider.EmptyBytes;
            }
            else
            {
                DestinationConnectionId = reader.ReadBytes(cidLen);
            }

            cidLen = reader.ReadByte() & 0xff;
            if (cidLen == 0)
            {
                SourceConnectionId = ConfigurableProvider.EmptyBytes;
            }
            else
            {
                SourceConnectionId = reader.ReadBytes(cidLen);
            }
        }

        protected internal void WriteHeader(FrameBuffer writer)
        {
            // The field order mirrors ReadHeader exactly: flags, version, destination length and
            // bytes, then source length and bytes.
            writer.WriteByteValue(HeaderFlags);
            writer.WriteUInt32Value(Version);
            writer.WriteByteValue(DestinationConnectionId.Length);
            writer.AppendBytes(DestinationConnectionId);
            writer.WriteByteValue(SourceConnectionId.Length);
            writer.AppendBytes(SourceConnectionId);
        }

        protected internal void AppendHeader(StringBuilder sb)
        {
            sb.Append("Ver(0x" + StringUtil._vec(Version, 4) + "), Src(" + QuicHelpers._BA(SourceConnectionId) + "), Dest(" + QuicHelpers._BA(DestinationConnectionId) + ")");
        }
    }

    class VersionNegotiationPacket : LongHeaderPacket
    {
        private long[] SupportedVersions;

        public VersionNegotiationPacket() { }

        public VersionNegotiationPacket(long[] supportedVersions)
        {
            // Only the long-header bit is set, and Version stays 0. ReadPacket selects this class
            // from that zero version, not from the flags.
            HeaderFlags = LongHeaderFlag;
            SupportedVersions = supportedVersions;
        }

        public override void Write(FrameBuffer writer, TlsHandshake ctx)
        {
            WriteHeader(writer);

            for (int i = 0; i < SupportedVersions.Length; i++)
            {
                writer.WriteUInt32Value(SupportedVersions[i]);
            }

            // EncodedLength is the absolute writer position here, so it equals the packet size
            // only when writing began at position 0.
            EncodedLength = writer.GetPosition();
        }

        public override void Read(FrameBuffer reader, TlsHandshake ctx)
        {
            ReadHeader(reader);

            // Every remaining 4-byte group is one version: 10 bytes left give 2 versions, and the
            // last 2 bytes stay unread.
            SupportedVersions = new long[reader.GetRemaining() / 4];
            for (int i = 0; i < SupportedVersions.Length; i++)
            {
                // Masked like the header version, so values with the top bit set stay positive.
                SupportedVersions[i] = reader.ReadUInt32() & 0xFFFFFFFFL;
            }

            EncodedLength = reader.GetPosition();
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("[VERSION_NEG] ");

            AppendHeader(sb);

            sb.Append(", SupportedVers(");
            for (int i = 0; i < SupportedVersions.Length; i++)
            {
                sb.Append((i > 0 ? ", " : "") + StringUtil._vec(SupportedVersions[i], 4));
            }
            sb.Append(")");

            return sb.ToString();
        }
    }

    class InitialPacket : LongHeaderPacket
    {
        public byte[] GetToken()
        {
            return Token;
        }

        public void SetToken(byte[] token)
        {
            Token = token;
        }

        private byte[] Token = ConfigurableProvider.EmptyBytes;

        public InitialPacket()
        {
            HeaderFlags = InitialTypeFlags;
        }

        public InitialPacket(byte[] token)
        {
            HeaderFlags = InitialTypeFlags;
            Token = token;
        }

        /// <summary>
        /// Initial, Handshake and 0-RTT packets return 0, 1 and 2. ShortHeaderPacket also returns
        /// 2.
        /// </summary>
        public override int GetPacketType()
        {
            return 0;
        }

        public override void Write(FrameBuffer writer, TlsHandshake ctx)
        {
            // atPos marks the flags byte. WriteWithLength later rewrites that byte with the
            // packet-number length bits and masks it.
            int atPos = writer.GetPosition();
            WriteHeader(writer);
            // The token is written as a length-prefixed field between the header and the payload
            // length, so an empty token still writes its length.
            writer.WriteLengthPrefixedBytes(Token);

            WriteWithLength(writer, atPos, ctx._xF());
            EncodedLength = writer.GetPosition() - atPos;
        }

        public override void Read(FrameBuffer reader, TlsHandshake ctx)
        {
            int typePos = reader.GetPosition();
            ReadHeader(reader);

            // The token length is checked against the bytes left, so a corrupt prefix fails with a
            // QuicException instead of an oversized read.
            long length = reader.ReadVarInt();
            if (length < 0 || length > reader.GetRemaining())
            {
                throw new QuicException("Invalid token length: " + length.ToString());
            }
            Token = reader.ReadBytes((int)length);

            // typePos is passed so header protection can be removed from the first byte at that
            // position. The header bytes from there up to the packet number are then handed to
            // decryption with the payload.
            ReadProtectedPayload(reader, typePos, ctx._DkB());
            EncodedLength = reader.GetPosition() - typePos;
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("[INITIAL    ] ");

            AppendHeader(sb);

            sb.Append(", Token(" + QuicHelpers._BA(Token) + ")");
            sb.Append(", PkNum(" + PacketNumber.ToString() + ")");

            AppendFrames(sb);

            return sb.ToString();
        }
    }

    class RetryPacket : LongHeaderPacket
    {
        /// <summary>
        /// After Read, PacketBytes holds the raw bytes from the first byte through the token,
        /// everything before the integrity tag.
        /// </summary>
        private byte[] PacketBytes = ConfigurableProvider.EmptyBytes;
        private byte[] Token = ConfigurableProvider.EmptyBytes;
        private byte[] IntegrityTag = ConfigurableProvider.EmptyBytes;

        public RetryPacket()
        {
            // LongTypeMask sets all four high bits, the pattern ReadPacket maps to this class.
            HeaderFlags = LongTypeMask;
        }

        public RetryPacket(byte[] retryToken)
        {
            HeaderFlags = LongTypeMask;
            Token = retryToken;
        }

        public byte[] GetPacketBytes()
        {
            return PacketBytes;
        }

        public byte[] GetToken()
        {
            return Token;
        }

        public void SetToken(byte[] token)
        {
            Token = token;
        }

        public byte[] GetIntegrityTag()
        {
            return IntegrityTag;
        }

        public void SetIntegrityTag(byte[] integrityTag)
        {
            IntegrityTag = integrityTag;
        }

        public override void Write(FrameBuffer writer, TlsHandshake ctx)
        {
            WriteHeader(writer);
            // Token and tag are appended without length prefixes. Read relies on the tag being
            // exactly the last 16 bytes to find the boundary.
            writer.AppendBytes(Token);
            writer.AppendBytes(IntegrityTag);

            EncodedLength = writer.GetPosition();
        }

        public override void Read(FrameBuffer reader, TlsHandshake ctx)
        {
            int typePos = reader.GetPosition();
            ReadHeader(reader);

            // Everything after the header except the last 16 bytes is the token: 40 bytes
            // remaining give a 24-byte token and a 16-byte tag.
            Token = reader.ReadBytes(reader.GetRemaining() - 16);
            // Taken after the token read, so the copy runs from the first byte through the token
            // and excludes the tag.
            PacketBytes = reader.GetBytes(typePos, reader.GetPosition() - typePos);
            IntegrityTag = reader.ReadRemaining();

            EncodedLength = reader.GetPosition() - typePos;
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("[RETRY      ] ");

            AppendHeader(sb);

            sb.Append(", Token(" + QuicHelpers._BA(Token) + ")");

            return sb.ToString();
        }
    }

    class HandshakePacket : LongHeaderPacket
    {
        public HandshakePacket()
        {
            HeaderFlags = HandshakeTypeFlags;
        }

        public override int GetPacketType()
        {
            return 1;
        }

        public override void Write(FrameBuffer writer, TlsHandshake ctx)
        {
            int typePos = writer.GetPosition();
            WriteHeader(writer);
            // Same layout as Initial without a token: the header, then the length-prefixed
            // protected payload, encrypted with the keys from ctx._gsA().
            WriteWithLength(writer, typePos, ctx._gsA());
            EncodedLength = writer.GetPosition() - typePos;
        }

        public override void Read(FrameBuffer reader, TlsHandshake ctx)
        {
            int typePos = reader.GetPosition();
            ReadHeader(reader);
            // Any exception from ctx._Az() is rethrown as a QuicException before any payload bytes
            // are consumed.
            try
            {
                ctx._Az();
            }
            catch (Exception e)
            {
                throw new QuicException("Failed to compute handshake keys: " + QuicException._brA(e));
            }

            ReadProtectedPayload(reader, typePos, ctx._Pqc());
            EncodedLength = reader.GetPosition() - typePos;
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("[HANDSHAKE  ] ");

            AppendHeader(sb);
            sb.Append(", PkNum(" + PacketNumber.ToString() + ")");

            AppendFrames(sb);

            return sb.ToString();
        }
    }

    class ZeroRttPacket : LongHeaderPacket
    {
        public ZeroRttPacket()
        {
            HeaderFlags = ZeroRttTypeFlags;
        }

        public override int GetPacketType()
        {
            return 2;
        }

        public override void Write(FrameBuffer writer, TlsHandshake ctx)
        {
            int typePos = writer.GetPosition();
            WriteHeader(writer);
            // Written like Handshake, with the key set returned by ctx._aQ(). Read uses ctx._w1C()
            // for the matching decryption.
            WriteWithLength(writer, typePos, ctx._aQ());
            EncodedLength = writer.GetPosition() - typePos;
        }

        public override void Read(FrameBuffer reader, TlsHandshake ctx)
        {
            int typePos = reader.GetPosition();
            ReadHeader(reader);

            ReadProtectedPayload(reader, typePos, ctx._w1C());
            EncodedLength = reader.GetPosition() - typePos;
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("[0-RTT      ] ");

            AppendHeader(sb);
            sb.Append(", PkNum(" + PacketNumber.ToString() + ")");

            AppendFrames(sb);

            return sb.ToString();
        }
    }
}
