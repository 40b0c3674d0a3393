/*
 * Builds a fixed algorithm identifier whose parameters are a nested identifier. The nested
 * identifier holds the SHA-1 object identifier, and its own parameters are left out of the
 * encoding.
 */
namespace Certificates {
    internal class MaskGenAlgorithm : AlgorithmIdentifier2 {
        internal AlgorithmIdentifier Algorithm = new AlgorithmIdentifier();

        public MaskGenAlgorithm() {
            AlgorithmOid.Oid = "1.2.840.113549.1.1.8";
            Parameters = Algorithm;
            Algorithm.Parameters.SetAllowEncoding(false);
            Algorithm.AlgorithmOid.Oid = "1.3.14.3.2.26"; // SHA-1
        }
    }
}
