/*
 * Encodes ASN.1 into one growing ByteBuffer. Primitive values go out whole through WriteElement as
 * tag, length and content. A definite constructed element writes only its tag on BeginElement; its
 * children are appended and counted into Consumed on every open element, and EndElement then
 * inserts the encoded length at the recorded StartPosition, which also counts those bytes toward
 * the enclosing elements. Begin and End calls must nest, and GetBytes gives a complete encoding
 * only once all of them are closed; Reset clears the output and the open elements for reuse.
 */
using Sftp;
using System;
using Collections;

namespace Sftp
{
    internal class AsnWriter
    {
        /// <summary>
        /// Innermost element opened by BeginElement or BeginIndefiniteElement and not yet ended;
        /// parents are reached through Previous.
        /// </summary>
        private AsnElement _current = null;

        /// <summary>
        /// All output so far; lengths of definite elements are inserted into it when they end,
        /// shifting the bytes after the insertion point.
        /// </summary>
        private ByteBuffer _buffer = new ByteBuffer();

        private AsnElement PushElement()
        {
            AsnElement element = new AsnElement();
            if (_current == null)
            {
                _current = element;
            }
            else
            {
                _current.Next = element;
                element.Previous = _current;
                _current = element;
            }
            return element;
        }

        private AsnElement PopElement()
        {
            if (_current == null)
            {
                throw new CryptoException(446, "CAsnBuilder: no more element to pop.");
            }
            AsnElement element = _current;
            _current = _current.Previous;
            if (_current != null)
            {
                _current.Next = null;
            }
            return element;
        }

        /// <summary>
        /// Appends the low byte and counts it toward every open element.
        /// </summary>
        private void WriteByte(int value)
        {
            _buffer.AppendByte((byte)(value & 0xff));
            AddConsumed(1);
        }

        private void WriteBytes(byte[] bytes)
        {
            _buffer.Write(bytes);
            AddConsumed(bytes.Length);
        }

        /// <summary>
        /// The count still goes to the open elements, because the inserted length bytes lie inside
        /// every element that is still open.
        /// </summary>
        private void InsertBytes(byte[] bytes, int position)
        {
            _buffer.Insert(bytes, position);
            AddConsumed(bytes.Length);
        }

        private void AddConsumed(int count)
        {
            for (AsnElement element = _current; element != null; element = element.Previous)
            {
                element.Consumed += count;
            }
        }

        /// <summary>
        /// Short form for lengths below 128; otherwise the bytes are filled from the end of a
        /// 9-byte array and prefixed with 0x80 plus their count. Example: 300 = 0x012C fills 2C
        /// then 01, the prefix is 0x82, and the result is 82 01 2C.
        /// </summary>
        private byte[] EncodeLength(long length)
        {
            if (length < 0x80)
            {
                return new byte[] { (byte)(length & 0xff) };
            }
            else
            {
                byte[] bytes = new byte[9];
                int index = 8;
                while (length > 0)
                {
                    bytes[index] = (byte)(length & 0xff);
                    length >>= 8;
                    index--;
                }
                bytes[index] = (byte)(0x80 | (8 - index));
                return ByteUtil.CopyRange(bytes, index, 9 - index);
            }
        }

        /// <summary>
        /// Drops all output and any open elements so the writer can be reused.
        /// </summary>
        public void Reset()
        {
            _buffer.Clear();
            _current = null;
        }

        /// <summary>
        /// The tag is written before the push, so it counts toward the parent; StartPosition is the
        /// offset just after the tag, where EndElement inserts the length once the content size is
        /// known.
        /// </summary>
        public void BeginElement(int tag)
        {
            WriteByte(tag);
            AsnElement element = PushElement();
            element.Tag = tag;
            element.StartPosition = _buffer.GetLength();
        }

        /// <summary>
        /// Writes the tag and 0x80 together and marks Length as -1, so EndElement appends 00 00
        /// instead of inserting a length.
        /// </summary>
        public void BeginIndefiniteElement(int tag)
        {
            WriteBytes(new byte[] { (byte)(tag & 0xff), 0x80 });
            AsnElement element = PushElement();
            element.Tag = tag;
            element.Length = -1;
        }

