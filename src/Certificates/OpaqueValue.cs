/*
 * Declares an AlgorithmIdentifier2 subtype that adds no state or behaviour.
 */
using FileSystem;

namespace Certificates {
    internal class OpaqueValue : AlgorithmIdentifier2 {
        public OpaqueValue() { }
    }
}
