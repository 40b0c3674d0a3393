/*
 * Encodes and decodes a SEQUENCE of a version, a digest algorithm set, content info, optional [0]
 * certificates, optional [1] CRLs and signer infos. Decoding can stop part-way and resume: each
 * part is decoded only while still incomplete, and the two optional-tag decisions are kept in
 * flags. A later call on the same instance therefore picks up where the previous one stopped. The
 * presence flags set while decoding also decide whether WriteTo emits the optional parts.
 */
using System;
using FileSystem;

namespace Certificates {
    internal class SignedData : Asn1Element {
        /// <summary>
        /// Set once the byte after the content info has been checked for 0xA0. crlsTagParsed does
        /// the same for 0xA1.
        /// </summary>
        private bool certificatesTagParsed;
        private bool crlsTagParsed;
        internal VersionNumber Version = new VersionNumber();
        internal DigestAlgorithmIdentifiers DigestAlgorithms = new DigestAlgorithmIdentifiers();
        internal ContentInfoBody ContentInfo = new ContentInfoBody();
        internal ExtendedCertificatesAndCertificates OptionalCertificates = new ExtendedCertificatesAndCertificates();
        internal Asn1Any OptionalCrls = new Asn1Any();
        internal SignerInfos SignerInfos = new SignerInfos();

        public SignedData() {
            Tag = 0x30;
            OptionalCertificates.Tag = 160;
            // Only the CRLs are switched off here. The certificates keep their starting encoding
            // flag until decoding decides.
            OptionalCrls.SetAllowEncoding(false);
        }

        /// <summary>
        /// Same setup as the default constructor, except the content info is built around the given
        /// IBlockSink.
        /// </summary>
        public SignedData(IBlockSink calc) {
            ContentInfo = new ContentInfoBody(calc);
            Tag = 0x30;
            OptionalCertificates.Tag = 160;
            OptionalCrls.SetAllowEncoding(false);
        }

        public override void WriteTo(AsnBuffer e) {
            AsnBuffer buffer = new AsnBuffer();
            // Writing always emits version 1, whatever was decoded or assigned.
            Version.Value = 1;
            Version.WriteTo(buffer);
            DigestAlgorithms.WriteTo(buffer);
            ContentInfo.WriteTo(buffer);
            // Tags are reapplied before writing, so the optional parts go out as [0] and [1].
            if (OptionalCertificates.GetAllowEncoding()) {
                OptionalCertificates.SetTag(160);
                OptionalCertificates.WriteTo(buffer);
            }
            if (OptionalCrls.GetAllowEncoding()) {
                OptionalCrls.SetTag(161);
                OptionalCrls.WriteTo(buffer);
            }
            SignerInfos.WriteTo(buffer);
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
            if (!DigestAlgorithms.IsComplete) {
                offset = DigestAlgorithms.Decode(e, offset);
                if (!DigestAlgorithms.IsComplete) {
                    return offset;
                }
            }
            if (!ContentInfo.IsComplete) {
                offset = ContentInfo.Decode(e, offset);
                if (!ContentInfo.IsComplete) {
                    return offset;
                }
            }
            if (!certificatesTagParsed) {
                // With no byte left to peek at, the call returns and the decision stays open for
                // the next call.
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
            if (!crlsTagParsed) {
                if (offset >= e.Length) {
                    return offset;
                }
                ParseCrlsTag(e, offset);
            }
            // When tag 0xA1 was seen, the CRLs are decoded as one generic element.
            if (OptionalCrls.GetAllowEncoding() && !OptionalCrls.IsComplete) {
                offset = OptionalCrls.Decode(e, offset);
                if (!OptionalCrls.IsComplete) {
                    return offset;
                }
            }
            if (!SignerInfos.IsComplete) {
                offset = SignerInfos.Decode(e, offset);
                if (!SignerInfos.IsComplete) {
                    return offset;
                }
            }
            offset = DecodeEndOfContents(e, offset);
            return offset;
        }

        private void ParseCertificatesTag(byte[] e, int offset) {
            if (ReadByte(e, offset) == 160) {
                OptionalCertificates.SetAllowEncoding(true);
            }
            else {
                OptionalCertificates.SetAllowEncoding(false);
            }
            certificatesTagParsed = true;
        }

        private void ParseCrlsTag(byte[] e, int offset) {
            if (ReadByte(e, offset) == 161) {
                OptionalCrls.SetAllowEncoding(true);
            }
            else {
                OptionalCrls.SetAllowEncoding(false);
            }
            crlsTagParsed = true;
        }
    }
}
