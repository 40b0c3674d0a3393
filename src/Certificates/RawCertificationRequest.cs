/*
 * Decodes an octet string (tag 4) whose content is a CertificationRequestInfo. It keeps that
 * info's content bytes from the input array so they can be retrieved later through GetRawInfo.
 */
using System.Security.Cryptography.X509Certificates;

namespace Certificates {
    internal class RawCertificationRequest : Asn1Element {
        private byte[] rawInfo;
        internal CertificationRequestInfo Info = new CertificationRequestInfo();

        public RawCertificationRequest() {
            Tag = 4; // octet string
        }

        protected internal override int DecodeContent(byte[] e, int offset) {
            offset = Info.Decode(e, offset);
            offset = DecodeEndOfContents(e, offset);
            rawInfo = Info.GetContentBytes(e);
            return offset;
        }

        /// <summary>
        /// Returns null until DecodeContent has run.
        /// </summary>
        public byte[] GetRawInfo() {
            return rawInfo;
        }
    }
}
