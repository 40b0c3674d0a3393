/*
 * Computes SHA-256, and truncated variants through subclasses that change the starting state and
 * HashSizeValue. HashCore feeds bytes one at a time into a 64-byte buffer, counts bits in two
 * 32-bit halves, and compresses each full buffer into the eight State words with ProcessBlock.
 * HashFinal pads the message and emits the state big-endian, cut to HashSizeValue / 8 bytes. After
 * the first HashFinal, later calls return the same digest.
 */
using System;
using System.Security.Cryptography;

namespace Certificates {
    internal class Sha256Hash : HashAlgorithm {
        private int bufferCount;
        private const int BlockLength = 64;
        private uint bitCountHigh;
        private uint bitCountLow;
        private bool finalized;
        /// <summary>
        /// Set when the 64-bit bit count wraps to zero; from then on, HashCore stops taking input.
        /// </summary>
        private bool overflow;
        protected uint[] State = new uint[8];
        private byte[] buffer = new byte[BlockLength];
        public static uint[] Sha256RoundConstants = new uint[] {
            0x428a2f98, 0x71374491, 0xb5c0fbcf, 0xe9b5dba5, 0x3956c25b, 0x59f111f1, 0x923f82a4, 0xab1c5ed5,
            0xd807aa98, 0x12835b01, 0x243185be, 0x550c7dc3, 0x72be5d74, 0x80deb1fe, 0x9bdc06a7, 0xc19bf174,
            0xe49b69c1, 0xefbe4786, 0x0fc19dc6, 0x240ca1cc, 0x2de92c6f, 0x4a7484aa, 0x5cb0a9dc, 0x76f988da,
            0x983e5152, 0xa831c66d, 0xb00327c8, 0xbf597fc7, 0xc6e00bf3, 0xd5a79147, 0x06ca6351, 0x14292967,
            0x27b70a85, 0x2e1b2138, 0x4d2c6dfc, 0x53380d13, 0x650a7354, 0x766a0abb, 0x81c2c92e, 0x92722c85,
            0xa2bfe8a1, 0xa81a664b, 0xc24b8b70, 0xc76c51a3, 0xd192e819, 0xd6990624, 0xf40e3585, 0x106aa070,
            0x19a4c116, 0x1e376c08, 0x2748774c, 0x34b0bcb5, 0x391c0cb3, 0x4ed8aa4a, 0x5b9cca4f, 0x682e6ff3,
            0x748f82ee, 0x78a5636f, 0x84c87814, 0x8cc70208, 0x90befffa, 0xa4506ceb, 0xbef9a3f7, 0xc67178f2
        };

        public Sha256Hash() {
            HashSizeValue = 256;
            Initialize();
        }

        /// <summary>
        /// Copies element by element into the target's own arrays, so the two objects share no
        /// buffers. HashSizeValue is not copied.
        /// </summary>
        protected void CopyStateTo(Sha256Hash target) {
            for (var i = 0; i < State.Length; i++) {
                target.State[i] = State[i];
            }
            target.bufferCount = bufferCount;
            for (var i = 0; i < buffer.Length; i++) {
                target.buffer[i] = buffer[i];
            }
            target.bitCountHigh = bitCountHigh;
            target.bitCountLow = bitCountLow;
            target.finalized = finalized;
            target.overflow = overflow;
        }

        public virtual object Clone() {
            var copy = new Sha256Hash();
            CopyStateTo(copy);
            return copy;
        }

        /// <summary>
        /// Resets the counters and flags as well as the state words; subclasses call this first and
        /// then overwrite State.
        /// </summary>
        public override void Initialize() {
            bitCountLow = 0x0;
            bitCountHigh = 0x0;
            bufferCount = 0;
            State[0] = 0x6a09e667;
            State[1] = 0xbb67ae85;
            State[2] = 0x3c6ef372;
            State[3] = 0xa54ff53a;
            State[4] = 0x510e527f;
            State[5] = 0x9b05688c;
            State[6] = 0x1f83d9ab;
            State[7] = 0x5be0cd19;
            finalized = false;
            overflow = false;
        }

        /// <summary>
        /// The bits argument is always between 2 and 25 here, so neither shift reaches 32.
        /// </summary>
        private uint RotateRight(uint value, int bits) {
            return (value >> bits) | (value << (32 - bits));
        }

