/*
 * Builds, parses and serializes QUIC transport frames. ParseFrames walks a byte array one type
 * byte at a time and asks CreateFrame for the matching subclass. CreateFrame stamps that exact
 * byte into FrameType, and the subclass's ReadPayload then consumes its own fields from the shared
 * FrameBuffer, leaving the position at the next frame. In the other direction, each subclass's
 * WritePayload emits its own type byte followed by its fields, and GetEncodedSize measures a frame
 * by writing it into a scratch buffer. Flag bits carried in the type byte (stream offset, length
 * and fin; ACK ECN; stream-limit direction; QUIC or application close) live in FrameType. They are
 * read back from it when parsing, and when writing stream, stream-limit and close frames.
 */
using System.Text;
using Collections;

namespace Sftp
{
    // Payload for QUIC frame types.
    // See: https://tools.ietf.org/html/draft-ietf-quic-transport-14
    // Chapter: 12.4 Frame Types and Formats
    internal class QuicFrame
    {
        /// <summary>
        /// Values of the type byte that CreateFrame dispatches on; where a type spans a range, the
        /// low bits carry flags and the whole range maps to one subclass.
        /// </summary>
        public const int PaddingFrameType = 0x00;
        public const int PingFrameType = 0x01;
        public const int AckFrameType = 0x02;  // 0x02 - 0x03
        public const int AckEcnFrameType = 0x03;
        public const int ResetStreamFrameType = 0x04;
        public const int StopSendingFrameType = 0x05;
        public const int CryptoFrameType = 0x06;
        public const int NewTokenFrameType = 0x07;
        public const int StreamFrameTypeBase = 0x08;  // 0x08 - 0x0f
        public const int MaxDataFrameType = 0x10;
        public const int MaxStreamDataFrameType = 0x11;
        public const int MaxStreamsBidiFrameType = 0x12;    // 0x12 - 0x13
        public const int MaxStreamsUniFrameType = 0x13;
        public const int DataBlockedFrameType = 0x14;
        public const int StreamDataBlockedFrameType = 0x15;
        public const int StreamsBlockedBidiFrameType = 0x16;        // 0x16 - 0x17
        public const int StreamsBlockedUniFrameType = 0x17;
        public const int NewConnectionIdFrameType = 0x18;
        public const int RetireConnectionIdFrameType = 0x19;
        public const int PathChallengeFrameType = 0x1A;
        public const int PathResponseFrameType = 0x1B;
        public const int ConnectionCloseQuicFrameType = 0x1C;
        public const int ConnectionCloseAppFrameType = 0x1D;
        // non standard
        public const int HandshakeDoneFrameType = 0x1E; // Handshake complete

        /// <summary>
        /// Returns the type byte as stored, flag bits included, so a stream frame parsed from 0x0B
        /// reports 0x0B rather than the 0x08 base.
        /// </summary>
        public int GetFrameType()
        {
            return FrameType;
        }

        // Whether the frame elicits an acknowledgement
        public virtual bool IsAckEliciting()
        {
            // Padding, ACK and connection-close frames override this to return false; every other
            // frame keeps this default.
            return true;
        }

        /// <summary>
        /// The base implementation consumes nothing, which matches frames whose type byte is their
        /// whole encoding (PING, HANDSHAKE_DONE) and is also what the fallback frame for an
        /// unrecognised type uses.
        /// </summary>
        public virtual void ReadPayload(FrameBuffer buf)
        {
        }

        /// <summary>
        /// Overrides write their own type byte before their fields; the base writes nothing, so a
        /// plain QuicFrame encodes to zero bytes.
        /// </summary>
        public virtual void WritePayload(FrameBuffer buf)
        {
        }

        public virtual int GetEncodedSize()
        {
            // The size comes from serialising into a throwaway buffer, so it includes the type
            // byte each WritePayload emits; a PING, which writes only 0x01, measures 1.
            FrameBuffer buf = new FrameBuffer();
            WritePayload(buf);
            return buf.GetLength();
        }

