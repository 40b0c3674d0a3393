/*
 * Computes SHA-1 digests, but only while ConfigurableProvider.AllowWeakAlgorithms is true;
 * otherwise HashCore and HashFinal throw. HashCore fills a 64-byte buffer, keeps a 64-bit bit
 * count split into two 32-bit halves, and compresses each full buffer into five state words with
 * ProcessBlock. HashFinal pads, processes the final block or blocks, and writes the state out
 * big-endian. The finalized flag lets a repeated HashFinal return the same digest without padding
 * again.
 */
using System;
using System.Security.Cryptography;

namespace Certificates {
    internal class Sha1Hash : HashAlgorithm {
        private const int HashLength = 20;

        private int bufferCount;
        private uint bitCountHigh;
        private uint bitCountLow;
        private bool finalized;
        private uint[] state = new uint[HashLength];
        private byte[] buffer = new byte[64];
        private uint[] schedule = new uint[80];
        private static uint[] RoundConstants = new uint[] {
            0x5a827999,
            0x6ed9eba1,
            0x8f1bbcdc,
            0xca62c1d6
        };

        public Sha1Hash() {
            HashSizeValue = HashLength * 8;
            Initialize();
        }

        /// <summary>
        /// Fills a fresh instance element by element, so the copy owns its own arrays and both
        /// objects can go on hashing separately.
        /// </summary>
        public virtual object Clone() {
            var copy = new Sha1Hash();
            for (var i = 0; i < HashLength; i++) {
                copy.state[i] = state[i];
            }
            copy.bufferCount = bufferCount;
            for (var i = 0; i < buffer.Length; i++) {
                copy.buffer[i] = buffer[i];
            }
            copy.bitCountHigh = bitCountHigh;
            copy.bitCountLow = bitCountLow;
            copy.finalized = finalized;
            for (var i = 0; i < schedule.Length; i++) {
                copy.schedule[i] = schedule[i];
            }
            return copy;
        }

        public override void Initialize() {
            bitCountLow = 0;
            bitCountHigh = 0;
            bufferCount = 0;
            state[0] = 0x67452301;
            state[1] = 0xefcdab89;
            state[2] = 0x98badcfe;
            state[3] = 0x10325476;
            state[4] = 0xc3d2e1f0;
            finalized = false;
        }

        protected override byte[] HashFinal() {
            if (!ConfigurableProvider.AllowWeakAlgorithms) {
                throw new CngException(0x2be, "SHA1 is deprecated.");
            }

            // After padding, the buffer and bit count are cleared. The state is kept as the
            // result, so a repeated call reproduces it.
            if (!finalized) {
                PadMessage();
                for (var i = 0; i < buffer.Length; i++) {
                    buffer[i] = 0;
                }
                bitCountLow = 0;
                bitCountHigh = 0;
                finalized = true;
            }

            HashValue = new byte[HashLength];
            for (var i = 0; i < HashValue.Length; i++) {
                // Big-endian output: byte i comes from word i / 4, shifted right by (3 - i % 4) *
                // 8 bits. For example, byte 5 is state[1] >> 16.
                HashValue[i] = (byte)(state[i >> 2] >> ((3 - (i & 3)) << 3));
            }

            return HashValue;
        }

        protected override void HashCore(byte[] data, int offset, int count) {
            if (!ConfigurableProvider.AllowWeakAlgorithms) {
                throw new CngException(0x2be, "SHA1 is deprecated.");
            }
            if (data == null) {
                throw new ArgumentNullException("data");
            }

            while (count > 0) {
                // A chunk never takes more than the buffer can hold, so it never spans two blocks.
                // For example, with 20 bytes buffered and 100 supplied, 44 bytes are moved and
                // compressed, then 56 more are moved.
                var chunk = Math.Min(count, 64 - bufferCount);
                PlatformUtil.CopyBytes(data, offset, buffer, bufferCount, chunk);
                offset += chunk;
                count -= chunk;
                bufferCount += chunk;

                // An unsigned wrap of the low half shows up as newLow < bitCountLow, and the high
                // half then takes the carry. If the high half also wraps to 0, the loop exits
                // without recording the low half or compressing, and the rest of the input is not
                // read.
                var newLow = bitCountLow + (uint)(chunk * 8);
                if (newLow < bitCountLow) {
                    bitCountHigh++;
                    if (bitCountHigh == 0) {
                        break;
                    }
                }

                bitCountLow = newLow;
                if (bufferCount == 64) {
                    ProcessBlock();
                }
            }
        }

