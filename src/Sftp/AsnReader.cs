/*
 * Decodes BER-encoded ASN.1 from a byte array using a cursor that only moves forward. Every byte
 * taken passes through ReadBytes, which moves the cursor, adds the count to Consumed on each open
 * element, and copies the bytes into the raw-data buffer while a capture is open. Constructed
 * elements are walked with BeginElement or BeginSequence, a loop on HasMoreChildren, and a
 * matching FinishElement or EndSequence; the open elements form a stack linked through Previous.
 * Primitive values are read whole by the typed readers, most of them through ReadValueBytes, while
 * MeasureElement sizes an element without consuming it. Failures raise CryptoException: 447 when
 * data runs out, 446 for malformed or unexpected encodings.
 */
using Sftp;
using System;
using System.Linq;
using System.Text;
using Collections;

namespace Sftp
{
    internal class AsnReader
    {
        /// <summary>
        /// Index of the next unread byte in _data; apart from the constructor, only ReadBytes
        /// changes it, and only forward.
        /// </summary>
        private int _position = 0;
        /// <summary>
        /// Exclusive end of readable data, set to the array length by the constructor; Remaining
        /// and the end-of-contents scan stop here.
        /// </summary>
        private int _end = 0;
        /// <summary>
        /// Innermost open element; each pushed element points to its parent through Previous, so
        /// following Previous from here walks the stack of open elements.
        /// </summary>
        private AsnElement _current = null;
        /// <summary>
        /// Start offsets into _rawData, one per unmatched BeginRawData call; the last entry belongs
        /// to the innermost capture.
        /// </summary>
        private int[] _rawDataMarks = null;
        /// <summary>
        /// Copy of the bytes consumed while at least one capture is open; null when none is, which
        /// is what ReadBytes tests.
        /// </summary>
        private ByteBuffer _rawData = null;

        private byte[] _data = ConnectionDefaults.NoBytes;

        /// <summary>
        /// A null array is treated as empty, so a read that needs bytes fails with the
        /// CryptoException from EnsureAvailable rather than on a null reference.
        /// </summary>
        public AsnReader(byte[] data)
        {
            if (data == null)
            {
                data = ConnectionDefaults.NoBytes;
            }
            _data = data;
            _position = 0;
            _end = data.Length;
        }

        /// <summary>
        /// Peeks and counted reads go through here, so running past _end yields CryptoException 447
        /// instead of an index error.
        /// </summary>
        private void EnsureAvailable(int count)
        {
            if (Remaining() < count)
            {
                throw new CryptoException(447, "CAsnParser: no more ASN.1 data to read.");
            }
        }

        private int Remaining()
        {
            return _end - _position;
        }

        /// <summary>
        /// Returns the next byte without advancing; used to check a tag before committing to a
        /// read.
        /// </summary>
        private int PeekByte()
        {
            byte[] bytes = Peek(1);
            return bytes[0] & 0xff;
        }

        private byte[] Peek(int count)
        {
            return PeekAt(0, count);
        }

        /// <summary>
        /// Copies count bytes starting offset bytes past the cursor; the whole span offset+count
        /// must lie before _end, otherwise it throws.
        /// </summary>
        private byte[] PeekAt(int offset, int count)
        {
            EnsureAvailable(offset + count);
            return ByteUtil.CopyRange(_data, _position + offset, count);
        }

        /// <summary>
        /// Like PeekAt but clamped to what remains: an offset at or beyond the end gives an empty
        /// array, and a span running past the end is cut short, e.g. offset 10 and count 128 with
        /// 50 bytes left returns 40 bytes. MeasureElement relies on this to scan near the end
        /// without throwing.
        /// </summary>
        private byte[] PeekAtMost(int offset, int count)
        {
            if (offset >= Remaining())
            {
                return ConnectionDefaults.NoBytes;
            }
            if (offset + count > Remaining())
            {
                count = Remaining() - offset;
            }
            return PeekAt(offset, count);
        }