        /// <summary>
        /// Maps a type byte to an empty frame ready for ReadPayload. Ranges collapse onto one
        /// class: 2-3 ACK, 8-15 STREAM, 18-19 MAX_STREAMS and 22-23 STREAMS_BLOCKED. Any other
        /// value, including anything above 30, falls back to a plain QuicFrame.
        /// </summary>
        public static QuicFrame CreateFrame(int f)
        {
            QuicFrame frame = null;
            switch (f)
            {
                case 0:
                    frame = new PaddingFrame();
                    break;
                case 1:
                    frame = new PingFrame();
                    break;
                case 2:
                case 3:
                    frame = new AckFrame();
                    break;
                case 4:
                    frame = new ResetStreamFrame();
                    break;
                case 5:
                    frame = new StopSendingFrame();
                    break;
                case 6:
                    frame = new CryptoFrame();
                    break;
                case 7:
                    frame = new NewTokenFrame();
                    break;
                case 8:
                case 9:
                case 10:
                case 11:
                case 12:
                case 13:
                case 14:
                case 15:
                    frame = new StreamFrame();
                    break;
                case 16:
                    frame = new MaxDataFrame();
                    break;
                case 17:
                    frame = new MaxStreamDataFrame();
                    break;
                case 18:
                case 19:
                    frame = new MaxStreamsFrame();
                    break;
                case 20:
                    frame = new DataBlockedFrame();
                    break;
                case 21:
                    frame = new StreamDataBlockedFrame();
                    break;
                case 22:
                case 23:
                    frame = new StreamsBlockedFrame();
                    break;
                case 24:
                    frame = new NewConnectionIdFrame();
                    break;
                case 25:
                    frame = new RetireConnectionIdFrame();
                    break;
                case 26:
                    frame = new PathChallengeFrame();
                    break;
                case 27:
                    frame = new PathResponseFrame();
                    break;
                // Both close kinds share one class; the FrameType assignment below supersedes the
                // constructor argument, and ReadPayload checks that value to decide whether a
                // triggering-frame field is present.
                case 29:
                    frame = new ConnectionCloseFrame(ConnectionCloseAppFrameType);
                    break;
                case 28:
                    frame = new ConnectionCloseFrame(ConnectionCloseQuicFrameType);
                    break;
                case 30:
                    frame = new HandshakeDoneFrame();
                    break;
                default:
                    frame = new QuicFrame();
                    break;
            }
            // The constructor's default is overwritten with the exact byte read, so flag bits
            // survive. For example, 0x0D becomes a STREAM frame with offset and fin set and no
            // length, and 0x03 makes AckFrame.ReadPayload also skip the ECN counts.
            frame.FrameType = f;
            return frame;
        }

        /// <summary>
        /// Decodes a whole frame sequence into a list of frames in wire order.
        /// </summary>
        public static ObjectList ParseFrames(byte[] d)
        {
            ObjectList frames = new ObjectList();

            FrameBuffer buf = new FrameBuffer(d);
            // The loop ends only when every byte is consumed. Each ReadPayload advances the shared
            // position, so each reader must take exactly its own bytes; otherwise its leftovers
            // are read as the next type byte.
            while (buf.Remaining() > 0)
            {
                int frameType = buf.ReadByte();
                QuicFrame frame = CreateFrame(frameType);
                frame.ReadPayload(buf);
                frames.Add(frame);
            }
            return frames;
        }

        /// <summary>
        /// Starts at -1 and is set by every subclass constructor. CreateFrame then overwrites it
        /// with the received byte, so parsed frames hold the wire value and locally built frames
        /// hold the constructor's choice.
        /// </summary>
        protected internal int FrameType = -1;
    }

    internal class PaddingFrame : QuicFrame
    {
        /// <summary>
        /// Count of zero bytes; the type byte is counted differently when reading and when writing,
        /// as traced in ReadPayload and WritePayload.
        /// </summary>
        public int PaddingLength;

        public PaddingFrame()
        {
            PaddingLength = 1;
            FrameType = 0x00;
        }

        public PaddingFrame(int len)
        {
            PaddingLength = len;
            FrameType = 0x00;
        }

        // Padding is not ack-eliciting.
        public override bool IsAckEliciting()
        {
            return false;
        }

        /// <summary>
        /// Consumes the run of zero bytes that follows the already-read type byte, stopping at the
        /// first non-zero byte or at the buffer end. For input 00 00 00 01, ParseFrames reads the
        /// first 00 as the type, this loop takes two more, PaddingLength becomes 2, and 01 is then
        /// parsed as a PING.
        /// </summary>
        public override void ReadPayload(FrameBuffer buf)
        {
            int startIndex = buf.GetPosition();
            int index = startIndex;

            while (index < buf.GetLength() && buf.GetByte(index) == 0)
            {
                index++;
            }

            buf.SetPosition(index);

            PaddingLength = index - startIndex;
        }

        /// <summary>
        /// Writes PaddingLength zero bytes and no separate type byte; because the type 0x00 is
        /// itself a zero, the first byte serves as the type. A frame built with PaddingLength 3
        /// therefore encodes as three bytes and parses back as one frame with PaddingLength 2.
        /// </summary>
        public override void WritePayload(FrameBuffer buf)
        {
            byte[] padding = new byte[PaddingLength];
            for (int i = 0; i < padding.Length; i++)
                padding[i] = 0;
            buf.WriteBytes(padding);
        }

        public string DescribePadding()
        {
            return "PADDING: (" + PaddingLength + ")";
        }
    }

    internal class PingFrame : QuicFrame
    {
        public PingFrame()
        {
            FrameType = 0x01;
        }

        /// <summary>
        /// The type byte is the whole encoding, which is why there is no ReadPayload override.
        /// </summary>
        public override void WritePayload(FrameBuffer buf)
        {
            buf.WriteByte(0x01);
        }

        public string DescribePing()
        {
            return "PING:";
        }
    }

    internal class AckFrame : QuicFrame
    {
        /// <summary>
        /// Raw delay field as it appears on the wire; DecodeAckDelayMs converts it using an
        /// exponent passed in by the caller.
        /// </summary>
        public int AckDelay;
        /// <summary>
        /// Pairs of inclusive [smallest, largest] packet numbers, ordered from the highest range
        /// down; element 1 is the largest acknowledged, and the last pair holds the lowest range.
        /// </summary>
        public long[] AckRanges = null;

        public AckFrame()
        {
            FrameType = 0x02;
        }

        // ACK frames are not ack-eliciting
        public override bool IsAckEliciting()
        {
            return false;
        }

