/*
 * Encodes and decodes a SEQUENCE of a VersionNumber followed by a SignedAttributesBlock. Writing
 * nests both in a fresh buffer under tag 0x30. Decoding reads them in that order and returns the
 * current offset early when a part is incomplete, so the end of contents is read only after both
 * have finished.
 */
using System.Security.Cryptography.X509Certificates;

namespace Certificates {
    internal class EncryptedContentInfo : Asn1Element {
        internal VersionNumber ContentType = new VersionNumber();
        internal SignedAttributesBlock Content2 = new SignedAttributesBlock();

        public EncryptedContentInfo() {
            Tag = 0x30; // Sequence+constructed(16)
        }

        public override void WriteTo(AsnBuffer e) {
            AsnBuffer buffer = new AsnBuffer();
            ContentType.WriteTo(buffer);
            Content2.WriteTo(buffer);
            buffer.SetTag2(Tag);
            e.WriteEncoded(buffer.FinishEncoding());
        }

        protected internal override int DecodeContent(byte[] e, int offset) {
            offset = ContentType.Decode(e, offset);
            if (!ContentType.IsComplete) {
                return offset;
            }
            offset = Content2.Decode(e, offset);
            if (!Content2.IsComplete) {
                return offset;
            }
            offset = DecodeEndOfContents(e, offset);
            return offset;
        }
    }
}
