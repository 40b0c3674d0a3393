/*
 * SHA3-224 on the Keccak sponge: a 28-byte digest and a 144-byte rate, which is 200 minus twice
 * 28.
 */
using System.Security.Cryptography;

namespace Certificates {
    internal class Sha3_224Hash : KeccakHash {
        public Sha3_224Hash() {
            HashSizeValue = 224;
            RateBytes = 144;
            Initialize();
        }

        public override object Clone() {
            var copy = new Sha3_224Hash();
            CopyStateTo(copy);
            return copy;
        }
    }
}
