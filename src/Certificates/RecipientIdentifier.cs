/*
 * Encodes and decodes a SEQUENCE of an IssuerSerialPlaceholder followed by an octet string.
 * Writing places both in a fresh buffer tagged 0x30. Decoding reads them in order and stops with
 * the current offset when either part is incomplete, so the end of contents is read only after
 * both.
 */
namespace Certificates {
    internal class RecipientIdentifier : Asn1Element {
        internal IssuerSerialPlaceholder Identifier = new IssuerSerialPlaceholder();
        internal Asn1OctetString Parameters = new Asn1OctetString();

        public RecipientIdentifier() {
            Tag = 0x30;
        }

        public override void WriteTo(AsnBuffer e) {
            AsnBuffer buffer = new AsnBuffer();
            Identifier.WriteTo(buffer);
            Parameters.WriteTo(buffer);
            buffer.SetTag2(Tag);
            e.WriteEncoded(buffer.FinishEncoding());
        }

        protected internal override int DecodeContent(byte[] e, int offset) {
            offset = Identifier.Decode(e, offset);
            if (!Identifier.IsComplete) {
                return offset;
            }
            offset = Parameters.Decode(e, offset);
            if (!Parameters.IsComplete) {
                return offset;
            }
            offset = DecodeEndOfContents(e, offset);
            return offset;
        }
    }
}