        protected override byte[] HashFinal() {
            if (!finalized) {
                PadMessage();
                for (var i = 0; i < buffer.Length; i++) {
                    buffer[i] = 0x0;
                }
                bitCountLow = 0x0;
                bitCountHigh = 0x0;
                finalized = true;
            }
            HashValue = new byte[HashSizeValue / 8];
            for (var i = 0; i < HashValue.Length; i++) {
                // For example, with HashSizeValue 224 the digest is 28 bytes taken from State[0]
                // through State[6], and byte 9 is State[2] >> 16.
                HashValue[i] = (byte)(State[i >> 2] >> ((3 - (i & 3)) << 3));
            }

            return HashValue;
        }

        protected override void HashCore(byte[] data, int offset, int count) {
            if (data == null) {
                throw new ArgumentNullException("data");
            }
            // Stops early once overflow is set. Each byte adds 8 bits, and when the low half wraps
            // to 0 it carries into the high half.
            while (count-- > 0 && !overflow) {
                buffer[bufferCount++] = data[offset++];
                bitCountLow += 8;
                if (bitCountLow == 0) {
                    bitCountHigh++;
                    if (bitCountHigh == 0) {
                        overflow = true;
                    }
                }
                if (bufferCount == BlockLength) {
                    ProcessBlock();
                }
            }
        }

        private void ProcessBlock() {
            // The sixty-four schedule words happen to equal BlockLength, which counts bytes.
            var words = new uint[BlockLength];

            for (var i = 0; i < 16; i++) {
                words[i] = (uint)((buffer[i * 4] << 24) & 0xff000000);
                words[i] |= (uint)((buffer[i * 4 + 1] << 16) & 0x00ff0000);
                words[i] |= (uint)((buffer[i * 4 + 2] << 8) & 0x0000ff00);
                words[i] |= (uint)(buffer[i * 4 + 3] & 0x000000ff);
            }
            uint temp1;
            uint temp2;
            for (var i = 16; i < BlockLength; i++) {
                // Message schedule mixing: temp2 is derived from word i-15 and temp1 from word
                // i-2.
                temp2 = RotateRight(words[i - 15], 7) ^ RotateRight(words[i - 15], 18) ^ (words[i - 15] >> 3);
                temp1 = RotateRight(words[i - 2], 17) ^ RotateRight(words[i - 2], 19) ^ (words[i - 2] >> 10);
                words[i] = words[i - 16] + temp2 + words[i - 7] + temp1;
            }

            uint workA, workB, workC, workD, workE, workF, workG, workH, temp3, temp4, majority;

            workA = State[0];
            workB = State[1];
            workC = State[2];
            workD = State[3];
            workE = State[4];
            workF = State[5];
            workG = State[6];
            workH = State[7];
            for (var i = 0; i < BlockLength; i++) {
                // In each round, temp4 is Sigma0(A) plus the majority of A, B and C. temp3 is then
                // reused for H + Sigma1(E) + Ch(E, F, G) + round constant + schedule word. E takes
                // D + temp3 and A takes temp3 + temp4, while the other words shift down one place.
                temp3 = RotateRight(workA, 2) ^ RotateRight(workA, 13) ^ RotateRight(workA, 22);
                majority = (workA & workB) ^ (workA & workC) ^ (workB & workC);
                temp4 = temp3 + majority;
                temp1 = RotateRight(workE, 6) ^ RotateRight(workE, 11) ^ RotateRight(workE, 25);
                temp2 = (workE & workF) ^ (~workE & workG);
                temp3 = workH + temp1 + temp2 + Sha256RoundConstants[i] + words[i];
                workH = workG;
                workG = workF;
                workF = workE;
                workE = workD + temp3;
                workD = workC;
                workC = workB;
                workB = workA;
                workA = temp3 + temp4;
            }
            // Adding the working values back into State chains this block onto all earlier ones.
            State[0] += workA;
            State[1] += workB;
            State[2] += workC;
            State[3] += workD;
            State[4] += workE;
            State[5] += workF;
            State[6] += workG;
            State[7] += workH;

            bufferCount = 0;
        }

        private void PadMessage() {
            // If more than 55 bytes are buffered, the 0x80 marker and the 8-byte length cannot
            // both fit, so an extra block is compressed first. For example, with 56 bytes, the
            // marker goes at 56, zeros fill to 63, the block is compressed, then zeros fill 0..55
            // before the length.
            if (bufferCount > 55) {
                buffer[bufferCount++] = 0x80;
                while (bufferCount < BlockLength) {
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

            // Bit length, big-endian, high word first, in the last 8 bytes of the block.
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
