using System;
using System.Text;

namespace Certificates
{
    class Packet
    {
        public const int MaxPacketSize = 1500;

        // first byte type constants
        public const int LongHeaderFlag = 128;
        public const int InitialTypeFlags = 192;
        public const int ZeroRttTypeFlags = 208;
        public const int HandshakeTypeFlags = 224;
        public const int LongTypeMask = 240;
        public const int ShortHeaderFlag = 64;

        protected internal long PacketNumber;
        protected internal FileSystem.ObjectList Frames;

        public int GetHeaderFlags()
        {
            return HeaderFlags;
        }

        public long GetPacketNumber()
        {
            return PacketNumber;
        }

        public void SetPacketNumber(long packetNumber)
        {
            PacketNumber = packetNumber;
        }

        public int GetFrameCount()
        {
            if (Frames != null) {
                return Frames.Count;
            }

            return 0;
        }

        public int GetEncodedLength()
        {
            return EncodedLength;
        }

        public FileSystem.ObjectList GetFrames()
        {
            return Frames;
        }

        public bool IsLongHeader()
        {
            return (HeaderFlags & LongHeaderFlag) == LongHeaderFlag;
        }

        public void AddFrame(Frame frame)
        {
            if (Frames == null)
            {
                Frames = new FileSystem.ObjectList();
            }

            Frames.Add(frame);
        }

        public virtual int GetPacketType()
        {
            return -1;
        }

        public bool HasAckElicitingFrame()
        {
            for (int i = 0; (Frames != null) && (i < Frames.Count); i++)
            {
                if (((Frame)Frames[i]).IsAckEliciting())
                {
                    return true;
                }
            }

            return false;
        }

        public virtual bool IsAckEliciting()
        {
            for (int i = 0; (Frames != null) && (i < Frames.Count); i++)
            {
                Frame frame = (Frame)Frames[i];
                if ((!(frame is AckFrame)) && (!(frame is ConnectionCloseFrame)))
                {
                    return true;
                }
            }

            return false;
        }

        public static int PeekPacketType(FrameBuffer reader)
        {
            int pos = reader.GetPosition();
            int first = reader.GetByte(pos) & 0xff;
            if ((first & LongHeaderFlag) == LongHeaderFlag)
            {
                if (reader.GetInt32(pos + 1) == 0)
                {
                    return LongHeaderFlag;
                }
                else
                {
                    if ((first & LongTypeMask) == InitialTypeFlags)
                    {
                        return InitialTypeFlags;
                    }
                    else if ((first & LongTypeMask) == ZeroRttTypeFlags)
                    {
                        return ZeroRttTypeFlags;
                    }
                    else if ((first & LongTypeMask) == HandshakeTypeFlags)
                    {
                        return HandshakeTypeFlags;
                    }
                    else if ((first & LongTypeMask) == LongTypeMask)
                    {
                        return LongTypeMask;
                    }
                }
            }
            else
            {
                return ShortHeaderFlag;
            }

            return -1;
        }

        public static Packet ReadPacket(FrameBuffer reader, TlsHandshake ctx)
        {
            int pos = reader.GetPosition();
            int first = reader.GetByte(pos) & 0xff;
            if ((first & LongHeaderFlag) == LongHeaderFlag)
            {
                if (reader.GetInt32(pos + 1) == 0)
                {
                    VersionNegotiationPacket pkt = new VersionNegotiationPacket();
                    pkt.Read(reader, ctx);
                    return pkt;
                }
                else
                {
                    if ((first & LongTypeMask) == InitialTypeFlags)
                    {
                        InitialPacket pkt = new InitialPacket();
                        pkt.Read(reader, ctx);
                        return pkt;
                    }
                    else if ((first & LongTypeMask) == ZeroRttTypeFlags)
                    {
                        ZeroRttPacket pkt = new ZeroRttPacket();
                        pkt.Read(reader, ctx);
                        return pkt;
                    }
                    else if ((first & LongTypeMask) == HandshakeTypeFlags)
                    {
                        HandshakePacket pkt = new HandshakePacket();
                        pkt.Read(reader, ctx);
                        return pkt;
                    }
                    else if ((first & LongTypeMask) == LongTypeMask)
                    {
                        RetryPacket pkt = new RetryPacket();
                        pkt.Read(reader, ctx);
                        return pkt;
                    }
                }
            }
            else
            {
                ShortHeaderPacket pkt = new ShortHeaderPacket();
                pkt.Read(reader, ctx);
                return pkt;
            }

            return null;
        }

