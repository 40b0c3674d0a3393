/*
 * Encodes and decodes packets with the short header: a flags byte, the destination connection ID
 * and a protected payload with no length field. Writing sets the key-phase bit from the handshake
 * context and then calls WritePayload. Reading strips header protection to learn the packet number
 * and the key-phase bit. It then chooses which keys decrypt the frames.
 */
using System;
using System.Text;

namespace Certificates
{
    class ShortHeaderPacket : Packet
    {
        protected internal byte[] ConnectionId = ConfigurableProvider.EmptyBytes;

        public ShortHeaderPacket()
        {
            HeaderFlags = ShortHeaderFlag;
        }

        public override int GetPacketType()
        {
            return 2;
        }

        public byte[] GetConnectionId()
        {
            return ConnectionId;
        }

        public void SetConnectionId(byte[] destCID)
        {
            ConnectionId = destCID;
        }

        public override void Write(FrameBuffer writer, TlsHandshake ctx)
        {
            int typePos = writer.GetPosition();

            // Bit 0x04 of the first byte carries the value of ctx._yMC(); Read compares the
            // received bit against the same call.
            HeaderFlags |= (ctx._yMC() << 2);

            writer.WriteByteValue(HeaderFlags);
            writer.AppendBytes(ConnectionId);

            // generate new params if keys are due for update
            try
            {
                // Failures from ctx._7M() are ignored when writing, while Read turns them into a
                // QuicException.
                ctx._7M();
            }
            catch (Exception) { }

            WritePayload(writer, typePos, ctx._EmB());
            EncodedLength = writer.GetPosition() - typePos;
        }

        public override void Read(FrameBuffer reader, TlsHandshake ctx)
        {
            int typePos = reader.GetPosition();

            HeaderFlags = reader.ReadByte() & 0xff;
            // A short header has no length field for the connection ID, so exactly 8 bytes are
            // taken on read. Write appends ConnectionId at whatever length it has.
            ConnectionId = reader.ReadBytes(8);

            // generate new params if keys are due for update
            try
            {
                ctx._7M();
            }
            catch (Exception e)
            {
                throw new QuicException("Failed to compute app keys: " + QuicException._brA(e));
            }

            PacketProtection keys = ctx._a3();

            // With no length field, everything left in the buffer counts as payload, so the packet
            // must be the last one in the buffer.
            int payloadLen = reader.GetRemaining();
            try
            {
                ReadPacketNumber(reader, typePos, keys);

                // When ctx._mfC() is true, ctx._DbB() runs once the time from ctx._UFb() has
                // passed. Before that, packets numbered below ctx._LaA() are decrypted with
                // ctx._Lv() instead.
                if (ctx._mfC())
                {
                    if (FileSystem.StreamUtil.CurrentMillis() >= ctx._UFb())
                    {
                        ctx._DbB();
                    }
                    else
                    {
                        // return current keys/iv if not due yet for update
                        keys = (PacketNumber < ctx._LaA() ? ctx._Lv() : keys);
                    }
                }
                else
                {
                    // A key-phase bit that differs from ctx._yMC() triggers ctx._hZb() and
                    // ctx._zGA() with this packet number and bit. The keys are then fetched again
                    // before decryption.
                    if (((HeaderFlags & 0x04) >> 2) != ctx._yMC())
                    {
                        ctx._hZb();
                        ctx._zGA(PacketNumber, ((HeaderFlags & 0x04) >> 2));
                        keys = ctx._a3();
                    }
                }

                DecryptFrames(reader, typePos, payloadLen, keys);
            }
            catch (Exception e)
            {
                // Any failure from header removal through frame parsing comes out as a
                // QuicException.
                throw new QuicException(e);
            }

            EncodedLength = reader.GetPosition() - typePos;
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("[APP        ] ");
            sb.Append("PkNum(" + PacketNumber.ToString() + ") ");
            sb.Append("KeyPhaseBit(" + (((HeaderFlags & 0x04) >> 2)).ToString() + ")");

            AppendFrames(sb);

            return sb.ToString();
        }
    }
}