        /// <summary>
        /// Rebuilds AckRanges from the wire form, in which every range after the first is given as
        /// a gap below the previous range's smallest number plus a length.
        /// </summary>
        public override void ReadPayload(FrameBuffer buf)
        {
            // Read largest recieved packet number
            long largestReceivedPkNum = buf.ReadVarInt();

            AckDelay = (int)buf.ReadVarInt();

            long ackRangeCountValue = buf.ReadVarInt();
            // Each ACK range takes at least two bytes (gap and length)
            if (ackRangeCountValue < 0 || ackRangeCountValue > buf.Remaining() / 2)
                throw new CryptoException(-1, "Failed to decode ACK range count.");
            // After the check, the count fits in an int and is at most half the remaining bytes:
            // with 10 bytes left, a count of 6 is rejected because 6 > 5. This also bounds the
            // array allocated below.
            int ackRangeCount = (int)ackRangeCountValue;

            int firstAckRangeLength = (int)buf.ReadVarInt();

            // One pair for the first range plus one pair per additional range.
            AckRanges = new long[2 + ackRangeCount * 2];

            // The first range covers firstAckRangeLength packets below the largest: largest 100
            // with length 5 gives [95, 100].
            long smallestVal = largestReceivedPkNum - firstAckRangeLength;
            AckRanges[0] = smallestVal;
            AckRanges[1] = largestReceivedPkNum;

            // Read ACK ranges
            for (int arrIndex = 1; arrIndex <= ackRangeCount; arrIndex++)
            {
                // Each further range ends gap + 2 below the previous smallest number. Continuing
                // from [95, 100], gap 2 and length 3 give largest 95 - 2 - 2 = 91 and smallest 88,
                // so the pair [88, 91].
                int diff = (int)buf.ReadVarInt();
                int len = (int)buf.ReadVarInt();

                // The first entry in the list represents then smallest packet number in the range
                long largestVal = smallestVal - diff - 2;
                smallestVal = largestVal - len;

                // Slots arrIndex*2 and arrIndex*2+1 keep the pairs in descending order, which
                // ContainsPacketNumber and SmallestAcknowledged rely on.
                AckRanges[arrIndex * 2] = smallestVal;
                AckRanges[arrIndex * 2 + 1] = largestVal;
            }

            // ACK_ECN: skip the ECT0, ECT1 and ECN-CE counts
            if (FrameType == AckEcnFrameType)
            {
                // The values are discarded; only the buffer position matters for the frames that
                // follow. FrameType equals 3 here only because CreateFrame stamped the received
                // byte, since the constructor sets 2.
                buf.ReadVarInt();
                buf.ReadVarInt();
                buf.ReadVarInt();
            }
        }

        /// <summary>
        /// Inverse of ReadPayload: from [95, 100] and [88, 91] it writes largest 100, the delay,
        /// range count 1, first length 5, then gap 95 - 91 - 2 = 2 and length 3. The type byte
        /// written is always 0x02, so no ECN counts are emitted.
        /// </summary>
        public override void WritePayload(FrameBuffer buf)
        {
            buf.WriteByte(0x02);
            buf.WriteVarInt(AckRanges[1]);
            buf.WriteVarInt(AckDelay);
            buf.WriteVarInt(AckRanges.Length / 2 - 1);
            buf.WriteVarInt((int)(AckRanges[1] - AckRanges[0]));

            for (int arrIndex = 2; arrIndex < AckRanges.Length; arrIndex += 2)
            {
                // The first entry in the list represents then smallest packet number in the range
                long gap = (AckRanges[arrIndex - 2] - AckRanges[arrIndex + 1]) - 2;
                long numPktAcked = (AckRanges[arrIndex + 1] - AckRanges[arrIndex]);
                buf.WriteVarInt(gap);
                buf.WriteVarInt(numPktAcked);
            }
        }

        public string DescribeAck()
        {
            string s = "";
            // Lists each [smallest, largest] pair. AckRangeCount here counts pairs including the
            // first, whereas the count written on the wire excludes it.
            if (AckRanges.Length > 0)
            {
                // First packet number is smallest number
                for (int i = 0; i < AckRanges.Length; i += 2)
                {
                    s += "[" + AckRanges[i] + "," + AckRanges[i + 1] + "] ";
                }
            }
            return "ACK: (AckDelay: " + AckDelay + ", AckRangeCount:" + (AckRanges.Length / 2) + ", AckRanges:" + s + ")";
        }

        // Find how large a number of 'acks' we can write in a packet
        public static int CountAckRangesThatFit(long[] ackedPkg, long delay)
        {
            // Starts from the header size: the type byte, the largest number, the delay and the
            // first range length, plus a fixed 8. ackedPkg uses the same pair layout as AckRanges.
            int len = 1 + FrameBuffer.VarIntSize(ackedPkg[1]) + FrameBuffer.VarIntSize(delay) + 8 + FrameBuffer.VarIntSize((int)(ackedPkg[1] - ackedPkg[0]));
            int arrayLen = 1;
            // Check if we have space for ack ranges

            for (int arrIndex = 2; arrIndex < ackedPkg.Length; arrIndex += 2)
            {
                // The first entry in the list represents then smallest packet number in the range
                long gap = (ackedPkg[arrIndex - 2] - ackedPkg[arrIndex + 1]) - 2;
                long numPktAcked = (ackedPkg[arrIndex + 1] - ackedPkg[arrIndex]);
                len += FrameBuffer.VarIntSize(gap);
                len += FrameBuffer.VarIntSize(numPktAcked);
                if (len >= 1200) break;
                arrayLen += 1;
            }
            return arrayLen;
        }

