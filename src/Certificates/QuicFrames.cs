/*
 * Encodes and decodes QUIC frames on top of a byte buffer. FrameBuffer adds the variable-length
 * integer format, in which the top two bits of the first byte choose a 1, 2, 4 or 8 byte encoding,
 * along with length-prefixed byte fields. Frame.ParseFrames walks a payload one type byte at a
 * time: Frame.Create picks the subclass and stores the exact type byte, then that subclass's
 * ReadFrom consumes its body. Each subclass's WriteTo emits the type byte and body in the order
 * its ReadFrom expects. QlogForwarder passes connection callbacks on to a writer supplied as its
 * owner.
 */
using System;
using System.Text;
using Blob = FileSystem.ObjectList;

namespace Certificates
{
    /// <summary>
    /// Extends ByteBuffer3 with QUIC variable-length integers. ParseFrames hands one instance to
    /// every frame in turn, so each ReadFrom must leave the position exactly after its own body or
    /// every later frame is misread.
    /// </summary>
    class FrameBuffer : ByteBuffer3
    {
        public FrameBuffer()
        {
        }

        public FrameBuffer(byte[] data) : base(data)
        {
        }

        /// <summary>
        /// Returns how many bytes WriteVarInt will use, matching its ranges: 300 is above 63 but
        /// within 16383, so the answer is 2. Negative values throw. Values from 2^62 up to
        /// long.MaxValue return -1 because no encoding holds them.
        /// </summary>
        public static int GetVarIntLength(long value)//write
        {
            if (value < 0)
            {
                throw new QuicException(-1, "Failed to write variable length integer: " + value);
            }

            if (value <= 63)
            {
                return 1;
            }

            if (value <= 16383)
            {
                return 2;
            }

            if (value <= 1073741823)
            {
                return 4;
            }

            if (value <= 4611686018427387903)
            {
                return 8;
            }

            return -1;
        }

        //Note: int is 32bit

        public void WriteVarInt(long value)
        {
            // One-byte form: the value fits in the six low bits and the top two bits stay 00, so
            // the byte is the value itself.
            if (value >= 0 && value <= 63)
            {
                WriteByte((byte)value);
                return;
            }

            // Two-byte big-endian form with prefix 01 in the first byte; 300 (0x012C) is written
            // as 0x41 then 0x2C.
            if (value >= 0 && value <= 16383)
            {
                WriteByteValue((int)value >> 8 | 0x40);
                WriteByteValue((int)value & 0xff);
                return;
            }

            // Four-byte form with prefix 10; the value's 30 bits go out most significant byte
            // first.
            if (value >= 0 && value <= 1073741823)
            {
                WriteByteValue((int)(value >> 24) & 0xff | 0x80);
                WriteByteValue((int)(value >> 16) & 0xff);
                WriteByteValue((int)(value >> 8) & 0xff);
                WriteByteValue((int)(value & 0xff));
                return;
            }

            // Eight-byte form with prefix 11; the value fits in 62 bits, so the shifted top byte
            // never overlaps the prefix bits.
            if (value >= 0 && value <= 4611686018427387903)
            {
                WriteByteValue((int)(value >> 56) & 0xff | 0xc0);
                WriteByteValue((int)(value >> 48) & 0xff);
                WriteByteValue((int)(value >> 40) & 0xff);
                WriteByteValue((int)(value >> 32) & 0xff);
                WriteByteValue((int)(value >> 24) & 0xff);
                WriteByteValue((int)(value >> 16) & 0xff);
                WriteByteValue((int)(value >> 8) & 0xff);
                WriteByteValue((int)(value & 0xff));
                return;
            }

            // Reached for negative values and for values above 2^62-1, which no form can hold.
            throw new QuicException(-1, "Failed to write variable length integer.");
        }

        /// <summary>
        /// Writes the value's encoded byte count as its own varint and then the value, so a reader
        /// can check the size; ReadLengthPrefixedVarInt is the matching reader. For 300 the output
        /// is 0x02, 0x41, 0x2C.
        /// </summary>
        public void WriteVarIntWithLength(long value)
        {
            int length = 8;
            if (value >= 0 && value <= 63)
            {
                length = 1;
            }
            else if (value >= 0 && value <= 16383)
            {
                length = 2;
            }
            else if (value >= 0 && value <= 1073741823)
            {
                length = 4;
            }
            else if (value >= 0 && value <= 4611686018427387903)
            {
                length = 8;
            }
            else
            {
                // Negative values throw here before anything is written, so the buffer is left
                // unchanged.
                throw new QuicException(-1, "Invalid variable length integer.");
            }

            WriteVarInt(length);
            WriteVarInt(value);
        }

        /// <summary>
        /// Decodes one varint at the current position. The top two bits of the first byte give the
        /// total length as 1 &lt;&lt; prefix, so 1, 2, 4 or 8 bytes, and the other six bits become
        /// the value's most significant bits. When lengthOut has a slot, that length is stored in
        /// it so callers can compare encodings.
        /// </summary>
        public long ReadVarIntWithLength(int[] lengthOut)//read
        {
            int unit = 1;// 1 byte
            long value = ReadByte() & 0xff;
            // Example: first byte 0x41 has prefix bits 01, so the length is 1 << 1 = 2 and the
            // kept bits are 0x01.
            int length = 1 << ((int)(value & 0xc0) >> 6);
            value = value & 0x3f;
            if (lengthOut != null && lengthOut.Length > 0)
            {
                lengthOut[0] = length;
            }

            if (length == 1 * unit)
            {
                return value;
            }

            if (length == 2 * unit)
            {
                // The next byte supplies the low eight bits: 0x01 shifted left by 8 and ORed with
                // 0x2C gives 300.
                return (value << (8 * unit)) | (ReadByte() & 0xff);
            }

            if (length == 4 * unit)
            {
                // The six high bits move up 24 places and the value from ReadUInt24 fills the 24
                // bits below them.
                return (value << (24 * unit)) | ReadUInt24();
            }

            if (length == 8 * unit)
            {
                // The six high bits move up 56 places and ReadInteger(7) supplies the 56 bits
                // below them.
                return (value << (56 * unit)) | ReadInteger(8 * unit - 1 * unit);
            }

            throw new QuicException(-1, "Failed to decode variable length integer.");
        }

        /// <summary>
        /// Same decode, without reporting the encoded length.
        /// </summary>
        public long ReadVarInt()
        {
            return ReadVarIntWithLength(null);
        }

        /// <summary>
        /// Reads the pair written by WriteVarIntWithLength: a declared byte count, then the value.
        /// It throws if the value's actual encoding length differs from the declared count, so 300
        /// sent in eight bytes after a declared 2 is rejected.
        /// </summary>
        public long ReadLengthPrefixedVarInt()
        {
            int expectedLength = (int)ReadVarInt();
            int[] actualLength = new int[1];
            long value = ReadVarIntWithLength(actualLength);
            if (expectedLength != actualLength[0])
            {
                throw new QuicException(-1, "Failed to decode length and variable length integer.");
            }

            return value;
        }