        public virtual void Read(FrameBuffer reader, TlsHandshake ctx) { }

        public virtual void Write(FrameBuffer writer, TlsHandshake ctx) { }

        protected internal void ReadProtectedPayload(FrameBuffer reader, int typePos, PacketProtection keys)
        {
            long length = reader.ReadVarInt();
            if (length < 0 || length > reader.GetRemaining())
            {
                throw new QuicException("Invalid payload length: " + length.ToString());
            }
            int payloadLen = (int)length;
            try
            {
                ReadAndDecryptPayload(reader, typePos, payloadLen, keys);
            }
            catch (Exception e)
            {
                throw new QuicException("Failed to parse payload: " + QuicException._brA(e));
            }
        }

        protected internal void ReadPacketNumber(FrameBuffer reader, int typePos, PacketProtection keys)
        {
            PacketNumber = RemoveHeaderProtection(reader, typePos, keys);
        }

        protected internal void DecryptFrames(FrameBuffer reader, int typePos, int payloadLen, PacketProtection keys)
        {
            int pnLen = (HeaderFlags & 3) + 1;
            byte[] header = reader.GetBytes(typePos, reader.GetPosition() - typePos);
            byte[] pn = BuildNonce(keys._2zc, PacketNumber);
            byte[] data = reader.ReadBytes(payloadLen - pnLen - 16);
            byte[] sample = reader.ReadBytes(16);

            byte[] d = keys._jQb(data, header, pn, sample);

            Frames = Frame.ParseFrames(d);
        }

        protected internal void WriteWithLength(FrameBuffer writer, int typePos, PacketProtection keys)
        {
            byte[] pData = EncodeFrames();
            int payloadLen = pData.Length + GetPacketNumberLength(PacketNumber, keys) + 16;

            writer.WriteVarInt(payloadLen);

            try
            {
                WriteProtectedPayload(writer, typePos, pData, keys);
            }
            catch (Exception e)
            {
                throw new QuicException(e);
            }
        }

        protected internal void WritePayload(FrameBuffer writer, int typePos, PacketProtection keys)
        {
            byte[] pData = EncodeFrames();
            int payloadLen = pData.Length + GetEncodedPacketNumberLength();

            try
            {
                WriteProtectedPayload(writer, typePos, pData, keys);
            }
            catch (Exception e)
            {
                throw new QuicException(e);
            }
        }

        protected internal void AppendFrames(StringBuilder sb)
        {
            if ((Frames != null) && (Frames.Count > 0))
            {
                for (int i = 0; i < Frames.Count; i++)
                {
                    Frame f = (Frame)Frames[i];
                    sb.Append(" " + f.ToString());
                }
            }
        }

        private void ReadAndDecryptPayload(FrameBuffer reader, int typePos, int payloadLen, PacketProtection keys)
        {
            PacketNumber = RemoveHeaderProtection(reader, typePos, keys);

            int pnLen = (HeaderFlags & 3) + 1;
            byte[] header = reader.GetBytes(typePos, reader.GetPosition() - typePos);
            byte[] pn = BuildNonce(keys._2zc, PacketNumber);
            byte[] data = reader.ReadBytes(payloadLen - pnLen - 16);
            byte[] sample = reader.ReadBytes(16);

            byte[] d = keys._jQb(data, header, pn, sample);

            Frames = Frame.ParseFrames(d);
        }

        private void WriteProtectedPayload(FrameBuffer writer, int typePos, byte[] pData, PacketProtection keys)
        {
            int pnStartPos = writer.GetPosition();
            int pnLen = GetPacketNumberLength(PacketNumber, keys);

            if (pnLen == 1)
                writer.WriteByteValue((int)(PacketNumber & 0xff));
            else if (pnLen == 2)
                writer.WriteUInt16((int)(PacketNumber & 0xffff));
            else if (pnLen == 3)
                writer.WriteUInt24((int)(PacketNumber & 0xffffff));
            else if (pnLen == 4)
                writer.WriteUInt32Value(PacketNumber);

            int first = HeaderFlags | (byte)(pnLen - 1);
            // set packet type/version specific bits; set fixed bits (always set in v1)
            writer.SetByte(typePos, (byte)(first & 0xff));

            byte[] header = writer.GetBytes(typePos, writer.GetPosition() - typePos);
            byte[] pn = BuildNonce(keys._2zc, PacketNumber);
            byte[] d = keys._pvc(pData, header, pn);

            writer.AppendBytes(d);
            ApplyHeaderProtection(writer, typePos, pnStartPos, keys);
        }