        /// <summary>
        /// Works out the header, content and trailer sizes of the element starting offset bytes
        /// past the cursor without consuming anything; results come back in slot 0 of each
        /// one-element array. The tag is taken to be a single byte.
        /// </summary>
        private void MeasureElement(int offset, int[] headerLength, int[] contentLength, int[] trailerLength)
        {
            byte[] header = PeekAt(offset, 2);
            int lengthByte = header[1] & 0xff;
            // Short form: the second byte is the content length itself, e.g. 04 05 gives header 2,
            // content 5, trailer 0.
            if (lengthByte < 0x80)
            {
                headerLength[0] = 2;
                trailerLength[0] = 0;
                contentLength[0] = lengthByte;
                return;
            }
            // Low seven bits give the number of length bytes that follow; 0 means indefinite
            // length, whose content ends at a 00 00 pair counted as a 2-byte trailer.
            int lengthCount = lengthByte & 0x7f;
            if (lengthCount == 0)
            {
                headerLength[0] = 2;
                trailerLength[0] = 2;
                // For a constructed element the children are measured one by one and summed, so a
                // 00 00 inside a child's content is not mistaken for this element's terminator.
                if ((header[0] & 0x20) == 0x20)
                {
                    int childOffset = offset + 2;
                    byte[] next = PeekAt(childOffset, 2);
                    int childSize;
                    int[] childHeader = new int[1];
                    int[] childContent = new int[1];
                    int[] childTrailer = new int[1];
                    // Stops at the first child position whose two bytes are 00 00; PeekAt throws
                    // if the data ends before that.
                    while (next[0] != 0 || next[1] != 0)
                    {
                        // The slots are reset each pass because the indefinite branch adds to
                        // contentLength instead of assigning it.
                        childHeader[0] = 0;
                        childContent[0] = 0;
                        childTrailer[0] = 0;
                        MeasureElement(childOffset, childHeader, childContent, childTrailer);
                        childSize = childHeader[0] + childContent[0] + childTrailer[0];
                        contentLength[0] += childSize;
                        childOffset += childSize;
                        next = PeekAt(childOffset, 2);
                    }
                }
                else
                {
                    // A primitive indefinite element has no children, so its content is scanned
                    // for the first 00 00 in chunks of up to 128 bytes.
                    int searchOffset = offset + 2;
                    byte[] chunk = PeekAtMost(searchOffset, 0x80);
                    bool found = false;
                    while (found == false)
                    {
                        int index;
                        // When a pair is found, index is the number of content bytes this chunk
                        // contributes before the terminator.
                        for (index = 0; index < chunk.Length - 1; index++)
                        {
                            if (chunk[index] == 0 && chunk[index + 1] == 0)
                            {
                                contentLength[0] += index;
                                found = true;
                                break;
                            }
                        }
                        if (found == false)
                        {
                            // Fewer than two bytes left means no terminator can follow.
                            if (chunk.Length < 2)
                            {
                                throw new CryptoException(446, "CAsnParser: Can not find the 0x00, 0x00.");
                            }
                            // Advances by one less than the chunk so a 00 00 pair split across two
                            // chunks is still seen: a full 128-byte chunk adds 127, and the next
                            // chunk starts on its last byte.
                            contentLength[0] += chunk.Length - 1;
                            searchOffset += chunk.Length - 1;
                            chunk = PeekAtMost(searchOffset, 0x80);
                        }
                    }
                }

                return;
            }
            if (lengthCount > 4)
            {
                throw new CryptoException(446, "CAsnParser: Element is too long.");
            }
            // Re-peeks with the length bytes included; for 30 82 01 00 the header is 4 bytes and
            // the content length comes from 01 00 through ByteUtil.ToInt32.
            header = PeekAt(offset, 2 + lengthCount);
            lengthByte = ByteUtil.ToInt32(header, 2, lengthCount);
            headerLength[0] = 2 + lengthCount;
            trailerLength[0] = 0;
            contentLength[0] = lengthByte;
        }

        /// <summary>
        /// Total encoded size of the element at the cursor, tag through trailer; e.g. 02 01 05
        /// measures 3.
        /// </summary>
        private int GetElementSize()
        {
            int[] headerLength, contentLength, trailerLength;
            int[] header = new int[1];
            int[] content = new int[1];
            int[] trailer = new int[1];
            headerLength = header;
            contentLength = content;
            trailerLength = trailer;
            MeasureElement(0, headerLength, contentLength, trailerLength);
            return headerLength[0] + contentLength[0] + trailerLength[0];
        }

        private void Skip(int count)
        {
            ReadBytes(count);
        }

        private int ReadByte()
        {
            byte[] bytes = ReadBytes(1);
            return bytes[0] & 0xff;
        }

        /// <summary>
        /// The one place that consumes input: it advances the cursor, credits the count to every
        /// open element's Consumed, and mirrors the bytes into the raw-data capture if one is open.
        /// Other readers that move the cursor call this, which keeps Consumed and captures in step.
        /// </summary>
        private byte[] ReadBytes(int count)
        {
            EnsureAvailable(count);
            byte[] bytes = ByteUtil.CopyRange(_data, _position, count);
            _position += count;
            AddConsumed(count);
            if (_rawData != null)
            {
                _rawData.Write(bytes);
            }
            return bytes;
        }