        /// <summary>
        /// Writes the id as a plain varint and the value in the length-checked form, giving id,
        /// length, value on the wire.
        /// </summary>
        public void WriteVarIntPair(long id, long value)
        {
            WriteVarInt(id);
            WriteVarIntWithLength(value);
        }

        /// <summary>
        /// Writes the array length as a varint followed by the bytes; an empty array produces only
        /// a single 0 byte. A null array throws when data.Length is read.
        /// </summary>
        public void WriteLengthPrefixedBytes(byte[] data)
        {
            WriteVarInt(data.Length);

            if (data.Length > 0)
            {
                AppendBytes(data);
            }
        }

        /// <summary>
        /// Null or empty text is written as a single zero length. Otherwise the prefix is
        /// text.Length, the character count, followed by the bytes from StringUtil.GetBytes.
        /// </summary>
        public void WriteString2(string text)
        {
            if (StringUtil.IsNullOrEmpty(text))
            {
                WriteVarInt(0);
                return;
            }
            WriteVarInt(text.Length);
            AppendBytes(StringUtil.GetBytes(text));
        }

        /// <summary>
        /// Shrinks Length to drop zero bytes at the end without touching the array itself. Example:
        /// contents 05 00 00 with Length 3 stop at last = 0, so Length becomes 1.
        /// </summary>
        public void TrimTrailingZeros()
        {
            int last = Length - 1;
            while (last >= 0 && Data[last] == 0)
            {
                last--;
            }

            // If every byte is zero, last ends at -1 and Length is kept, so an all-zero buffer
            // keeps its size. Nothing changes either when the final byte is already nonzero.
            if (last >= 0 && last < Length - 1)
            {
                Length = last + 1;
            }
        }

        /// <summary>
        /// Rewinds and empties the buffer by zeroing Position and Length; this method does not
        /// clear the underlying array.
        /// </summary>
        public override void Reset()
        {
            Position = 0;
            Length = 0;
        }
    }

    /// <summary>
    /// Connection subclass that passes each event callback to the owner when the owner implements
    /// IDataStreamWriter; with any other owner every override does nothing. Each callback maps to
    /// one writer method and passes its arguments through unchanged.
    /// </summary>
    class QlogForwarder : QuicConnection
    {
        private IDataStreamWriter _writer;

        /// <summary>
        /// The writer is captured only here and never reassigned, so the owner given at
        /// construction decides for the object's lifetime whether events are forwarded.
        /// </summary>
        public QlogForwarder(object owner, object settings)
            : base(owner, settings, null)
        {
            if (owner is IDataStreamWriter)
            {
                _writer = (IDataStreamWriter)owner;
            }
        }

        public override void OnConnected(int code, string message)
        {
            if (_writer != null)
            {
                _writer.WriteOpcode(code, message);
            }
        }

        public override void OnConnectionClosed(string name, int code, string reason)
        {
            if (_writer != null)
            {
                _writer.WriteNamedEntry(name, code, reason);
            }
        }

        public override void OnDisconnected(int code, string message)
        {
            if (_writer != null)
            {
                _writer.WriteFlag(code, message);
            }
        }

        public override void OnError(int code, string message)
        {
            if (_writer != null)
            {
                _writer.WriteStatusCode(code, message);
            }
        }

        public override void OnLog(int level, string message, string type)
        {
            if (_writer != null)
            {
                _writer.WriteMessage(level, message, type);
            }
        }

        public override void OnStreamOpened(long streamId)
        {
            if (_writer != null)
            {
                _writer.Seek(streamId);
            }
        }

        public override void OnStreamDataStarted(long streamId)
        {
            if (_writer != null)
            {
                _writer.SetLength(streamId);
            }
        }

        /// <summary>
        /// Hands over the caller's array together with its offset and length; no slice is copied
        /// here.
        /// </summary>
        public override void OnStreamDataReceived(long streamId, byte[] data, int offset, int length)
        {
            if (_writer != null)
            {
                _writer.WriteBlock(streamId, data, offset, length);
            }
        }

        public override void OnStreamFinished(long streamId)
        {
            if (_writer != null)
            {
                _writer.Skip(streamId);
            }
        }

        public override void OnWarning(string message)
        {
            if (_writer != null)
            {
                _writer.WriteWarning(message);
            }
        }

        public override void OnStatusInfo(byte[] data, string first, string second, string third, bool[] flags)
        {
            if (_writer != null)
            {
                _writer.WriteStatusInfo(data, first, second, third, flags);
            }
        }
    }

    /// <summary>
    /// Base frame and factory. FrameType holds the exact type byte, as seen on the wire or chosen
    /// at construction. Classes that cover several type values (ACK, STREAM, MAX_STREAMS,
    /// STREAMS_BLOCKED, CONNECTION_CLOSE) read their variant from it. The base ReadFrom and WriteTo
    /// do nothing, and frames without a body or with an unknown type fall back to them.
    /// </summary>
    class Frame
    {
        public const int FrameTypePadding = 0x00;          //Padding Frame
        public const int FrameTypePing = 0x01;          //Ping Frame
        public const int FrameTypeAck = 0x02;          //ACK Frame type 02 or 03
                                               //ACK Frame type 03: its ECN counts are read and skipped
        public const int FrameTypeAckEcn = 0x03;//ACK Frame - 0x03: Indicates ACK Frames with ECN Counts
        public const int FrameTypeResetStream = 0x04;          //Reset Stream Frame
        public const int FrameTypeStopSending = 0x05;          //Stop Sending Frame
        public const int FrameTypeCrypto = 0x06;          //Crypto Frame
        public const int FrameTypeNewToken = 0x07;          //New Token Frame
        /// <summary>
        /// STREAM uses 0x08 plus three flag bits, so this is the lowest of eight values handled by
        /// StreamFrame.
        /// </summary>
        public const int FrameTypeStream = 0x08;          //Same for (0x08..0x0f)//Stream Frame
        public const int FrameTypeMaxData = 0x10;          //Max Data Frame
        public const int FrameTypeMaxStreamData = 0x11;          //Max Stream Data Frame
        public const int FrameTypeMaxStreamsBidi = 0x12;
        public const int FrameTypeMaxStreamsUni = 0x13;          //Max Streams Frame Type 18 for bidirectional streams, 19 for unidirectional streams
        public const int FrameTypeDataBlocked = 0x14;          //Data Blocked Frame
        public const int FrameTypeStreamDataBlocked = 0x15;          //Stream Data Blocked Frame
        public const int FrameTypeStreamsBlockedBidi = 0x16;
        public const int FrameTypeStreamsBlockedUni = 0x17;          //Stream Blocked Frame Type 22 for bidirectional streams, 23 for unidirectional streams
        public const int FrameTypeNewConnectionId = 0x18;          //New Connection ID Frame
        public const int FrameTypeRetireConnectionId = 0x19;          //Retire Connection ID Frame
        public const int FrameTypePathChallenge = 0x1a;          //Path Challenge Frame
        public const int FrameTypePathResponse = 0x1b;          //Path Response Frame
        public const int FrameTypeConnectionCloseQuic = 0x1c;          //Connection Close Frame with Transport Error Codes (0x1c)
        public const int FrameTypeConnectionCloseApp = 0x1d;          //Connection Close Frame with Application Error Codes (0x1d)
        public const int FrameTypeHandshakeDone = 0x1e;          //Handshake Done Frame

