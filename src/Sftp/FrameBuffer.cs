/*
 * Encodes and decodes QUIC variable-length integers on top of the base buffer's byte reads and
 * writes. The two high bits of the first byte select a 1, 2, 4 or 8 byte big-endian form, and the
 * remaining bits carry the value. The higher-level writers build on WriteVarInt by putting a
 * varint length before a second varint, a byte array or a string. The matching reader checks that
 * the declared length equals the size actually decoded. Reset and TrimTrailingZeros work directly
 * on the base class's position, length and data fields.
 */
namespace Sftp
{
    // UDP packet buffer that knows about QUIC 'variable length integers'
    internal class FrameBuffer : DataBuffer
    {
        public FrameBuffer()
        {
        }

        public FrameBuffer(byte[] data)
            : base(data)
        {
        }

        /// <summary>
        /// Returns the encoded size for value, so 16383 needs 2 bytes and 16384 needs 4. Negative
        /// input throws, while values above 2^62-1 return -1 instead of throwing.
        /// </summary>
        public static int VarIntSize(long value)
        {
            if (value < 0) throw new CryptoException(-1, "Failed to write variable length integer: " + value);

            if (value <= 63) return 1;
            if (value <= 16383) return 2;
            if (value <= 1073741823) return 4;
            if (value <= 4611686018427387903) return 8;
            return -1;
        }

        public void WriteVarInt(long value)
        {
            // Each branch sets the two-bit prefix 00, 01, 10 or 11 in the top byte. For example,
            // 300 becomes 0x41 0x2C, because 300 >> 8 is 1, ORed with 0x40, and 300 & 0xFF is
            // 0x2C. Negative or over-range values fall through to the exception.
            if (value >= 0 && value <= 63)
            {
                AppendByte((byte)value);
            }
            else if (value >= 0 && value <= 16383)
            {
                WriteByte((int)((value >> 8) | 0x40));
                WriteByte((int)(value & 0xFF));
            }
            else if (value >= 0 && value <= 1073741823)
            {
                WriteByte((int)((value >> 24 & 0xFF) | 0x80));
                WriteByte((int)((value >> 16 & 0xFF)));
                WriteByte((int)((value >> 8 & 0xFF)));
                WriteByte((int)((value & 0xFF)));
            }
            else if (value >= 0 && value <= 4611686018427387903)
            {
                WriteByte((int)((value >> 56 & 0xFF) | 0xC0));
                WriteByte((int)((value >> 48 & 0xFF)));
                WriteByte((int)((value >> 40 & 0xFF)));
                WriteByte((int)((value >> 32 & 0xFF)));
                WriteByte((int)((value >> 24 & 0xFF)));
                WriteByte((int)((value >> 16 & 0xFF)));
                WriteByte((int)((value >> 8 & 0xFF)));
                WriteByte((int)((value & 0xFF)));
            }
            else throw new CryptoException(-1, "Failed to write variable length integer.");
        }

        public void WriteLengthPrefixedVarInt(long value)
        {
            // The encoded size is written as its own one-byte varint before the value, so 300
            // produces 0x02 0x41 0x2C.
            int bytes = 8;
            if (value >= 0 && value <= 63)
            {
                bytes = 1;
            }
            else if (value >= 0 && value <= 16383)
            {
                bytes = 2;
            }
            else if (value >= 0 && value <= 1073741823)
            {
                bytes = 4;
            }
            else if (value >= 0 && value <= 4611686018427387903)
            {
                bytes = 8;
            }
            else throw new CryptoException(-1, "Invalid variable length integer.");

            WriteVarInt(bytes);
            WriteVarInt(value);
        }

        // Decodes the integer. Also returns the number of bytes decoded in the outBytesCount[0]
        public long ReadVarIntWithSize(int[] outBytesCount)
        {
            // First eight bits
            long val = (ReadByte() & 0xFF);
            // The top two bits act as an exponent: prefix 0b10 yields 1 << 2 = 4 bytes. Masking
            // with 0x3F then keeps only the value bits of the first byte.
            int bytes = 1 << ((((int)val) & 0xC0) >> 6);
            val &= 0x3F;
            if (outBytesCount != null && outBytesCount.Length > 0)
            {
                outBytesCount[0] = bytes;
            }

            if (bytes == 1) return val;
            if (bytes == 2) return (val << 8) |
                    (ReadByte() & 0xFF);
            // The first byte's six value bits are shifted above the next three bytes, which are
            // read big-endian. The 8-byte form likewise places them above seven more bytes.
            if (bytes == 4) return (val << 24) |
                     ReadUInt24();
            if (bytes == 8) return (val << 56) |
                            ReadBigEndian(7);
            throw new CryptoException(-1, "Failed to decode variable length integer.");
        }

        public long ReadVarInt()
        {
            return ReadVarIntWithSize(null);
        }

        // Decodes a length-encoded varint
        public long ReadLengthPrefixedVarInt()
        {
            // Reads the declared size, then decodes the value while capturing its actual encoded
            // size, and rejects any mismatch between the two.
            int len = (int)ReadVarInt();
            int[] outBytesCount = new int[1];
            long varint = ReadVarIntWithSize(outBytesCount);
            if (len != outBytesCount[0]) throw new CryptoException(-1, "Failed to decode length and variable length integer.");
            return varint;
        }

        // Write a length-delimited variable length integer
        public void WriteVarIntPair(long uintLength, long varLenInteger)
        {
            WriteVarInt(uintLength);
            WriteLengthPrefixedVarInt(varLenInteger);
        }

        public void WriteLengthPrefixedBytes(byte[] data)
        {
            // An empty array produces only the zero length, with no payload bytes.
            WriteVarInt(data.Length);
            if (data.Length > 0)
            {
                WriteBytes(data);
            }
        }

        public void WriteString(string s)
        {
            // Null and empty strings are both written as a single zero length.
            if (ByteUtil.IsNullOrEmpty(s))
            {
                WriteVarInt(0);
            }
            else
            {
                WriteVarInt(s.Length);
                WriteBytes(ByteUtil.GetBytes(s));
            }
        }

        public void TrimTrailingZeros()
        {
            // Scans backward for the last nonzero byte and shortens the length to just past it, so
            // data 05 07 00 00 with length 4 ends with length 2. If no byte is nonzero, the length
            // is left as it was.
            int i = _length - 1;
            for (; i >= 0 && _data[i] == 0; i--) ;
            if (i >= 0 && i < (_length - 1))
            {
                _length = i + 1;
            }
        }

        public override void Reset()
        {
            // Rewinds both the position and the length to zero, so the next write starts at the
            // beginning; the backing array's contents are not cleared.
            _position = 0;
            _length = 0;
        }
    }
}