        /// <summary>
        /// Reads a primitive indefinite value: returns the bytes before the first 00 00 at or after
        /// the cursor, then consumes the pair too, so both count toward Consumed. If no pair exists
        /// it throws without consuming anything.
        /// </summary>
        private byte[] ReadUntilEndOfContents()
        {
            for (int index = _position; index < _end - 1; index++)
            {
                if (_data[index] == 0 && _data[index + 1] == 0)
                {
                    byte[] bytes = ReadBytes(index - _position);
                    Skip(2);
                    return bytes;
                }
            }
            throw new CryptoException(446, "CAsnParser: Can not find the 0x00, 0x00.");
        }

        /// <summary>
        /// Walks from the innermost element outward, so a byte read inside a SEQUENCE nested in
        /// another SEQUENCE raises both Consumed values by one.
        /// </summary>
        private void AddConsumed(int count)
        {
            for (AsnElement element = _current; element != null; element = element.Previous)
            {
                element.Consumed += count;
            }
        }

        /// <summary>
        /// The new element becomes _current, linked to the previous innermost one; its Consumed
        /// starts at 0, so bytes read before the push do not count against it.
        /// </summary>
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

        /// <summary>
        /// Unlinks the innermost element and makes its parent current again; with nothing open this
        /// throws.
        /// </summary>
        private AsnElement PopElement()
        {
            if (_current == null)
            {
                throw new CryptoException(446, "CAsnParser: no more element to pop.");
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
        /// Starts capturing consumed bytes. The first call creates the buffer with a mark at 0; a
        /// nested call adds the current buffer length as a new mark, so each capture knows where
        /// its bytes begin while outer captures keep growing.
        /// </summary>
        public void BeginRawData()
        {
            if (_rawData == null)
            {
                _rawData = new ByteBuffer();
                _rawDataMarks = new int[1];
            }
            else
            {
                // The array grows by one per call; copying keeps the earlier marks that belong to
                // enclosing captures.
                int[] marks = new int[_rawDataMarks.Length + 1];
                for (int index = 0; index < _rawDataMarks.Length; index++)
                {
                    marks[index] = _rawDataMarks[index];
                }
                marks[_rawDataMarks.Length] = _rawData.GetLength();
                _rawDataMarks = marks;
            }
        }

        /// <summary>
        /// Returns the bytes captured since the matching BeginRawData by slicing from the innermost
        /// mark, then drops that mark. When the last mark is gone the buffer is discarded and
        /// ReadBytes stops copying. Calling it with no open capture throws.
        /// </summary>
        public byte[] EndRawData()
        {
            if (_rawData == null)
            {
                throw new CryptoException(446, "CAsnParser: beginRawData() is missing.");
            }
            int mark = _rawDataMarks[_rawDataMarks.Length - 1];
            byte[] bytes = _rawData.SliceFrom(mark);
            int[] marks = new int[_rawDataMarks.Length - 1];
            for (int index = 0; index < _rawDataMarks.Length - 1; index++)
            {
                marks[index] = _rawDataMarks[index];
            }
            _rawDataMarks = marks;
            if (_rawDataMarks.Length == 0)
            {
                _rawDataMarks = null;
                _rawData = null;
            }
            return bytes;
        }

        /// <summary>
        /// Tag byte at the cursor, left unread; ReadTimeString and ReadTimeValue use it to pick a
        /// decoder.
        /// </summary>
        public int PeekTag()
        {
            return PeekByte();
        }

        public int ReadTag()
        {
            return ReadByte();
        }

        /// <summary>
        /// Decodes a length after the tag. The short form returns the byte itself; 0x80 returns -1
        /// for indefinite; 0x81 to 0x88 read that many big-endian bytes, e.g. 82 01 2C gives 300.
        /// More than eight length bytes, or eight bytes that come out as a negative long, throw.
        /// </summary>
        public long ReadLength()
        {
            long length = 0;
            int first = ReadByte();
            if ((first & 0x80) > 0)
            {
                first &= 0x7f;
                if (first == 0)
                {
                    return -1;
                }
                else if (first > 8)
                {
                    throw new CryptoException(446, "CAsnParser: Invalid encoding for the element length.");
                }
                else
                {
                    length = 0;
                    byte[] bytes = ReadBytes(first);
                    for (int index = 0; index < first; index++)
                    {
                        length = (length << 8) | (bytes[index] & 0xff);
                    }
                }
            }
            else
            {
                length = first;
            }
            if (length < 0)
            {
                throw new CryptoException(446, "CAsnParser: Invalid encoding for the element length.");
            }
            return length;
        }

        /// <summary>
        /// The tag must match exactly. Tag and length are consumed before the push, so they count
        /// toward the parent's Consumed but not the new element's; Length then holds the content
        /// size only, or -1, for HasMoreChildren to compare against.
        /// </summary>
        public void BeginElement(int tag)
        {
            int actual = PeekByte();
            if (actual != tag)
            {
                throw new CryptoException(446, "CAsnParser: expect '" + tag + "' but get '" + actual + "'");
            }
            ReadByte();
            long length = ReadLength();
            AsnElement element = PushElement();
            element.Tag = tag;
            element.Length = length;
        }

        /// <summary>
        /// Pops before consuming the 00 00 of an indefinite element, so the terminator counts
        /// toward the parent and not toward the element being closed.
        /// </summary>
        public void FinishElement()
        {
            AsnElement element = PopElement();
            if (element.IsIndefinite())
            {
                ReadBytes(2);
            }
        }

        public void BeginSequence()
        {
            BeginElement(0x30);
        }

        /// <summary>
        /// Checks that the innermost open element is a SEQUENCE (0x30); with nothing open,
        /// PopElement throws instead.
        /// </summary>
        public void EndSequence()
        {
            if (_current != null && _current.Tag != 0x30)
            {
                throw new CryptoException(446, "CAsnParser: expect Sequence tag to end");
            }
            FinishElement();
        }

        public void BeginSet()
        {
            BeginElement(0x31);
        }

        public void EndSet()
        {
            if (_current != null && _current.Tag != 0x31)
            {
                throw new CryptoException(446, "CAsnParser: expect Set tag to end");
            }
            FinishElement();
        }

        /// <summary>
        /// Tells whether the current element still has unread content. Indefinite elements look
        /// ahead for the 00 00 terminator without consuming it, and Peek throws if fewer than two
        /// bytes remain; definite ones compare bytes read since BeginElement with the declared
        /// length, e.g. Length 10 with 6 consumed returns true.
        /// </summary>
        public bool HasMoreChildren()
        {
            if (_current == null)
            {
                throw new CryptoException(446, "CAsnParser: hasMoreChild() must been invoked after beginElement().");
            }
            if (_current.IsIndefinite())
            {
                byte[] bytes = Peek(2);
                return bytes[0] != 0 || bytes[1] != 0;
            }
            else
            {
                return _current.Consumed < _current.Length;
            }
        }

        /// <summary>
        /// Consumes the element at the cursor, including tag, length and any terminator, and
        /// returns it still encoded; the size comes from GetElementSize, and reading through
        /// ReadBytes keeps Consumed and raw capture current.
        /// </summary>
        public byte[] ReadWholeElement()
        {
            int size = GetElementSize();
            return ReadBytes(size);
        }

        /// <summary>
        /// Reads one tag-length-value and returns only the content; the tag is not checked, so the
        /// typed readers built on this accept any tag. Indefinite length is allowed only for
        /// primitive tags (bit 0x20 clear), whose content ends at 00 00; a definite length above
        /// int.MaxValue throws before the cast.
        /// </summary>
        public byte[] ReadValueBytes()
        {
            int tag = ReadByte();
            long length = ReadLength();
            if (length == -1)
            {
                if ((tag & 0x20) != 0)
                {
                    throw new CryptoException(446, "CAsnParser: Indefinite element contains children.");
                }
                return ReadUntilEndOfContents();
            }
            else
            {
                if (length > 0x7fffffff)
                {
                    throw new CryptoException(446, "CAsnParser: Element is too long (>0x7FFFFFFF).");
                }
                return ReadBytes((int)length);
            }
        }

        public int ReadInteger()
        {
            return ReadInt32();
        }

        /// <summary>
        /// The first content byte is the unused-bit count and must be 0 to 7; it is checked and
        /// then dropped without masking any bits, e.g. content 04 F0 returns F0. Content made of
        /// that byte alone returns an empty array.
        /// </summary>
        public byte[] ReadBitString()
        {
            byte[] bytes = ReadValueBytes();
            if (bytes.Length == 0 || bytes[0] > 7)
            {
                throw new CryptoException(446, "CAsnParser: invalid bitString.");
            }
            else if (bytes.Length == 1)
            {
                return ConnectionDefaults.NoBytes;
            }
            else
            {
                byte[] bits = new byte[bytes.Length - 1];
                Runtime2.BufferOps.CopyArray(bytes, 1, bits, 0, bits.Length);
                return bits;
            }
        }

        /// <summary>
        /// Decodes a big-endian two's-complement INTEGER of at most four content bytes. A shorter
        /// value whose first byte is 0x80 or above is sign-extended with leading 0xFF bytes, e.g.
        /// FF 7F becomes FF FF FF 7F, which is -129; shorter positive values go to
        /// ByteUtil.ReadIntBigEndian unchanged.
        /// </summary>
        public int ReadInt32()
        {
            byte[] bytes = ReadValueBytes();
            if (bytes.Length > 4)
            {
                throw new CryptoException(446, "CAsnParser: Int32 value is too long (> 4 bytes).");
            }
            if (bytes.Length < 4 && bytes[0] >= 0x80)
            {
                byte[] padded = new byte[4];
                int fill;
                for (fill = 0; fill < 4 - bytes.Length; fill++)
                {
                    padded[fill] = 0xff;
                }
                int target = 4 - bytes.Length;
                int source = 0;
                while (target < padded.Length)
                {
                    padded[target] = bytes[source];
                    target++;
                    source++;
                }
                bytes = padded;
            }
            return ByteUtil.ReadIntBigEndian(bytes);
        }

        /// <summary>
        /// Same sign extension as ReadInt32 but to eight bytes, e.g. content 80 becomes seven 0xFF
        /// bytes followed by 80, which is -128.
        /// </summary>
        public long ReadInt64()
        {
            byte[] bytes = ReadValueBytes();
            if (bytes.Length > 8)
            {
                throw new CryptoException(446, "CAsnParser: Int32 value is too long (> 8 bytes).");
            }
            if (bytes.Length < 8 && bytes[0] >= 0x80)
            {
                byte[] padded = new byte[8];
                int fill;
                for (fill = 0; fill < 8 - bytes.Length; fill++)
                {
                    padded[fill] = 0xff;
                }
                int target = 8 - bytes.Length;
                int source = 0;
                while (target < padded.Length)
                {
                    padded[target] = bytes[source];
                    target++;
                    source++;
                }
                bytes = padded;
            }
            return ByteUtil.ReadLongBigEndian(bytes);
        }

        /// <summary>
        /// Accepts only the three-byte form 01 01 xx with xx equal to 00 or FF, checked by peeking
        /// so nothing is consumed on failure; the result is true only for FF.
        /// </summary>
        public bool ReadBoolean()
        {
            byte[] bytes = Peek(3);
            if (bytes[0] != 0x01)
            {
                throw new CryptoException(446, "CAsnParser: Expect bool.");
            }
            if (bytes[1] != 0x01)
            {
                throw new CryptoException(446, "CAsnParser: Invalid length for bool.");
            }
            if (bytes[2] != 0x00 && (bytes[2] & 0xff) != 0xff)
            {
                throw new CryptoException(446, "CAsnParser: Invalid value for bool.");
            }
            Skip(3);
            return (bytes[2] & 0xff) == 0xff;
        }

        /// <summary>
        /// Requires exactly 05 00; both bytes are checked before they are consumed.
        /// </summary>
        public void ReadNull()
        {
            byte[] bytes = Peek(2);
            if (bytes[0] != 0x05)
            {
                throw new CryptoException(446, "CAsnParser: Expect NULL.");
            }
            if (bytes[1] != 0x00)
            {
                throw new CryptoException(446, "CAsnParser: Invalid length for NULL.");
            }
            Skip(2);
        }

        /// <summary>
        /// Decodes OID content into dotted text. Each subidentifier is base-128 with seven bits per
        /// byte and the high bit set on every byte but its last; the first one packs two arcs as
        /// 40*a+b. Example: 2A 86 48 yields 42 and (6&lt;&lt;7)+0x48 = 840, and 42 splits into 1
        /// and 2, giving 1.2.840.
        /// </summary>
        public string ReadObjectIdentifier()
        {
            int[] parts;
            int value;
            byte[] bytes = ReadValueBytes();
            if (bytes.Length == 0)
            {
                throw new CryptoException(446, "CAsnParser: Invalid length for OID.");
            }
            System.Text.StringBuilder text = new System.Text.StringBuilder();
            // Slot 0 is held back for the first arc, which is split out of slot 1 only after all
            // subidentifiers are read.
            parts = new int[255];
            int count = 1;
            value = 0;
            parts[0] = 0;
            int current = 0;
            int index = 0;
            int total = bytes.Length;
            while (index < total)
            {
                value = 0;
                while (index < total)
                {
                    current = bytes[index] & 0xff;
                    value = (value << 7) + (current & 0x7f);
                    // Rejects a value once any of its top seven bits is set, so the next seven-bit
                    // shift cannot overflow the int.
                    if ((value & 0xFE000000L) != 0)
                    {
                        throw new CryptoException(446, "CAsnParser: failed to parse ParseOID");
                    }
                    index++;
                    if ((current & 0x80) == 0)
                    {
                        break;
                    }
                }
                parts[count] = value;
                count++;
                // The count includes slot 0, so a 254th subidentifier throws.
                if (count == parts.Length)
                {
                    throw new CryptoException(446, "CAsnParser: failed to parse ParseOID (too many OID parts)");
                }
            }
            parts[0] = parts[1] / 40;
            parts[1] = parts[1] % 40;
            for (int part = 0; part < count; part++)
            {
                if (part > 0)
                {
                    text.Append(".");
                }
                text.Append(parts[part]);
            }
            return text.ToString();
        }

        public byte[] ReadOctetString()
        {
            return ReadValueBytes();
        }

        public string ReadIa5String()
        {
            return ReadSingleByteString();
        }

        public string ReadPrintableString()
        {
            return ReadSingleByteString();
        }

        public string ReadT61String()
        {
            return ReadSingleByteString();
        }

        public string ReadUniversalString()
        {
            return ReadSingleByteString();
        }

        /// <summary>
        /// Content bytes become text through ByteUtil.GetString; the IA5, Printable, T61 and
        /// Universal readers share this path, ReadUtf8String uses the same conversion, and none of
        /// them checks the tag.
        /// </summary>
        public string ReadSingleByteString()
        {
            byte[] bytes = ReadValueBytes();
            return ByteUtil.GetString(bytes);
        }

        public string ReadUtf8String()
        {
            byte[] bytes = ReadValueBytes();
            return ByteUtil.GetString(bytes);
        }

        /// <summary>
        /// BMPString content is made of big-endian two-byte units, so an odd length is rejected; 00
        /// 41 becomes 'A'.
        /// </summary>
        public string ReadBmpString()
        {
            byte[] bytes = ReadValueBytes();
            if (bytes.Length % 2 != 0)
            {
                throw new CryptoException(446, "CAsnParser: Invalid length for BMPString.");
            }
            System.Text.StringBuilder text = new System.Text.StringBuilder();
            for (int index = 0; index < bytes.Length; index += 2)
            {
                char character = (char)(((bytes[index] & 0xff) << 8) | (bytes[index + 1] & 0xff));
                text.Append(character);
            }
            return text.ToString();
        }

        /// <summary>
        /// Picks the decoder from the peeked tag, 0x17 for UTCTime or 0x18 for GeneralizedTime; any
        /// other tag throws without consuming anything.
        /// </summary>
        public string ReadTimeString()
        {
            int tag = PeekTag();
            if (tag == 0x17)
            {
                return ReadUtcTimeString();
            }
            else if (tag == 0x18)
            {
                return ReadGeneralizedTimeString();
            }
            else
            {
                throw new CryptoException(446, "CAsnParser: Invalid tag for Time.");
            }
        }

        /// <summary>
        /// Same choice as ReadTimeString, but the text is parsed with TimeStamp.ParseUtcTime,
        /// passing true for the 0x17 form and false for 0x18.
        /// </summary>
        public TimeStamp ReadTimeValue()
        {
            int tag = PeekTag();
            if (tag == 0x17)
            {
                return TimeStamp.ParseUtcTime(ReadUtcTimeString(), true);
            }
            else if (tag == 0x18)
            {
                return TimeStamp.ParseUtcTime(ReadGeneralizedTimeString(), false);
            }
            else
            {
                throw new CryptoException(446, "CAsnParser: Invalid tag for Time.");
            }
        }

        public string ReadUtcTimeString()
        {
            byte[] bytes = ReadValueBytes();
            return ByteUtil.GetString(bytes);
        }

        public string ReadGeneralizedTimeString()
        {
            byte[] bytes = ReadValueBytes();
            return ByteUtil.GetString(bytes);
        }
    }
}