        public int GetFrameType()
        {
            return FrameType;
        }

        /// <summary>
        /// Frames elicit acknowledgement by default; PaddingFrame, AckFrame and
        /// ConnectionCloseFrame override this to return false.
        /// </summary>
        public virtual bool IsAckEliciting()
        {
            return true;
        }

        public virtual void ReadFrom(FrameBuffer buffer)
        {
        }

        public virtual void WriteTo(FrameBuffer buffer)
        {
        }

        /// <summary>
        /// Measures by serializing into a fresh FrameBuffer, so the size matches WriteTo exactly,
        /// type byte included, at the cost of building the bytes once.
        /// </summary>
        public virtual int GetEncodedLength()
        {
            FrameBuffer buffer = new FrameBuffer();
            WriteTo(buffer);
            return buffer.GetLength();
        }

        /// <summary>
        /// Maps a type byte to a new empty frame of the matching subclass; any value not listed
        /// gives a plain Frame. For example, 0x03 gives an AckFrame of type 0x03, and 0x0d gives a
        /// StreamFrame whose flags are 0x05.
        /// </summary>
        public static Frame Create(int frameType)
        {
            Frame frame = null;

            switch (frameType)
            {
                case FrameTypePadding:
                    frame = new PaddingFrame();
                    break;
                case FrameTypePing:
                    frame = new PingFrame();
                    break;
                case FrameTypeAck:
                case FrameTypeAckEcn:
                    frame = new AckFrame();
                    break;
                case FrameTypeResetStream:
                    frame = new ResetStreamFrame();
                    break;
                case FrameTypeStopSending:
                    frame = new StopSendingFrame();
                    break;
                case FrameTypeCrypto:
                    frame = new CryptoFrame();
                    break;
                case FrameTypeNewToken:
                    frame = new NewTokenFrame();
                    break;
                case FrameTypeStream:
                case FrameTypeStream + 1:
                case FrameTypeStream + 2:
                case FrameTypeStream + 3:
                case FrameTypeStream + 4:
                case FrameTypeStream + 5:
                case FrameTypeStream + 6:
                case FrameTypeStream + 7:
                    frame = new StreamFrame();
                    break;
                case FrameTypeMaxData:
                    frame = new MaxDataFrame();
                    break;
                case FrameTypeMaxStreamData:
                    frame = new MaxStreamDataFrame();
                    break;
                case FrameTypeMaxStreamsBidi:
                case FrameTypeMaxStreamsUni:
                    frame = new MaxStreamsFrame();
                    break;
                case FrameTypeDataBlocked:
                    frame = new DataBlockedFrame();
                    break;
                case FrameTypeStreamDataBlocked:
                    frame = new StreamDataBlockedFrame();
                    break;
                case FrameTypeStreamsBlockedBidi:
                case FrameTypeStreamsBlockedUni:
                    frame = new StreamsBlockedFrame();
                    break;
                case FrameTypeNewConnectionId:
                    frame = new NewConnectionIdFrame();
                    break;
                case FrameTypeRetireConnectionId:
                    frame = new RetireConnectionIdFrame();
                    break;
                case FrameTypePathChallenge:
                    frame = new PathChallengeFrame();
                    break;
                case FrameTypePathResponse:
                    frame = new PathResponseFrame();
                    break;
                case FrameTypeConnectionCloseApp:
                    frame = new ConnectionCloseFrame(FrameTypeConnectionCloseApp);
                    break;
                case FrameTypeConnectionCloseQuic:
                    frame = new ConnectionCloseFrame(FrameTypeConnectionCloseQuic);
                    break;
                case FrameTypeHandshakeDone:
                    frame = new HandshakeDoneFrame();
                    break;
                default:
                    frame = new Frame();
                    break;
            }
            // This replaces the type each constructor set, which lets ReadFrom see ECN, stream
            // flag or direction bits. It must happen before ReadFrom is called.
            frame.FrameType = frameType;
            return frame;
        }

        /// <summary>
        /// Splits a payload into frames until no bytes remain: it reads a type byte, creates the
        /// frame and lets the frame read its own body. Types are read as single bytes, not varints.
        /// When a frame's ReadFrom consumes nothing, as with an unknown type, the following byte is
        /// read as the next type.
        /// </summary>
        public static Blob ParseFrames(byte[] data)
        {
            Blob frames = new Blob();//output
            FrameBuffer buffer = new FrameBuffer(data);//input

            while (buffer.GetRemaining() > 0)
            {
                Frame frame = Create(buffer.ReadByte());
                frame.ReadFrom(buffer);
                frames.Add(frame);
            }
            return frames;
        }

        /// <summary>
        /// Starts at -1. Each subclass constructor sets it and Create overwrites it; only a base
        /// Frame built directly keeps -1.
        /// </summary>
        protected internal int FrameType = -1;

        public Frame()
        {
        }
    }

    /// <summary>
    /// A run of zero bytes. Because the padding type value is itself zero, the writer emits
    /// PaddingLength zeros with no separate type byte, so the default length of 1 writes exactly
    /// one byte.
    /// </summary>
    class PaddingFrame : Frame
    {
        public int PaddingLength;

        public PaddingFrame()
        {
            PaddingLength = 1;
            FrameType = FrameTypePadding;
        }

        public PaddingFrame(int length)
        {
            PaddingLength = length;
            FrameType = FrameTypePadding;
        }

        public override bool IsAckEliciting()
        {
            return false;
        }

        /// <summary>
        /// ParseFrames has already consumed the first zero as the type byte, so this counts only
        /// the zeros after it, stopping at the first nonzero byte or the end; a run of five zeros
        /// gives PaddingLength 4. GetByte reads by index, so the position is set just once, at the
        /// end.
        /// </summary>
        public override void ReadFrom(FrameBuffer buffer)
        {
            int start = buffer.GetPosition();
            int position = start;

            while (position < buffer.GetLength() && buffer.GetByte(position) == FrameTypePadding)
            {
                position += 1;
            }
            buffer.SetPosition(position);
            PaddingLength = position - start;
        }