        /// <summary>
        /// Popping first means the length bytes or the terminator count only toward the enclosing
        /// elements. Inserting at StartPosition leaves other open elements intact because each of
        /// them started earlier. Example: a SEQUENCE holding 02 01 05 has Consumed 3, so 03 goes in
        /// after 30, giving 30 03 02 01 05.
        /// </summary>
        public void EndElement()
        {
            AsnElement element = PopElement();
            if (element.Length == -1)
            {
                byte[] endOfContents = new byte[2] { 0, 0 };
                WriteBytes(endOfContents);
            }
            else
            {
                InsertBytes(EncodeLength(element.Consumed), element.StartPosition);
            }
        }

        public void BeginSequence()
        {
            BeginElement(0x30/* ASN_UNIVERSAL | ASN_CONSTRUCTOR | 16 */);
        }

        /// <summary>
        /// Checks that the innermost open element is a SEQUENCE (0x30); with nothing open,
        /// PopElement throws.
        /// </summary>
        public void EndSequence()
        {
            if (_current != null && _current.Tag != 0x30/* ASN_UNIVERSAL | ASN_CONSTRUCTOR | 16 */)
            {
                throw new CryptoException(445, "CAsnBuilder: expect Sequence tag to end");
            }
            EndElement();
        }

        public void BeginSet()
        {
            BeginElement(0x31/* ASN_UNIVERSAL | ASN_CONSTRUCTOR | 17 */);
        }

        public void EndSet()
        {
            if (_current != null && _current.Tag != 0x31/* ASN_UNIVERSAL | ASN_CONSTRUCTOR | 17 */)
            {
                throw new CryptoException(445, "CAsnBuilder: expect Set tag to end");
            }
            EndElement();
        }

        /// <summary>
        /// Writes a complete primitive tag-length-value; value is the whole content, and the length
        /// is encoded from its byte count.
        /// </summary>
        public void WriteElement(int tag, byte[] value)
        {
            WriteByte(tag);
            WriteBytes(EncodeLength(value.Length));
            WriteBytes(value);
        }

        /// <summary>
        /// Appends already-encoded bytes unchanged; they still count toward the lengths of open
        /// elements.
        /// </summary>
        public void WriteRaw(byte[] bytes)
        {
            WriteBytes(bytes);
        }

        /// <summary>
        /// The content is always one byte, value &amp; 0xff.
        /// </summary>
        public void WriteEnumerated(int value)
        {
            WriteElement(0x0a/* ASN_UNIVERSAL | ASN_PRIMITIVE | 10 */, new byte[] { (byte)(value & 0xff) });
        }

        /// <summary>
        /// The bytes are written as given, with no sign or minimal-form adjustment.
        /// </summary>
        public void WriteIntegerBytes(byte[] value)
        {
            WriteElement(0x02/* ASN_UNIVERSAL | ASN_PRIMITIVE | 2 */, value);
        }

        public void WriteInt32(int value)
        {
            WriteElement(0x02/* ASN_UNIVERSAL | ASN_PRIMITIVE | 2 */, EncodeInteger(value));
        }

        public void WriteTaggedInt32(int tag, int value)
        {
            WriteElement(tag, EncodeInteger(value));
        }

        public void WriteInt64(long value)
        {
            WriteElement(0x02/* ASN_UNIVERSAL | ASN_PRIMITIVE | 2 */, EncodeInteger(value));
        }

        /// <summary>
        /// Writes FF for true and 00 for false, the only values ReadBoolean accepts.
        /// </summary>
        public void WriteBoolean(bool value)
        {
            if (value)
            {
                WriteBytes(new byte[] { 0x01, 0x01, 0xff });
            }
            else
            {
                WriteBytes(new byte[] { 0x01, 0x01, 0x00 });
            }
        }

        public void WriteNull()
        {
            byte[] bytes = new byte[2];
            bytes[0] = 0x05;
            bytes[1] = 0x00;
            WriteBytes(bytes);
        }

        public void WriteBitString(byte[] value)
        {
            WriteTaggedBitString(0x03, value);
        }