        // Largest packet number acknowledged
        public long LargestAcknowledged()
        {
            return AckRanges[1];
        }

        public long SmallestAcknowledged()
        {
            // Start of the last pair, which is the lowest range given the descending order
            // ReadPayload produces.
            return AckRanges[AckRanges.Length - 2];
        }

        public static long DecodeAckDelayMs(long value, int delayExp)
        {
            // Multiplies by 1000 before dividing by 2^delayExp, so small values are not truncated
            // to zero early; value 8 with exponent 3 gives 8000 / 8 = 1000. Integer division still
            // rounds down.
            return (value * 1000) / (1 << (delayExp));
        }
        public static long EncodeAckDelay(long value, int delayExp)
        {
            // Inverse of DecodeAckDelayMs: 1000 with exponent 3 gives 8000 / 1000 = 8, and any
            // value whose product is below 1000 encodes as 0.
            return (value * (1 << delayExp)) / 1000;
        }

        // Check if a packet number is in any of the ack ranges in this acknowledgement
        public bool ContainsPacketNumber(long pn)
        {
            // Scans pairs from the highest range down and stops early once pn is above a range's
            // end, since every later range is lower still. With [95, 100] and [88, 91], 93 misses
            // the first pair, is above 91 and returns false without checking further.
            for (int i = 0; i < AckRanges.Length; i += 2)
            {
                long rangeStart = AckRanges[i];
                long rangeEnd = AckRanges[(i + 1)];

                if (pn >= rangeStart && pn <= rangeEnd)
                    return true;
                if (pn > rangeEnd) return false;
            }
            return false;
        }
    }

    internal class ResetStreamFrame : QuicFrame
    {
        public long StreamId;
        public long AppErrorCode;
        public long FinalSize;

        public ResetStreamFrame()
        {
            FrameType = 0x04;
        }

        public ResetStreamFrame(long id, long app_error_code, long final_size)
        {
            FrameType = 0x04;
            StreamId = id;
            AppErrorCode = app_error_code;
            FinalSize = final_size;
        }

        /// <summary>
        /// Reads three varints in wire order: stream id, application error code, then final size.
        /// </summary>
        public override void ReadPayload(FrameBuffer buf)
        {
            StreamId = buf.ReadVarInt();
            AppErrorCode = buf.ReadVarInt();
            FinalSize = buf.ReadVarInt();
        }

        /// <summary>
        /// Writes the same three varints, after the 0x04 type byte, in the order ReadPayload reads
        /// them.
        /// </summary>
        public override void WritePayload(FrameBuffer buf)
        {
            buf.WriteByte(0x04);
            buf.WriteVarInt(StreamId);
            buf.WriteVarInt(AppErrorCode);
            buf.WriteVarInt(FinalSize);
        }

        public string DescribeResetStream()
        {
            return "RESET_STREAM: (StreamId: " + StreamId + ", AppErrorCode: " + AppErrorCode + ", FinalSize: " + FinalSize + ")";
        }
    }

    internal class StopSendingFrame : QuicFrame
    {
        public long StreamId;
        public long AppErrorCode;

        public StopSendingFrame()
        {
            FrameType = 0x05;
        }

        public StopSendingFrame(long id, long code)
        {
            FrameType = 0x05;
            StreamId = id;
            AppErrorCode = code;
        }

        /// <summary>
        /// Reads two varints, stream id then error code, matching the order WritePayload emits them
        /// after the 0x05 type byte.
        /// </summary>
        public override void ReadPayload(FrameBuffer buf)
        {
            StreamId = buf.ReadVarInt();
            AppErrorCode = buf.ReadVarInt();
        }

        public override void WritePayload(FrameBuffer buf)
        {
            buf.WriteByte(0x05);
            buf.WriteVarInt(StreamId);
            buf.WriteVarInt(AppErrorCode);
        }

        public string DescribeStopSending()
        {
            return "STOP_SENDING: (StreamId: " + StreamId + ", AppErrorCode: " + AppErrorCode + ")";
        }
    }

    internal class CryptoFrame : QuicFrame
    {
        public long Offset;
        public byte[] Data = null;

        public CryptoFrame()
        {
            FrameType = 0x06;
        }

        public CryptoFrame(long offset, byte[] data)
        {
            FrameType = 0x06;
            Offset = offset;
            Data = data;
        }

        public override void ReadPayload(FrameBuffer buf)
        {
            // Reads the offset, then a varint length and exactly that many bytes, so any frame
            // after this one stays aligned.
            Offset = buf.ReadVarInt();
            long length = buf.ReadVarInt();
            Data = buf.ReadBytes((int)length);
        }

        public override void WritePayload(FrameBuffer buf)
        {
            // Emits the type byte and offset; the data goes through the length-prefixed helper so
            // that a reader can find where it ends.
            buf.WriteByte(0x06);
            buf.WriteVarInt(Offset);
            buf.WriteLengthPrefixedBytes(Data);
        }