        public override void WriteTo(FrameBuffer buffer)
        {
            byte[] padding = new byte[PaddingLength];
            for (int i = 0; i < padding.Length; i++)
            {
                padding[i] = 0x00;
            }
            buffer.AppendBytes(padding);
        }

        public string ToLogString()
        {
            return "PADDING: (" + PaddingLength + ")";
        }
    }

    /// <summary>
    /// PING has no body: WriteTo emits only the type byte and the inherited ReadFrom consumes
    /// nothing.
    /// </summary>
    class PingFrame : Frame
    {
        public PingFrame()
        {
            FrameType = FrameTypePing;
        }

        public override void WriteTo(FrameBuffer buffer)
        {
            buffer.WriteByteValue(0x01);
        }

        public string ToLogString()
        {
            return "PING:";
        }
    }

    /// <summary>
    /// AckRanges holds inclusive [smallest, largest] pairs of packet numbers, flattened. The
    /// highest range comes first and each later pair lies below the one before, so index 1 is the
    /// largest acknowledged number. AckDelay keeps the delay field as encoded.
    /// </summary>
    class AckFrame : Frame
    {
        public int AckDelay;
        public long[] AckRanges;

        public AckFrame()
        {
            FrameType = FrameTypeAck;
        }

        public override bool IsAckEliciting()
        {
            return false;
        }

        /// <summary>
        /// Reads the largest acknowledged number, the delay, the count of extra ranges and the
        /// first range length, then rebuilds each lower range from its gap and length.
        /// </summary>
        public override void ReadFrom(FrameBuffer buffer)
        {
            long largest = buffer.ReadVarInt();
            AckDelay = (int)buffer.ReadVarInt();
            long rangeCountValue = buffer.ReadVarInt();
            int firstRange = (int)buffer.ReadVarInt();
            // Each extra range needs at least two bytes, one per varint, so a count above half the
            // remaining bytes cannot be valid and is rejected before the array is sized from it.
            if (rangeCountValue < 0 || rangeCountValue > buffer.GetRemaining() / 2)
            {
                throw new QuicException(-1, "Invalid ACK range count: " + rangeCountValue);
            }
            int rangeCount = (int)rangeCountValue;
            AckRanges = new long[2 + rangeCount * 2];
            // Example: largest 100 with first range 5 gives the pair [95, 100].
            long smallest = largest - firstRange;
            AckRanges[0] = smallest;
            AckRanges[1] = largest;
            for (int i = 1; i <= rangeCount; i++)
            {
                int gap = (int)buffer.ReadVarInt();
                int rangeLength = (int)buffer.ReadVarInt();
                // Gap and length are each encoded as one less than the count, hence the -2.
                // Continuing the example, gap 3 and length 2 give largest 95 - 3 - 2 = 90 and
                // smallest 88, leaving 91 to 94 unacknowledged.
                largest = smallest - gap - 2;
                smallest = largest - rangeLength;
                AckRanges[i * 2] = smallest;
                AckRanges[i * 2 + 1] = largest;
            }
            // Only a frame whose stored type is 0x03 reads the three ECN counts, and their values
            // are discarded; this relies on Create having stored the type byte.
            if (FrameType == FrameTypeAckEcn)
            {
                buffer.ReadVarInt();
                buffer.ReadVarInt();
                buffer.ReadVarInt();
            }
        }

        /// <summary>
        /// Reverses ReadFrom using AckRanges, always under type 0x02 and without ECN counts. For
        /// [95, 100, 88, 90] it writes 100, the delay, 1 extra range, first range 5, then gap 95 -
        /// 90 - 2 = 3 and length 2.
        /// </summary>
        public override void WriteTo(FrameBuffer buffer)
        {
            buffer.WriteByteValue(FrameTypeAck);
            buffer.WriteVarInt(AckRanges[1]);
            buffer.WriteVarInt(AckDelay);
            buffer.WriteVarInt(AckRanges.Length / 2 - 1);
            buffer.WriteVarInt((int)(AckRanges[1] - AckRanges[0]));
            for (int i = 2; i < AckRanges.Length; i += 2)
            {
                long gap = AckRanges[i - 2] - AckRanges[i + 1] - 2;
                long rangeLength = AckRanges[i + 1] - AckRanges[i];
                buffer.WriteVarInt(gap);
                buffer.WriteVarInt(rangeLength);
            }
        }

        /// <summary>
        /// RangeCount is the number of pairs, so it includes the first range.
        /// </summary>
        public string ToLogString()
        {
            string ranges = "";
            if (AckRanges.Length > 0)
            {
                for (int i = 0; i < AckRanges.Length; i += 2)
                {
                    ranges = ranges + "[" + AckRanges[i] + "," + AckRanges[i + 1] + "] ";
                }
            }
            return "ACK: (AckDelay: " + AckDelay + ", AckRangeCount:" + AckRanges.Length / 2 + ", AckRanges:" + ranges + ")";
        }

        /// <summary>
        /// Counts how many ranges, the first included, fit before the estimated frame size reaches
        /// 1200 bytes. The starting size counts the type byte, the largest number, the delay, a
        /// fixed 8 bytes and the first range. Each further range adds the sizes of its gap and
        /// length, computed as in WriteTo.
        /// </summary>
        public static int CountRangesWithinBudget(long[] ranges, long ackDelay)//write
        {
            int size = 1 + FrameBuffer.GetVarIntLength(ranges[1]) + FrameBuffer.GetVarIntLength(ackDelay) + 8 * 1 + FrameBuffer.GetVarIntLength((int)(ranges[1] - ranges[0]));
            int count = 1;
            for (int i = 2; i < ranges.Length; i += 2)
            {
                long gap = ranges[i - 2] - ranges[i + 1] - 2;
                long rangeLength = ranges[i + 1] - ranges[i];
                size += FrameBuffer.GetVarIntLength(gap);
                size += FrameBuffer.GetVarIntLength(rangeLength);
                // The range that brings the total to 1200 or more is not counted, so the result is
                // at least 1 and stops short of the range that crosses the limit.
                if (size >= 1200)
                {
                    break;
                }
                count++;
            }

            return count;
        }

        /// <summary>
        /// The first pair is the highest range, so its upper end is the largest acknowledged
        /// number.
        /// </summary>
        public long GetLargestAcknowledged()
        {
            return AckRanges[1];
        }

        /// <summary>
        /// The last pair is the lowest range, so its lower end is the smallest acknowledged number.
        /// </summary>
        public long GetSmallestAcknowledged()
        {
            return AckRanges[AckRanges.Length - 2];
        }