        private void ProcessBlock() {
            for (var i = 0; i < 16; i++) {
                // Loads sixteen big-endian words from the block.
                schedule[i] = (uint)((buffer[i * 4] << 24) & 0xff000000);
                schedule[i] |= (uint)((buffer[i * 4 + 1] << 16) & 0x00ff0000);
                schedule[i] |= (uint)((buffer[i * 4 + 2] << 8) & 0x0000ff00);
                schedule[i] |= (uint)(buffer[i * 4 + 3] & 0x000000ff);
            }
            for (var i = 16; i < 80; i++) {
                var temp = schedule[i - 3] ^ schedule[i - 8] ^ schedule[i - 14] ^ schedule[i - 16];
                // Expands the schedule to 80 words, each the XOR of four earlier words rotated
                // left by one bit.
                schedule[i] = (temp << 1) | (temp >> 31);
            }

            var workA = state[0];
            var workB = state[1];
            var workC = state[2];
            var workD = state[3];
            var workE = state[4];
            int round;
            // Rounds 0–19 use the choice function, in which B selects bits from C or D; HashLength
            // is 20, which matches that group boundary.
            for (round = 0; round < HashLength; round++) {
                var temp = ((workA << 5) | (workA >> 27)) + ((workB & workC) | (~workB & workD)) + workE + schedule[round] + RoundConstants[0];
                workE = workD;
                workD = workC;
                workC = (workB << 30) | (workB >> 2);
                workB = workA;
                workA = temp;
            }
            for (round = HashLength; round < 40; round++) {
                // Rounds 20–39 and 60–79 use XOR parity; rounds 40–59 use the majority function.
                var temp = ((workA << 5) | (workA >> 27)) + (workB ^ workC ^ workD) + workE + schedule[round] + RoundConstants[1];
                workE = workD;
                workD = workC;
                workC = (workB << 30) | (workB >> 2);
                workB = workA;
                workA = temp;
            }
            for (round = 40; round < 60; round++) {
                var temp = ((workA << 5) | (workA >> 27)) + ((workB & workC) | (workB & workD) | (workC & workD)) + workE + schedule[round] + RoundConstants[2];
                workE = workD;
                workD = workC;
                workC = (workB << 30) | (workB >> 2);
                workB = workA;
                workA = temp;
            }
            for (round = 60; round < 80; round++) {
                var temp = ((workA << 5) | (workA >> 27)) + (workB ^ workC ^ workD) + workE + schedule[round] + RoundConstants[3];
                workE = workD;
                workD = workC;
                workC = (workB << 30) | (workB >> 2);
                workB = workA;
                workA = temp;
            }

            // Adding the working values back into the state chains this block onto all earlier
            // ones.
            state[0] += workA;
            state[1] += workB;
            state[2] += workC;
            state[3] += workD;
            state[4] += workE;

            // Marks the buffer empty; PadMessage relies on this to refill from index 0 after
            // compressing an extra block.
            bufferCount = 0;
        }

        private void PadMessage() {
            // The 0x80 marker and the 8-byte length need bytes 56..63 free, which fails when more
            // than 55 bytes are buffered, so an extra block is compressed first. For example, with
            // 60 bytes, the marker goes at 60, zeros fill to 63, the block is compressed, then
            // zeros fill 0..55 before the length. With exactly 55 bytes, the marker lands at 55
            // and the length follows directly.
            if (bufferCount > 55) {
                buffer[bufferCount++] = 0x80;
                while (bufferCount < 64) {
                    buffer[bufferCount++] = 0x00;
                }
                ProcessBlock();
                while (bufferCount < 56) {
                    buffer[bufferCount++] = 0x00;
                }
            } else {
                buffer[bufferCount++] = 0x80;
                while (bufferCount < 56) {
                    buffer[bufferCount++] = 0x00;
                }
            }

            // Message length in bits, big-endian, high half first.
            buffer[56] = (byte)(bitCountHigh >> 24);
            buffer[57] = (byte)(bitCountHigh >> 16);
            buffer[58] = (byte)(bitCountHigh >> 8);
            buffer[59] = (byte)(bitCountHigh);
            buffer[60] = (byte)(bitCountLow >> 24);
            buffer[61] = (byte)(bitCountLow >> 16);
            buffer[62] = (byte)(bitCountLow >> 8);
            buffer[63] = (byte)(bitCountLow);
            ProcessBlock();
        }
    }
}