        public string DescribeCrypto()
        {
            return "CRYPTO: (Offset: " + Offset + ", Length: " + Data.Length + ")";
        }
    }

    internal class NewTokenFrame : QuicFrame
    {
        public byte[] Token;

        public NewTokenFrame()
        {
            FrameType = 0x07;
        }

        public NewTokenFrame(byte[] token)
        {
            FrameType = 0x07;
            Token = token;
        }

        public override void ReadPayload(FrameBuffer buf)
        {
            // The token is a varint length followed by that many bytes; it is kept raw and is only
            // hex-formatted in DescribeNewToken.
            int length = (int)buf.ReadVarInt();
            Token = buf.ReadBytes(length);
        }

        public override void WritePayload(FrameBuffer buf)
        {
            buf.WriteByte(0x07);
            buf.WriteLengthPrefixedBytes(Token);
        }

        public string DescribeNewToken()
        {
            return "NEW_TOKEN: (TokenLen: " + Token.Length + ", Token: " + HexFormatter.ToHex(Token) + ")";
        }
    }

    internal class StreamFrame : QuicFrame
    {
        public long StreamId;
        /// <summary>
        /// A value of -1 means no offset field is written; when parsed without the offset bit it
        /// becomes 0, not -1.
        /// </summary>
        public long Offset;
        /// <summary>
        /// A value of -1 means no length field is written; when parsed without the length bit it
        /// stays -1 and Data holds the rest of the buffer.
        /// </summary>
        public int Length;
        public byte[] Data;

        // 0b00001000, 0b00001111
        public StreamFrame()
        {
            // Plain 0x08 until CreateFrame stamps in the received byte with its flag bits.
            FrameType = 0x08;
        }

        // LEN bit unset
        // Fin bit unset
        // Offset bit unset
        public StreamFrame(long streamId, byte[] data)
        {
            StreamId = streamId;
            FrameType = 0x08;
            // The -1 sentinels keep WritePayload from emitting offset and length fields, matching
            // the clear flag bits.
            Offset = -1;
            Length = -1;
            Data = data;
        }

        // 0b00001XXX
        // 0x08, 0x0F
        public StreamFrame(long streamId, long offset, int length,
            byte[] data, bool fin)
        {
            StreamId = streamId;
            FrameType = 0x08;
            // Flag bits are 0x04 for offset present, 0x02 for length present and 0x01 for fin.
            // Offset 0, length 10 and fin true give 0x08 | 0x04 | 0x02 | 0x01 = 0x0F, while a
            // negative offset or length leaves its bit clear.
            if (offset >= 0) FrameType |= 0x04;
            if (length >= 0) FrameType |= 0x02;
            if (fin) FrameType |= 0x01;

            Offset = offset;
            Length = length;
            Data = data;
        }

        public bool HasOffset()
        {
            return (FrameType & 0x04) > 0;
        }

        public bool HasLength()
        {
            return (FrameType & 0x02) > 0;
        }

        public bool IsFin()
        {
            return (FrameType & 0x01) > 0;
        }

        public void SetFin(bool value)
        {
            // Changes only the lowest bit; the mask clears bit 0 and keeps the offset and length
            // flags, so 0x0F becomes 0x0E.
            if (value)
                FrameType |= 0x01;
            else
                FrameType &= unchecked((int)0xfffffffe);
        }

        /// <summary>
        /// Which fields are present follows the flag bits in FrameType, which is why CreateFrame
        /// must set the exact type before this runs. Without a length field the frame takes every
        /// remaining byte, so it has to be the last frame in the buffer.
        /// </summary>
        public override void ReadPayload(FrameBuffer buf)
        {
            StreamId = buf.ReadVarInt();
            Offset = HasOffset() ? buf.ReadVarInt() : 0;
            Length = HasLength() ? (int)buf.ReadVarInt() : -1;
            if (Length >= 0)
            {
                Data = buf.ReadBytes(Length);
            }
            else
            {
                Data = buf.ReadRemaining();
            }
        }

        /// <summary>
        /// Offset and length fields are written according to the sign of Offset and Length, which
        /// the constructors keep in step with the 0x04 and 0x02 flag bits.
        /// </summary>
        public override void WritePayload(FrameBuffer buf)
        {
            buf.WriteByte(FrameType);
            buf.WriteVarInt(StreamId);
            if (Offset >= 0) buf.WriteVarInt(Offset);
            if (Length >= 0) buf.WriteVarInt(Length);
            buf.WriteBytes(Data);
        }

        public string DescribeStream()
        {
            // The offset is shown only when it is not negative, and the length shown is
            // Data.Length rather than the Length field.
            return "STREAM: (StreamID: " + StreamId +
                 (Offset >= 0 ? ", Offset: " + Offset : "") +
                 ", Length: " + Data.Length + (IsFin() ? ", Finished" : "") + ")";
        }
    }

    internal class MaxDataFrame : QuicFrame
    {
        public long MaxData;

        public MaxDataFrame()
        {
            FrameType = 0x10;
        }

        public MaxDataFrame(long maxData)
        {
            FrameType = 0x10;
            MaxData = maxData;
        }

        public override void ReadPayload(FrameBuffer buf)
        {
            // A single varint follows the 0x10 type byte.
            MaxData = buf.ReadVarInt();
        }

