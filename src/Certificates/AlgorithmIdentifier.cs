/*
 * Declares an AlgorithmIdentifier2 subtype that adds no state or behaviour.
 */
namespace Certificates {
    internal class AlgorithmIdentifier : AlgorithmIdentifier2 {
        public AlgorithmIdentifier() { }
    }
}
