/*
 * Declares an octet string subtype with no added state or behaviour.
 */
namespace Certificates {
    internal class NullAlgorithmParameters : Asn1OctetString {
        public NullAlgorithmParameters() { }
    }
}
