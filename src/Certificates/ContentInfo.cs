/*
 * Encodes and decodes a SEQUENCE of an AlgorithmIdentifier followed by a NullContentParameters
 * octet string. Writing builds both into a fresh buffer before tagging it. Decoding reads them in
 * order and returns early, without reading the end of contents, when either one is incomplete.
 */
namespace Certificates {
    internal class ContentInfo : Asn1Element {
        internal AlgorithmIdentifier ContentType = new AlgorithmIdentifier();
        internal NullContentParameters Content5 = new NullContentParameters();

        public ContentInfo() {
            Tag = 48;
        }
        public override void WriteTo(AsnBuffer e) {
            AsnBuffer buffer = new AsnBuffer();
            ContentType.WriteTo(buffer);
            Content5.WriteTo(buffer);
            buffer.SetTag2(Tag);
            e.WriteEncoded(buffer.FinishEncoding());
        }

        protected internal override int DecodeContent(byte[] e, int offset) {
            offset = ContentType.Decode(e, offset);
            if (!ContentType.IsComplete) {
                return offset;
            }
            offset = Content5.Decode(e, offset);
            if (!Content5.IsComplete) {
                return offset;
            }
            offset = DecodeEndOfContents(e, offset);
            return offset;
        }
    }
}
