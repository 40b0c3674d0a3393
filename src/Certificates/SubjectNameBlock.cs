/*
 * Declares an AlgorithmIdentifier2 subtype that adds no state or behaviour.
 */
namespace Certificates {
    internal class SubjectNameBlock : AlgorithmIdentifier2 {
        public SubjectNameBlock() { }
    }
}
