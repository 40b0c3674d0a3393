/*
 * Derives from Sha512Hash with a 224-bit output. It replaces the eight 64-bit starting words after
 * the base reset, and sets HashSizeValue after the base constructor has run.
 */
using System.Security.Cryptography;

namespace Certificates {
    internal class Sha512_224Hash : Sha512Hash {
        public Sha512_224Hash() {
            HashSizeValue = 224;
            Initialize();
        }

        public override object Clone() {
            // Created as a Sha512_224Hash so the copy keeps the 224-bit size before CopyStateTo
            // transfers the running state.
            var copy = new Sha512_224Hash();
            CopyStateTo(copy);
            return copy;
        }

        public override void Initialize() {
            base.Initialize();
            state[0] = 0x8c3d37c819544da2;
            state[1] = 0x73e1996689dcd4d6;
            state[2] = 0x1dfab7ae32ff9c82;
            state[3] = 0x679dd514582f9fcf;
            state[4] = 0x0f6d2b697bd44da8;
            state[5] = 0x77e36f7304c48942;
            state[6] = 0x3f9d85a86a1d36c8;
            state[7] = 0x1112e6ad91d692a1;
        }
    }
}
