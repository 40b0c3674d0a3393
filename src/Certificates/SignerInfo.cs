/*
 * Encodes and decodes a SEQUENCE whose layout depends on the version. Version 1 carries an
 * EncryptedContent identifier, version 3 a [0]-tagged integer, and any other version fails to
 * decode. After the digest algorithm come an optional [0] attribute set, a second algorithm
 * identifier, an octet string and optional [1] CRLs. As in SignedData, each part is decoded only
 * while incomplete and each optional-tag check is recorded once, so decoding can resume on a later
 * call.
 */
using System;
using FileSystem;

namespace Certificates {
    internal class SignerInfo : Asn1Element {
        internal VersionNumber Version = new VersionNumber();
        private bool certificatesTagParsed;
        internal EncryptedContent SerialNumber = new EncryptedContent();
        internal ContextTaggedInteger SubjectKeyIdentifier = new ContextTaggedInteger();
        internal AlgorithmIdentifier DigestAlgorithm = new AlgorithmIdentifier();
        /// <summary>
        /// Starts disabled with tag 0xA0. Decoding turns it on only when that tag follows the
        /// digest algorithm.
        /// </summary>
        internal IndefiniteAttributeSet OptionalCertificates = new IndefiniteAttributeSet();
        internal AlgorithmIdentifier2 ContentInfo = new AlgorithmIdentifier();
        internal NullAlgorithmParameters SignatureAlgorithm = new NullAlgorithmParameters();
        internal Asn1Any OptionalCrls = new Asn1Any();
        private bool crlsTagParsed;
        public SignerInfo() {
            Tag = 0x30;
            OptionalCertificates.SetAllowEncoding(false);
            OptionalCrls.SetAllowEncoding(false);
            OptionalCertificates.Tag = 160; // tag a0 (constructed context specific)
            OptionalCrls.Tag = 161; // tag a1 (constructed context specific)
        }

        public override void WriteTo(AsnBuffer e) {
            AsnBuffer buffer = new AsnBuffer();
            Version.WriteTo(buffer);
            // For any version other than 1 or 3, neither identifier is written.
            if (Version.Value == 1) {
                SerialNumber.WriteTo(buffer);
            }
            else if (Version.Value == 3) {
                // The identifier is written with tag 0x80, the context-specific primitive [0].
                SubjectKeyIdentifier.Tag = 128;
                SubjectKeyIdentifier.WriteTo(buffer);
            }
            DigestAlgorithm.WriteTo(buffer);
            if (OptionalCertificates.GetAllowEncoding()) {
                OptionalCertificates.SetTag(160);
                OptionalCertificates.WriteTo(buffer);
            }
            ContentInfo.WriteTo(buffer);
            SignatureAlgorithm.WriteTo(buffer);
            if (OptionalCrls.GetAllowEncoding()) {
                OptionalCrls.SetTag(161);
                OptionalCrls.WriteTo(buffer);
            }
            buffer.SetTag2(Tag);
            e.WriteEncoded(buffer.FinishEncoding());
        }

        protected internal override int DecodeContent(byte[] e, int offset) {
            if (!Version.IsComplete) {
                offset = Version.Decode(e, offset);
                if (!Version.IsComplete) {
                    return offset;
                }
            }
            if (Version.Value == 1) {
                if (!SerialNumber.IsComplete) {
                    offset = SerialNumber.Decode(e, offset);
                    if (!SerialNumber.IsComplete) {
                        return offset;
                    }
                }
            }
            else if (Version.Value == 3) {
                if (!SubjectKeyIdentifier.IsComplete) {
                    offset = SubjectKeyIdentifier.Decode(e, offset);
                    if (!SubjectKeyIdentifier.IsComplete) {
                        return offset;
                    }
                }
            }
            else {
                // The version is checked before any later part, so an unsupported version fails
                // even when the rest is well formed.
                throw new CngException(446, "not supported version number");
            }
            if (!DigestAlgorithm.IsComplete) {
                offset = DigestAlgorithm.Decode(e, offset);
                if (!DigestAlgorithm.IsComplete) {
                    return offset;
                }
            }
            if (!certificatesTagParsed) {
                // Without a byte to peek at, the [0] decision waits for a later call.
                if (offset >= e.Length) {
                    return offset;
                }
                ParseCertificatesTag(e, offset);
            }
            if (OptionalCertificates.GetAllowEncoding() && !OptionalCertificates.IsComplete) {
                offset = OptionalCertificates.Decode(e, offset);
                if (!OptionalCertificates.IsComplete) {
                    return offset;
                }
            }
            if (!ContentInfo.IsComplete) {
                offset = ContentInfo.Decode(e, offset);
                if (!ContentInfo.IsComplete) {
                    return offset;
                }
            }
            if (!SignatureAlgorithm.IsComplete) {
                offset = SignatureAlgorithm.Decode(e, offset);
                if (!SignatureAlgorithm.IsComplete) {
                    return offset;
                }
            }
            // CRLs are considered only while bytes remain in the array. At the array's end the [1]
            // check is skipped and its flag stays unset, so a later call checks again.
            if (offset < e.Length) {
                if (!crlsTagParsed) {
                    ParseCrlsTag(e, offset);
                }
                if (OptionalCrls.GetAllowEncoding() && !OptionalCrls.IsComplete) {
                    offset = OptionalCrls.Decode(e, offset);
                    if (!OptionalCrls.IsComplete) {
                        return offset;
                    }
                }
            }
            offset = DecodeEndOfContents(e, offset);
            return offset;
        }

        protected internal void ParseCertificatesTag(byte[] e, int offset) {
            if (ReadByte(e, offset) == 160) {
                OptionalCertificates.SetAllowEncoding(true);
            }
            else {
                OptionalCertificates.SetAllowEncoding(false);
            }
            certificatesTagParsed = true;
        }

        protected internal void ParseCrlsTag(byte[] e, int offset) {
            // Any byte with both bits of 0xA0 set counts as present, so 0xA0 and 0xA1 both do. The
            // certificates check above needs exactly 0xA0.
            if ((ReadByte(e, offset) & 160) == 160) {
                OptionalCrls.SetAllowEncoding(true);
            }
            else {
                OptionalCrls.SetAllowEncoding(false);
            }
            crlsTagParsed = true;
        }
    }
}
