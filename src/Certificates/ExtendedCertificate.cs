/*
 * Encodes and decodes an element tagged 0xA0 whose content is an ExtendedCertificateInfo, an
 * OpaqueValue and a bit string, in that order. The 0xA0 tag is what
 * ExtendedCertificateOrCertificate looks for when it chooses this type over a 0x30 SignerInfo2.
 * Decoding returns at the first incomplete part and leaves the end of contents unread.
 */
namespace Certificates {
    internal class ExtendedCertificate : Asn1Element {
        internal ExtendedCertificateInfo ExtendedCertificateInfo = new ExtendedCertificateInfo();
        internal OpaqueValue Placeholder = new OpaqueValue();
        internal Asn1BitString Content4 = new Asn1BitString();

        public ExtendedCertificate() {
            Tag = 0xA0; // Context-specific [0]+constructed, implicit sequence
        }

        public override void WriteTo(AsnBuffer e) {
            AsnBuffer buffer = new AsnBuffer();
            ExtendedCertificateInfo.WriteTo(buffer);
            Placeholder.WriteTo(buffer);
            Content4.WriteTo(buffer);
            buffer.SetTag2(Tag);
            e.WriteEncoded(buffer.FinishEncoding());
        }

        protected internal override int DecodeContent(byte[] e, int offset) {
            offset = ExtendedCertificateInfo.Decode(e, offset);
            if (!ExtendedCertificateInfo.IsComplete) {
                return offset;
            }
            offset = Placeholder.Decode(e, offset);
            if (!Placeholder.IsComplete) {
                return offset;
            }
            offset = Content4.Decode(e, offset);
            if (!Content4.IsComplete) {
                return offset;
            }
            offset = DecodeEndOfContents(e, offset);
            return offset;
        }
    }
}