        /// <summary>
        /// Prepends an unused-bits byte of 0, so the value is taken as whole bytes.
        /// </summary>
        public void WriteTaggedBitString(int tag, byte[] value)
        {
            byte[] content = new byte[value.Length + 1];
            content[0] = 0x00;
            Runtime2.BufferOps.CopyArray(value, 0, content, 1, value.Length);
            WriteElement(tag, content);
        }

        public void WriteOctetString(byte[] value)
        {
            WriteElement(0x04/* ASN_UNIVERSAL | ASN_PRIMITIVE | 4 */, value);
        }

        public void WriteOctetStringText(string value)
        {
            WriteElement(0x04/* ASN_UNIVERSAL | ASN_PRIMITIVE | 4 */, ByteUtil.GetBytes(value));
        }

        public void WriteUtf8String(string value)
        {
            WriteElement(0x0C/* ASN_UNIVERSAL | ASN_PRIMITIVE | 12 */, ByteUtil.GetUtf8Bytes(value));
        }

        public void WriteIa5String(string value)
        {
            WriteElement(0x16/* ASN_UNIVERSAL | ASN_PRIMITIVE | 22 */, ByteUtil.GetBytes(value));
        }

        public void WriteT61String(string value)
        {
            WriteElement(0x14/* ASN_UNIVERSAL | ASN_PRIMITIVE | 20 */, ByteUtil.GetBytes(value));
        }

        public void WriteVisibleString(string value)
        {
            WriteElement(0x1a/* ASN_UNIVERSAL | ASN_PRIMITIVE | 26 */, ByteUtil.GetBytes(value));
        }

        /// <summary>
        /// Each char becomes two big-endian bytes, the form ReadBmpString decodes; 'A' becomes 00
        /// 41.
        /// </summary>
        public void WriteBmpString(string value)
        {
            byte[] bytes = new byte[value.Length * 2];
            for (int index = 0; index < value.Length; index++)
            {
                int character = value[index] & 0xffff;
                bytes[index * 2] = (byte)((character >> 8) & 0xff);
                bytes[index * 2 + 1] = (byte)(character & 0xff);
            }
            WriteElement(0x1e/* ASN_UNIVERSAL | ASN_PRIMITIVE | 30 */, bytes);
        }

        /// <summary>
        /// A string that fails IsPrintable throws 445 with the offending text, and nothing is
        /// written.
        /// </summary>
        public void WritePrintableString(string value)
        {
            if (!IsPrintable(value))
            {
                throw new CryptoException(445, "CAsnBuilder: invalid printable string '" + value + "'");
            }
            WriteElement(0x13/* ASN_UNIVERSAL | ASN_PRIMITIVE | 19 */, ByteUtil.GetBytes(value));
        }

        /// <summary>
        /// A 13-character value, the length of the YYMMDDHHMMSSZ form, goes out as UTCTime; any
        /// other length goes out as GeneralizedTime.
        /// </summary>
        public void WriteTime(string value)
        {
            if (value.Length == 13)
            {
                WriteUtcTime(value);
            }
            else
            {
                WriteGeneralizedTime(value);
            }
        }

        public void WriteUtcTime(string value)
        {
            WriteElement(0x17/* ASN_UNIVERSAL | ASN_PRIMITIVE | 23 */, ByteUtil.GetBytes(value));
        }

        public void WriteGeneralizedTime(string value)
        {
            WriteElement(0x18/* ASN_UNIVERSAL | ASN_PRIMITIVE | 24 */, ByteUtil.GetBytes(value));
        }

        /// <summary>
        /// Always emits GeneralizedTime, using the text from value.ToCompactUtc(false).
        /// </summary>
        public void WriteTimeObject(TimeStamp value)
        {
            string text = value.ToCompactUtc(false);
            WriteGeneralizedTime(text);
        }

        public void WriteOid(string oid)
        {
            WriteOidWithTag(0x06/* ASN_UNIVERSAL | ASN_PRIMITIVE | 6 */, oid);
        }

