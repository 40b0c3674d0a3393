/*
 * Reads and writes ASN.1 values in BER/DER form over byte arrays. On the decode side a cursor
 * (Position, bounded by Limit) walks Data. ReadHeader and ReadLength decode one tag/length pair,
 * SeekElement steps to the n-th sibling, and the typed readers decode the value that follows.
 * Indefinite-length values are flattened through a child segment reader that shares Data and hands
 * its final position back to its Parent. On the encode side values are appended to an internal
 * buffer; constructed values are opened with a length placeholder and patched when closed in
 * last-in-first-out order, and BuildEncodedValue wraps the result in the explicit tag when one is
 * set. A separate path validates or splits whole records with ParseRecord, ParseChildren and
 * ParseRecursive without moving the cursor.
 */
namespace Sftp {
    using System;
    using System.Text;

    using Collections;

        /// <summary>
        ///     A class representing an ASN1 object. Used for parsing and encoding.
        ///         <para>
        ///             There is state stored related to decoding or encoding bytes using the ASN BER rules.
        ///         </para>
        /// </summary>
    internal class DerStream {
        //
        // Constants which have to be an error in the ber stream.
        //
        public const int EncodeErrorCode=445;
        public const int DecodeErrorCode=446;
        /// <summary>
        /// Raised whenever a read passes Limit. CanReadNext turns it into "nothing more to read",
        /// as do ReadOptionalSubAt and ReadBytesOptional when they are given this code.
        /// </summary>
        public const int NoMoreDataCode=447;

        /// <summary>
        /// ReadHeader raises this for multi-octet (high-tag-number) tags, which this reader does
        /// not decode.
        /// </summary>
        public const int UnsupportedVersionCode=305;

        //
        // Defined by BER
        //
        public const int BooleanTag=1;
        public const int IntegerTag=2;
        public const int BitStringTag=3;
        public const int OctetStringTag=4;
        public const int NullTag=5;
        public const int ObjectIdentifierTag=6;
        public const int EnumeratedTag=10;
        public const int Utf8StringTag=12;
        public const int SequenceTag=16;
        public const int SetTag=17;
        public const int PrintableStringTag=19;
        public const int T61StringTag=20;

        public const int Ia5StringTag=22;
        public const int UtcTimeTag=23;
        public const int TopByteShift=24;


        //
        // Mask's for the Tag Class field (defined by BER).
        //
        public const int UniversalClass=0;
        public const int ApplicationClass=64;
        public const int ContextClass=128;
        public const int PrivateClass=192;

        //
        // Mask's for the Tag Type field (defined by BER).
        //
        public const int PrimitiveForm=0;
        /// <summary>
        /// Bit 0x20 of the tag octet, set for constructed values; it is also masked out (as -33)
        /// when end-of-contents octets are recognised.
        /// </summary>
        public const int ConstructedFlag=32;

        /// <summary>
        /// SEQUENCE (16) and SET (17) with the constructed bit added, that is 0x30 and 0x31.
        /// </summary>
        public const int SequenceConstructedTag=48;
        public const int SetConstructedTag=49;

        public const int ContextClassFlag=128;

        //
        // Tag Definitions.
        //
        public const int VisibleStringTag=26;
        public const int BmpStringTag=30;
        public const int HighTagNumberMask=31;
        /// <summary>
        /// Top bit of a length octet: when set, the low seven bits count the length octets that
        /// follow, and when they are zero the length is indefinite. It is also the continuation bit
        /// in OID subidentifiers.
        /// </summary>
        public const int LongFormFlag=128;
        /// <summary>
        /// Context class plus the constructed bit with tag number 0, that is 0xA0.
        /// </summary>
        public const int ContextConstructedTag=160;


        internal const int NoValue= -1;

        internal const int ByteMask= 255;

        private const int MaxLengthOctets= 4;
        private const int ShortHeaderSize= 4;
        private const int LongHeaderSize= 8;

        /// <summary>
        /// Index into Data of the next byte to read; every read method advances it.
        /// </summary>
        protected internal int Position;

        /// <summary>
        /// Offset of the element reached by the last SeekElement, paired with elementIndex so that
        /// forward seeks resume there instead of rescanning from zero.
        /// </summary>
        private int elementOffset;

        private int elementIndex;

        /// <summary>
        /// Reads stop at this index. A segment reader over a definite-length value gets the end of
        /// that value; otherwise it is the length of Data.
        /// </summary>
        protected internal int Limit = 0;

        /// <summary>
        /// Tag octet of the last header read, or the tag given to a child by ParseChildren.
        /// </summary>
        protected internal int Tag;

        /// <summary>
        /// Value length from the last definite-length header; an indefinite or end-of-contents
        /// header leaves it unchanged.
        /// </summary>
        protected internal int Length;

        protected internal bool IsIndefinite = false;

        /// <summary>
        /// Set only in the segment-reader constructor, from the parent's IsIndefinite. It marks a
        /// reader inside an indefinite-length value, so CanReadNext reports true for any header
        /// other than end-of-contents and SkipEndOfContent steps over the closing two octets.
        /// </summary>
        protected internal bool IsConstructed = false;

        /// <summary>
        /// Set by ReadLength when the tag and length octets are both zero apart from bit 0x20.
        /// </summary>
        protected internal bool IsEndOfContents = false;

        /// <summary>
        /// On decode, the tag of the element a sub-reader was built from. On encode, a nonzero
        /// value wraps the whole buffer in that tag in BuildEncodedValue and AppendEncoded.
        /// </summary>
        private int explicitTag = 0;

        /// <summary>
        /// Encoding output. Only the parameterless constructor and Reset create it, so the write
        /// methods need an instance made one of those two ways.
        /// </summary>
        private Collections.ByteBuffer buffer = null;

        /// <summary>
        /// Reader that created this segment reader; SkipEndOfContent copies the final position back
        /// to it.
        /// </summary>
        protected internal DerStream Parent = null;

        /// <summary>
        /// Padding bytes of an indefinite-length value written through WriteEncodedValue, added to
        /// the buffer size at that moment. A nonzero value makes BuildEncodedValue switch to
        /// indefinite form.
        /// </summary>
        internal int ExtraLength = 0;

        /// <summary>
        /// Child records found by ParseChildren; stays null for primitive values.
        /// </summary>
        private ObjectList children = null;

        /// <summary>
        /// When false, BuildEncodedValue emits the explicit tag with an indefinite length and
        /// trailing end-of-contents octets.
        /// </summary>
        internal bool UseDefiniteLength = true;

        /// <summary>
        /// Buffer offsets of constructed headers opened by BeginConstructed and not yet closed;
        /// FinishConstructed pops them last-in-first-out.
        /// </summary>
        private ObjectList offsetStack = new ObjectList();

        protected internal byte[] Data = EmptyArrays.EmptyBytes;

        /// <summary>
        /// Segment reader over the parent's Data. IsConstructed copies the parent's IsIndefinite so
        /// that end-of-contents handling follows the enclosing value's form. CreateSegmentReader
        /// sets Position and Limit after construction.
        /// </summary>
        internal DerStream(byte[] data, int explicitTag, DerStream parent) {
            Data = data;
            this.explicitTag = explicitTag;
            IsConstructed = parent.IsIndefinite;
            Limit = data.Length;
            Parent = parent;
        }

        /// <summary>
        /// Reader over the value bytes of an element that remembers the element's tag; like the
        /// other data constructors it creates no output buffer.
        /// </summary>
        internal DerStream(byte[] data, int explicitTag) {
            this.Data = data;
            this.explicitTag = explicitTag;
            this.Limit = data.Length;
        }

        /// <summary>
        /// Plain reader starting at index zero and able to read all of data.
        /// </summary>
        internal DerStream(byte[] data) {
            this.Data=data;
            this.Limit=data.Length;
        }

