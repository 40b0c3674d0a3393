/*
 * Encodes and decodes a SEQUENCE of an object identifier, an optional BOOLEAN critical flag (tag
 * 0x01) and an octet string value. Whether the flag is present is decided once, by peeking at the
 * byte after the identifier. That same decision controls whether WriteTo emits the flag.
 */
using FileSystem;

namespace Certificates {
    internal class Extension : Asn1Element {
        /// <summary>
        /// Keeps the critical-flag decision from being remade on a later decode call for the same
        /// instance.
        /// </summary>
        private bool criticalParsed;
        internal Asn1ObjectIdentifier Identifier = new Asn1ObjectIdentifier();
        internal Asn1Element Critical = new Asn1Element();
        internal Asn1OctetString Value = new Asn1OctetString();

        public Extension() {
            Tag = 48;
            Critical.SetTag(1);
        }

        public override void WriteTo(AsnBuffer output) {
            AsnBuffer buffer = new AsnBuffer();
            Identifier.WriteTo(buffer);
            if (Critical.GetAllowEncoding()) {
                Critical.WriteTo(buffer);
            }
            Value.WriteTo(buffer);
            buffer.SetTag2(Tag);
            output.WriteEncoded(buffer.FinishEncoding());
        }

        protected internal override int DecodeContent(byte[] data, int offset) {
            offset = Identifier.Decode(data, offset);
            if (!Identifier.IsComplete) {
                return offset;
            }
            if (!criticalParsed) {
                // With no byte to peek at, the call returns and the decision waits for a later
                // call.
                if (offset >= data.Length) {
                    return offset;
                }
                ParseCriticalTag(data, offset);
            }
            if (Critical.GetAllowEncoding()) {
                offset = Critical.Decode(data, offset);
            }
            offset = Value.Decode(data, offset);
            if (!Value.IsComplete) {
                return offset;
            }
            offset = DecodeEndOfContents(data, offset);
            return offset;
        }

        private void ParseCriticalTag(byte[] data, int offset) {
            // Only tag byte 0x01 counts as a present flag. A 0x04 byte here means the value octet
            // string follows directly, so the flag is excluded from encoding.
            if (ReadByte(data, offset) == 1) {
                Critical.SetAllowEncoding(true);
            }
            else {
                Critical.SetAllowEncoding(false);
            }
            criticalParsed = true;
        }
    }
}
