using FileSystem;

namespace Certificates {
    /// <summary>
    /// Extension: object identifier, optional BOOLEAN critical flag (tag 1), then the value as an
    /// octet string.
    /// </summary>
    internal class Extension : Asn1Element {
        private bool criticalParsed;
        internal Asn1ObjectIdentifier Identifier = new Asn1ObjectIdentifier();
        internal Asn1Element Critical = new Asn1Element();
        internal Asn1OctetString Value = new Asn1OctetString();

        public Extension() {
            Tag = 48;
            Critical.SetTag(1);
        }

        public override void WriteTo(AsnBuffer e) {
            AsnBuffer buffer = new AsnBuffer();
            Identifier.WriteTo(buffer);
            if (Critical.GetAllowEncoding()) {
                Critical.WriteTo(buffer);
            }
            Value.WriteTo(buffer);
            buffer.SetTag2(Tag);
            e.WriteEncoded(buffer.FinishEncoding());
        }

        /// <summary>
        /// Decoding resumes at the first incomplete field.
        /// </summary>
        protected internal override int DecodeContent(byte[] e, int offset) {
            offset = Identifier.Decode(e, offset);
            if (!Identifier.IsComplete) {
                return offset;
            }
            // The critical flag is detected from the next byte once that byte exists, and the
            // result is remembered across calls.
            if (!criticalParsed) {
                if (offset >= e.Length) {
                    return offset;
                }
                ParseCriticalTag(e, offset);
            }
            if (Critical.GetAllowEncoding()) {
                // Whether the flag is complete is not checked before the value is decoded.
                offset = Critical.Decode(e, offset);
            }
            offset = Value.Decode(e, offset);
            if (!Value.IsComplete) {
                return offset;
            }
            offset = DecodeEndOfContents(e, offset);
            return offset;
        }

        private void ParseCriticalTag(byte[] e, int offset) {
            if (ReadByte(e, offset) == 1) {
                Critical.SetAllowEncoding(true);
            }
            else {
                Critical.SetAllowEncoding(false);
            }
            criticalParsed = true;
        }
    }
}
