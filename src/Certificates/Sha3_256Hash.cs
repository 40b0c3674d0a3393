/*
 * SHA3-256 on the Keccak sponge: a 32-byte digest and a 136-byte rate, which is 200 minus twice
 * 32.
 */
using System.Security.Cryptography;

namespace Certificates {
    internal class Sha3_256Hash : KeccakHash {
        public Sha3_256Hash() {
            HashSizeValue = 256;
            RateBytes = 136;
            Initialize();
        }

        public override object Clone() {
            var copy = new Sha3_256Hash();
            CopyStateTo(copy);
            return copy;
        }
    }
}
