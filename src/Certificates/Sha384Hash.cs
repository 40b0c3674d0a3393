/*
 * Derives from Sha512Hash. It replaces the eight 64-bit starting words after the base reset, and
 * sets HashSizeValue to 384 after the base constructor has run.
 */
using System.Security.Cryptography;

namespace Certificates {
    internal class Sha384Hash : Sha512Hash {
        public Sha384Hash() {
            HashSizeValue = 384;
            Initialize();
        }

        public override object Clone() {
            // Created as a Sha384Hash so the copy keeps the 384-bit size before CopyStateTo
            // transfers the running state.
            var copy = new Sha384Hash();
            CopyStateTo(copy);
            return copy;
        }

        public override void Initialize() {
            base.Initialize();
            state[0] = 0xcbbb9d5dc1059ed8;
            state[1] = 0x629a292a367cd507;
            state[2] = 0x9159015a3070dd17;
            state[3] = 0x152fecd8f70e5939;
            state[4] = 0x67332667ffc00b31;
            state[5] = 0x8eb44a8768581511;
            state[6] = 0xdb0c2e0d64f98fa7;
            state[7] = 0x47b5481dbefa4fa4;
        }
    }
}
