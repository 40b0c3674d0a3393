/*
 * Encodes and decodes a SEQUENCE (tag 0x30) holding a required AuthorityKeyIdentifierData followed
 * by an optional ContentInfoBody. Writing puts the children into a fresh buffer, then tags and
 * finishes that buffer as one element in the output. Decoding reads the data part first and reads
 * the extra part only if content bytes remain.
 */
using FileSystem;

namespace Certificates {
    internal class AuthorityKeyIdentifier : Asn1Element {
        internal AuthorityKeyIdentifierData KeyIdentifier = new AuthorityKeyIdentifierData();
        internal ContentInfoBody Extra;

        public AuthorityKeyIdentifier() {
            Tag = 0x30; // Sequence+constructed(16)
        }

        public override void WriteTo(AsnBuffer e) {
            AsnBuffer buffer = new AsnBuffer();
            KeyIdentifier.WriteTo(buffer);
            // Extra is written only when it exists and its own encoding flag is on.
            if (Extra != null && Extra.GetAllowEncoding()) {
                Extra.WriteTo(buffer);
            }
            buffer.SetTag2(Tag);
            e.WriteEncoded(buffer.FinishEncoding());
        }

        protected internal override int DecodeContent(byte[] e, int offset) {
            offset = KeyIdentifier.Decode(e, offset);
            if (HasMoreData(e, offset)) {
                Extra = new ContentInfoBody();
                offset = Extra.Decode(e, offset);
            }
            offset = DecodeEndOfContents(e, offset);
            return offset;
        }
    }
}