        /// <summary>
        /// Turns the instance into an empty encoder with a fresh output buffer, no input and all
        /// cursors at zero. IsIndefinite, IsConstructed, IsEndOfContents, ExtraLength,
        /// UseDefiniteLength and children are not cleared.
        /// </summary>
        internal void Reset() {
            buffer=new Collections.ByteBuffer();
            Data=EmptyArrays.EmptyBytes;
            explicitTag=0;
            Parent=null;
            Position=0;
            elementOffset=0;
            elementIndex=0;
            Limit=0;
            Tag=0;
            Length=0;
            offsetStack.Clear();
        }

        public int GetLength() {
            return this.Length;
        }

        internal int GetExplicitTag() {
            return this.explicitTag;
        }

        internal int GetTag() {
            return this.Tag;
        }

        internal byte[] GetData() {
            return Data;
        }

        /// <summary>
        /// Grows Data by the extra bytes and moves Limit by the same amount, so bytes that arrive
        /// later become readable after the existing ones. Null counts as no bytes, and Position is
        /// kept.
        /// </summary>
        internal void AppendData(byte[] extra) {
            if (extra == null) {
                extra=new byte[0];
            }
            byte[] old=this.Data;
            this.Limit+=extra.Length;
            this.Data=new byte[Limit];
            Collections.ArrayUtil.Copy(old, 0, Data, 0, old.Length);
            Collections.ArrayUtil.Copy(extra, 0, Data, old.Length, extra.Length);
        }

        /// <summary>
        /// True when no further complete element can be read; see CanReadNext.
        /// </summary>
        internal bool IsEnd() {   
            return !CanReadNext();   
        }
 
        /// <summary>
        /// Peeks at the next header and then restores Position, Length and Tag; the flags set by
        /// ReadLength keep the peeked header's values. It answers false at Limit, on
        /// end-of-contents, or when the data runs out, and true inside an indefinite parent
        /// whatever the length.
        /// </summary>
        protected internal virtual bool CanReadNext() {
            int savedPosition=this.Position;
            int savedLength=this.Length;
            int savedTag=this.Tag;
            bool result;
            try {
                if (this.Position >= this.Limit) {
                    result=false;
                }
                else {
                    this.ReadHeader();
                    if (this.IsEndOfContents) {
                        result=false;
                    }
                    else if (this.IsConstructed) {
                        result=true;
                    }
                    else {
                        // A definite value counts as readable only when all of its bytes are
                        // already in Data. With the header ending at Position 2 and Length 3, the
                        // last byte is index 4, so Data must hold at least 5 bytes.
                        result = (this.Position + this.Length - 1) < this.Data.Length;
                    }
                }
            }
            catch (CryptoException ex) {
                // Running out of bytes in mid-header means the element is incomplete, which is
                // reported as false; any other decode error propagates.
                if (ex.GetCode()==NoMoreDataCode) {
                    result=false;
                }
                else {
                     throw ex;
                 }
            }
            this.Position=savedPosition;
            this.Length=savedLength;
            this.Tag=savedTag;
            return result;
        }

        /// <summary>
        /// Drops everything before Position so that the remaining Limit - Position bytes start at
        /// index zero, and shrinks Limit by the same amount. elementOffset and elementIndex are not
        /// adjusted here.
        /// </summary>
        internal void DiscardConsumed() {
            this.Limit-=this.Position;
            byte[] old=this.Data;
            this.Data=new byte[Limit];
            Collections.ArrayUtil.Copy(old, this.Position, Data, 0, Limit);
            this.Position=0;
        }

        /// <summary>
        /// Reads the header at Position and replaces Data with only that element's value bytes,
        /// resetting the cursor and the seek cache. The reader then walks the contents of, for
        /// example, a SEQUENCE. Throws NoMoreDataCode when the value is not fully present.
        /// </summary>
        internal void TrimToValue() {
            this.ReadHeader();
            if (this.Length > this.Data.Length-this.Position) {
                throw new CryptoException(NoMoreDataCode, "No more data.");
            }
            byte[] value = new byte[this.Length];
            Collections.ArrayUtil.Copy(this.Data, this.Position, value, 0, this.Length);
            this.Data=value;
            this.Limit=this.Length;
            this.Position=(this.elementOffset=(this.elementIndex=0));
        }
        
