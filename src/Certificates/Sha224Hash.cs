/*
 * Runs SHA-256 with different starting words and a 28-byte digest. Initialize resets the counters
 * through the base first, then replaces the eight state words.
 */
using System.Security.Cryptography;

namespace Certificates {
    internal class Sha224Hash : Sha256Hash {
        public Sha224Hash() {
            HashSizeValue = 224;
            Initialize();
        }

        public override object Clone() {
            // CopyStateTo does not copy HashSizeValue, so the copy must be a Sha224Hash to keep
            // its 28-byte output.
            var copy = new Sha224Hash();
            CopyStateTo(copy);
            return copy;
        }

        public override void Initialize() {
            base.Initialize();
            State[0] = 0xc1059ed8;
            State[1] = 0x367cd507;
            State[2] = 0x3070dd17;
            State[3] = 0xf70e5939;
            State[4] = 0xffc00b31;
            State[5] = 0x68581511;
            State[6] = 0x64f98fa7;
            State[7] = 0xbefa4fa4;
        }
    }
}
