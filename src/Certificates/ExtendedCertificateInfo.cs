/*
 * Encodes and decodes a SEQUENCE of a VersionNumber, a SignerInfo2 and an Asn1Any block. The
 * Asn1Any takes whatever element follows the SignerInfo2. Writing puts the three parts, in the
 * same order, into a fresh buffer tagged 0x30. Each decode step returns the current offset if its
 * part is incomplete.
 */
using System;

namespace Certificates {
    internal class ExtendedCertificateInfo : Asn1Element {
        internal VersionNumber Version = new VersionNumber();
        internal SignerInfo2 Certificate = new SignerInfo2();
        internal Asn1Any OptionalBlock = new Asn1Any();

        public ExtendedCertificateInfo() {
            Tag = 0x30; // Sequence+constructed(16)
        }

        public override void WriteTo(AsnBuffer e) {
            AsnBuffer e2 = new AsnBuffer();
            Version.WriteTo(e2);
            Certificate.WriteTo(e2);
            OptionalBlock.WriteTo(e2);
            e2.SetTag2(Tag);
            e.WriteEncoded(e2.FinishEncoding());
        }

        protected internal override int DecodeContent(byte[] e, int offset) {
            offset = Version.Decode(e, offset);
            if (!Version.IsComplete) {
                return offset;
            }
            offset = Certificate.Decode(e, offset);
            if (!Certificate.IsComplete) {
                return offset;
            }
            offset = OptionalBlock.Decode(e, offset);
            if (!OptionalBlock.IsComplete) {
                return offset;
            }
            offset = DecodeEndOfContents(e, offset);
            return offset;
        }
    }
}