        /// <summary>
        /// Encodes dotted OID text. Every part must parse as a long, or CryptoException 445 is
        /// thrown; the first two arcs share one byte as 40*a+b, and each later arc is written in
        /// base 128, high digit first, with 0x80 set on all its bytes but the last. Example:
        /// 1.2.840 gives 2A, then 840 = 6*128+72 gives 86 48.
        /// </summary>
        public void WriteOidWithTag(int tag, string oid)
        {
            string[] parts = ByteUtil.Split(oid, ".", true);
            long[] values = new long[parts.Length];
            for (int index = 0; index < parts.Length; index++)
            {
                try
                {
                    values[index] = ByteUtil.ParseLong(parts[index]);
                }
                catch (System.Exception)
                {
                    throw new CryptoException(445, "CAsnBuilder: invalid OID string \"" + oid + "\"");
                }
            }
            ByteBuffer encoder = new ByteBuffer();
            encoder.AppendByte((byte)((values[0] * 40 + values[1]) & 0xff));
            for (int index = 2; index < values.Length; index++)
            {
                long remaining = values[index];
                long divisor = 1;
                // Finds the largest power of 128 not above the arc, e.g. 128 for 840, which fixes
                // how many digits are emitted.
                while (divisor * 0x80 <= remaining)
                {
                    divisor *= 0x80;
                }
                while (divisor > 1)
                {
                    long digit = remaining / divisor;
                    encoder.AppendByte((byte)(digit | 0x80));
                    remaining -= digit * divisor;
                    divisor /= 0x80;
                }
                // The final digit has the high bit clear to mark the end of the arc; an arc below
                // 128 is just this byte.
                encoder.AppendByte((byte)(remaining & 0xff));
            }
            byte[] encoded = encoder.ToArray();
            WriteElement(tag, encoded);
        }

        /// <summary>
        /// Only complete once every Begin has its End, because definite lengths are inserted when
        /// elements end.
        /// </summary>
        public byte[] GetBytes()
        {
            return _buffer.ToArray();
        }

        /// <summary>
        /// Allows the IsPrintableChar set plus '*' and '&amp;'; an empty string passes.
        /// </summary>
        public static bool IsPrintable(string value)
        {
            for (int index = 0; index < value.Length; index++)
            {
                char character = value[index];
                if (!IsPrintableChar(character) && character != '*' && character != '&')
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Letters, digits, space and ' ( ) + , . / : = ? - are accepted.
        /// </summary>
        private static bool IsPrintableChar(char value)
        {
            if (('a' <= value && value <= 'z') || ('A' <= value && value <= 'Z') || ('0' <= value && value <= '9') || (value == ' ') || (value == '\'') || (value == '(') || (value == ')') || (value == '+') || (value == ',') || (value == '.') || (value == '/') || (value == ':') || (value == '=') || (value == '?') || (value == '-'))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Produces the shortest big-endian two's-complement content for an INTEGER.
        /// </summary>
        private static byte[] EncodeInteger(long value)
        {
            byte[] bytes = new byte[16];
            if (value < 0)
            {
                // Negative: write all eight bytes, then drop leading FF bytes while the following
                // byte keeps the sign bit. For example, -129 is FF..FF 7F and keeps FF 7F, and -1
                // keeps a single FF.
                for (int index = 0; index < 8; index++)
                {
                    bytes[index] = (byte)(((value >> ((8 - index - 1) * 8)) & 0xff));
                }
                int skip = 0;
                for (int index = 0; index < 7; index++)
                {
                    if (bytes[index] != 0xff || (bytes[index + 1] & 0x80) != 0x80)
                    {
                        break;
                    }
                    skip++;
                }
                return ByteUtil.CopyRange(bytes, skip, 8 - skip);
            }
            else
            {
                // Values from zero to 127 fit in one byte.
                if (value < 0x80)
                {
                    return new byte[] { (byte)(value & 0xff) };
                }
                // Larger positive values are written from index 8 backward, and a leading 00 is
                // added when the top byte has its high bit set. For example, 128 becomes 00 80,
                // while 0x1234 stays 12 34.
                int index = 8;
                while (value > 0)
                {
                    bytes[index] = (byte)(value & 0xff);
                    value >>= 8;
                    index--;
                }
                if ((bytes[index + 1] & 0x80) != 0)
                {
                    bytes[index] = 0x00;
                    index--;
                }
                return ByteUtil.CopyRange(bytes, index + 1, 8 - index);
            }
        }
    }
}