        /// <summary>
        /// Multiplies by 2 to the exponent, then divides by 1000 with truncation: delay 1000 with
        /// exponent 3 gives 8000 / 1000 = 8.
        /// </summary>
        public static long DecodeAckDelay(long delay, int exponent)
        {
            return delay * (1 << exponent) / 1000;
        }

        /// <summary>
        /// Inverse of DecodeAckDelay: 8 with exponent 3 gives 8000 / 8 = 1000, but remainders
        /// dropped by either division are lost.
        /// </summary>
        public static long EncodeAckDelay(long delay, int exponent)
        {
            return delay * 1000 / (1 << exponent);
        }

        /// <summary>
        /// Relies on AckRanges being in descending order: once the packet number is above a range's
        /// upper end, no later range can hold it, so the scan stops. With [95, 100, 88, 90], 92
        /// misses the first range, is above 90 in the second and returns false there.
        /// </summary>
        public bool ContainsPacket(long packetNumber)
        {
            for (int i = 0; i < AckRanges.Length; i += 2)
            {
                long smallest = AckRanges[i];
                long largest = AckRanges[i + 1];
                if (packetNumber >= smallest && packetNumber <= largest)
                {
                    return true;
                }
                if (packetNumber > largest)
                {
                    return false;
                }
            }
            return false;
        }
    }

    /// <summary>
    /// The body is three varints in a fixed order: stream id, application error code, final size.
    /// ReadFrom and WriteTo must keep the same order.
    /// </summary>
    class ResetStreamFrame : Frame
    {
        public long StreamId;
        public long AppErrorCode;
        public long FinalSize;

        public ResetStreamFrame()
        {
            FrameType = FrameTypeResetStream;
        }

        public ResetStreamFrame(long streamId, long appErrorCode, long finalSize)
        {
            FrameType = FrameTypeResetStream;
            StreamId = streamId;
            AppErrorCode = appErrorCode;
            FinalSize = finalSize;
        }

        public override void ReadFrom(FrameBuffer buffer)
        {
            StreamId = buffer.ReadVarInt();
            AppErrorCode = buffer.ReadVarInt();
            FinalSize = buffer.ReadVarInt();
        }

        public override void WriteTo(FrameBuffer buffer)
        {
            buffer.WriteByteValue(FrameTypeResetStream);
            buffer.WriteVarInt(StreamId);
            buffer.WriteVarInt(AppErrorCode);
            buffer.WriteVarInt(FinalSize);
        }

        public string ToLogString()
        {
            return "RESET_STREAM: (StreamId: " + StreamId + ", AppErrorCode: " + AppErrorCode + ", FinalSize: " + FinalSize + ")";
        }
    }

    /// <summary>
    /// The body is the stream id followed by the application error code, both varints.
    /// </summary>
    class StopSendingFrame : Frame
    {
        public long StreamId;
        public long AppErrorCode;

        public StopSendingFrame()
        {
            FrameType = FrameTypeStopSending;
        }

        public StopSendingFrame(long streamId, long appErrorCode)
        {
            FrameType = FrameTypeStopSending;
            StreamId = streamId;
            AppErrorCode = appErrorCode;
        }

        public override void ReadFrom(FrameBuffer buffer)
        {
            StreamId = buffer.ReadVarInt();
            AppErrorCode = buffer.ReadVarInt();
        }

        public override void WriteTo(FrameBuffer buffer)
        {
            buffer.WriteByteValue(FrameTypeStopSending);
            buffer.WriteVarInt(StreamId);
            buffer.WriteVarInt(AppErrorCode);
        }

        public string ToLogString()
        {
            return "STOP_SENDING: (StreamId: " + StreamId + ", AppErrorCode: " + AppErrorCode + ")";
        }
    }

    /// <summary>
    /// The body is the offset varint followed by the data as a length-prefixed block; ReadFrom
    /// narrows the length to int before reading the bytes.
    /// </summary>
    class CryptoFrame : Frame
    {
        public long Offset;
        public byte[] Data;

        public CryptoFrame()
        {
            FrameType = FrameTypeCrypto;
        }

        public CryptoFrame(long offset, byte[] data)
        {
            FrameType = FrameTypeCrypto;
            Offset = offset;
            Data = data;
        }

        public override void ReadFrom(FrameBuffer buffer)
        {
            Offset = buffer.ReadVarInt();
            long length = buffer.ReadVarInt();
            Data = buffer.ReadBytes((int)length);
        }

        public override void WriteTo(FrameBuffer buffer)
        {
            buffer.WriteByteValue(FrameTypeCrypto);
            buffer.WriteVarInt(Offset);
            buffer.WriteLengthPrefixedBytes(Data);
        }

        public string ToLogString()
        {
            return "CRYPTO: (Offset: " + Offset + ", Length: " + Data.Length + ")";
        }
    }

    /// <summary>
    /// The body is the token as a length-prefixed block and nothing else.
    /// </summary>
    class NewTokenFrame : Frame
    {
        public byte[] Token;

        public NewTokenFrame()
        {
            FrameType = FrameTypeNewToken;
        }

        public NewTokenFrame(byte[] token)
        {
            FrameType = FrameTypeNewToken;
            Token = token;
        }

        public override void ReadFrom(FrameBuffer buffer)
        {
            int length = (int)buffer.ReadVarInt();
            Token = buffer.ReadBytes(length);
        }

        public override void WriteTo(FrameBuffer buffer)
        {
            buffer.WriteByteValue(FrameTypeNewToken);
            buffer.WriteLengthPrefixedBytes(Token);
        }

        public string ToLogString()
        {
            return "NEW_TOKEN: (TokenLen: " + Token.Length + ", Token: " + QuicHelpers.ToHex(Token) + ")";
        }
    }

    /// <summary>
    /// The low three bits of the type byte are flags: 0x04 marks an offset field, 0x02 a length
    /// field and 0x01 the end of the stream. An Offset or Length of -1 means that field is absent.
    /// </summary>
    class StreamFrame : Frame//0x08..0x0f
    {
        public long StreamId;
        public long Offset;
        public int Length;
        public byte[] Data;

        public StreamFrame()
        {
            FrameType = FrameTypeStream;
        }

        /// <summary>
        /// Leaves the type at 0x08 with no offset or length, so the data runs to the end of the
        /// packet and the frame must be the last one in it.
        /// </summary>
        public StreamFrame(long streamId, byte[] data)
        {
            StreamId = streamId;
            FrameType = FrameTypeStream;
            Offset = -1;
            Length = -1;
            Data = data;
        }

