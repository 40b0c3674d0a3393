/*
 * Computes Keccak-family sponge hashes over a 5×5 array of 64-bit lanes. HashCore buffers input in
 * PendingBlock and hands each full rate-sized block to AbsorbBlocks, which XORs it into the lanes
 * and runs the 24-round permutation. HashFinal pads the leftover bytes, absorbs them and reads the
 * digest out of the leading lanes. Subclasses set the digest size and rate; the default is a
 * 512-bit digest with a 72-byte rate. SetKeccakPadding switches the domain byte from 0x06 to 0x01.
 */
using System;
using System.Security;
using System.Security.Cryptography;

namespace Certificates {
    internal class KeccakHash : HashAlgorithm {
        protected const byte ByteTagOne = 1;
        protected const byte ByteTagTwo = 2;
        protected const byte ByteTagFour = 4;
        protected const byte ByteTagFive = 5;
        protected const byte ByteTagSix = 6;
        protected const byte ByteTagSeven = 7;
        protected const int IntTagOne = 1;
        protected const int IntTagTwo = 2;
        /// <summary>
        /// Indexed as Lanes[x][y]; lane number x + 5y is the order in which input and output bytes
        /// map onto the lanes.
        /// </summary>
        protected ulong[][] Lanes;
        /// <summary>
        /// Holds at most one partial block. It is 144 bytes, which covers the largest rate set in
        /// these classes.
        /// </summary>
        protected byte[] PendingBlock;
        protected int pendingCount;
        protected int RateBytes;
        protected bool keccakPadding;
        public const int WordBits = 64;
        public static ulong[] KeccakRoundConstants = new ulong[] {
            0x0000000000000001, 0x0000000000008082, 0x800000000000808a,
            0x8000000080008000, 0x000000000000808b, 0x0000000080000001,
            0x8000000080008081, 0x8000000000008009, 0x000000000000008a,
            0x0000000000000088, 0x0000000080008009, 0x000000008000000a,
            0x000000008000808b, 0x800000000000008b, 0x8000000000008089,
            0x8000000000008003, 0x8000000000008002, 0x8000000000000080,
            0x000000000000800a, 0x800000008000000a, 0x8000000080008081,
            0x8000000000008080, 0x0000000080000001, 0x8000000080008008
        };
        public static ulong[][] KeccakRotations = new ulong[][] {
            new ulong[] { 0, 36, 3, 41, 18 },
            new ulong[] { 1, 44, 10, 45, 2 },
            new ulong[] { 62, 6, 43, 15, 61 },
            new ulong[] { 28, 55, 25, 21, 56 },
            new ulong[] { 27, 20, 39, 8, 14 }
        };

        public KeccakHash() {
            HashSizeValue = 512;
            RateBytes = 72;
            keccakPadding = false;
            Initialize();
        }

        public void SetKeccakPadding(bool value) {
            keccakPadding = value;
        }

        protected void CopyStateTo(KeccakHash target) {
            for (var x = 0; x < 5; x++) {
                for (var y = 0; y < 5; y++) {
                    target.Lanes[x][y] = Lanes[x][y];
                }
            }
            Array.Copy(PendingBlock, 0, target.PendingBlock, 0, PendingBlock.Length);
            target.pendingCount = pendingCount;
            target.RateBytes = RateBytes;
            target.HashSizeValue = HashSizeValue;
            target.keccakPadding = keccakPadding;
        }

        public virtual object Clone() {
            // MemberwiseClone shares the lane and buffer arrays with this object, so Initialize
            // gives the copy fresh arrays before the state is copied in. Without it, both objects
            // would update the same arrays.
            var copy = (KeccakHash)MemberwiseClone();
            copy.Initialize();
            CopyStateTo(copy);
            return copy;
        }

        protected override byte[] HashFinal() {
            var padded = PadBlock(PendingBlock, pendingCount);
            AbsorbBlocks(padded, RateBytes);

            HashValue = new byte[HashSizeValue / 8];
            var outIndex = 0;
            // Squeezes once. Lanes inside the rate are taken in x + 5y order, and each is written
            // low byte first until HashSizeValue/8 bytes are out. For example, the default 64-byte
            // digest fits within the 72-byte rate.
            for (var y = 0; y < 5; y++) {
                for (var x = 0; x < 5; x++) {
                    if (x + 5 * y < RateBytes / 8) {
                        var lane = Lanes[x][y];
                        for (var byteIndex = 0; (byteIndex < 8) && (outIndex < (HashSizeValue / 8)); byteIndex++) {
                            HashValue[outIndex] = (byte)lane;
                            outIndex++;
                            lane >>= 8;
                        }
                    }
                }
            }

            return HashValue;
        }

        protected override void HashCore(byte[] data, int offset, int count) {
            if (data == null) {
                throw new ArgumentNullException("data");
            }

            // Input that does not complete the block is only buffered; input that reaches exactly
            // a full block takes the other branch.
            if (count < (RateBytes - pendingCount)) {
                Array.Copy(data, offset, PendingBlock, pendingCount, count);
                pendingCount += count;
            } else {
                var consumed = 0;

                // Example with a 136-byte rate, 100 bytes pending and 300 new bytes: 36 bytes
                // complete the pending block, which is absorbed. Of the 264 bytes left, 136 are
                // absorbed as one whole block. The last 128 bytes, copied from offset + 172,
                // become the new pending data.
                if (pendingCount > 0) {
                    consumed = RateBytes - pendingCount;
                    Array.Copy(data, offset, PendingBlock, pendingCount, consumed);
                    AbsorbBlocks(PendingBlock, RateBytes);
                }

                if ((count - consumed) >= RateBytes) {
                    var blocks = new byte[count - consumed - ((count - consumed) % RateBytes)];
                    Array.Copy(data, offset + consumed, blocks, 0, blocks.Length);
                    AbsorbBlocks(blocks, blocks.Length);
                }

                pendingCount = (count - consumed) % RateBytes;
                if (pendingCount > 0) {
                    Array.Copy(data, offset + (count - pendingCount), PendingBlock, 0, pendingCount);
                }
            }
        }

