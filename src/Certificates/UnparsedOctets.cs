/*
 * Accepts an octet string's content without parsing it: decoding marks the element complete and
 * skips ContentLength bytes.
 */
using System.Security.Cryptography.X509Certificates;

namespace Certificates {
    internal class UnparsedOctets : Asn1Element {

        public UnparsedOctets() {
            Tag = 4; // octet string
        }

        protected internal override int DecodeContent(byte[] data, int offset) {
            IsComplete = true;
            // For example, offset 2 with ContentLength 10 returns 12.
            return offset + ContentLength;
        }
    }
}
