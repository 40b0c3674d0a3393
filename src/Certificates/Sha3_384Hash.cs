/*
 * SHA3-384 on the Keccak sponge: a 48-byte digest and a 104-byte rate, which is 200 minus twice
 * 48.
 */
using System.Security.Cryptography;

namespace Certificates {
    internal class Sha3_384Hash : KeccakHash {
        public Sha3_384Hash() {
            HashSizeValue = 384;
            RateBytes = 104;
            Initialize();
        }

        public override object Clone() {
            var copy = new Sha3_384Hash();
            CopyStateTo(copy);
            return copy;
        }
    }
}