        public override void Initialize() {
            pendingCount = 0;
            Lanes = new ulong[5][];
            for (var i = 0; i < Lanes.Length; i++) {
                Lanes[i] = new ulong[5];
            }
            PendingBlock = new byte[144];
        }

        private byte[] PadBlock(byte[] block, int length) {

            // Rounds up to the next multiple of the rate, so a length of 0 yields one full block
            // of padding. The length is below the rate because it comes from pendingCount.
            var paddedLength = length + RateBytes - (length % RateBytes);
            var padded = new byte[paddedLength];

            Array.Copy(block, 0, padded, 0, length);

            // True only when one byte is left in the block, so the domain bits and the final 0x80
            // bit share that byte: 0x06 | 0x80 = 0x86, or 0x01 | 0x80 = 0x81.
            if ((length % RateBytes) > (RateBytes - 2)) {
                padded[length] = (byte)(keccakPadding ? 0x81 : 0x86);
            } else {
                if (keccakPadding) {
                    padded[length] = 0x01;
                } else {
                    padded[length] = 0x06;
                }

                padded[paddedLength - 1] = 0x80;
            }
            return padded;
        }

        protected void AbsorbBlocks(byte[] data, int length) {
            if ((length % RateBytes) != 0) {
                throw new CngException("The message size must be an integral multiple of the block size.");
            }

            var laneCount = RateBytes / 8;

            for (var block = 0; block < (length / RateBytes); block++) {
                for (var y = 0; y < 5; y++) {
                    for (var x = 0; x < 5; x++) {
                        if ((x + 5 * y) < laneCount) {
                            // Lanes are read little-endian from consecutive 8-byte slots. For
                            // example, with a 136-byte rate (17 lanes), lane x=1, y=3 is number 16
                            // and comes from bytes 128..135 of the block.
                            Lanes[x][y] ^= ReadLane(data, ((x + (block * laneCount) + (5 * y)) * 8));
                        }
                    }
                }

                Permute(Lanes);
            }
        }

        private static ulong ReadLane(byte[] data, int index) {
            return ((ulong)(uint)(data[index + 7] & 0xFF) << 56)
                  | ((ulong)(uint)(data[index + 6] & 0xFF) << 48)
                  | ((ulong)(uint)(data[index + 5] & 0xFF) << 40)
                  | ((ulong)(uint)(data[index + 4] & 0xFF) << 32)
                  | ((ulong)(uint)(data[index + 3] & 0xFF) << 24)
                  | ((ulong)(uint)(data[index + 2] & 0xFF) << 16)
                  | ((ulong)(uint)(data[index + 1] & 0xFF) << 8)
                  | ((uint)data[index] & 0xFF);
        }
        private static void Permute(ulong[][] lanes) {
            for (var round = 0; round < 24; round++) {
                Round(lanes, KeccakRoundConstants[round]);
            }
        }
        private static void Round(ulong[][] lanes, ulong roundConstant) {
            var columns = new ulong[5];
            var theta = new ulong[5];
            var rotated = new ulong[][] { new ulong[5], new ulong[5], new ulong[5], new ulong[5], new ulong[5] };
            for (var x = 0; x < 5; x++) {
                // Theta: each column's parity is combined with the column to its left and the
                // column to its right rotated by one bit, and the result is XORed into every lane
                // of the column.
                columns[x] = lanes[x][0] ^ lanes[x][1] ^ lanes[x][2] ^ lanes[x][3] ^ lanes[x][4];
            }
            for (var x = 0; x < 5; x++) {
                theta[x] = columns[(x + 4) % 5] ^ ((columns[(x + 1) % 5] << 1) | (columns[(x + 1) % 5] >> 63));
            }

            for (var x = 0; x < 5; x++) {
                for (var y = 0; y < 5; y++) {
                    lanes[x][y] = lanes[x][y] ^ theta[x];
                }
            }
            for (var x = 0; x < 5; x++) {
                for (var y = 0; y < 5; y++) {
                    // Rho and pi in one step: each lane is rotated by its table amount and moved
                    // to position (y, 2x + 3y mod 5). For lane (0,0) the amount is 0, and C# masks
                    // a ulong shift of 64 to 0, so the lane passes through unchanged.
                    rotated[y][Mod((2 * x) + (3 * y), 5)] = (lanes[x][y] << (int)KeccakRotations[x][y]) | (lanes[x][y] >> (64 - (int)KeccakRotations[x][y]));
                }
            }

            for (var x = 0; x < 5; x++) {
                for (var y = 0; y < 5; y++) {
                    // Chi: each lane is XORed with the complement of the next lane along x, ANDed
                    // with the lane after that.
                    lanes[x][y] = rotated[x][y] ^ (~rotated[Mod(x + 1, 5)][y] & rotated[Mod(x + 2, 5)][y]);
                }
            }

            // Iota: only lane (0,0) takes the round constant.
            lanes[0][0] = lanes[0][0] ^ roundConstant;
        }

        private static int Mod(int value, int modulus) {
            // Reduces into 0..modulus-1 even for negative values; for example, Mod(-1, 5) is 4,
            // while -1 % 5 is -1.
            if (modulus < 0) {
                return Mod(-value, -modulus);
            }

            var result = value % modulus;

            if (result < 0) {
                result += modulus;
            }

            return result;
        }
    }
}