        public override void WritePayload(FrameBuffer buf)
        {
            buf.WriteByte(0x10);
            buf.WriteVarInt(MaxData);
        }

        public string DescribeMaxData()
        {
            return "MAX_DATA: (MaxData: " + MaxData + ")";
        }
    }

    internal class MaxStreamDataFrame : QuicFrame
    {
        public long StreamId;
        public long MaxStreamData;

        public MaxStreamDataFrame()
        {
            FrameType = 0x11;
        }

        public MaxStreamDataFrame(long streamId, long maxData)
        {
            FrameType = 0x11;
            StreamId = streamId;
            MaxStreamData = maxData;
        }

        public override void ReadPayload(FrameBuffer buf)
        {
            // Reads the stream id then the limit, the same order WritePayload uses after 0x11.
            StreamId = buf.ReadVarInt();
            MaxStreamData = buf.ReadVarInt();
        }

        public override void WritePayload(FrameBuffer buf)
        {
            buf.WriteByte(0x11);
            buf.WriteVarInt(StreamId);
            buf.WriteVarInt(MaxStreamData);
        }

        public string DescribeMaxStreamData()
        {
            return "MAX_STREAM_DATA: (StreamID: " + StreamId + ", MaxStreamData: " + MaxStreamData + ")";
        }
    }

    internal class MaxStreamsFrame : QuicFrame
    {
        public long MaxStreams;
        public MaxStreamsFrame()
        {
            // Bidirectional
            FrameType = 0x12;
        }

        public MaxStreamsFrame(int maxStreams, bool bidir)
        {
            // bidir selects 0x12, otherwise 0x13. WritePayload emits FrameType unchanged, so the
            // choice reaches the wire, and parsed frames keep the received byte.
            FrameType = bidir ? 0x12 : 0x13;
            MaxStreams = maxStreams;
        }

        public override void ReadPayload(FrameBuffer buf)
        {
            MaxStreams = buf.ReadVarInt();
        }

        public override void WritePayload(FrameBuffer buf)
        {
            buf.WriteByte(FrameType);
            buf.WriteVarInt(MaxStreams);
        }

        public string DescribeMaxStreams()
        {
            return "MAX_STREAMS: (MaxStreams: " + MaxStreams + ")";
        }
    }

    internal class DataBlockedFrame : QuicFrame
    {
        public long MaximumData;

        public DataBlockedFrame()
        {
            FrameType = 0x14;
        }

        public DataBlockedFrame(long value)
        {
            FrameType = 0x14;
            MaximumData = value;
        }

        public override void ReadPayload(FrameBuffer buf)
        {
            // A single varint follows the 0x14 type byte.
            MaximumData = buf.ReadVarInt();
        }

        public override void WritePayload(FrameBuffer buf)
        {
            buf.WriteByte(0x14);
            buf.WriteVarInt(MaximumData);
        }

        public string DescribeDataBlocked()
        {
            return "DATA_BLOCKED: (Maximum Data: " + MaximumData + ")";
        }
    }
    internal class StreamDataBlockedFrame : QuicFrame
    {
        public long StreamId;
        public long MaxStreamData;

        public StreamDataBlockedFrame()
        {
            FrameType = 0x15;
        }

        public StreamDataBlockedFrame(long id, long value)
        {
            FrameType = 0x15;
            StreamId = id;
            MaxStreamData = value;
        }

        public override void ReadPayload(FrameBuffer buf)
        {
            // Reads the stream id then the limit, the same order WritePayload uses after 0x15.
            StreamId = buf.ReadVarInt();
            MaxStreamData = buf.ReadVarInt();
        }

        public override void WritePayload(FrameBuffer buf)
        {
            buf.WriteByte(0x15);
            buf.WriteVarInt(StreamId);
            buf.WriteVarInt(MaxStreamData);
        }

        public string DescribeStreamDataBlocked()
        {
            return "STREAM_DATA_BLOCKED: (StreamID: " + StreamId + ", MaxStreamData: " + MaxStreamData + ")";
        }
    }

    internal class StreamsBlockedFrame : QuicFrame
    {
        public long MaxStreams;
        public StreamsBlockedFrame()
        {
            FrameType = 0x16;
        }

        public StreamsBlockedFrame(int maxStreams, bool bidir)
        {
            // bidir selects 0x16, otherwise 0x17; WritePayload emits FrameType unchanged, so the
            // direction is carried in the type byte.
            FrameType = bidir ? 0x16 : 0x17;
            MaxStreams = maxStreams;
        }

        public override void ReadPayload(FrameBuffer buf)
        {
            MaxStreams = buf.ReadVarInt();
        }

        public override void WritePayload(FrameBuffer buf)
        {
            buf.WriteByte(FrameType);
            buf.WriteVarInt(MaxStreams);
        }

        public string DescribeStreamsBlocked()
        {
            // Bidirectional is reported as true only for the exact byte 0x16.
            return "STREAMS_BLOCKED: (MaxStreams: " + MaxStreams + ", Bidirectional: " + (FrameType == 0x16) + ")";
        }
    }

    internal class NewConnectionIdFrame : QuicFrame
    {
        public long SequenceNumber;
        public long RetirePriorTo;
        public byte[] ConnectionId;
        public byte[] StatelessResetToken;

