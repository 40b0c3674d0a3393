/*
 * Encodes and decodes a SEQUENCE of a VersionNumber, an OriginatorPlaceholder and a
 * ContentInfoBody. The second constructor passes an IBlockSink to the ContentInfoBody instead of
 * using that body's default construction. Decoding reads the three parts in order and returns the
 * current offset as soon as one is incomplete.
 */
using System;

namespace Certificates {
    internal class OriginatorInfo : Asn1Element {
        internal VersionNumber Version = new VersionNumber();
        internal OriginatorPlaceholder Originator = new OriginatorPlaceholder();
        internal ContentInfoBody UnprotectedAttributes = new ContentInfoBody();

        public OriginatorInfo() {
            Tag = 0x30;
        }

        /// <summary>
        /// Uses the same tag as the default constructor; only the way the body is built differs.
        /// </summary>
        public OriginatorInfo(IBlockSink calc) {
            Tag = 0x30;
            UnprotectedAttributes = new ContentInfoBody(calc);
        }

        public override void WriteTo(AsnBuffer e) {
            AsnBuffer buffer = new AsnBuffer();
            Version.WriteTo(buffer);
            Originator.WriteTo(buffer);
            UnprotectedAttributes.WriteTo(buffer);
            buffer.SetTag2(Tag);
            e.WriteEncoded(buffer.FinishEncoding());
        }

        protected internal override int DecodeContent(byte[] e, int offset) {
            offset = Version.Decode(e, offset);
            if (!Version.IsComplete) {
                return offset;
            }
            offset = Originator.Decode(e, offset);
            if (!Originator.IsComplete) {
                return offset;
            }
            offset = UnprotectedAttributes.Decode(e, offset);
            if (!UnprotectedAttributes.IsComplete) {
                return offset;
            }
            offset = DecodeEndOfContents(e, offset);
            return offset;
        }
    }
}
