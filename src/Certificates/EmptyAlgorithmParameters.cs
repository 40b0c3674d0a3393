/*
 * Declares an octet string subtype that adds no state or behaviour.
 */
namespace Certificates {
    internal class EmptyAlgorithmParameters : Asn1OctetString {
        public EmptyAlgorithmParameters() { }
    }
}