        /// <summary>
        /// Sets each flag from the arguments: offset 0, length 10 and fin give 0x08 | 0x04 | 0x02 |
        /// 0x01 = 0x0f. Passing -1 for the offset or length leaves out both the field and its flag.
        /// </summary>
        public StreamFrame(long streamId, long offset, int length, byte[] data, bool fin)
        {
            StreamId = streamId;
            FrameType = FrameTypeStream;
            if (offset >= 0)
            {
                FrameType |= 0x04;
            }
            if (length >= 0)
            {
                FrameType |= 0x02;
            }
            if (fin)
            {
                FrameType |= 0x01;
            }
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

        /// <summary>
        /// Changes only bit 0x01, leaving the offset and length flags as they are.
        /// </summary>
        public void SetFin(bool fin)
        {
            if (fin)
            {
                FrameType |= 0x01;
            }
            else
            {
                FrameType &= ~0x01;
            }
        }

        /// <summary>
        /// Which fields are present comes from the flag bits in FrameType, so Create must have
        /// stored the real type byte. An absent offset reads as 0. An absent length leaves Length
        /// at -1 and takes every remaining byte of the buffer as data.
        /// </summary>
        public override void ReadFrom(FrameBuffer buffer)
        {
            StreamId = buffer.ReadVarInt();
            Offset = HasOffset() ? buffer.ReadVarInt() : 0;
            Length = HasLength() ? (int)buffer.ReadVarInt() : -1;
            if (Length >= 0)
            {
                Data = buffer.ReadBytes(Length);
            }
            else
            {
                Data = buffer.ReadRemaining();
            }
        }

        /// <summary>
        /// Chooses fields by the Offset and Length values rather than by the flag bits, while the
        /// type byte comes from FrameType, so the two must agree for the frame to read back the
        /// same. The five-argument constructor keeps them in step.
        /// </summary>
        public override void WriteTo(FrameBuffer buffer)
        {
            buffer.WriteByteValue(FrameType);
            buffer.WriteVarInt(StreamId);
            if (Offset >= 0)
            {
                buffer.WriteVarInt(Offset);
            }
            if (Length >= 0)
            {
                buffer.WriteVarInt(Length);
            }
            buffer.AppendBytes(Data);
        }

        public string ToLogString()
        {
            return "STREAM: (StreamID: " + StreamId + (StreamId + Offset >= 0 ? ", Offset: " + Offset : "") + ", Length: " + Data.Length + (IsFin() ? ", Finished" : "") + ")";
        }
    }

    /// <summary>
    /// The body is one varint, MaximumData.
    /// </summary>
    class MaxDataFrame : Frame
    {
        public long MaximumData;

        public MaxDataFrame()
        {
            FrameType = FrameTypeMaxData;
        }

        public MaxDataFrame(long maximumData)
        {
            FrameType = FrameTypeMaxData;
            MaximumData = maximumData;
        }

        public override void ReadFrom(FrameBuffer buffer)
        {
            MaximumData = buffer.ReadVarInt();
        }

        public override void WriteTo(FrameBuffer buffer)
        {
            buffer.WriteByteValue(FrameTypeMaxData);
            buffer.WriteVarInt(MaximumData);
        }

        public string ToLogString()
        {
            return "MAX_DATA: (MaxData: " + MaximumData + ")";
        }
    }

    class MaxStreamDataFrame : Frame
    {
        public long StreamId;
        public long MaximumStreamData;

        public MaxStreamDataFrame()
        {
            FrameType = FrameTypeMaxStreamData;
        }

        public MaxStreamDataFrame(long streamId, long maximumStreamData)
        {
            FrameType = FrameTypeMaxStreamData;
            StreamId = streamId;
            MaximumStreamData = maximumStreamData;
        }

        public override void ReadFrom(FrameBuffer buffer)
        {
            StreamId = buffer.ReadVarInt();
            MaximumStreamData = buffer.ReadVarInt();
        }

        public override void WriteTo(FrameBuffer buffer)
        {
            buffer.WriteByteValue(FrameTypeMaxStreamData);
            buffer.WriteVarInt(StreamId);
            buffer.WriteVarInt(MaximumStreamData);
        }

        public string ToLogString()
        {
            return "MAX_STREAM_DATA: (StreamID: " + StreamId + ", MaxStreamData: " + MaximumStreamData + ")";
        }
    }

    /// <summary>
    /// One class serves both directions: the type byte 0x12 or 0x13 records which, and WriteTo
    /// writes FrameType back unchanged. The default constructor assumes 0x12 until Create
    /// overwrites it.
    /// </summary>
    class MaxStreamsFrame : Frame
    {
        public long MaximumStreams;

        public MaxStreamsFrame()
        {
            FrameType = FrameTypeMaxStreamsBidi;
        }

        public MaxStreamsFrame(int maximumStreams, bool bidirectional)
        {
            FrameType = bidirectional ? FrameTypeMaxStreamsBidi : FrameTypeMaxStreamsUni;
            MaximumStreams = maximumStreams;
        }

        public override void ReadFrom(FrameBuffer buffer)
        {
            MaximumStreams = buffer.ReadVarInt();
        }

        public override void WriteTo(FrameBuffer buffer)
        {
            buffer.WriteByteValue(FrameType);
            buffer.WriteVarInt(MaximumStreams);
        }

        public string ToLogString()
        {
            return "MAX_STREAMS: (MaxStreams: " + MaximumStreams + ")";
        }
    }

    /// <summary>
    /// The body is one varint, MaximumData, written after type 0x14.
    /// </summary>
    class DataBlockedFrame : Frame
    {
        public long MaximumData;

        public DataBlockedFrame()
        {
            FrameType = FrameTypeDataBlocked;
        }

        public DataBlockedFrame(long maximumData)
        {
            FrameType = FrameTypeDataBlocked;
            MaximumData = maximumData;
        }

        public override void ReadFrom(FrameBuffer buffer)
        {
            MaximumData = buffer.ReadVarInt();
        }

        public override void WriteTo(FrameBuffer buffer)
        {
            buffer.WriteByteValue(FrameTypeDataBlocked);
            buffer.WriteVarInt(MaximumData);
        }

        public string ToLogString()
        {
            return "DATA_BLOCKED: (Maximum Data: " + MaximumData + ")";
        }
    }

    /// <summary>
    /// The body is the stream id followed by MaximumStreamData, both varints.
    /// </summary>
    class StreamDataBlockedFrame : Frame
    {
        public long StreamId;
        public long MaximumStreamData;

        public StreamDataBlockedFrame()
        {
            FrameType = FrameTypeStreamDataBlocked;
        }

        public StreamDataBlockedFrame(long streamId, long maximumStreamData)
        {
            FrameType = FrameTypeStreamDataBlocked;
            StreamId = streamId;
            MaximumStreamData = maximumStreamData;
        }

        public override void ReadFrom(FrameBuffer buffer)
        {
            StreamId = buffer.ReadVarInt();
            MaximumStreamData = buffer.ReadVarInt();
        }

