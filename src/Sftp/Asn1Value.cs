namespace Sftp {
    using System;
    using System.Collections;
    using System.Collections.Generic;

    /// <summary>
    ///     Base of the generic ASN.1 values in OcspStructures.cs: one BER element with its tag and raw
    ///     content. Decoding may arrive in pieces: Decode returns the offset it reached and a later
    ///     call with more data resumes.
    /// </summary>
    internal class Asn1Value {
        internal int TagValue = 5;                       // tag to encode and to expect
        internal byte[] ContentOctets = new byte[0];         // content octets
        internal int HeaderLength;                           // header length of the decoded element
        internal int DecodedTag;                          // tag that was decoded
        internal int ContentLength;                          // content length of the decoded element
        internal bool IsIndefinite;                         // indefinite length
        internal bool IsComplete;                         // decoding finished
        private bool headerDone;
        private bool checkTag = true;
        private int startOffset;
        private int endOffset;

        /// <summary>Short names of the distinguished-name attribute types, by OID.</summary>
        internal static Hashtable OidNames = new Hashtable();

        static Asn1Value() {
            OidNames["1.2.840.113549.1.9.1"] = "E";
            OidNames["2.5.4.3"] = "CN";
            OidNames["2.5.4.6"] = "C";
            OidNames["2.5.4.7"] = "L";
            OidNames["2.5.4.8"] = "S";
            OidNames["2.5.4.9"] = "STREET";
            OidNames["2.5.4.10"] = "O";
            OidNames["2.5.4.11"] = "OU";
            OidNames["2.5.4.12"] = "T";
            OidNames["2.5.4.17"] = "PostalCode";
            OidNames["2.5.4.20"] = "Phone";
            OidNames["2.5.4.4"] = "SN";
            OidNames["2.5.4.42"] = "G";
            OidNames["2.5.4.43"] = "I";
            OidNames["0.9.2342.19200300.100.1.25"] = "DC";
            OidNames["0.9.2342.19200300.100.1.1"] = "UID";
            OidNames["2.5.4.5"] = "SERIALNUMBER";
        }

        /// <summary>The short name of an attribute type OID, or null when it has none.</summary>
        internal static string LookupOidName(string oid) {
            lock (OidNames.SyncRoot) {
                return (string)OidNames[oid];
            }
        }

        /// <summary>Whether an optional value is there (and so is written).</summary>
        internal bool Present = true;

        internal bool IsSet {
            get { return Present; }
            set { Present = value; }
        }

        public void SetPresent(bool present) { Present = present; }

        public void SetAllowEncoding(bool present) { Present = present; }

        internal int Tag {
            get { return TagValue; }
            set { TagValue = value; }
        }

        internal byte[] Value {
            get { return ContentOctets; }
            set { ContentOctets = value; }
        }

        internal byte[] Data {
            get { return ContentOctets; }
            set { ContentOctets = value; }
        }

        public void SetTag(int tag) { TagValue = tag; }

        /// <summary>Whether the decoded tag must equal the expected one.</summary>
        public void SetCheckTagOnDecode(bool check) { checkTag = check; }

        public virtual void Encode(DerStream stream) { stream.WriteContentWithTag(ContentOctets, TagValue); }

        /// <summary>The DER encoding of this value.</summary>
        public byte[] Encode() {
            DerStream stream = new DerStream();
            Encode(stream);
            return stream.GetEncoded();
        }

        public byte[] _hac() { return Encode(); }

        public void _lwd(byte[] data) { Decode(data); }

        /// <summary>Decodes a whole element; data that ends early is an error here.</summary>
        public void Decode(byte[] data) {
            Decode(data, 0);
            if (!IsComplete) throw new CryptoException(447, "No more data.");
        }

        /// <summary>Decodes from offset and returns the offset after the bytes consumed.</summary>
        public virtual int Decode(byte[] data, int offset) {
            if (IsComplete) return offset;
            if (!headerDone) {
                startOffset = offset;
                offset = DecodeHeader(data, offset);
                if (!headerDone) return offset;
                // A definite length of zero completes the element without reading content.
                if (!IsIndefinite && ContentLength == 0) {
                    IsComplete = true;
                    return offset;
                }
                if (checkTag && (DecodedTag & ~0x20) != (TagValue & ~0x20))
                    throw new CryptoException(222, "ASN type mismatch. Expected: " + TagValue + " Found: " + DecodedTag);
            }
            offset = DecodeValue(data, offset);
            if (IsComplete) ReadContent();
            return offset;
        }

        protected internal virtual int DecodeValue(byte[] data, int offset) {
            if (IsIndefinite) throw new CryptoException(702, "Not implemented.");
            if (!headerDone || ContentLength < 0 || ContentLength > data.Length - offset) return offset;
            ContentOctets = new byte[ContentLength];
            Array.Copy(data, offset, ContentOctets, 0, ContentLength);
            offset += ContentLength;
            IsComplete = true;
            return EndOfContents(data, offset);
        }

        /// <summary>Called once the content is complete, to interpret it.</summary>
        protected internal virtual void ReadContent() { }

        /// <summary>Takes the decoded tag as the tag of this value.</summary>
        public void UseDecodedTag() { TagValue = DecodedTag; }

        protected internal int ReadByte(byte[] data, int offset) { return data[offset] & 255; }

        /// <summary>The encoded bytes this value was decoded from.</summary>
        public byte[] GetSourceBytes(byte[] data) {
            byte[] result = new byte[endOffset - startOffset];
            Array.Copy(data, startOffset, result, 0, result.Length);
            return result;
        }

        /// <summary>
        /// The encoded elements (tag, length and content each) that one after another make up a
        /// constructed value's content.
        /// </summary>
        internal static List<byte[]> SplitElements(byte[] content) {
            List<byte[]> elements = new List<byte[]>();
            int offset = 0;
            while (offset < content.Length) {
                int start = offset;
                if ((content[offset] & 31) == 31) throw new CryptoException(305, "Unsupported version.");
                offset++;
                if (offset >= content.Length) throw new CryptoException(446, "Error decoding.");
                int length = content[offset++];
                if ((length & 128) != 0) {
                    int count = length & 127;
                    if (count == 0 || count > 4 || offset + count > content.Length) throw new CryptoException(446, "Error decoding.");
                    length = 0;
                    for (int i = 0; i < count; i++) length = (length << 8) | content[offset++];
                }
                if (length < 0 || offset + length > content.Length) throw new CryptoException(446, "Error decoding.");
                offset += length;
                byte[] element = new byte[offset - start];
                Array.Copy(content, start, element, 0, element.Length);
                elements.Add(element);
            }
            return elements;
        }

        /// <summary>Any one element, keeping the tag it was read with.</summary>
        internal static Asn1Value DecodeAny(byte[] element) {
            Asn1Value value = new Asn1Value();
            value.SetCheckTagOnDecode(false);
            value.Decode(element);
            value.UseDecodedTag();
            return value;
        }

        private int DecodeHeader(byte[] data, int offset) {
            if (data.Length - offset < 2) return offset;
            DecodedTag = ReadByte(data, offset++);
            int headerLength = 1;
            if ((DecodedTag & 31) == 31) throw new CryptoException(305, "Unsupported version.");
            int length = ReadByte(data, offset++);
            headerLength++;
            // Tag 0 with length 0 is an end-of-contents marker.
            IsComplete = (DecodedTag & ~0x20) == 0 && (length & ~0x20) == 0;
            if (IsComplete) return offset;
            if ((length & 128) != 0) {
                length &= 127;
                IsIndefinite = length == 0;
                if (IsIndefinite) {
                    headerDone = true;
                    return offset;
                }
                if (length > 4) throw new CryptoException(446, "Error decoding.");
                // Not all length octets are here yet: the whole header is read again later.
                if (offset + length > data.Length) return offset - 2;
                ContentLength = 0;
                for (int i = 0; i < length; i++) {
                    ContentLength = (ContentLength << 8) | ReadByte(data, offset++);
                    headerLength++;
                }
                if (ContentLength < 0) throw new CryptoException(446, "Error decoding.");
            }
            else {
                ContentLength = length;
            }
            headerDone = true;
            HeaderLength = headerLength;
            return offset;
        }

        private int EndOfContents(byte[] data, int offset) {
            if (IsIndefinite) {
                if (offset + 1 >= data.Length) return offset;
                if (ReadByte(data, offset) == 0 && ReadByte(data, offset + 1) == 0) offset += 2;
                else throw new CryptoException(446, "Error decoding.");
            }
            IsComplete = true;
            endOffset = offset;
            return offset;
        }
    }
}
