/*
 * Derives from Sha512Hash with a 256-bit output. It replaces the eight 64-bit starting words after
 * the base reset, and sets HashSizeValue after the base constructor has run.
 */
using System.Security.Cryptography;

namespace Certificates {
    internal class Sha512_256Hash : Sha512Hash {
        public Sha512_256Hash() {
            HashSizeValue = 256;
            Initialize();
        }

        public override object Clone() {
            // Created as a Sha512_256Hash so the copy keeps the 256-bit size before CopyStateTo
            // transfers the running state.
            var copy = new Sha512_256Hash();
            CopyStateTo(copy);
            return copy;
        }

        public override void Initialize() {
            base.Initialize();
            state[0] = 0x22312194fc2bf72c;
            state[1] = 0x9f555fa3c84c64c2;
            state[2] = 0x2393b86b6f53b151;
            state[3] = 0x963877195940eabd;
            state[4] = 0x96283ee2a88effe3;
            state[5] = 0xbe5e1e2553863992;
            state[6] = 0x2b0199fc2c85b8aa;
            state[7] = 0x0eb72ddc81c52ca2;
        }
    }
}