        private long RemoveHeaderProtection(FrameBuffer reader, int typePos, PacketProtection keys)
        {
            int startPos = reader.GetPosition();
            byte[] sample = reader.GetBytes(startPos + 4, 16);
            byte[] mask = keys._ZCA(sample);

            if (IsLongHeader())
            {
                HeaderFlags ^= (mask[0] & 0x0f);
            }
            else
            {
                HeaderFlags ^= (mask[0] & 0x1f);
            }
            reader.SetByte(typePos, (byte)(HeaderFlags & 0xff));
            int pnLen = HeaderFlags & 3;

            startPos = reader.GetPosition();
            for (int i = 0; i <= pnLen; i++)
            {
                reader.SetByte((startPos + i), (byte)((reader.GetByte((startPos + i)) ^ mask[1 + i]) & 0xff));
            }

            long pnVal = 0;
            if (pnLen == 0)
                pnVal = reader.ReadByte() & 0xff;
            else if (pnLen == 1)
                pnVal = reader.ReadInt16() & 0xffff;
            else if (pnLen == 2)
                pnVal = reader.ReadUInt24();
            else if (pnLen == 3)
                pnVal = reader.ReadUInt32();

            return DecodePacketNumber(pnVal, pnLen + 1, keys);
        }

        private void ApplyHeaderProtection(FrameBuffer writer, int typePos, int payloadStart, PacketProtection keys)
        {
            int first = writer.GetByte(typePos);
            int pnLen = first & 3;
            byte[] sample = writer.GetBytes(payloadStart + 4, 16);
            byte[] mask = keys._ZCA(sample);

            if (IsLongHeader())
            {
                first ^= (mask[0] & 0x0f);
            }
            else
            {
                first ^= (mask[0] & 0x1f);
            }
            writer.SetByte(typePos, (byte)(first & 0xff));

            for (int i = 0; i <= pnLen; i++)
            {
                writer.SetByte((payloadStart + i), (byte)((writer.GetByte((payloadStart + i)) ^ mask[1 + i]) & 0xff));
            }
        }

        private int GetPacketNumberLength(long pkn, PacketProtection keys)
        {
            long delta = keys._Kab >= 0 ? (pkn - keys._Kab) : (pkn + 1);

            int size = 1;
            while (delta > 1)
            {
                delta = delta >> 1;
                size++;
            }

            return ((size + 7) / 8);
        }

        private long DecodePacketNumber(long val, int size, PacketProtection keys)
        {
            int bits = size * 8;
            long l = keys._Kab + 1;

            long mh = 1L << bits;
            long mhSr1 = mh >> 1;
            long mb = mh - 1;
            long pnVal = (l & ~mb) | val;

            if (pnVal <= (l - mhSr1) && pnVal < (4611686018427387904L - mh))
            {
                return pnVal + mh;
            }
            else if (pnVal > (l + mhSr1))
            {
                return pnVal - mh;
            }

            return pnVal;
        }

        private byte[] BuildNonce(byte[] iv, long pn)
        {
            byte[] nonce = new byte[iv.Length];
            StringUtil._qiA(pn, nonce, nonce.Length - 8, 8);
            for (int i = 0; i < nonce.Length; i++)
            {
                nonce[i] ^= iv[i];
            }

            return nonce;
        }

        private int GetEncodedPacketNumberLength()
        {
            if (PacketNumber <= 0xff) {
                return 1;
            } 
            if (PacketNumber <= 0xffff) {
                return 2;
            }
            if (PacketNumber <= 0xffffff) {
                return 3;
            }
            if (PacketNumber <= 0xffffffff) {
                return 4;
            }

            return -1;
        }

        private byte[] EncodeFrames()
        {
            FrameBuffer writer = new FrameBuffer();
            for (int i = 0; i < Frames.Count; i++)
            {
                ((Frame)Frames[i]).WriteTo(writer);
            }

            return writer.ToArray();
        }

        protected internal void Log(string str)
        {
#if DEBUG
            System.Diagnostics.Debug.WriteLine(str); 
#endif
        }

        protected internal int HeaderFlags = Packet.LongHeaderFlag;
        protected internal int EncodedLength = -1;
    }
}