        public NewConnectionIdFrame()
        {
            FrameType = 0x18;
        }

        /// <summary>
        /// Layout: sequence number and retire-prior-to varints, a one-byte connection id length,
        /// the id itself, then a fixed 16-byte token. The &amp; 0xff keeps the length in 0-255.
        /// </summary>
        public override void ReadPayload(FrameBuffer buf)
        {
            SequenceNumber = buf.ReadVarInt();
            RetirePriorTo = buf.ReadVarInt();

            int lenLen = buf.ReadByte() & 0xff;
            ConnectionId = buf.ReadBytes(lenLen);
            StatelessResetToken = buf.ReadBytes(16);
        }

        public override void WritePayload(FrameBuffer buf)
        {
            buf.WriteByte(0x18);
            buf.WriteVarInt(SequenceNumber);
            buf.WriteVarInt(RetirePriorTo);
            // The length is written as a single byte to match the one-byte length ReadPayload
            // reads.
            buf.WriteByte(ConnectionId.Length);
            buf.WriteBytes(ConnectionId);
            buf.WriteBytes(StatelessResetToken);
        }

        public string DescribeNewConnectionId()
        {
            return "NEW_CONN_ID: (SeqNum: " + SequenceNumber + ", RetirePriorTo: " + RetirePriorTo + ", ConnId: " + HexFormatter.ToHex(ConnectionId) + ")";
        }
    }

    internal class RetireConnectionIdFrame : QuicFrame
    {

        public long SequenceNumber;

        public RetireConnectionIdFrame()
        {
            FrameType = 0x19;
        }

        public RetireConnectionIdFrame(long seqNo)
        {
            FrameType = 0x19;
            SequenceNumber = seqNo;
        }

        public override void ReadPayload(FrameBuffer buf)
        {
            // A single varint follows the 0x19 type byte.
            SequenceNumber = buf.ReadVarInt();
        }

        public override void WritePayload(FrameBuffer buf)
        {
            buf.WriteByte(0x19);
            buf.WriteVarInt(SequenceNumber);
        }

        public string DescribeRetireConnectionId()
        {
            return "RETIRE_CONN_ID: (PkNum: " + SequenceNumber + ")";
        }
    }

    internal class PathChallengeFrame : QuicFrame
    {
        public byte[] Data;

        public PathChallengeFrame()
        {
            FrameType = 0x1A;
        }

        public PathChallengeFrame(byte[] data)
        {
            FrameType = 0x1A;
            Data = data;
        }

        public override void ReadPayload(FrameBuffer buf)
        {
            // This payload has no length field; it is always read as exactly 8 bytes.
            Data = buf.ReadBytes(8);
        }

        public override void WritePayload(FrameBuffer buf)
        {
            buf.WriteByte(0x1A);
            // Data is written as given with no length, so the reader's 8-byte read lines up only
            // when Data is 8 bytes long.
            buf.WriteBytes(Data);
        }

        public string DescribePathChallenge()
        {
            return "PATH_CHALLENGE: (Data: " + HexFormatter.ToHex(Data) + ")";
        }
    }

    internal class PathResponseFrame : QuicFrame
    {
        public byte[] Data;

        public PathResponseFrame()
        {
            FrameType = 0x1B;
        }

        public PathResponseFrame(byte[] data)
        {
            FrameType = 0x1B;
            Data = data;
        }

        public override void ReadPayload(FrameBuffer buf)
        {
            // Same fixed 8-byte layout as PATH_CHALLENGE, differing only in the 0x1B type byte.
            Data = buf.ReadBytes(8);
        }

        public override void WritePayload(FrameBuffer buf)
        {
            buf.WriteByte(0x1B);
            buf.WriteBytes(Data);
        }

        public string DescribePathResponse()
        {
            return "PATH_RESPONSE: (Data: " + HexFormatter.ToHex(Data) + ")";
        }
    }

    internal class ConnectionCloseFrame : QuicFrame
    {
        /// <summary>
        /// Transport error codes that GetErrorDescription matches for closes of the 0x1C kind.
        /// </summary>
        public const long NoError = 0x0;
        public const long InternalError = 0x1;
        public const long ConnectionRefused = 0x2;
        public const long FlowControlError = 0x3;
        public const long StreamLimitError = 0x4;
        public const long StreamStateError = 0x5;
        public const long FinalSizeError = 0x6;
        public const long FrameEncodingError = 0x7;
        public const long TransportParameterError = 0x8;
        public const long ConnectionIdLimitError = 0x9;
        public const long ProtocolViolation = 0xa;
        public const long InvalidToken = 0xb;
        public const long ApplicationError = 0xc;
        public const long CryptoBufferExceeded = 0xd;
        public const long KeyUpdateError = 0xe;
        public const long AeadLimitReached = 0xf;
        public const long NoViablePath = 0x10;

        /// <summary>
        /// Codes from 0x100 to 0x1FF inclusive are taken as offsets into CryptoErrorNames; see
        /// GetErrorDescription.
        /// </summary>
        public const long CryptoErrorBase = 0x100;
        public const long CryptoErrorMax = 0x1ff;

        public long ErrorCode;

