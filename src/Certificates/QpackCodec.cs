/*
 * Converts header lists to and from QPACK field sections. EncodeHeaders writes encoder-stream
 * instructions and the field section to separate buffers. ProcessEncoderStream applies the peer's
 * instructions to the decoder table and answers with an Insert Count Increment. DecodeHeaders
 * resolves field lines against the static and decoder tables. SetLimits supplies the capacities
 * that both sides divide by 32, so it must run before sections with dynamic references are
 * handled.
 */
using System;
using System.Text;
namespace Certificates
{
    internal class QpackCodec
    {
        /// <summary>
        /// 513 is raised for bad encoder-stream instructions and 514 for an unrecognised field
        /// line; 512 covers every other parse failure.
        /// </summary>
        public const int DecompressionFailed = 512;
        public const int EncoderStreamError = 513;
        public const int DecoderStreamError = 514;
        private ILogger logger;
        private bool useHuffman;
        private long decoderMaxTableCapacity;
        private long decoderBlockedStreams;
        private long encoderMaxTableCapacity;
        private long encoderBlockedStreams;
        /// <summary>
        /// The static table is the fixed list. The encoder table is filled by this side while
        /// encoding, and the decoder table is filled from the peer's encoder stream and read while
        /// decoding.
        /// </summary>
        private QpackTable staticTable = new QpackTable(false);
        private QpackTable encoderTable = new QpackTable(true);
        private QpackTable decoderTable = new QpackTable(true);
        public QpackCodec(ILogger logger)
        {
            this.logger = logger;
        }
        /// <summary>
        /// headers is a flat list alternating name and value strings. baseIndex is the encoder
        /// table's insert count when the section starts, and maxIndex tracks the highest dynamic
        /// index referenced, which drives the section prefix.
        /// </summary>
        public void EncodeHeaders(Asn1Io.ChunkList headers, ByteBuffer3 encoderStream, ByteBuffer3 output)
        {
            ByteBuffer3 instructions = new ByteBuffer3();
            ByteBuffer3 fieldLines = new ByteBuffer3();
            ByteBuffer3 prefix = new ByteBuffer3();
            long baseIndex = this.encoderTable.GetInsertCount();
            long maxIndex = 0L;
            for (int i = 0; i < headers.Count; i += 2)
            {
                // Names are lowercased with the invariant culture, so the table lookups compare
                // against lowercase entries whatever the caller's casing or locale.
                string name = ((string)headers[i]).ToLower(System.Globalization.CultureInfo.InvariantCulture);
                string value = (string)headers[i + 1];
                int staticExact = -1;
                int staticName = -1;
                int dynamicExact = -1;
                int dynamicName = -1;
                // Lookups run in this order: static exact, dynamic exact, static name, dynamic
                // name. The dynamic name is searched only when no static entry has the name, so a
                // static name reference wins.
                staticExact = this.staticTable.FindExact(name, value);
                if (staticExact >= 0)
                {
                    this.WriteIndexedField(fieldLines, true, staticExact, -1L);
                }
                else
                {
                    dynamicExact = this.encoderTable.FindExact(name, value);
                    if (dynamicExact < 0)
                    {
                        staticName = this.staticTable.FindName(name);
                        if (staticName < 0)
                        {
                            dynamicName = this.encoderTable.FindName(name);
                        }
                        // Inserting requires both ShouldIndex and CanIndex to agree. The
                        // instruction is written first, and the returned position then counts as
                        // an exact dynamic match for this header.
                        if (this.ShouldIndex(name, value) && this.encoderTable.CanIndex(name, value))
                        {
                            this.WriteInsertInstruction(instructions, staticName, dynamicName, name, value, this.useHuffman);
                            dynamicExact = this.encoderTable.Insert(name, value);
                        }
                    }
                    // Without an exact match the field becomes a literal that references a dynamic
                    // name, a static name, or, failing both, carries the name itself.
                    if (dynamicExact < 0)
                    {
                        if (dynamicName >= 0)
                        {
                            this.WriteLiteralWithNameReference(fieldLines, false, dynamicName, baseIndex, value, this.useHuffman);
                            if (dynamicName > maxIndex)
                            {
                                maxIndex = dynamicName;
                            }
                        }
                        else if (staticName >= 0)
                        {
                            this.WriteLiteralWithNameReference(fieldLines, true, staticName, -1L, value, this.useHuffman);
                        }
                        else
                        {
                            this.WriteLiteralWithLiteralName(fieldLines, name, value, this.useHuffman);
                        }
                    }
                    else
                    {
                        if (dynamicExact > maxIndex)
                        {
                            maxIndex = dynamicExact;
                        }
                        this.WriteIndexedField(fieldLines, false, dynamicExact, baseIndex);
                    }
                }
            }
            // While maxIndex stays 0, the prefix is two zero bytes: an encoded Required Insert
            // Count of 0 and a delta base of 0 with the sign bit clear.
            if (maxIndex == 0L)
            {
                QpackCodec.EncodeInteger(prefix, 0, 0L, 8);
                QpackCodec.EncodeInteger(prefix, 0, 0L, 7);
            }
            else
            {
                // Divides maxIndex by twice the number of 32-byte entries the encoder capacity
                // allows, then adds one. With capacity 4096 that range is 256, so maxIndex 5
                // encodes as 5 / 256 + 1 = 1.
                long encodedInsertCount = maxIndex / (2L * (this.encoderMaxTableCapacity / 32L)) + 1L;
                QpackCodec.EncodeInteger(prefix, 0, encodedInsertCount, 8);
                // The sign bit (128) is clear when the base is at or after maxIndex, and the value
                // is base minus maxIndex. Otherwise the bit is set and the value is maxIndex -
                // base - 1; for example, base 3 and maxIndex 5 give 1.
                if (baseIndex >= maxIndex)
                {
                    QpackCodec.EncodeInteger(prefix, 0, baseIndex - maxIndex, 7);
                }
                else
                {
                    QpackCodec.EncodeInteger(prefix, 128, maxIndex - baseIndex - (long)1, 7);
                }
            }
            encoderStream.AppendBytes(instructions.ToArray());
            output.AppendBytes(prefix.ToArray());
            output.AppendBytes(fieldLines.ToArray());
        }
        /// <summary>
        /// Parses one field section into headers as alternating name and value strings; dynamic
        /// references read the decoder table as ProcessEncoderStream has filled it.
        /// </summary>
        public void DecodeHeaders(byte[] data, Asn1Io.ChunkList headers, long streamId, ByteBuffer3 decoderStream)
        {
            ByteBuffer3 input = new ByteBuffer3(data);
            long requiredInsertCount = (long)0;
            long baseIndex = (long)0;
            long encodedInsertCount = QpackCodec.DecodeInteger(input, 8);
            // The sign bit is peeked before DecodeInteger consumes the byte, because the 7-bit
            // prefix read masks it away.
            byte signBit = (byte)((input.GetByte(input.GetPosition()) & 128) >> 7);
            long deltaBase = QpackCodec.DecodeInteger(input, 7);
            // Reconstructs the Required Insert Count. With decoder capacity 4096, maxEntries is
            // 128 and fullRange is 256. If totalInserted is 10, maxValue is 138, and an encoded 11
            // yields 0 * 256 + 11 - 1 = 10.
            long maxEntries = this.decoderMaxTableCapacity / (long)32;
            long fullRange = (long)2 * maxEntries;
            if (encodedInsertCount == (long)0)
            {
                requiredInsertCount = (long)0;
            }
            else
            {
                // Encoded values above fullRange are rejected. With a decoder capacity below 32,
                // fullRange is 0, so any nonzero value fails here.
                if (encodedInsertCount > fullRange)
                {
                    throw new CngException(QpackCodec.DecompressionFailed, "Failed to parse RequiredInsertCount");
                }
                long maxValue = this.decoderTable.totalInserted + maxEntries;
                requiredInsertCount = maxValue / fullRange * fullRange + encodedInsertCount - (long)1;
                // A result past maxValue is moved back one full range unless it already lies
                // within the first range, which is an error. A final count of 0 is also rejected.
                if (requiredInsertCount > maxValue)
                {
                    if (requiredInsertCount <= fullRange)
                    {
                        throw new CngException(QpackCodec.DecompressionFailed, "Failed to parse RequiredInsertCount");
                    }
                    requiredInsertCount -= fullRange;
                }
                if (requiredInsertCount == (long)0)
                {
                    throw new CngException(QpackCodec.DecompressionFailed, "Failed to parse RequiredInsertCount");
                }
            }
            // With sign 0 the base lies delta entries after the required count; with sign 1 it
            // lies delta + 1 entries before it.
            if (signBit == 0)
            {
                baseIndex = requiredInsertCount + deltaBase;
            }
            else
            {
                baseIndex = requiredInsertCount - deltaBase - (long)1;
            }
            bool usesDynamicTable = false;
            while (input.GetRemaining() > 0)
            {
                string name = "";
                string value = "";
                byte first = input.GetByte(input.GetPosition());
                // The leading bits of the first byte pick the form: 1 is indexed, 0001 is indexed
                // post-base, 01 is literal with name reference, 0000 is literal with post-base
                // name reference, and 001 is literal with literal name.
                if ((first & 128) == 128)
                {
                    // Bit 64 selects the static table. The 6-bit index is used directly as a
                    // position in the chosen table's entry list, while post-base forms add their
                    // offset to baseIndex instead.
                    bool isStatic = (first & 64) == 64;
                    int index = QpackCodec.ToTableIndex(QpackCodec.DecodeInteger(input, 6));
                    HeaderField field = isStatic ? this.staticTable.GetEntry(index) : this.decoderTable.GetEntry(index);
                    name = field.GetName();
                    value = field.GetValue();
                    if (!isStatic)
                    {
                        usesDynamicTable = true;
                    }
                }
                else if ((first & 240) == 16)
                {
                    int index = QpackCodec.ToTableIndex(baseIndex + QpackCodec.DecodeInteger(input, 4));
                    HeaderField field = this.decoderTable.GetEntry(index);
                    name = field.GetName();
                    value = field.GetValue();
                    usesDynamicTable = true;
                }
                else if ((first & 192) == 64)
                {
                    // Bit 16 selects the static table for the name; the value follows as a string
                    // whose Huffman flag is bit 128.
                    bool isStatic = (first & 16) == 16;
                    int index = QpackCodec.ToTableIndex(QpackCodec.DecodeInteger(input, 4));
                    name = isStatic ? this.staticTable.GetEntry(index).GetName() : this.decoderTable.GetEntry(index).GetName();
                    value = this.DecodeString(input, 7);
                    if (!isStatic)
                    {
                        usesDynamicTable = true;
                    }
                }
                else if ((first & 240) == 0)
                {
                    int index = QpackCodec.ToTableIndex(baseIndex + QpackCodec.DecodeInteger(input, 3));
                    name = this.decoderTable.GetEntry(index).GetName();
                    value = this.DecodeString(input, 7);
                    usesDynamicTable = true;
                }
                else if ((first & 224) == 32)
                {
                    // The name uses a 3-bit length prefix with its Huffman flag at bit 8; the
                    // value then uses a 7-bit prefix.
                    name = this.DecodeString(input, 3);
                    value = this.DecodeString(input, 7);
                }
                else
                {
                    throw new CngException(QpackCodec.DecoderStreamError, "Invalid field line representation: " + first.ToString());
                }
                headers.Add(name);
                headers.Add(value);
            }
            // A Section Acknowledgement (flag 128 with the stream id in a 7-bit prefix) is written
            // only when a dynamic entry was used and the required count is nonzero.
            if (usesDynamicTable && requiredInsertCount > (long)0)
            {
                QpackCodec.EncodeInteger(decoderStream, 128, streamId, 7);
                this.logger.Log(3, "[Decoder Instruction]: Section Acknowledgement", "Info");
            }
        }
        public void SetLimits(bool decoder, long maxTableCapacity, long blockedStreams)
        {
            if (decoder)
            {
                this.decoderMaxTableCapacity = maxTableCapacity;
                this.decoderBlockedStreams = blockedStreams;
                return;
            }
            this.encoderMaxTableCapacity = maxTableCapacity;
            this.encoderBlockedStreams = blockedStreams;
        }
        /// <summary>
        /// Applies each instruction in input to the decoder table, chosen by first-byte pattern:
        /// 001 sets capacity, 1 inserts with a name reference (bit 64 for static), 01 inserts with
        /// a literal name, and 000 duplicates. Consumed bytes are then removed and the position
        /// rewound. output is reset and, if entries were added, receives an Insert Count Increment;
        /// three inserts give the single byte 3.
        /// </summary>
        public void ProcessEncoderStream(FrameBuffer input, ByteBuffer3 output)
        {
            long previousCount = this.decoderTable.GetInsertCount();
            while (input.GetRemaining() > 0)
            {
                byte first = input.GetByte(input.GetPosition());
                if ((first & 224) == 32)
                {
                    long capacity = QpackCodec.DecodeInteger(input, 5);
                    // A capacity above the advertised maximum is an error, but only when a maximum
                    // greater than 0 has been set.
                    if (capacity > this.decoderMaxTableCapacity && this.decoderMaxTableCapacity > (long)0)
                    {
                        throw new CngException(QpackCodec.EncoderStreamError, "Dynamic Table Capacity(" + capacity.ToString() + ") exceeds the Max Table Capacity(" + this.decoderMaxTableCapacity.ToString() + ")");
                    }
                    this.logger.Log(3, "[Encoder Instruction]: Set Dynamic Table Capacity: " + this.decoderTable.GetCapacity().ToString() + " -> " + capacity.ToString(), "Info");
                    this.decoderTable.SetCapacity(capacity);
                }
                else if ((first & 128) == 128)
                {
                    bool isStatic = (first & 64) == 64;
                    int index = QpackCodec.ToTableIndex(QpackCodec.DecodeInteger(input, 6));
                    string name = isStatic ? this.staticTable.GetEntry(index).GetName() : this.decoderTable.GetEntry(index).GetName();
                    string value = this.DecodeString(input, 7);
                    this.decoderTable.Insert(name, value);
                    this.logger.Log(3, "[Encoder Instruction]: Insert With Name Reference: " + name + ":" + value, "Info");
                }
                else if ((first & 192) == 64)
                {
                    // The literal name uses a 5-bit length prefix, so its Huffman flag is bit 32.
                    string name = this.DecodeString(input, 5);
                    string value = this.DecodeString(input, 7);
                    this.decoderTable.Insert(name, value);
                    this.logger.Log(3, "[Encoder Instruction]: Insert With Literal Name: " + name + ":" + value, "Info");
                }
                else if ((first & 224) == 0)
                {
                    // Re-inserts the entry at the given decoder-table position as a new entry at
                    // the end.
                    int index = QpackCodec.ToTableIndex(QpackCodec.DecodeInteger(input, 5));
                    HeaderField field = this.decoderTable.GetEntry(index);
                    this.decoderTable.Insert(field.GetName(), field.GetValue());
                    this.logger.Log(3, "[Encoder Instruction]: Duplicate: " + field.GetName() + ":" + field.GetValue(), "Info");
                }
                else
                {
                    throw new CngException(QpackCodec.EncoderStreamError, "Unknown Encoder instruction: " + first.ToString());
                }
            }
            input.RemoveRange(0, input.GetPosition());
            input.Rewind();
            output.Reset();
            if (this.decoderTable.GetInsertCount() > previousCount)
            {
                long increment = this.decoderTable.GetInsertCount() - previousCount;
                QpackCodec.EncodeInteger(output, 0, increment, 6);
                this.logger.Log(3, "[Decoder Instruction]: Insert Count Increment: " + increment.ToString(), "Info");
            }
        }
        public void ProcessDecoderStream(FrameBuffer input)
        {
        }
        /// <summary>
        /// Returns false for every header, so EncodeHeaders never inserts into its dynamic table.
        /// </summary>
        private bool ShouldIndex(string name, string value)
        {
            return false;
        }
        /// <summary>
        /// When either index is known, writes Insert With Name Reference (128, plus 64 for static),
        /// preferring the static index. Otherwise it sets bit 64 on a literal name whose length has
        /// a 5-bit prefix.
        /// </summary>
        private void WriteInsertInstruction(ByteBuffer3 output, int staticIndex, int dynamicIndex, string name, string value, bool huffman)
        {
            byte flags;
            if (staticIndex >= 0 || dynamicIndex >= 0)
            {
                flags = 128;
                if (staticIndex >= 0)
                {
                    flags |= 64;
                }
                QpackCodec.EncodeInteger(output, (int)flags, (staticIndex >= 0) ? ((long)staticIndex) : ((long)dynamicIndex), 6);
                output.AppendBytes(this.EncodeString(value, 7, huffman));
                return;
            }
            byte literalFlag = 64;
            byte[] encodedName = this.EncodeString(name, 5, huffman);
            encodedName[0] |= literalFlag;
            output.AppendBytes(encodedName);
            output.AppendBytes(this.EncodeString(value, 7, huffman));
        }
        /// <summary>
        /// A dynamic index at or above baseIndex is written post-base as flag 16 with index minus
        /// base in 4 bits. Any other index uses flag 128, plus 64 for static, with the index in 6
        /// bits. Static callers pass base -1, which the isStatic check ignores.
        /// </summary>
        private void WriteIndexedField(ByteBuffer3 output, bool isStatic, int index, long baseIndex)
        {
            byte postBaseFlag;
            if (!isStatic && (long)index >= baseIndex)
            {
                postBaseFlag = 16;
                QpackCodec.EncodeInteger(output, (int)postBaseFlag, (long)index - baseIndex, 4);
                return;
            }
            byte flags = 128;
            if (isStatic)
            {
                flags |= 64;
            }
            QpackCodec.EncodeInteger(output, (int)flags, (long)index, 6);
        }
        /// <summary>
        /// Follows the same split: post-base uses flag 8 and a 3-bit offset, and otherwise flag 64,
        /// plus 16 for static, with a 4-bit index.
        /// </summary>
        private void WriteLiteralWithNameReference(ByteBuffer3 output, bool isStatic, int index, long baseIndex, string value, bool huffman)
        {
            if (!isStatic && (long)index >= baseIndex)
            {
                byte postBaseFlag = 8;
                QpackCodec.EncodeInteger(output, (int)postBaseFlag, (long)index - baseIndex, 3);
            }
            else
            {
                byte flags = 64;
                if (isStatic)
                {
                    flags |= 16;
                }
                QpackCodec.EncodeInteger(output, (int)flags, (long)index, 4);
            }
            output.AppendBytes(this.EncodeString(value, 7, huffman));
        }
        /// <summary>
        /// Bit 32 marks the literal-name form; the name's 3-bit length prefix leaves bit 8 free for
        /// its Huffman flag.
        /// </summary>
        private void WriteLiteralWithLiteralName(ByteBuffer3 output, string name, string value, bool huffman)
        {
            byte[] encodedName = this.EncodeString(name, 3, huffman);
            encodedName[0] |= 32;
            output.AppendBytes(encodedName);
            output.AppendBytes(this.EncodeString(value, 7, huffman));
        }
        /// <summary>
        /// With huffman set, flag 1 &lt;&lt; prefixBits (128 for a 7-bit prefix) marks the string
        /// and the length counts the Huffman bytes; otherwise the flag stays clear.
        /// </summary>
        private byte[] EncodeString(string text, int prefixBits, bool huffman)
        {
            ByteBuffer3 buffer = new ByteBuffer3();
            if (huffman)
            {
                byte[] encoded = Huffman.Encode(text);
                QpackCodec.EncodeInteger(buffer, 1 << prefixBits, (long)encoded.Length, prefixBits);
                buffer.AppendBytesRange(encoded, 0, encoded.Length);
            }
            else
            {
                QpackCodec.EncodeInteger(buffer, 0, (long)text.Length, prefixBits);
                buffer.AppendBytes(ByteArrayHelper.ToBytes(text));
            }
            return buffer.ToArray();
        }
        private string DecodeString(ByteBuffer3 input, int prefixBits)
        {
            // The Huffman flag is read before DecodeInteger consumes the byte, and a length longer
            // than the remaining input is rejected before any bytes are read.
            bool huffman = (input.GetByte(input.GetPosition()) & 1 << prefixBits) != 0;
            long length = QpackCodec.DecodeInteger(input, prefixBits);
            if (length > (long)input.GetRemaining())
            {
                throw new CngException(QpackCodec.DecompressionFailed, "String length exceeds available data: " + length.ToString());
            }
            byte[] bytes = input.ReadBytes((int)length);
            if (!huffman)
            {
                return ByteArrayHelper.GetString(bytes);
            }
            return Huffman.Decode(bytes);
        }
        /// <summary>
        /// Values below 2^prefixBits - 1 fit in the first byte. Larger values fill the prefix with
        /// ones and continue in 7-bit groups, low group first, with bit 128 on every byte but the
        /// last. With prefix 5, 1337 becomes 1F 9A 0A. Flags are ORed onto the first byte
        /// afterwards, so they must not overlap the prefix bits.
        /// </summary>
        private static void EncodeInteger(ByteBuffer3 output, int flags, long value, int prefixBits)
        {
            int start = output.GetPosition();
            int maxPrefix = (1 << prefixBits) - 1;
            if (value < (long)maxPrefix)
            {
                output.WriteByte((byte)(value & 255L));
            }
            else
            {
                output.WriteByte((byte)(maxPrefix & 255));
                value -= (long)maxPrefix;
                while (value >= 128L)
                {
                    output.WriteByte((byte)(value % 128L + 128L & 255L));
                    value /= 128L;
                }
                output.WriteByte((byte)(value & 255L));
            }
            output.SetByte(start, (byte)((int)output.GetByte(start) | flags));
            return;
        }
        /// <summary>
        /// Rejects negative indices and any index too large for int, such as an oversized post-base
        /// sum.
        /// </summary>
        private static int ToTableIndex(long index)
        {
            if (index < 0L || index > (long)int.MaxValue)
            {
                throw new CngException(QpackCodec.DecompressionFailed, "Invalid table index: " + index.ToString());
            }
            return (int)index;
        }
        /// <summary>
        /// Reverses EncodeInteger: 1F 9A 0A with prefix 5 gives 31 + 26 + (10 &lt;&lt; 7) = 1337.
        /// Running out of bytes, a shift past 56 bits, or a sum turning negative all throw.
        /// </summary>
        private static long DecodeInteger(ByteBuffer3 input, int prefixBits)
        {
            int maxPrefix = (1 << prefixBits) - 1;
            if (input.GetRemaining() <= 0)
            {
                throw new CngException(QpackCodec.DecompressionFailed, "Truncated integer");
            }
            long value = (long)((input.ReadByte() & 255) & maxPrefix);
            if (value < (long)maxPrefix)
            {
                return value;
            }
            int shift = 0;
            int next;
            do
            {
                if (shift > 56 || input.GetRemaining() <= 0)
                {
                    throw new CngException(QpackCodec.DecompressionFailed, "Invalid integer encoding");
                }
                next = input.ReadByte() & 255;
                value += (long)(next & 127) << shift;
                if (value < 0L)
                {
                    throw new CngException(QpackCodec.DecompressionFailed, "Invalid integer encoding");
                }
                shift += 7;
            }
            while ((next & 128) == 128);
            return value;
        }
    }
}
