/*
 * Declares an octet string subtype that adds no state or behaviour.
 */
namespace Certificates {
    internal class NullContentParameters : Asn1OctetString {
        public NullContentParameters() {
        }
    }
}
