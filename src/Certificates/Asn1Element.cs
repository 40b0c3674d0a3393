/*
 * Decodes and encodes ASN.1 tag-length-value elements. A base element holds a tag and raw content,
 * reads a header and then content, and can resume when called again with a longer array, because
 * partial progress is kept in HeaderDecoded, IsComplete and the saved offsets. Subclasses either
 * override DecodeContent to parse differently or override OnDecoded to turn the copied Content
 * into a typed value, and they override WriteTo to encode through AsnBuffer. Asn1Constructed
 * decodes children from CreateNextElement one after another in the same array, until their sizes
 * reach its length or a 00 00 pair appears. Malformed input raises QuicException with a numeric
 * code.
 */
using System;
namespace Certificates
{
    internal class Asn1Element
    {
        /// <summary>
        /// Expected tag when decoding and the tag written when encoding; the default 5 is the
        /// universal NULL tag.
        /// </summary>
        internal int Tag = 5;
        internal byte[] Content = new byte[0];
        /// <summary>
        /// Counts the tag byte, the first length byte and any long-form length bytes; it is not set
        /// for indefinite-length or end-of-contents headers.
        /// </summary>
        internal int HeaderLength;
        internal int DecodedTag;
        internal int ContentLength;
        internal bool IsIndefinite;
        internal bool HeaderDecoded;
        /// <summary>
        /// When false, any tag is accepted; Asn1Constructed clears this on every child it decodes.
        /// </summary>
        internal bool CheckTagOnDecode = true;
        internal bool AllowEncoding = true;
        internal bool IsComplete;
        public const int TagMismatchError = 222;
        /// <summary>
        /// Absolute positions in the array given to Decode, used by GetContentBytes and
        /// HasMoreData.
        /// </summary>
        private int _startOffset;
        private int _endOffset;
        public void SetTag(int tag)
        {
            Tag = tag;
        }
        public void SetCheckTagOnDecode(bool value)
        {
            CheckTagOnDecode = value;
        }
        public void SetAllowEncoding(bool value)
        {
            AllowEncoding = value;
        }
        public bool GetAllowEncoding()
        {
            return AllowEncoding;
        }
        public virtual void WriteTo(AsnBuffer buffer)
        {
            buffer.WriteTaggedBytes(Content, Tag);
        }
        /// <summary>
        /// Decodes from offset 0 in one pass, so an element that needs more bytes than the array
        /// holds is an error here rather than a pause.
        /// </summary>
        public void DecodeComplete(byte[] data)
        {
            Decode(data, 0);
            if (!IsComplete) {
                throw new QuicException(447, "No more data.");
            }
        }
        /// <summary>
        /// Resumable: returns the offset after what was consumed, and if the header or content is
        /// not fully present it returns without completing. A later call with the grown array and
        /// the returned offset continues from there, and an already complete element returns the
        /// offset unchanged.
        /// </summary>
        public virtual int Decode(byte[] data, int offset)
        {
            if (IsComplete) {
                return offset;
            }
            if (!HeaderDecoded) {
                // Recorded on each attempt, so a header retried after a short read starts from the
                // right place.
                _startOffset = offset;
                offset = DecodeHeader(data, offset);
                if (!HeaderDecoded) {
                    return offset;
                }
                // A definite zero length finishes here, so DecodeContent and OnDecoded never run
                // for empty content and typed values keep their defaults.
                if (!IsIndefinite && ContentLength == 0) {
                    IsComplete = true;
                    return offset;
                }
                // The tag is compared only after the whole header has been read.
                if (CheckTagOnDecode) {
                    CheckTag();
                }
            }
            offset = DecodeContent(data, offset);
            if (IsComplete) {
                _endOffset = offset;
                OnDecoded();
            }
            return offset;
        }
        protected internal virtual int DecodeContent(byte[] data, int offset)
        {
            if (IsIndefinite) {
                throw new QuicException(702, "Not implemented.");
            }
            // Content is copied only once all ContentLength bytes are present; otherwise the
            // offset is returned unchanged and the element stays incomplete for a retry.
            if (HeaderDecoded && ContentLength >= 0 && ContentLength <= data.Length - offset) {
                Content = StringUtil.SubArray(data, offset, ContentLength);
                offset += ContentLength;
                IsComplete = true;
            }
            else {
                return offset;
            }
            // For a definite length this only marks completion and records the end offset.
            offset = DecodeEndOfContents(data, offset);
            return offset;
        }
        protected internal virtual void OnDecoded()
        {
        }
        /// <summary>
        /// Returns the whole encoding, header included, from where header decoding began to where
        /// decoding ended; data must be the same array passed to Decode.
        /// </summary>
        public byte[] GetContentBytes(byte[] data)
        {
            return StringUtil.SubArray(data, _startOffset, _endOffset - _startOffset);
        }
        /// <summary>
        /// Needs at least two bytes and otherwise returns the offset unchanged so the caller can
        /// retry. Reads one tag byte and a short- or long-form length: bytes 30 82 01 00 give tag
        /// 0x30, two length bytes, ContentLength 256 and HeaderLength 4.
        /// </summary>
        public int DecodeHeader(byte[] data, int offset)
        {
            if (data.Length - offset < 2) {
                return offset;
            }
            DecodedTag = ReadByte(data, offset++);
            int headerBytes = 1;
            // Tags whose five low bits are all set use the multi-byte tag-number form, which is
            // rejected.
            if ((DecodedTag & 31) == 31) {
                throw new QuicException(305, "Unsupported version.");
            }
            int length = ReadByte(data, offset++);
            headerBytes++;
            // Tag and length both zero, ignoring bit 0x20, form the end-of-contents pair; the
            // element completes with no header state recorded.
            IsComplete = (((DecodedTag & ~0x20) == 0) && ((length & ~0x20) == 0));
            if (IsComplete) {
                return offset;
            }
            if ((length & 128) > 0) {
                length = (byte)(length & ~128);
                // A length byte of exactly 0x80 means indefinite length, with content ended by a
                // 00 00 pair.
                IsIndefinite = length == 0;
                if (IsIndefinite) {
                    HeaderDecoded = true;
                    return offset;
                }
                // More than four length bytes could not fit in an int.
                if (length > 4) {
                    throw new QuicException(446, "Error decoding.");
                }
                ContentLength = 0;
                // If not all length bytes are present, rewinds past the tag and first length byte
                // so the whole header is reread next time.
                if (offset + length > data.Length) {
                    return offset - 2;
                }
                for (int i = 0; i < length; i++) {
                    ContentLength = (ContentLength << 8) | ReadByte(data, offset++);
                    headerBytes++;
                }
                // A four-byte length with its top bit set shifts into a negative int and is
                // rejected.
                if (ContentLength < 0) {
                    throw new QuicException(446, "Error decoding.");
                }
            }
            else {
                ContentLength = length;
            }
            HeaderDecoded = true;
            HeaderLength = headerBytes;
            return offset;
        }
        protected internal int ReadByte(byte[] data, int offset)
        {
            return data[offset] & 255;
        }
        public virtual byte[] GetBytes()
        {
            return Encode().Content;
        }
        public EncodedBlock Encode()
        {
            AsnBuffer buffer = new AsnBuffer();
            WriteTo(buffer);
            return buffer.FinishEncoding();
        }
        protected internal void CheckTag()
        {
            // Bit 0x20, the constructed flag, is masked out, so 0x10 and 0x30 compare equal.
            if ((DecodedTag & ~0x20) != (Tag & ~0x20)) {
                throw new QuicException(TagMismatchError, "ASN type mismatch. Expected: " + Tag.ToString() + " Found: " + DecodedTag.ToString());
            }
        }
        public void UseDecodedTag()
        {
            Tag = DecodedTag;
        }
        /// <summary>
        /// For a definite length this only marks completion. For an indefinite length it needs a 00
        /// 00 pair at offset: it returns unchanged if fewer than two bytes remain and throws on any
        /// other bytes.
        /// </summary>
        public int DecodeEndOfContents(byte[] data, int offset)
        {
            if (IsIndefinite) {
                if (offset + 1 >= data.Length) {
                    return offset;
                }
                if (ReadByte(data, offset) == 0 && ReadByte(data, offset + 1) == 0) {
                    offset += 2;
                }
                else {
                    throw new QuicException(446, "Error decoding.");
                }
            }
            IsComplete = true;
            _endOffset = offset;
            return offset;
        }
        /// <summary>
        /// For a definite length, true while offset lies before the element's end, computed as
        /// start plus header plus content length. For an indefinite length, true only when a 00 00
        /// pair sits at offset.
        /// </summary>
        public bool HasMoreData(byte[] data, int offset)
        {
            if (IsIndefinite) {
                return offset + 1 < data.Length && (data[offset] & 255) == 0 && (data[offset + 1] & 255) == 0;
            }
            return offset < _startOffset + HeaderLength + ContentLength;
        }
    }
    /// <summary>
    /// Accepts any tag, and once decoded adopts it, so re-encoding writes the tag that was read.
    /// </summary>
    internal class Asn1Any : Asn1Element
    {
        public Asn1Any()
        {
            CheckTagOnDecode = false;
        }
        protected internal override void OnDecoded()
        {
            UseDecodedTag();
        }
    }
    internal class Asn1Container : Asn1Element
    {
        public Asn1Container() : base()
        {
        }
    }
    internal class Asn1Null : Asn1Element
    {
        public Asn1Null()
        {
            Tag = 5;
        }
        public override void WriteTo(AsnBuffer buffer)
        {
            buffer.WriteTaggedNull(Tag);
        }
        /// <summary>
        /// Decode finishes a zero-length NULL before reaching this method, so a nonzero definite
        /// length here means the NULL carried content.
        /// </summary>
        protected internal override int DecodeContent(byte[] data, int offset)
        {
            if (ContentLength != 0) {
                throw new QuicException(446, "Error decoding: malformed NULL.");
            }
            return offset;
        }
    }
    internal class Asn1Integer : Asn1Element
    {
        private const int MaxIntegerLength = 4;
        internal int Value;
        public Asn1Integer()
        {
            Tag = 2;
        }
        public override void WriteTo(AsnBuffer buffer)
        {
            buffer.WriteTaggedInteger(Value, Tag);
        }
        protected internal override void OnDecoded()
        {
            // Content wider than four bytes is rejected because Value is a 32-bit int.
            if (ContentLength > 4) {
                throw new QuicException(446, "Error decoding.");
            }
            // Starts from all ones when the first byte's top bit is set, which sign-extends.
            // Content FF 7F gives -1 after the first byte and -129 after the second.
            Value = ((Content[0] & 128) != 0 ? -1 : 0);
            for (int i = 0; i < ContentLength; i++) {
                Value = (Value << 8) | (Content[i] & 255);
            }
        }
    }
    /// <summary>
    /// Keeps the integer as its raw content bytes; WriteTo hands them to the buffer without
    /// conversion.
    /// </summary>
    internal class Asn1BigInteger : Asn1Element
    {
        public BigNumber ToBigInteger()
        {
            return new BigNumber(1, Content);
        }
        public Asn1BigInteger()
        {
            Tag = 2;
        }
        public override void WriteTo(AsnBuffer buffer)
        {
            buffer.WriteTaggedIntegerBytes(Content, Tag);
        }
    }
    internal class Asn1ObjectIdentifier : Asn1Element
    {
        internal string Oid;
        public Asn1ObjectIdentifier()
        {
            Tag = 6;
        }
        public override void WriteTo(AsnBuffer buffer)
        {
            buffer.WriteTaggedObjectId(Oid, Tag);
        }
        protected internal override void OnDecoded()
        {
            Oid = FormatOid(ParseSubidentifiers());
        }
        /// <summary>
        /// Slot 0 stays free because the first encoded subidentifier expands into two arcs, and
        /// count therefore starts at 1.
        /// </summary>
        private int[] ParseSubidentifiers()
        {
            int value;
            int count = 1;
            int[] values = new int[255];
            if (ContentLength == 0) {
                throw new QuicException(446, "Error decoding.");
            }
            int index = 0;
            int remaining = ContentLength;
            while (remaining > 0) {
                value = 0;
                int current;
                // Base-128 groups: each byte adds seven bits, and a set top bit means another byte
                // follows. Bytes 86 48 give (6 << 7) + 72 = 840.
                do {
                    current = Content[index++] & 255;
                    // Rejects a value whose top seven bits are already in use, since the next
                    // seven-bit shift would overflow 32 bits.
                    if ((value & 4261412864L) != 0L) {
                        throw new QuicException(446, "Error decoding: subidentifier too loong.");
                    }
                    value = (value << 7) + (current & ~128);
                    remaining--;
                }
                while ((current & 128) != 0);
                // At most 254 encoded subidentifiers fit, because slot 0 is reserved in the
                // 255-slot buffer.
                if (count == byte.MaxValue) {
                    throw new QuicException(446, "Error decoding: MaxObjID value (" + byte.MaxValue.ToString() + ") has been reached.");
                }
                values[count++] = value;
            }
            int[] result = new int[count];
            FileSystem.StreamUtil.CopyArray(values, 0, result, 0, count);
            // The first encoded value packs the first two arcs as 40 times the first plus the
            // second: 42 splits into 1 and 2, so content 2A 86 48 formats as 1.2.840.
            value = result[1];
            result[0] = value / 40;
            result[1] = value % 40;
            return result;
        }
        private static string FormatOid(int[] parts)
        {
            var stringBuilder = new System.Text.StringBuilder();
            for (int i = parts.Length, k = 0; k < i; k++) {
                // Each part is printed as its unsigned 32-bit value, so a subidentifier that
                // wrapped negative still prints as a positive number.
                stringBuilder.Append(uint.MaxValue & parts[k]);
                if (k < (i - 1)) {
                    stringBuilder.Append('.');
                }
            }
            return stringBuilder.ToString();
        }
    }
    internal class Asn1PrintableString : Asn1Element
    {
        internal string Text = "";
        public Asn1PrintableString()
        {
            Tag = 19;
        }
        public Asn1PrintableString(string text)
        {
            Tag = 19;
            Text = text;
        }
        public override void WriteTo(AsnBuffer buffer)
        {
            buffer.WriteTaggedBytes(StringUtil.ToBytes(Text), Tag);
        }
        /// <summary>
        /// Content bytes become text through StringUtil, the reverse of the conversion WriteTo
        /// uses.
        /// </summary>
        protected internal override void OnDecoded()
        {
            Text = StringUtil.FromBytes(Content);
        }
    }
    internal class Asn1Time : Asn1Element
    {
        internal string Time = "";
        public Asn1Time()
        {
            // Tag 23 is UTCTime and 24 is GeneralizedTime; tag checking is off so either is
            // accepted, and OnDecoded keeps the tag that was found.
            Tag = 23;
            SetCheckTagOnDecode(false);
        }
        public Asn1Time(string time)
        {
            Tag = 23;
            Time = time;
            SetCheckTagOnDecode(false);
        }
        /// <summary>
        /// The tag follows the length of the formatted text: 13 characters (two-digit year plus Z)
        /// selects UTCTime, anything else GeneralizedTime.
        /// </summary>
        public void SetNow()
        {
            Time = FormatUtcNow();
            if (Time.Length == 13) { Tag = 23; return; }
            Tag = 24;
        }
        /// <summary>
        /// Before year 2050 returns the two-digit-year form plus Z (13 characters), and from then
        /// on the four-digit-year form (15 characters), in UTC with invariant formatting.
        /// </summary>
        private static string FormatUtcNow()
        {
            string utcTime = DateTime.UtcNow.ToString("yyMMddHHmmss",
            System.Globalization.DateTimeFormatInfo.InvariantInfo) + "Z";
            string generalizedTime = DateTime.UtcNow.ToString("yyyyMMddHHmmss",
            System.Globalization.DateTimeFormatInfo.InvariantInfo) + "Z";
            if (DateTime.UtcNow.Year < 2050) {
                return utcTime;
            }
            return generalizedTime;
        }
        /// <summary>
        /// Produces a four-digit-year string without the trailing Z. For UTCTime, two-digit years
        /// 00 to 49 get the prefix 20 and 50 to 99 get 19. UTCTime text that is not 13 characters
        /// long, or any tag other than 23 or 24, throws.
        /// </summary>
        public string ToDateString()
        {
            string result = "";
            if (Tag == 23 && Time.Length == 13) {
                if (int.Parse(StringUtil.Substring(Time, 0, 2)) < 50) {
                    result = "20" + Time;
                }
                else {
                    result = "19" + Time;
                }
            }
            else {
                if (Tag == 24) {
                    result = Time;
                }
                else {
                    throw new QuicException("Could not parse the ASN.1 Date.");
                }
            }
            if (!result.EndsWith("Z", System.StringComparison.Ordinal)) {
                return result;
            }
            return StringUtil.TrimEnd(result, new char[1]
            {
                'Z'
            });
        }
        public override void WriteTo(AsnBuffer buffer)
        {
            buffer.WriteTaggedBytes(StringUtil.ToBytes(Time), Tag);
        }
        protected internal override void OnDecoded()
        {
            // The decoded tag is kept so ToDateString knows whether the year has two or four
            // digits.
            Time = StringUtil.FromBytes(Content);
            Tag = DecodedTag;
        }
    }
    internal class Asn1OctetString : Asn1Element
    {
        public Asn1OctetString()
        {
            Tag = 4;
        }
        public Asn1OctetString(byte[] content)
        {
            Tag = 4;
            Content = content;
        }
        public override void WriteTo(AsnBuffer buffer)
        {
            buffer.WriteTaggedBytes(Content, Tag);
        }
    }
    /// <summary>
    /// Behaves like an octet string under a different tag; content stays raw bytes.
    /// </summary>
    internal class Asn1Ia5String : Asn1OctetString
    {
        public Asn1Ia5String()
        {
            Tag = 22;
        }
    }
    internal class Asn1Utf8String : Asn1Element
    {
        public Asn1Utf8String()
        {
            Tag = 12;
        }
        public Asn1Utf8String(byte[] content)
        {
            Tag = 12;
            Content = content;
        }
        public override void WriteTo(AsnBuffer buffer)
        {
            buffer.WriteTaggedBytes(Content, Tag);
        }
    }
    internal class Asn1BitString : Asn1Element
    {
        public Asn1BitString()
        {
            Tag = 3;
        }
        public Asn1BitString(byte[] content)
        {
            Tag = 3;
            Content = content;
        }
        public override void WriteTo(AsnBuffer buffer)
        {
            // Content goes to WriteBitString as is.
            buffer.WriteBitString(Content, Tag);
        }
    }
    internal abstract class Asn1Constructed : Asn1Element
    {
        /// <summary>
        /// Sums the full header-plus-content sizes of finished children, compared with this
        /// element's ContentLength to detect the end.
        /// </summary>
        private int _consumedLength;
        public abstract override void WriteTo(AsnBuffer buffer);
        /// <summary>
        /// Supplies an empty element for each next child position, so the subclass decides which
        /// type each child is.
        /// </summary>
        protected internal abstract Asn1Element CreateNextElement();
        internal FileSystem.ObjectList Elements = new FileSystem.ObjectList();
        public Asn1Constructed()
        {
            // 49 is 0x31, a SET with the constructed bit.
            Tag = 49;
        }
        public void AddElement(Asn1Element element)
        {
            Elements.Add(element);
        }
        public int GetElementCount()
        {
            return Elements.Count;
        }
        public Asn1Element GetElement(int index)
        {
            return (Asn1Element)Elements[index];
        }
        /// <summary>
        /// Loops until complete, resuming the last child if a previous call left it partial and
        /// otherwise creating and appending a new one. Children decode from the shared array at
        /// absolute offsets with tag checking off, and each adopts its decoded tag afterwards. An
        /// incomplete child makes this return at once, so the next call can continue it.
        /// </summary>
        protected internal override int DecodeContent(byte[] data, int offset)
        {
            while (!IsComplete) {
                Asn1Element element;
                int count = Elements.Count;
                if (count > 0 && !GetElement(count - 1).IsComplete) {
                    element = GetElement(count - 1);
                }
                else {
                    element = CreateNextElement();
                    Elements.Add(element);
                }
                element.SetCheckTagOnDecode(false);
                offset = element.Decode(data, offset);
                if (!element.IsComplete) {
                    return offset;
                }
                element.UseDecodedTag();
                // Adds the child's full size; a child 02 01 05 contributes 2 + 1 = 3.
                offset = ConsumeBytes(element.HeaderLength + element.ContentLength, data, offset);
            }
            return offset;
        }
        /// <summary>
        /// For an indefinite length, completion depends only on a 00 00 pair at offset, which is
        /// then skipped. For a definite length, the element completes once the summed child sizes
        /// reach ContentLength. The offset changes only when the pair is skipped.
        /// </summary>
        protected internal int ConsumeBytes(int length, byte[] data, int offset)
        {
            _consumedLength += length;
            if (IsIndefinite) {
                if (data.Length > offset + 1 && ReadByte(data, offset) == 0 && ReadByte(data, offset + 1) == 0) {
                    IsComplete = true;
                    offset += 2;
                }
            }
            else if (_consumedLength >= ContentLength) {
                IsComplete = true;
            }
            return offset;
        }
    }
}
