/*
 * Encodes and decodes a SEQUENCE of an algorithm identifier and an octet string public key. Unlike
 * most sequences here, decoding does not check completion between parts: both are decoded in turn
 * and then the end of contents is read.
 */
namespace Certificates {
    internal class SubjectPublicKeyInfo2 : Asn1Element {
        internal AlgorithmIdentifier2 Algorithm = new AlgorithmIdentifier2();
        internal Asn1OctetString PublicKey = new Asn1OctetString();

        public SubjectPublicKeyInfo2() {
            Tag = 0x30; // Sequence+constructed(16)
        }

        public override void WriteTo(AsnBuffer e) {
            AsnBuffer buffer = new AsnBuffer();
            Algorithm.WriteTo(buffer);
            PublicKey.WriteTo(buffer);
            buffer.SetTag2(Tag);
            e.WriteEncoded(buffer.FinishEncoding());
        }

        protected internal override int DecodeContent(byte[] e, int offset) {
            offset = Algorithm.Decode(e, offset);
            offset = PublicKey.Decode(e, offset);
            offset = DecodeEndOfContents(e, offset);
            return offset;
        }
    }
}
