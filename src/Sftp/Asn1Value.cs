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
        internal int _Bk = 5;                       // tag to encode and to expect
        internal byte[] _nRc = new byte[0];         // content octets
        internal int _qH;                           // header length of the decoded element
        internal int _ONC;                          // tag that was decoded
        internal int _Gwc;                          // content length of the decoded element
        internal bool _N4b;                         // indefinite length
        internal bool _2gc;                         // decoding finished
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
        internal static string _uyA(string oid) {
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

        public void _WiA(bool present) { Present = present; }

        internal int Tag {
            get { return _Bk; }
            set { _Bk = value; }
        }

        internal byte[] Value {
            get { return _nRc; }
            set { _nRc = value; }
        }

        internal byte[] Data {
            get { return _nRc; }
            set { _nRc = value; }
        }

        public void SetTag(int tag) { _Bk = tag; }

        /// <summary>Whether the decoded tag must equal the expected one.</summary>
        public void _05(bool check) { checkTag = check; }

        public virtual void Encode(DerStream stream) { stream.WriteContentWithTag(_nRc, _Bk); }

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
            _zMC(data, 0);
            if (!_2gc) throw new CryptoException(447, "No more data.");
        }

        /// <summary>Decodes from offset and returns the offset after the bytes consumed.</summary>
        public virtual int _zMC(byte[] data, int offset) {
            if (_2gc) return offset;
            if (!headerDone) {
                startOffset = offset;
                offset = DecodeHeader(data, offset);
                if (!headerDone) return offset;
                // A definite length of zero completes the element without reading content.
                if (!_N4b && _Gwc == 0) {
                    _2gc = true;
                    return offset;
                }
                if (checkTag && (_ONC & ~0x20) != (_Bk & ~0x20))
                    throw new CryptoException(222, "ASN type mismatch. Expected: " + _Bk + " Found: " + _ONC);
            }
            offset = DecodeValue(data, offset);
            if (_2gc) ReadContent();
            return offset;
        }

        protected internal virtual int DecodeValue(byte[] data, int offset) {
            if (_N4b) throw new CryptoException(702, "Not implemented.");
            if (!headerDone || _Gwc < 0 || _Gwc > data.Length - offset) return offset;
            _nRc = new byte[_Gwc];
            Array.Copy(data, offset, _nRc, 0, _Gwc);
            offset += _Gwc;
            _2gc = true;
            return EndOfContents(data, offset);
        }

        /// <summary>Called once the content is complete, to interpret it.</summary>
        protected internal virtual void ReadContent() { }

        /// <summary>Takes the decoded tag as the tag of this value.</summary>
        public void _33c() { _Bk = _ONC; }

        protected internal int _Ivc(byte[] data, int offset) { return data[offset] & 255; }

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
            value._05(false);
            value.Decode(element);
            value._33c();
            return value;
        }

        private int DecodeHeader(byte[] data, int offset) {
            if (data.Length - offset < 2) return offset;
            _ONC = _Ivc(data, offset++);
            int headerLength = 1;
            if ((_ONC & 31) == 31) throw new CryptoException(305, "Unsupported version.");
            int length = _Ivc(data, offset++);
            headerLength++;
            // Tag 0 with length 0 is an end-of-contents marker.
            _2gc = (_ONC & ~0x20) == 0 && (length & ~0x20) == 0;
            if (_2gc) return offset;
            if ((length & 128) != 0) {
                length &= 127;
                _N4b = length == 0;
                if (_N4b) {
                    headerDone = true;
                    return offset;
                }
                if (length > 4) throw new CryptoException(446, "Error decoding.");
                // Not all length octets are here yet: the whole header is read again later.
                if (offset + length > data.Length) return offset - 2;
                _Gwc = 0;
                for (int i = 0; i < length; i++) {
                    _Gwc = (_Gwc << 8) | _Ivc(data, offset++);
                    headerLength++;
                }
                if (_Gwc < 0) throw new CryptoException(446, "Error decoding.");
            }
            else {
                _Gwc = length;
            }
            headerDone = true;
            _qH = headerLength;
            return offset;
        }

        private int EndOfContents(byte[] data, int offset) {
            if (_N4b) {
                if (offset + 1 >= data.Length) return offset;
                if (_Ivc(data, offset) == 0 && _Ivc(data, offset + 1) == 0) offset += 2;
                else throw new CryptoException(446, "Error decoding.");
            }
            _2gc = true;
            endOffset = offset;
            return offset;
        }
    }
}
