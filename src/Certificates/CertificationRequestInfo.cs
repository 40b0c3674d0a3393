/*
 * Decodes a SEQUENCE of five fixed parts (integer, object identifier, public-key info, big
 * integer, time) followed by optional parts. Each optional part is chosen by peeking at the next
 * tag byte: 0x30 for OptionalAttributes, 0x01 for a BOOLEAN, 0x02 for an integer, and 0xA0 and
 * 0xA1 for context-tagged values. The optional parts are checked only in that order. The fixed
 * parts are decoded one after another without completion checks between them.
 */
using System.Security.Cryptography.X509Certificates;
using FileSystem;

namespace Certificates {
    internal class CertificationRequestInfo : Asn1Element {
        internal OptionalAttributes Attributes;
        internal bool Version;
        internal Asn1BigInteger Subject;
        internal ContextTag0Value Attributes0;
        internal ContextTag1Value Attributes1;
        internal Asn1Integer Version2 = new Asn1Integer();
        internal Asn1ObjectIdentifier SubjectNameValue = new Asn1ObjectIdentifier();
        internal SubjectPublicKeyInfo2 PublicKeyInfo = new SubjectPublicKeyInfo2();
        internal Asn1BigInteger Extension = new Asn1BigInteger();
        internal Asn1Time Extra = new Asn1Time();

        public CertificationRequestInfo() {
            Tag = 0x30;
        }

        protected internal override int DecodeContent(byte[] e, int offset) {
            offset = Version2.Decode(e, offset);
            offset = SubjectNameValue.Decode(e, offset);
            offset = PublicKeyInfo.Decode(e, offset);
            offset = Extension.Decode(e, offset);
            offset = Extra.Decode(e, offset);
            if (HasMoreData(e, offset) && ReadByte(e, offset) == 48) {
                Attributes = new OptionalAttributes();
                offset = Attributes.Decode(e, offset);
            }
            if (HasMoreData(e, offset) && ReadByte(e, offset) == 1) {
                // The BOOLEAN is read by hand as a tag byte, a length byte and one value byte, so
                // at least three bytes must remain from offset.
                if (offset + 2 >= e.Length) {
                    throw new CngException(446, "Error decoding.");
                }
                offset += 2;
                // Only a value byte of 0xFF gives true. Bytes 01 01 FF give true, 01 01 00 give
                // false, and either way offset ends three bytes further on.
                Version = e[offset] == 255;
                offset++;
            }
            if (HasMoreData(e, offset) && ReadByte(e, offset) == 2) {
                Subject = new Asn1BigInteger();
                offset = Subject.Decode(e, offset);
            }
            if (HasMoreData(e, offset) && ReadByte(e, offset) == 160) {
                Attributes0 = new ContextTag0Value();
                offset = Attributes0.Decode(e, offset);
            }
            if (HasMoreData(e, offset) && ReadByte(e, offset) == 161) {
                Attributes1 = new ContextTag1Value();
                offset = Attributes1.Decode(e, offset);
            }
            offset = DecodeEndOfContents(e, offset);
            return offset;
        }
    }
}