        /// <summary>
        /// Only the 0x1C kind carries this on the wire, so it stays 0 for parsed application
        /// closes.
        /// </summary>
        public int TriggeringFrameType;
        public byte[] ReasonPhrase;

        public ConnectionCloseFrame(int kind)
        {
            // kind is the type byte, 0x1C or 0x1D; WritePayload writes any value other than 0x1C
            // as 0x1D.
            FrameType = kind;
        }

        public ConnectionCloseFrame(int kind, long code, string reason, int type)
        {
            FrameType = kind;
            ErrorCode = code;
            TriggeringFrameType = type;
            // reason is converted to bytes through ByteUtil, and type is the triggering frame
            // type, which only the 0x1C kind writes.
            ReasonPhrase = ByteUtil.GetBytes(reason);
        }

        public override void ReadPayload(FrameBuffer buf)
        {
            ErrorCode = buf.ReadVarInt();
            // Only the 0x1C kind has the triggering-frame varint between the error code and the
            // reason length, so this check must come before the length read.
            if (FrameType == 0x1c) TriggeringFrameType = (int)buf.ReadVarInt();
            long length = buf.ReadVarInt();
            ReasonPhrase = buf.ReadBytes((int)length);
        }

        public override void WritePayload(FrameBuffer buf)
        {
            if (FrameType != 0x1c)
            {
                buf.WriteByte(0x1D);
                buf.WriteVarInt(ErrorCode);
                buf.WriteLengthPrefixedBytes(ReasonPhrase);
            }
            else
            {
                buf.WriteByte(0x1C);
                buf.WriteVarInt(ErrorCode);
                buf.WriteVarInt(TriggeringFrameType);
                buf.WriteLengthPrefixedBytes(ReasonPhrase);
            }
        }

        public override bool IsAckEliciting()
        {
            // Close frames are not ack-eliciting, like padding and ACK frames.
            return false;
        }

        public string GetErrorDescription()
        {
            // The peer's reason phrase takes precedence, then a generic text for application
            // closes, then the transport code table. For a 0x1C close with no reason and code
            // 0x128, CryptoErrorNames is asked for entry 0x28 (40); code 0x20 falls through to the
            // unknown text.
            if (ReasonPhrase != null && ReasonPhrase.Length > 0)
            {
                return ByteUtil.GetString(ReasonPhrase);
            }
            if (FrameType != 0x1c)
            {
                return "No error description";
            }

            if (ErrorCode >= CryptoErrorBase && ErrorCode <= CryptoErrorMax)
            {
                return CryptoErrorNames.GetDescription((int)(ErrorCode - CryptoErrorBase), true);
            }

            if (ErrorCode == 0x0)
            {
                return "No error";
            }

            if (ErrorCode == 0x1)
            {
                return "Implementation error";
            }

            if (ErrorCode == 0x2)
            {
                return "Server refuses a connection";
            }

            if (ErrorCode == 0x3)
            {
                return "Flow control error";
            }

            if (ErrorCode == 0x4)
            {
                return "Too many streams opened";
            }

            if (ErrorCode == 0x5)
            {
                return "Frame received in invalid stream state";
            }

            if (ErrorCode == 0x6)
            {
                return "Change to final size";
            }

            if (ErrorCode == 0x7)
            {
                return "Frame encoding error";
            }

            if (ErrorCode == 0x8)
            {
                return "Error in transport parameters";
            }

            if (ErrorCode == 0x9)
            {
                return "Too many connection IDs received";
            }

            if (ErrorCode == 0xa)
                return "Generic protocol violation";

            if (ErrorCode == 0xb)
                return "Invalid Token received";

            if (ErrorCode == 0xc)
                return "Application error";

            if (ErrorCode == 0xd)
            {
                return "CRYPTO data buffer overflowed";
            }

            if (ErrorCode == 0xe)
            {
                return "Invalid packet protection update";
            }

            if (ErrorCode == 0xf)
            {
                return "Excessive use of packet protection keys";
            }

            if (ErrorCode == 0x10)
            {
                return "No viable network path exists";
            }

            return "Unknown QUIC error";
        }

        public string DescribeConnectionClose()
        {
            // The frame type is appended only when positive, so a close triggered by a PADDING
            // frame (type 0) shows none. A reason phrase, if present, replaces the code
            // description.
            string str = "CONN_CLOSE(" + (FrameType == 0x1C ? "QUIC" : "Application") + "): (ErrCode: " + ErrorCode;
            if (TriggeringFrameType > 0) {
                str += ", FrameType: " + TriggeringFrameType;
            }
            if (ReasonPhrase != null && ReasonPhrase.Length > 0) {
                str += ", Reason: " + ByteUtil.GetString(ReasonPhrase);
            }
            else {
                str += " Description: " + GetErrorDescription();
            }
            str += ")";

            return str;
        }
    }

    internal class HandshakeDoneFrame : QuicFrame
    {
        public HandshakeDoneFrame()
        {
            FrameType = 0x1E;
        }

        /// <summary>
        /// As with PING, the type byte is the whole frame, so the base ReadPayload, which reads
        /// nothing, matches it.
        /// </summary>
        public override void WritePayload(FrameBuffer buf)
        {
            buf.WriteByte(0x1E);
        }

        public string DescribeHandshakeDone()
        {
            return "HANDSHAKE_DONE: ";
        }
    }
}