        public override void WriteTo(FrameBuffer buffer)
        {
            buffer.WriteByteValue(FrameTypeStreamDataBlocked);
            buffer.WriteVarInt(StreamId);
            buffer.WriteVarInt(MaximumStreamData);
        }

        public string ToLogString()
        {
            return "STREAM_DATA_BLOCKED: (StreamID: " + StreamId + ", MaxStreamData: " + MaximumStreamData + ")";
        }
    }

    /// <summary>
    /// Same layout as MaxStreamsFrame, using 0x16 and 0x17; ToLogString reports the direction by
    /// comparing the type with 0x16.
    /// </summary>
    class StreamsBlockedFrame : Frame
    {
        public long MaximumStreams;

        public StreamsBlockedFrame()
        {
            FrameType = FrameTypeStreamsBlockedBidi;
        }

        public StreamsBlockedFrame(int maximumStreams, bool bidirectional)
        {
            FrameType = bidirectional ? FrameTypeStreamsBlockedBidi : FrameTypeStreamsBlockedUni;
            MaximumStreams = maximumStreams;
        }

        public override void ReadFrom(FrameBuffer buffer)
        {
            MaximumStreams = buffer.ReadVarInt();
        }

        public override void WriteTo(FrameBuffer buffer)
        {
            buffer.WriteByteValue(FrameType);
            buffer.WriteVarInt(MaximumStreams);
        }

        public string ToLogString()
        {
            return "STREAMS_BLOCKED: (MaxStreams: " + MaximumStreams + ", Bidirectional: " + (FrameType == FrameTypeStreamsBlockedBidi) + ")";
        }
    }

    /// <summary>
    /// The body is the sequence number and retire-prior-to as varints, a one-byte connection id
    /// length, the id bytes, then a 16-byte stateless reset token with no length prefix.
    /// </summary>
    class NewConnectionIdFrame : Frame
    {
        public long SequenceNumber;
        public long RetirePriorTo;
        public byte[] ConnectionId;
        public byte[] StatelessResetToken;

        public NewConnectionIdFrame()
        {
            FrameType = FrameTypeNewConnectionId;
        }

        public override void ReadFrom(FrameBuffer buffer)
        {
            SequenceNumber = buffer.ReadVarInt();
            RetirePriorTo = buffer.ReadVarInt();
            // The id length is a plain byte masked to 0..255, not a varint.
            int length = buffer.ReadByte() & 0xff;
            ConnectionId = buffer.ReadBytes(length);
            StatelessResetToken = buffer.ReadBytes(16);
        }

        public override void WriteTo(FrameBuffer buffer)
        {
            buffer.WriteByteValue(FrameTypeNewConnectionId);
            buffer.WriteVarInt(SequenceNumber);
            buffer.WriteVarInt(RetirePriorTo);
            buffer.WriteByteValue(ConnectionId.Length);
            buffer.AppendBytes(ConnectionId);
            // The token is appended as it stands, so it must be 16 bytes long for ReadFrom to stay
            // aligned.
            buffer.AppendBytes(StatelessResetToken);
        }

        public string ToLogString()
        {
            return "NEW_CONN_ID: (SeqNum: " + SequenceNumber + ", RetirePriorTo: " + RetirePriorTo + ", ConnId: " + QuicHelpers.ToHex(ConnectionId) + ")";
        }
    }

    class RetireConnectionIdFrame : Frame
    {
        public long SequenceNumber;

        public RetireConnectionIdFrame()
        {
            FrameType = FrameTypeRetireConnectionId;
        }

        public RetireConnectionIdFrame(long sequenceNumber)
        {
            FrameType = FrameTypeRetireConnectionId;
            SequenceNumber = sequenceNumber;
        }

        public override void ReadFrom(FrameBuffer buffer)
        {
            SequenceNumber = buffer.ReadVarInt();
        }

        public override void WriteTo(FrameBuffer buffer)
        {
            buffer.WriteByteValue(FrameTypeRetireConnectionId);
            buffer.WriteVarInt(SequenceNumber);
        }

        public string ToLogString()
        {
            return "RETIRE_CONN_ID: (PkNum: " + SequenceNumber + ")";
        }
    }

    /// <summary>
    /// The body is exactly 8 raw bytes with no length. WriteTo appends Data unchanged, so Data must
    /// be 8 bytes long for the frame to read back.
    /// </summary>
    class PathChallengeFrame : Frame
    {
        public byte[] Data;

        public PathChallengeFrame()
        {
            FrameType = FrameTypePathChallenge;
        }

        public PathChallengeFrame(byte[] data)
        {
            FrameType = FrameTypePathChallenge;
            Data = data;
        }

        public override void ReadFrom(FrameBuffer buffer)
        {
            Data = buffer.ReadBytes(8);
        }

        public override void WriteTo(FrameBuffer buffer)
        {
            buffer.WriteByteValue(FrameTypePathChallenge);
            buffer.AppendBytes(Data);
        }

        public string ToLogString()
        {
            return "PATH_CHALLENGE: (Data: " + QuicHelpers.ToHex(Data) + ")";
        }
    }

    /// <summary>
    /// Same 8-byte body as PathChallengeFrame, under type 0x1b.
    /// </summary>
    class PathResponseFrame : Frame
    {
        public byte[] Data;

        public PathResponseFrame()
        {
            FrameType = FrameTypePathResponse;
        }

        public PathResponseFrame(byte[] data)
        {
            FrameType = FrameTypePathResponse;
            Data = data;
        }

        public override void ReadFrom(FrameBuffer buffer)
        {
            Data = buffer.ReadBytes(8);
        }

        public override void WriteTo(FrameBuffer buffer)
        {
            buffer.WriteByteValue(FrameTypePathResponse);
            buffer.AppendBytes(Data);
        }

        public string ToLogString()
        {
            return "PATH_RESPONSE: (Data: " + QuicHelpers.ToHex(Data) + ")";
        }
    }

    /// <summary>
    /// Handles both close variants. Type 0x1c carries a transport error code plus the offending
    /// frame type in FrameType2; 0x1d carries only an application error code. Both end with a
    /// length-prefixed reason phrase. There is no parameterless constructor, so Create passes the
    /// type in.
    /// </summary>
    class ConnectionCloseFrame : Frame
    {
        public const long NoError = 0x00; // No error
        public const long InternalError = 0x01; // Implementation error
        public const long ConnectionRefused = 0x02; // Server refuses a connection
        public const long FlowControlError = 0x03; // Flow control error
        public const long StreamLimitError = 0x04; // Too many streams opened
        public const long StreamStateError = 0x05; // Frame received in invalid stream state
        public const long FinalSizeError = 0x06; // Change to final size
        public const long FrameEncodingError = 0x07; // Frame encoding error
        public const long TransportParameterError = 0x08; // Error in transport parameters
        public const long ConnectionIdLimitError = 0x09; // Too many connection IDs received
        public const long ProtocolViolation = 0x0A; // Generic protocol violation
        public const long InvalidToken = 0x0B; // Invalid Token received
        public const long ApplicationError = 0x0C; // Application error
        public const long CryptoBufferExceeded = 0x0D; // CRYPTO data buffer overflowed
        public const long KeyUpdateError = 0x0E; // Invalid packet protection update
        public const long AeadLimitReached = 0x0F; // Excessive use of packet protection keys
        public const long NoViablePath = 0x10; // No viable network path exists

