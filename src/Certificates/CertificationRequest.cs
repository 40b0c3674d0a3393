/*
 * Encodes and decodes a SEQUENCE of a version, a subject block, a public-key octet string, an
 * optional [0] attribute set, and trailing bytes kept raw as the signature. The attribute set
 * starts disabled and is switched on only when decoding sees tag 0xA0 at its position, so a write
 * after decoding includes it only if it was present. Decoding returns the current offset early
 * whenever a part is not yet complete.
 */
using System;
using FileSystem;

namespace Certificates {
    internal class CertificationRequest : Asn1Element {
        internal byte[] signature;
        internal VersionNumber Version = new VersionNumber();
        internal SubjectNameBlock Subject = new SubjectNameBlock();
        internal EmptyAlgorithmParameters PublicKeyInfo = new EmptyAlgorithmParameters();
        internal IndefiniteAttributeSet Attributes = new IndefiniteAttributeSet();
        /// <summary>
        /// Set once the byte after the public key has been examined, so the attribute-tag decision
        /// is made only once per instance.
        /// </summary>
        private bool attributesTagParsed;

        public CertificationRequest() {
            Tag = 48;
            Attributes.SetAllowEncoding(false);
            Attributes.Tag = 160;
        }

        public override void WriteTo(AsnBuffer e) {
            AsnBuffer buffer = new AsnBuffer();
            Version.WriteTo(buffer);
            Subject.WriteTo(buffer);
            PublicKeyInfo.WriteTo(buffer);
            if (Attributes.GetAllowEncoding()) {
                Attributes.SetTag(160);
                Attributes.WriteTo(buffer);
            }
            if (signature != null) {
                buffer.WriteRaw(signature);
            }
            buffer.SetTag2(Tag);
            e.WriteEncoded(buffer.FinishEncoding());
        }

        protected internal override int DecodeContent(byte[] e, int offset) {
            // End of this element's content. For example, content starting at offset 2 with
            // ContentLength 50 ends at 52.
            int num = offset + ContentLength;
            offset = Version.Decode(e, offset);
            if (!Version.IsComplete) {
                return offset;
            }
            offset = Subject.Decode(e, offset);
            if (!Subject.IsComplete) {
                return offset;
            }
            offset = PublicKeyInfo.Decode(e, offset);
            if (!PublicKeyInfo.IsComplete) {
                return offset;
            }
            // Content that ends right after the public key has neither attributes nor a signature.
            if (offset == num) {
                offset = DecodeEndOfContents(e, offset);
                return offset;
            }
            if (!attributesTagParsed) {
                // With no byte to examine, the tag decision stays open for a later call instead of
                // being recorded.
                if (offset >= e.Length) {
                    return offset;
                }
                ParseAttributesTag(e, offset);
            }
            if (Attributes.GetAllowEncoding()) {
                offset = Attributes.Decode(e, offset);
            }
            // The raw tail is copied only when its end lies inside the array. For example, num 52
            // and offset 40 copy 12 bytes, and offset then jumps to 52.
            if (offset < num && num <= e.Length) {
                signature = ByteArrayHelper.SubArray(e, offset, num - offset);
                offset = num;
            }
            offset = DecodeEndOfContents(e, offset);
            return offset;
        }

        private void ParseAttributesTag(byte[] e, int offset) {
            if (ReadByte(e, offset) == 160) {
                Attributes.SetAllowEncoding(true);
            }
            attributesTagParsed = true;
        }
    }
}