        /// <summary>
        /// Joins the arcs with dots, so {1, 2, 840} gives "1.2.840".
        /// </summary>
        internal static string FormatOid(int[] arcs) {
            StringBuilder sb=new StringBuilder();
            int count=arcs.Length;
            for (int i=0; i < count; i++) {
                // Masking with 4294967295 as a long prints each arc as an unsigned 32-bit value,
                // so an arc stored as -1 appears as 4294967295.
                sb.Append(4294967295 & arcs[i]);
                if (i < count-1) {
                    sb.Append('.');
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Takes one complete element, header included, off the front of Data. SeekElement(1) finds
        /// where the first element ends; the bytes up to there are returned and discarded, and the
        /// tag, length and seek state are reset. Returns null while the next element is incomplete,
        /// so it can be called again after AppendData adds more bytes.
        /// </summary>
        internal byte[] ReadAsBytes() {
            if (this.CanReadNext()) {
                this.SeekElement(1);
                byte[] consumed = new byte[this.elementOffset];
                Collections.ArrayUtil.Copy(this.Data, 0, consumed, 0, consumed.Length);
                this.DiscardConsumed();
                this.elementOffset=this.Position;
                this.elementIndex=0;
                this.Tag=0;
                this.Length=0;
                this.explicitTag=0;
                return consumed;
            }
            else {
                return null;
            }
        }

        /// <summary>
        /// Returns null instead of throwing when CanReadNext finds no complete element; otherwise
        /// behaves like ReadSub.
        /// </summary>
        internal DerStream ReadOptionalSub() {
            if (!this.CanReadNext()) {
                return null;
            }
            else {
                return new DerStream(this.ReadValue(), this.Tag);
            }
        }

        /// <summary>
        /// Wraps the next element's value bytes in a new reader. this.Tag is read after ReadValue,
        /// when it holds that element's tag octet.
        /// </summary>
        internal DerStream ReadSub() {
            return new DerStream(this.ReadValue(), this.Tag);
        }

        internal DerStream ReadSubAt(int index) {
            return new DerStream(this.ReadBytesAt(index), this.Tag);
        }

        /// <summary>
        /// Returns null when the index lies at or past Limit, or when a CryptoException with the
        /// given errorCode occurs; other codes propagate.
        /// </summary>
        internal DerStream ReadOptionalSubAt(int index, int errorCode) {
            try {
                byte[] bytes=this.ReadBytesOptional(index, errorCode);
                if (bytes == null) {
                    return null;
                }
                return new DerStream(bytes, this.Tag);
            }
            catch (CryptoException ex) {
                if (ex.GetCode() != errorCode) {
                    throw ex;
                }
            }
            return null;
        }

        /// <summary>
        /// Absence is judged by the seek position reaching the end of Data; a missing element
        /// yields null.
        /// </summary>
        internal DerStream ReadSubIfPresent(int index) {
            this.SeekElement(index);
            if (this.Position >= this.Data.Length) {
                return null;
            }
            else {
                return new DerStream(this.ReadValue(), this.Tag);
            }
        }

        /// <summary>
        /// Seeks to the index-th sibling and decodes it as a signed INTEGER.
        /// </summary>
        internal int ReadIntAt(int index) {
            this.SeekElement(index);
            return this.ReadIntValue();
        }

        /// <summary>
        /// Decodes a two's-complement INTEGER into an int. Contents longer than four octets are
        /// accepted only when every extra leading octet is zero. Those octets are consumed first,
        /// and the sign comes from the first remaining octet.
        /// </summary>
        internal int ReadIntValue() {
            this.ReadHeader();
            if (this.Length > 4) {
                for (int i=0; i < this.Length-4; i++) {
                    if ((this.ReadByte())!=0) {
                        throw new CryptoException(DecodeErrorCode, "Error decoding.");
                    }
                }
            }
            // Starting from -1 for a negative first octet sign-extends the result. For contents FF
            // 7F: -1, then (-1 << 8) | 0xFF = -1, then (-1 << 8) | 0x7F = -129.
            int value=((this.PeekByte() & '\x0080') == 0) ? 0 : -1;
            for (int j=0; j < Math.Min(this.Length, 4); j++) {
                value=(value << 8) | this.ReadByte();
            }
            return value;
        }

        /// <summary>
        /// Accepts at most five content octets, and five only when the first is zero (the sign
        /// octet in front of a value whose top bit is set).
        /// </summary>
        internal long ReadUnsignedIntAt(int index) {
            this.SeekElement(index);
            this.ReadHeader();
            int first=this.PeekByte();
            if ((this.Length > 5) || ((this.Length == 5) && (first != 0))) {
                throw new CryptoException(DecodeErrorCode, "Error decoding.");
            }
            int value=((first & '\x0080') == 0) ? 0 : -1;
            for (int i=0; i < this.Length; i++) {
                value=(value << 8) | this.ReadByte();
            }
            // int & uint widens to long, so the 32 bits come back unsigned. Contents 00 FF FF FF
            // FF build the int -1, which becomes 4294967295.
            return (value & 0xffffffff);
        }

        /// <summary>
        /// Decodes like ReadUnsignedIntAt but with no length check; with more than four octets,
        /// only the last four survive the shifts.
        /// </summary>
        internal long ReadUnsignedIntLenient(int index) {
            this.SeekElement(index);
            this.ReadHeader();
            int first=this.PeekByte();
            int value=((first & '\x0080') == 0) ? 0 : -1;
            for (int i=0; i < this.Length; i++) {
                value=(value << 8) | this.ReadByte();
            }
            return (value & 0xffffffff);
        }

        /// <summary>
        /// Signed 64-bit form of the sign-extension loop. It accepts up to eight octets, or nine
        /// when the first octet is zero.
        /// </summary>
        internal long ReadLongAt(int index) {
            this.SeekElement(index);
            this.ReadHeader();
            int first = this.PeekByte();
            if ((this.Length > 9) || ((this.Length == 9) && (first != 0))) {
                throw new CryptoException(DecodeErrorCode, "Error decoding.");
            }
            long value = ((first & 0x80) == 0) ? 0 : -1;
            for (int i = 0; i < this.Length; i++) {
                value = (value << 8 | ((long)this.ReadByte()));
            }
            return value;
        }

        internal byte[] ReadBytesAt(int index) {
            this.SeekElement(index);
            return this.ReadValue();
        }

        /// <summary>
        /// Returns null when the sought element would start at or past Limit, or when a
        /// CryptoException with errorCode is raised during the seek or the read; other codes
        /// propagate.
        /// </summary>
        internal byte[] ReadBytesOptional(int index, int errorCode) {
            try {
                this.SeekElement(index);
                if (this.Position >= this.Limit) {
                    return null;
                }
                return this.ReadValue();
            }
            catch (CryptoException ex) {
                if (ex.GetCode() != errorCode) {
                    throw ex;
                }
            }
            return null;
        }

        /// <summary>
        /// Reads the header at Position and returns a reader that shares Data and starts at the
        /// value. For a definite length it stops at the value's end. For an indefinite length Limit
        /// stays at the end of Data, and the segment instead ends at its end-of-contents octets.
        /// </summary>
        protected internal virtual DerStream CreateSegmentReader() {
            this.ReadHeader();
            DerStream reader = null;
            reader = new DerStream(this.Data, this.Tag, this);
            reader.Position=this.Position;
            if (!this.IsIndefinite) {
                reader.Limit=this.Position+this.Length;
            }
            return reader;
        }

        /// <summary>
        /// Called once a segment reader has consumed its contents, so it must be at an end. If it
        /// sits inside an indefinite value it steps over the two end-of-contents octets. It then
        /// hands the resulting position to the parent, which resumes after the whole element.
        /// </summary>
        protected internal virtual void SkipEndOfContent() {
            if (!this.IsEnd()) {
                throw new CryptoException(DecodeErrorCode, "Error decoding.");
            }
            if (this.IsConstructed) {
                this.Position += 2;
            }
            if (this.Parent != null) {
                this.Parent.Position=this.Position;
            }
        }

        /// <summary>
        /// Returns the value bytes of the next element and leaves Position after it. A definite
        /// value is copied directly. An indefinite one is flattened by reading each inner value in
        /// turn and joining them, so a constructed indefinite OCTET STRING comes back as the joined
        /// contents of its pieces.
        /// </summary>
        internal byte[] ReadValue() {
            this.ReadHeader();
            if (!this.IsIndefinite) {
                // A value whose bytes are not all present is reported as NoMoreDataCode rather
                // than as a decode error.
                if (this.Length > this.Data.Length-this.Position) {
                    throw new CryptoException(NoMoreDataCode, "No more data.");
                }
                byte[] value = new byte[this.Length];
                Collections.ArrayUtil.Copy(this.Data, this.Position, value, 0, this.Length);
                this.Position += this.Length;
                return value;
            }
            else {
                if ((this.Tag | ConstructedFlag) == 0) {
                    throw new CryptoException(DecodeErrorCode, "Error decoding.");
                }
                // Steps back over the tag and the 0x80 length octet just read, so that
                // CreateSegmentReader can read the same header again and start the child right
                // after it.
                this.Position -= 2;
                DerStream reader = this.CreateSegmentReader();
                ByteBuffer2 stream = new ByteBuffer2();
                // Inner values may themselves be indefinite; the recursive ReadValue flattens
                // those the same way. The loop stops at the end-of-contents pair, which
                // SkipEndOfContent then consumes and reports back into this reader's Position.
                while (!reader.IsEnd()){
                    stream.Write(reader.ReadValue());
                }
                reader.SkipEndOfContent();
                return stream.ToArray();
            }
        }

        // IPAddress, octet string (decode only)
        internal string ReadIpAddressAt(int index) {
            byte[] bytes=this.ReadBytesAt(index);
            if (bytes.Length != 4) {
                throw new CryptoException(DecodeErrorCode, "Error decoding.");
            }
            return (((((((bytes[0] & '\xFF') + ".") + (bytes[1] & '\xFF')) + ".") + (bytes[2] & '\xFF')) + ".") + (bytes[3] & '\xFF'));
        }

        /// <summary>
        /// Strips the leading unused-bits octet of a BIT STRING, which must be 0 to 7. The count
        /// itself is not returned, so callers get whole octets only. A value holding only that
        /// octet yields an empty array.
        /// </summary>
        internal byte[] ReadBitStringValue() {
            byte[] value=this.ReadValue();
            if (this.Length==0 || value[0] > 7) {
                throw new CryptoException(DecodeErrorCode, "Error decoding.");
            }
            if (value.Length == 1) {
                return EmptyArrays.EmptyBytes;
            }
            byte[] result = new byte[value.Length-1];
            Collections.ArrayUtil.Copy(value, 1, result, 0, result.Length);
            return result;
        }

        //objectIdentifier (decode only) 
        internal int[] ReadOidAt(int index) {
            this.SeekElement(index);
            return this.ParseOidArcs();
        }

        internal string ReadOid() {
            return FormatOid(this.ParseOidArcs());
        }

        /// <summary>
        /// Decodes OBJECT IDENTIFIER contents into arcs. Each subidentifier is base-128, and a high
        /// bit means another octet follows. Decoding starts at slot 1 so the first subidentifier
        /// can later be split into slots 0 and 1; at most 254 subidentifiers fit. Empty contents
        /// give the single arc 0.
        /// </summary>
        internal int[] ParseOidArcs() {
            int i;
            int count = 1;
            int[] arcs = new int[ByteMask];
            this.ReadHeader();
            if (this.Length == 0) {
                return new int[1];
            }
            //
            // The first two subidentifiers are encoded into a single subidentifier 
            // using the following equation: 
            //    (s1 * 40) + s2 
            // 
            // Other subidentifiers are encoded as an unsigned integer. 
            //
            int remaining = this.Length;
            while (remaining > 0) {
                i=0;
                int octet;
                do {
                    octet=this.ReadByte();
                    // Rejects a subidentifier once any of its top seven bits are set, since the
                    // next seven-bit shift would push them out of the int.
                    if ((i & 4261412864L)!=0L) {
                        throw new CryptoException(DecodeErrorCode, "Error decoding: subidentifier too long.");
                    }
                    // -129 clears bit 0x80 and keeps the seven data bits; octets 86 48 give (6 <<
                    // 7) + 72 = 840.
                    i=(i << 7) + (octet & -129);
                    remaining--;
                } while ((octet & LongFormFlag)!=0);
                if (count == ByteMask) {
                    throw new CryptoException(DecodeErrorCode, ("Error decoding: MaxObjID value (" + ByteMask + ") has been reached."));
                }
                arcs[count++]=i;
            }
            int[] result=new int[count];
            Collections.ArrayUtil.Copy(arcs, 0, result, 0, count);
            // A first subidentifier of 42 becomes arcs 1 and 2.
            i=result[1];
            result[0]=i/40;
            result[1]=i%40;
            return result;
        }

        internal string ReadOidStringAt(int index) {
            return FormatOid(this.ReadOidAt(index));
        }

        /// <summary>
        /// Accepts NULL only with zero-length contents; the tag itself is not checked.
        /// </summary>
        internal void ReadNull() {
            this.ReadHeader();
            if (this.Length != 0) {
                throw new CryptoException(DecodeErrorCode, "Error decoding: malformed NULL.");
            }
        }

        internal int PeekByteAt(int index) {
            this.SeekElement(index);
            return this.PeekByte();
        }

        /// <summary>
        /// Returns -1 instead of throwing once Position has reached Limit.
        /// </summary>
        internal int TryPeekByte() {
            try {
                return this.PeekByte();
            }
            catch (CryptoException) {
                return -1;
            }
        }

        /// <summary>
        /// Only single-octet tags are supported. Low five bits all set signal a multi-octet tag
        /// number, which is rejected.
        /// </summary>
        internal void ReadHeader() {
            this.Tag=this.ReadByte();
            if ((this.Tag & 0x1F) == 31) {
                throw new CryptoException(UnsupportedVersionCode, "Unsupported version.");
            }
            this.ReadLength();
        }

        /// <summary>
        /// Decodes the short form (below 0x80, the length itself), the long form (0x81 to 0x84,
        /// followed by that many big-endian octets) and the indefinite form (0x80: IsIndefinite
        /// set, Length untouched). For example 82 01 2C gives 300.
        /// </summary>
        internal void ReadLength() {
            int i=this.ReadByte();
            // -33 clears bit 0x20, so tag and length octets that are zero apart from that bit
            // count as end-of-contents. The method then returns before touching Length or
            // IsIndefinite.
            this.IsEndOfContents = ((this.Tag & -33) == 0) && ((i & -33) == 0);
            if (this.IsEndOfContents) {
                return;
            }
            if ((i & LongFormFlag) > 0) {
                i = i & -129;
                this.IsIndefinite = (i == 0);
                if (this.IsIndefinite) {
                    return;
                }
                else if (i > 4) {
                     throw new CryptoException(DecodeErrorCode, "Error decoding.");
                }
                this.Length=0;
                for (int h = 0; h < i; h++) {
                    this.Length=(this.Length << 8) | this.ReadByte();
                }
            }
            else {
                this.IsIndefinite = false;
                this.Length=i;
            }
            // Four length octets with the top bit set overflow to a negative int and are rejected.
            if (this.Length < 0) {
                throw new CryptoException(DecodeErrorCode, "Error decoding.");
            }
        }

        /// <summary>
        /// Returns the byte at Position as 0 to 255 without advancing, and throws NoMoreDataCode at
        /// Limit.
        /// </summary>
        protected internal virtual int PeekByte() {
            if (this.Position < this.Limit) {
                return this.Data[this.Position] & ByteMask;
            }
            else {
                throw new CryptoException(NoMoreDataCode, "No more data.");
            }
        }

        internal int GetPosition() {
            return this.Position;
        }

        internal int ReadByte() {
            if (this.Position < this.Limit) {
                byte[] data = this.Data;
                int current;
                this.Position=(current=this.Position)+1;
                return data[current]&ByteMask;
                
            }
            else {
                throw new CryptoException(NoMoreDataCode, "No more data.");
            }
        }

        /// <summary>
        /// Moves Position to the start of the index-th element at this level, counting from zero.
        /// Forward seeks continue from the cached elementOffset, while seeking backwards restarts
        /// from offset 0. Each skipped element is passed by its header plus Length, so it must
        /// carry a definite length. With 02 01 05 04 02 AA BB, SeekElement(1) reads the first
        /// header up to Position 2, adds 1, and caches offset 3.
        /// </summary>
        internal void SeekElement(int index) {
            if (index < this.elementIndex) {
                this.elementIndex=(this.elementOffset=0);
            }
            this.Position=this.elementOffset;
            while (this.elementIndex < index) {
                this.ReadHeader();
                this.Position+=this.Length;
                this.elementIndex++;
            }
            this.elementOffset=this.Position;
        }

        internal DerStream() {
            buffer=new Collections.ByteBuffer();
        }

        /// <summary>
        /// Splits text into arcs on any run of non-digits, so "1.2.840", "1 2 840" and " 1.2..840 "
        /// all give {1, 2, 840}; at most 255 arcs fit. Each digit run is parsed as a long and then
        /// cast to int.
        /// </summary>
        internal static int[] ParseOidString(string oid) {
            int[] temp = new int[ByteMask];
            int j = 0;
            int x = 0;
            int y = 0;
            int l = oid.Length;
        
            while (y < l) {
                // whitespaces and dots
                x=y;
                // Skips separators; a minus sign is skipped as well, so "-5" yields 5.
                for (; x < l && !char.IsDigit(oid[x]); x++);
                y=x;
                for (; (y < l) && char.IsDigit(oid[(y)]); y++) {
                }
                if (x != y) {
                    temp[j++] = (int) long.Parse(StringHelper.Substring(oid, x, y));
                }
            }
            int[] result = new int[j];
            Collections.ArrayUtil.Copy(temp, 0, result, 0, j);
            return result;
        }
        
        internal void SetExplicitTag(int tag) {
            this.explicitTag = tag;
        }

        /// <summary>
        /// Appends another encoder's output. If that output used indefinite form, ExtraLength
        /// records its padding plus the bytes already buffered, which makes BuildEncodedValue use
        /// indefinite form for this stream's explicit tag.
        /// </summary>
        internal void WriteEncodedValue(EncodedValue value) {
            if (value.PaddingLength > 0) {
                this.ExtraLength = value.PaddingLength + this.buffer.Size();
            }
            try {
                this.buffer.Write(value.Bytes);
            }
            catch (System.IO.IOException ex) {
                throw new CryptoException(ex);
            }
        }

        internal void WriteRawBytes(byte[] bytes) {
            try {
                this.buffer.Write(bytes);
            }
            catch (System.IO.IOException ex) {
                throw new CryptoException(ex);
            }
        }

        internal void WriteOctetString(byte[] bytes) {
            this.WriteContentWithTag(bytes, 4);
        }

        internal void WriteInteger(int value) {
            this.WriteIntegerWithTag(value, 2);
        }

        /// <summary>
        /// Wraps an INTEGER in a constructed tag. WriteTaggedInteger(0xA0, 5) writes A0 80 and then
        /// 02 01 05, and EndConstructed patches the placeholder to give A0 03 02 01 05.
        /// </summary>
        internal void WriteTaggedInteger(int tag, int value) {
            this.BeginConstructed(tag);
            this.WriteInteger(value);
            this.EndConstructed();
        }

        /// <summary>
        /// Writes an INTEGER from the int's 32 bits read as unsigned.
        /// </summary>
        internal void WriteUnsignedInteger(int value) {
            this.WriteUnsignedWithTag(value, 2);
        }

        internal void WriteLong(long value) {
            this.WriteLongWithTag(value, 2);
        }

        /// <summary>
        /// Writes one content octet: 0xFF for true, 0x00 for false.
        /// </summary>
        internal void WriteBooleanWithTag(bool value, int tag) {
            try {
                WriteHeader(this.buffer, tag, 1);
                this.buffer.WriteByte(value ? 255 : 0);
            }
            catch (System.IO.IOException ex) {
                throw new CryptoException(ex);
            }
        }

        internal void WriteBoolean(bool value) {
            this.WriteBooleanWithTag(value, 1);
        }

        internal void WriteTaggedBoolean(int tag, bool value) {
            this.BeginConstructed(tag);
            this.WriteBoolean(value);
            this.EndConstructed();
        }

        internal void WriteIntegerAsTag(int value, int tag) {
            this.WriteIntegerWithTag(value, tag);
        }

        /// <summary>
        /// ENUMERATED (tag 10), encoded like an unsigned integer.
        /// </summary>
        internal void WriteEnumerated(int value) {
            this.WriteUnsignedWithTag(value, 10);
        }

        internal void WriteBytesWithTag(byte[] content, int tag) {
            this.WriteContentWithTag(content, tag);
        }

        internal void WriteOctetBytes(byte[] bytes) {
            this.WriteContentWithTag(bytes, 4);
        }

        internal void WriteIpAddress(string address) {
            this.WriteIpAddressWithTag(address, 4);
        }

        /// <summary>
        /// NULL is the tag followed by a zero length octet: 05 00.
        /// </summary>
        internal void WriteNull() {
            this.WriteTagOnly(5);
        }

        internal void WriteOidStringWithTag(string oid, int tag) {
            this.WriteOid(ParseOidString(oid), tag);
        }

        internal void WriteOidString(string oid) {
            this.WriteOid(ParseOidString(oid), 6);
        }

        /// <summary>
        /// 0x30, a constructed SEQUENCE, becomes the wrapper tag in BuildEncodedValue.
        /// </summary>
        internal void UseSequenceTag() {
            this.explicitTag=48;
        }

        /// <summary>
        /// 0x31, a constructed SET, becomes the wrapper tag in BuildEncodedValue.
        /// </summary>
        internal void UseSetTag() {
            this.explicitTag=49;
        }

        /// <summary>
        /// Writes the minimal two's-complement form. A leading octet is dropped while the top nine
        /// bits are all zeros or all ones, because the next octet's top bit then carries the sign
        /// by itself.
        /// </summary>
        internal void WriteIntegerWithTag(int value, int tag) {
            int mask= unchecked((int)4286578688);
            int octets=4;
            // remove rundundant leading octets
            for (; ((value & mask)==0 || (value & mask)==unchecked((int) 4286578688)) && octets > 1; octets--, value <<= 8);
            try {
                WriteHeader(this.buffer, tag, octets);
            }
            catch (System.IO.IOException ex) {
                throw new CryptoException(ex);
            }
            mask = unchecked((int) 0xFF000000);
            for (; octets > 0; octets--) {
                // The top octet is taken with an unsigned shift, so a negative value does not
                // sign-extend into the byte.
                this.buffer.WriteByte((byte) ((uint)(value & mask) >> 24));
                value <<= 8;
            }
        }

        /// <summary>
        /// Encodes the 32 bits as a non-negative INTEGER. When the top bit is set, a zero octet is
        /// prepended, giving five content octets. Otherwise leading octets are dropped while the
        /// top nine bits are clear. 0x80000000 gives 02 05 00 80 00 00 00, and 200 gives 02 02 00
        /// C8.
        /// </summary>
        internal void WriteUnsignedWithTag(int value, int tag) {
            bool padded = false;
            int i = 4;

            // check for mandatory leading octet on b'cos msb is set (negative numbers)
            int j = unchecked((int) 0xFF000000);
            if (((uint)(value & j) >> 24 & 0x80)!=0) {
                padded=true;
                i++;
            }
            
            // remove rundundant leading octets
            j=unchecked((int) 4286578688);
            for (; (value & j)==0 && i > 1; i--, value <<= 8);
            
            try {
                WriteHeader(this.buffer, tag, i);
            }
            catch (System.IO.IOException ex) {
                throw new CryptoException(ex);
            }
            if (padded) {
                this.buffer.WriteByte(0);
                i--;
            }
            j= unchecked((int) 0xFF000000);
            for (; i > 0; i--) {
                this.buffer.WriteByte((byte) ((uint)(value & j) >> 24));
                value <<= 8;
            }
        }

        /// <summary>
        /// Always writes all eight octets of the value, high octet first, with an extra leading
        /// zero when the top bit is set; leading octets are not trimmed. The value is split into a
        /// high word k and a low word l, and after each octet is written the low word's top octet
        /// is shifted into k.
        /// </summary>
        internal void WriteLongWithTag(long value, int tag) {
            bool padded = false;
            int i = 8;
            uint l = (uint) (value & 0xFFFFFFFF);
            uint k = (uint) (value >> 32);
            uint q = unchecked(0xFF000000);
            if (((k & q) >> 24 & 0x80) > 0) {
                padded = true;
                i++;
            }
            try {
                WriteHeader(this.buffer, tag, i);
            }
            catch (System.IO.IOException ex) {
                throw new CryptoException(ex);
            }
            if (padded) {
                this.buffer.WriteByte(0);
                i--;
            }
            while ((i > 0)){
                this.buffer.WriteByte((byte) ((k & q) >> 24));
                k = ((k << 8) | ((l & q) >> 24));
                l <<= 8;
                i--;
            }
        }

        /// <summary>
        /// Writes tag, length and the bytes unchanged; null content is an encoding error.
        /// </summary>
        internal void WriteContentWithTag(byte[] content, int tag) {
            if (content == null) {
                throw new CryptoException(445, "Error encoding.");
            }
            try {
                WriteHeader(this.buffer, tag, content.Length);
                this.buffer.Write(content);
            }
            catch (System.IO.IOException ex) {
                throw new CryptoException(ex);
            }
        }

        internal void WriteIntegerBytes(byte[] bytes) {
            this.WriteIntegerBytesWithTag(bytes, 2);
        }

        /// <summary>
        /// Treats bytes as a big-endian magnitude. A zero octet is prepended when there is more
        /// than one octet and the first is 0x80 or above, so 80 01 becomes 02 03 00 80 01. A single
        /// octet is written as given.
        /// </summary>
        internal void WriteIntegerBytesWithTag(byte[] bytes, int tag) {
            if (bytes == null) {
                throw new CryptoException(445, "Error encoding.");
            }
            bool padded = (bytes.Length > 1) && !((bytes[0] & 255) < 128);
            try {
                WriteHeader(this.buffer, tag, bytes.Length + (padded ? 1 : 0));
                if (padded) {
                    this.buffer.WriteByte(0);
                }
                this.buffer.Write(bytes);
            }
            catch (System.IO.IOException ex) {
                throw new CryptoException(ex);
            }
        }

        /// <summary>
        /// Prepends an unused-bits octet of zero, so every bit of every octet counts; empty input
        /// is rejected.
        /// </summary>
        internal void WriteBitStringWithTag(byte[] bits, int tag) {
            if ((bits == null) || (bits.Length == 0)) {
                throw new CryptoException(445, "Error encoding.");
            }
            byte[] result = new byte[bits.Length + 1];
            result[0] = 0;
            Collections.ArrayUtil.Copy(bits, 0, result, 1, bits.Length);
            this.WriteContentWithTag(result, tag);
        }

        /// <summary>
        /// The caller supplies the unused-bits count as the first octet, which must be 0 to 7.
        /// </summary>
        internal void WriteBitStringBytes(byte[] bits, int tag) {
            if ((bits == null) || (bits.Length == 0) || (bits[0] > 7)) {
                throw new CryptoException(445, "Error encoding.");
            }
            this.WriteContentWithTag(bits, tag);
        }

        /// <summary>
        /// IpAddressHelper turns the address into bytes, which are written as plain contents under
        /// the tag; an IpAddressException becomes an encoding error.
        /// </summary>
        internal void WriteIpAddressWithTag(string address, int tag) {
            try {
                this.WriteContentWithTag(IpAddressHelper.GetAddressBytes(IpAddressHelper.Parse(address)), tag);
            }
            catch (IpAddressException) {
                throw new CryptoException(445, "Error encoding: IPAddress not known.");
            }
        }

        internal void WriteTagOnly(int tag) {
            try {
                WriteHeader(this.buffer, tag, 0);
            }
            catch (System.IO.IOException ex) {
                throw new CryptoException(ex);
            }
        }

        /// <summary>
        /// Encodes arcs as OBJECT IDENTIFIER contents. The first two arcs combine into 40*X+Y. Each
        /// later arc is written in base 128, most significant group first, with bit 0x80 on every
        /// octet but the last. With fewer than two arcs, a single zero octet is written and the one
        /// arc, if any, is not encoded.
        /// </summary>
        private void WriteOid(int[] arcs, int tag) {
            int count = arcs.Length;
            int index = 0;

            Collections.ByteBuffer stream = new Collections.ByteBuffer();
            if (count < 2) {
                stream.WriteByte(0);
                index++;
            }
            else {
                stream.WriteByte((40 * arcs[0]) + arcs[1]);
                index += 2;
            }
        
            for (; index < count; ) {
                uint v=(uint) arcs[index++];
                // Values up to 126 fit in one octet. 127 and above take the multi-octet branch,
                // which also yields a single octet for 127.
                if (0 <= v && v < 127) {
                    stream.WriteOctet(v);
                }
                else {
                    uint m=127;
                    int t=0;
                    uint x=127;
                    int u=0;
                    // Finds the highest seven-bit group that holds a set bit: m becomes that
                    // group's mask and t its shift. For 200, the groups at shifts 0 and 7 both
                    // have bits, so m = 0x3F80 and t = 7.
                    while (x != 0) {
                        if ((v & x) != 0) {
                            m=x;
                            t=u;
                        }
                        x <<= 7;
                        u+=7;
                    }
                    while (m != 127) {
                        // The topmost group has only four bits, at shift 28, so shifting its mask
                        // right yields a partial mask. It is widened here to the full seven-bit
                        // group at shift 21.
                        if (m == 31457280u) {
                            m= 266338304u;
                        }
                        // For 200 this writes ((200 & 0x3F80) >> 7) | 0x80 = 0x81. m is then back
                        // to 127, and the last octet is 200 & 127 = 0x48.
                        stream.WriteOctet(((v & m) >> t) | 0x80);
                        m >>= 7;
                        t+=-7;
                    }
                    stream.WriteOctet(v & m);
                }
            }
            byte[] encoded=stream.ToArray();
            try {
                WriteHeader(this.buffer, tag, encoded.Length);
                this.buffer.Write(encoded);
            }
            catch (System.IO.IOException ex) {
                throw new CryptoException(ex);
            }
        }

        /// <summary>
        /// Copies another encoder's buffer into this one, under a definite-length header with the
        /// other stream's explicit tag when that tag is nonzero. The other stream's ExtraLength and
        /// UseDefiniteLength are not consulted.
        /// </summary>
        internal void AppendEncoded(DerStream other) {
            try {
                if (other.explicitTag != 0) {
                    WriteHeader(this.buffer, other.explicitTag, other.buffer.Size());
                }
                this.buffer.Write(other.buffer.ToArray());
            }
            catch (System.IO.IOException ex) {
                throw new CryptoException(ex);
            }
        }

        private static void WriteHeader(Collections.ByteBuffer stream, int tag, int length) {
            stream.WriteByte(tag);
            WriteLengthOctets(stream, length);
        }

        private static void WriteIndefiniteHeader(Collections.ByteBuffer stream, int tag) {
            stream.WriteByte(tag);
            stream.WriteByte(128);
        }

        /// <summary>
        /// Lengths below 128 use one octet. Larger ones write 0x80 plus the count of significant
        /// octets, then those octets big-endian. 300 needs two octets (300 &gt;&gt; 8 is 1 and 300
        /// &gt;&gt; 16 is 0), giving 82 01 2C.
        /// </summary>
        private static void WriteLengthOctets(Collections.ByteBuffer stream, int length) {
            if (length < LongFormFlag) {
                stream.WriteByte(length);
            }
            else {
                int octets = 0;
                int h;
                for (h = 0; h < MaxLengthOctets; h++) {
                    if ((length >> (h*8)) != 0) {
                        octets = h+1;
                    }
                }
                stream.WriteByte(octets | 128);
                for (h = octets; h > 0; h--) {
                    stream.WriteOctet(((uint)length >> (h << 3) - 8) & 255);
                }
            }
        }

        internal bool IsDefiniteLengthEnabled() {
            return this.UseDefiniteLength;
        }

        internal void SetDefiniteLengthEnabled(bool enabled) {
            this.UseDefiniteLength=enabled;
        }

        /// <summary>
        /// Returns only the bytes; the padding count from BuildEncodedValue is dropped.
        /// </summary>
        internal byte[] GetEncoded() {
            EncodedValue value = this.BuildEncodedValue();
            return value.Bytes;
        }

        /// <summary>
        /// Produces the final encoding plus the number of padding bytes it carries. With an
        /// explicit tag, the buffer is wrapped in a definite header, or in an indefinite header
        /// (tag, 0x80) and two trailing zero octets when ExtraLength is set or definite lengths are
        /// disabled. In the indefinite case PaddingLength counts those two end octets plus
        /// ExtraLength. Without an explicit tag the buffer is returned as it is and ExtraLength
        /// passes through, so indefinite form carries on to an encoder that receives the value
        /// through WriteEncodedValue.
        /// </summary>
        internal EncodedValue BuildEncodedValue() {
            EncodedValue result = new EncodedValue();

            if (this.explicitTag != 0) {
                Collections.ByteBuffer stream = new Collections.ByteBuffer();
                try {
                    if (this.ExtraLength > 0 || !this.IsDefiniteLengthEnabled()) {
                        WriteIndefiniteHeader(stream, this.explicitTag);
                        result.PaddingLength = this.ExtraLength + 2;
                    }
                    else {
                        WriteHeader(stream, this.explicitTag, this.buffer.Size());
                    }
                    stream.Write(this.buffer.ToArray());
                    if (result.PaddingLength != 0) {
                        stream.Write(new byte[2]);
                    }
                    result.Bytes = stream.ToArray();
                }
                catch (System.IO.IOException ex) {
                    throw new CryptoException(ex);
                }
            }
            else {
                result.Bytes = this.buffer.ToArray();
                result.PaddingLength = this.ExtraLength;
            }
            return result;
        }

        /// <summary>
        /// True when data holds exactly one complete record with nothing after it.
        /// </summary>
        public static bool IsWellFormed(byte[] data) {
            return IsWellFormedEx(data, false);
        }

        /// <summary>
        /// ParseRecord's last four parameters are value begin, value end, record begin and record
        /// end. So pValueBegin and pValueEnd here receive the record's start and end, and pRecBegin
        /// and pRecEnd the value bounds. The result checks that a record starts at offset 0 and
        /// ends at the end of data, or anywhere within it when allowTrailing is set.
        /// </summary>
        public static bool IsWellFormedEx(byte[] data, bool allowTrailing) {
            int i = 0; // offset
            int j = data.Length; // end
            int[] pResult = new int[1];
            int[] pRecBegin = new int[1];
            int[] pRecEnd = new int[1];
            int[] pValueBegin = new int[1];
            int[] pValueEnd = new int[1];

            if (!ParseRecord(data, i, j, pResult, pRecBegin, pRecEnd, pValueBegin,
                                         pValueEnd)) {
                return false;
            }
            if (allowTrailing) {
                return pValueBegin[0] == i && pValueEnd[0] <= j;
            }
            else {
                return pValueBegin[0] == i && pValueEnd[0] == j;
            }
        }

        /// <summary>
        /// Locates one BER record within data from start to end without using a cursor, and returns
        /// false rather than throwing on malformed or truncated input. Results come back through
        /// one-element arrays. A 00 00 pair is an end-of-contents record of two bytes with an empty
        /// value.
        /// </summary>
        private static bool ParseRecord(byte[] data, int start, int end, int[] tag, int[] valueBegin, int[] valueEnd,
                                   int[] recordBegin, int[] recordEnd) {
            int i = start;
            int j = 0;
            bool indefinite = false;

            if (end > data.Length) {
                end = data.Length;
            }
            // Fewer than two bytes from start cannot hold a tag and a length.
            if (i < 0 || i > end - 2) {
                return false;
            }
            recordBegin[0]=i;
            tag[0]=data[i++] & ByteMask; // tag
            int k = data[i++] & ByteMask; // length
            if (tag[0] == 0 && k == 0) {
                valueBegin[0]=i;
                valueEnd[0]=i;
                recordEnd[0]=i;
                return true;
            }
            if ((k & LongFormFlag) > 0) {
                k &= -129;
                // The long form allows up to four length octets, collected big-endian. A result
                // with the top bit set is negative and is rejected below.
                if (k > 4) {
                    return false;
                }
                if (k == 0) {
                    indefinite = true;
                }
                else {
                    if (k > end - i) {
                        return false;
                    }
                    for (int l = 0; l < k; l++) {
                        j = ((j << 8) | (data[i++] & ByteMask));
                    }
                }
            }
            else {
                j = k;
            }
            if (j < 0) {
                return false;
            }
            valueBegin[0] = i;
            // For an indefinite constructed value, the walk steps over nested headers and counts
            // depth. Each 00 00 pair closes one level, each nested indefinite constructed header
            // opens one, and definite children are skipped by their length. The value ends before
            // the pair that brings depth to zero, and the record ends just after it.
            if (indefinite) {
                if ((tag[0] & ConstructedFlag) == ConstructedFlag) {
                    int depth = 1;
                    int p = i;
                    while (p <= end - 2) {
                        int t = data[p++] & ByteMask;
                        int n = data[p++] & ByteMask;
                        if (t == 0 && n == 0) {
                            depth--;
                            if (depth == 0) {
                                valueEnd[0] = p-2;
                                recordEnd[0] = p;
                                return true;
                            }
                            continue;
                        }
                        int len = 0;
                        bool open = false;
                        if ((n & LongFormFlag) > 0) {
                            n &= -129;
                            if (n > 4) {
                                return false;
                            }
                            if (n == 0) {
                                open = true;
                            }
                            else {
                                if (n > end - p) {
                                    return false;
                                }
                                for (int l = 0; l < n; l++) {
                                    len = ((len << 8) | (data[p++] & ByteMask));
                                }
                            }
                        }
                        else {
                            len = n;
                        }
                        if (len < 0) {
                            return false;
                        }
                        if (open) {
                            if ((t & ConstructedFlag) == ConstructedFlag) {
                                depth++;
                                continue;
                            }
                            // A nested indefinite primitive is skipped by scanning for the next
                            // pair of octets that are zero apart from bit 0x20.
                            int k3 = p;
                            for (; k3 < end - 1; k3++) {
                                if ((data[k3] & -33) == 0 && (data[k3+1] & -33) == 0) {
                                    break;
                                }
                            }
                            if (k3 >= end - 1) {
                                return false;
                            }
                            p = k3 + 2;
                            continue;
                        }
                        if (len > end - p) {
                            return false;
                        }
                        p += len;
                    }
                    return false;
                }
                // An indefinite primitive value ends at the first such pair.
                for (int k2 = i; k2 < end - 1; k2++) {
                    byte b1 = data[k2], b2 = data[k2+1];
                    if ((b1 & -33) == 0 && (b2 & -33) == 0) {
                        valueEnd[0] = k2;
                        recordEnd[0] = k2+2;
                        return true;
                    }
                }
                return false;
            }
            else {
                // A definite value must fit before end. For 04 02 AA BB at start 0, the value
                // covers offsets 2 to 4 and the record ends at 4.
                if (j <= end - i) {
                    valueEnd[0] = i+j;
                    recordEnd[0] = i+j;
                    return true;
                }
                return false;
            }
        }
    
        /// <summary>
        /// Parses the record at Position, which must end exactly at Limit, and stores its tag. For
        /// a constructed tag, each record inside the value becomes a child reader over that
        /// record's bytes, header included, with its Tag set; primitive records get no children. A
        /// truncated record and trailing bytes are both reported with DecodeErrorCode.
        /// </summary>
        public void ParseChildren() {
            int[] tag=new int[1];
            int[] valueBegin=new int[1];
            int[] valueEnd=new int[1];
            int[] recordBegin=new int[1];
            int[] recordEnd=new int[1];
            if (!ParseRecordAt(this.Position, this.Limit, tag,
                                          valueBegin, valueEnd, recordBegin,
                                          recordEnd)) {
                throw new CryptoException(DecodeErrorCode, "No more data.");
            }
            if (recordEnd[0] != this.Limit) {
                throw new CryptoException(DecodeErrorCode, "Too much data.");
            }
            this.Tag = tag[0];
            if ((this.Tag & 32) == 32) {
                this.children = new ObjectList();
                // Each child record must lie within the parent's value; i moves to the start of
                // the next record.
                for (int i = valueBegin[0], j = valueEnd[0]; i < j;) {
                    if (!this.ParseRecordAt(i, j, tag, valueBegin, valueEnd, recordBegin,
                                              recordEnd)) {
                        throw new CryptoException(DecodeErrorCode, "No more data.");
                    }
                    DerStream child = new DerStream(StringHelper.CopyBytes(this.Data, recordBegin[0],
                                                          recordEnd[0]
                                                               - recordBegin[0]));
                    child.Tag=tag[0];
                    this.children.Add(child);
                    i = recordEnd[0];
                }
            }
        }
        
        /// <summary>
        /// Parses the whole tree depth-first with an explicit stack instead of recursion, so deep
        /// nesting does not grow the call stack. Children are pushed in reverse order so that they
        /// are parsed in document order.
        /// </summary>
        public void ParseRecursive() {
            ObjectList pending = new ObjectList();
            pending.Add(this);
            while (pending.Count > 0) {
                DerStream node = (DerStream) CollectionUtil.LastElement(pending);
                pending.RemoveAt(pending.Count-1);
                node.ParseChildren();
                for (int i = node.GetChildCount() - 1; i >= 0; i--) {
                    pending.Add(node.GetChild(i));
                }
            }
        }
        
        public int GetChildCount() {
            if (this.children != null) {
                return this.children.Count;
            }
            return 0;
        }
        
        public DerStream GetChild(int index) {
            return (DerStream) this.children[index];
        }
        
        /// <summary>
        /// Returns the first child whose tag octet equals tag, or null; ParseChildren must have run
        /// for any children to exist.
        /// </summary>
        public DerStream FindChildByTag(int tag) {
            for (int i = 0; i < GetChildCount(); i++) {
                if (GetChild(i).GetTag() == tag) {
                    return GetChild(i);
                }
            }
            return null;
        }

        /// <summary>
        /// Same walk as ParseRecord but over this.Data. More than four length octets, or a negative
        /// length, throw DecodeErrorCode instead of returning false; truncation still returns
        /// false.
        /// </summary>
        private bool ParseRecordAt(int start, int end, int[] tag, int[] valueBegin, int[] valueEnd, int[] recordBegin, int[] recordEnd) {
            int i = start;
            int j = 0;
            bool indefinite = false;
            if (end > this.Data.Length) {
                end = this.Data.Length;
            }
            if (i < 0 || i > end - 2) {
                return false;
            }
            recordBegin[0]=i;
            tag[0]=this.Data[i++] & ByteMask; // tag
            int k=this.Data[i++] & ByteMask; // length
            if (((tag[0] == 0) && (k == 0))) {
                valueBegin[0]=i;
                valueEnd[0]=i;
                recordEnd[0]=i;
                return true;
            }
            if ((k & LongFormFlag) > 0) {
                k &= -129;
                if (k > 4) {
                    throw new CryptoException(DecodeErrorCode, "Error decoding.");
                }
                if (k == 0) {
                    indefinite = true;
                }
                else {
                    if (k > end - i) {
                        return false;
                    }
                    for (int l = 0; l < k; l++) {
                        j = (j << 8) | (this.Data[i++] & ByteMask);
                    }
                }
            }
            else {
                j = k;
            }
            if (j < 0) {
                throw new CryptoException(DecodeErrorCode, "Error decoding.");
            }
            valueBegin[0]=i;
            if (indefinite) {
                if ((tag[0] & 32) == 32) {
                    int depth = 1;
                    int p = i;
                    while (p <= end - 2) {
                        int t = this.Data[p++] & ByteMask;
                        int n = this.Data[p++] & ByteMask;
                        if ((t == 0) && (n == 0)) {
                            depth--;
                            if (depth == 0) {
                                valueEnd[0] = p-2;
                                recordEnd[0] = p;
                                return true;
                            }
                            continue;
                        }
                        int len = 0;
                        bool open = false;
                        if ((n & LongFormFlag) > 0) {
                            n &= -129;
                            if (n > 4) {
                                throw new CryptoException(DecodeErrorCode, "Error decoding.");
                            }
                            if (n == 0) {
                                open = true;
                            }
                            else {
                                if (n > end - p) {
                                    return false;
                                }
                                for (int l = 0; l < n; l++) {
                                    len = (len << 8) | (this.Data[p++] & ByteMask);
                                }
                            }
                        }
                        else {
                            len = n;
                        }
                        if (len < 0) {
                            throw new CryptoException(DecodeErrorCode, "Error decoding.");
                        }
                        if (open) {
                            if ((t & 32) == 32) {
                                depth++;
                                continue;
                            }
                            int k3 = p;
                            for (; k3 < end-1; k3++) {
                                if (((this.Data[k3] & -33) == 0) && ((this.Data[k3+1] & -33) == 0)) {
                                    break;
                                }
                            }
                            if (k3 >= end-1) {
                                return false;
                            }
                            p = k3 + 2;
                            continue;
                        }
                        if (len > end - p) {
                            return false;
                        }
                        p += len;
                    }
                    return false;
                }
                for (int k2 = i; k2 < end-1; k2++) {
                    byte b1=this.Data[k2], b2=this.Data[k2+1];
                    if (((b1 & -33) == 0) && ((b2 & -33) == 0)) {
                        valueEnd[0]=k2;
                        recordEnd[0]=k2+2;
                        return true;
                    }
                }
                return false;
            }
            if (j <= end - i) {
                valueEnd[0]=i+j;
                recordEnd[0]=(i+j);
                return true;
            }
            return false;
        }
        /// <summary>
        /// Records where the header starts and writes the tag with a 0x80 length octet.
        /// FinishConstructed(false) overwrites that octet as a placeholder, and
        /// FinishConstructed(true) leaves it as the indefinite-length marker.
        /// </summary>
        public void BeginConstructed(int tag) {
            this.PushOffset(this.buffer.Size());
            try {
                this.buffer.Write(new byte[2]{(byte) tag, LongFormFlag});
            }
            catch (System.Exception ex) {
                throw new CryptoException(ex);
            }
        }
        public void EndConstructed() {
            this.FinishConstructed(false);
        }
        /// <summary>
        /// Must pair with the most recent BeginConstructed. Closing inner values first keeps each
        /// outer header's offset valid, because it lies before any inserted octets, and makes the
        /// outer length count the inner header at its final size.
        /// </summary>
        public void FinishConstructed(bool indefinite) {
            int i = this.PopOffset();
            if (indefinite) {
                try {
                    // Indefinite form keeps the 0x80 and closes with two zero end-of-contents
                    // octets.
                    this.buffer.Write(new byte[2]);
                }
                catch (System.Exception ex) {
                    throw new CryptoException(ex);
                }
            }
            else {
                int j = i + 2;
                int k = this.buffer.Size();
                int l = k-j;
                byte[] buf = this.buffer.ToArray();
                // The content length is everything written after the two header octets; below 128
                // it replaces the placeholder in place.
                if (l < LongFormFlag) {
                    buf[i+1] = (byte) l;
                }
                else {
                    // Longer lengths are built in a four-octet scratch array, filled from its last
                    // slot backwards, and spliced in after the header, shifting the content right.
                    // For 300, tmp[3] = 0x2C, tmp[2] = 0x01 and m = 2, so the header becomes tag
                    // 82 01 2C.
                    byte[] tmp = new byte[5 - 1];
                    int m = 0;
                    int n;
                    for (n = l; n > 0; n >>= 8) {
                        tmp[5-1-1-m] = (byte) (n & 255); //0xff
                        m++;
                    }
                    buf[i+1] = (byte) (m | LongFormFlag);
                    byte[] result = new byte[buf.Length+m];
                    Collections.ArrayUtil.Copy(buf, 0, result, 0, i + 2);
                    Collections.ArrayUtil.Copy(tmp, 5 - 1 - m, result, i + 2, m);
                    Collections.ArrayUtil.Copy(buf, i + 2, result, i + 2 + m,
                                              buf.Length - i - 2);
                    buf = result;
                }
                // The patched copy replaces the whole buffer contents.
                this.buffer.Clear();
                try {
                    this.buffer.Write(buf);
                }
                catch (System.Exception ex) {
                    throw new CryptoException(ex);
                }
            }
        }
        public void BeginSequence() {
            this.BeginConstructed(SequenceConstructedTag);
        }
        public void EndSequence() {
            this.FinishSequence(false);
        }
        public void FinishSequence(bool indefinite) {
            this.FinishConstructed(indefinite);
        }
        /// <summary>
        /// 36 is OCTET STRING with the constructed bit.
        /// </summary>
        public void BeginOctetString() {
            this.BeginConstructed(36);
        }
        public void EndOctetString() {
            this.FinishOctetString(false);
        }
        public void FinishOctetString(bool indefinite) {
            this.FinishConstructed(indefinite);
        }
        public void BeginSet() {
            this.BeginConstructed(49);
        }
        public void EndSet() {
            this.FinishSet(false);
        }

        public void FinishSet(bool indefinite) {
            this.FinishConstructed(indefinite);
        }

        private void PushOffset(int offset) {
            this.offsetStack.Add(offset);
        }
        /// <summary>
        /// An unmatched End or Finish call finds the stack empty and raises an encoding error.
        /// </summary>
        private int PopOffset() {
            if (this.offsetStack.Count <= 0) {
                throw new CryptoException(445, "Asn encoding error.");
            }
            int i = (int) CollectionUtil.LastElement(this.offsetStack);
            this.offsetStack.RemoveAt(this.offsetStack.Count-1);
            return i;
        }
     
    }
}