        /// <summary>
        /// Codes from 0x100 to 0x1ff carry a TLS alert number in their low byte;
        /// GetErrorDescription subtracts the base to recover it.
        /// </summary>
        public const long CryptoErrorBase = 0x100;
        public const long CryptoErrorMax = 0x1ff;

        public long ErrorCode;
        public int FrameType2;
        public byte[] ReasonPhrase;

        public ConnectionCloseFrame(int frameType)
        {
            FrameType = frameType;
        }

        public ConnectionCloseFrame(int frameType, long errorCode, string reason, int offendingFrameType)
        {
            FrameType = frameType;
            ErrorCode = errorCode;
            FrameType2 = offendingFrameType;
            ReasonPhrase = StringUtil.GetBytes(reason);
        }

        /// <summary>
        /// FrameType2 is read only for 0x1c; for 0x1d it keeps its previous value, which is 0 on a
        /// freshly created frame.
        /// </summary>
        public override void ReadFrom(FrameBuffer buffer)
        {
            ErrorCode = buffer.ReadVarInt();
            if (FrameType == FrameTypeConnectionCloseQuic)
            {
                FrameType2 = (int)buffer.ReadVarInt();
            }
            long length = buffer.ReadVarInt();
            ReasonPhrase = buffer.ReadBytes((int)length);
        }

        /// <summary>
        /// Any type other than 0x1c is written in the application form, which leaves out
        /// FrameType2.
        /// </summary>
        public override void WriteTo(FrameBuffer buffer)
        {
            if (FrameType != FrameTypeConnectionCloseQuic)
            {
                buffer.WriteByteValue(FrameTypeConnectionCloseApp);
                buffer.WriteVarInt(ErrorCode);
                buffer.WriteLengthPrefixedBytes(ReasonPhrase);
            }
            else
            {
                buffer.WriteByteValue(FrameTypeConnectionCloseQuic);
                buffer.WriteVarInt(ErrorCode);
                buffer.WriteVarInt(FrameType2);
                buffer.WriteLengthPrefixedBytes(ReasonPhrase);
            }
        }

        public override bool IsAckEliciting()
        {
            return false;
        }

        /// <summary>
        /// Returns the reason phrase when there is one. Without one, an application close gets
        /// fixed text and a transport close is described from ErrorCode. Codes 0x100 to 0x1ff go
        /// through ChainStatus as the alert ErrorCode minus 0x100, so 0x128 becomes alert 0x28.
        /// Known codes get their own text, and anything else is reported as unknown.
        /// </summary>
        public string GetErrorDescription()
        {
            if (ReasonPhrase != null && ReasonPhrase.Length > 0)
            {
                return StringUtil.GetString(ReasonPhrase);
            }
            else
            {
                if (FrameType != FrameTypeConnectionCloseQuic)
                {
                    return "No error description";
                }
                if (ErrorCode >= CryptoErrorBase && ErrorCode <= CryptoErrorMax)
                {
                    return ChainStatus.GetAlertDescription((int)(ErrorCode - CryptoErrorBase), true);
                }

                if (ErrorCode == NoError)
                {
                    return "No error";
                }

                if (ErrorCode == InternalError)
                {
                    return "Implementation error";
                }

                if (ErrorCode == ConnectionRefused)
                {
                    return "Server refuses a connection";
                }

                if (ErrorCode == FlowControlError)
                {
                    return "Flow control error";
                }

                if (ErrorCode == StreamLimitError)
                {
                    return "Too many streams opened";
                }

                if (ErrorCode == StreamStateError)
                {
                    return "Frame received in invalid stream state";
                }

                if (ErrorCode == FinalSizeError)
                {
                    return "Change to final size";
                }

                if (ErrorCode == FrameEncodingError)
                {
                    return "Frame encoding error";
                }

                if (ErrorCode == TransportParameterError)
                {
                    return "Error in transport parameters";
                }

                if (ErrorCode == ConnectionIdLimitError)
                {
                    return "Too many connection IDs received";
                }

                if (ErrorCode == ProtocolViolation)
                {
                    return "Generic protocol violation";
                }

                if (ErrorCode == InvalidToken)
                {
                    return "Invalid Token received";
                }

                if (ErrorCode == ApplicationError)
                {
                    return "Application error";
                }

                if (ErrorCode == CryptoBufferExceeded)
                {
                    return "CRYPTO data buffer overflowed";
                }

                if (ErrorCode == KeyUpdateError)
                {
                    return "Invalid packet protection update";
                }

                if (ErrorCode == AeadLimitReached)
                {
                    return "Excessive use of packet protection keys";
                }

                if (ErrorCode == NoViablePath)
                {
                    return "No viable network path exists";
                }

                return "Unknown QUIC error";
            }
        }

        /// <summary>
        /// FrameType2 is shown only when positive. The text ends with either the reason phrase or
        /// the fallback from GetErrorDescription.
        /// </summary>
        public string ToLogString()
        {
            string description = "CONN_CLOSE(" + (FrameType == FrameTypeConnectionCloseQuic ? "QUIC" : "Application") + "): (ErrCode: " + ErrorCode;
            if (FrameType2 > 0)
            {
                description += ", FrameType: " + FrameType2;
            }
            if (ReasonPhrase != null && ReasonPhrase.Length > 0)
            {
                description += ", Reason: " + StringUtil.GetString(ReasonPhrase);
            }
            else
            {
                description += " Description: " + GetErrorDescription();
            }

            description += ")";
            return description;
        }
    }

    /// <summary>
    /// HANDSHAKE_DONE has no body: the type byte is the whole frame and the inherited ReadFrom
    /// reads nothing.
    /// </summary>
    class HandshakeDoneFrame : Frame
    {
        public HandshakeDoneFrame()
        {
            FrameType = FrameTypeHandshakeDone;
        }

        public override void WriteTo(FrameBuffer buffer)
        {
            buffer.WriteByteValue(FrameTypeHandshakeDone);
        }

        public string ToLogString()
        {
            return "HANDSHAKE_DONE: ";
        }
    }
}
