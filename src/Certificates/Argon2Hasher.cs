/*
 * Derives an 80-byte key from a password with an Argon2-style memory-hard construction built on
 * BLAKE2b. The cost parameters, password and salt are hashed into a 64-byte seed. InitHash and
 * ReadHash stretch that seed into the first two 1024-byte blocks of every lane. Passes over four
 * slices then fill each remaining block with FillBlock, combining the previous block with a
 * reference block. The reference position comes from the previous block's content or from
 * generated address blocks, depending on the variant. The last blocks of all lanes are XORed and
 * hashed down to the output; the fields must be set before DeriveKey reads them.
 */
using System;
using System.Security.Cryptography;

namespace Certificates
{
    /// <summary>
    /// Argon2, key-deriver function.
    /// </summary>
    internal class Argon2Hasher
    {
        /// <summary>
        /// Fixed output size in bytes with no setter. It is also hashed into the seed, so changing
        /// it changes every output byte, not just the length.
        /// </summary>
        private int outputLength = 80;

        /// <summary>
        /// DeriveKey compares the variant against the literals 0 and 2; any other value gives
        /// data-independent addressing throughout.
        /// </summary>
        private const int VariantD = 0;
        private const int VariantI = 1;
        private const int VariantId = 2;
        private int variant;
        private int passes;
        private int memoryCost;
        private int parallelism;
        private byte[] salt;

        #region property function

        public void SetVariant(int value)
        {
            variant = value;
        }

        public void SetPasses(int value)
        {
            passes = value;
        }

        public void SetMemoryCost(int value)
        {
            memoryCost = value;
        }

        public void SetParallelism(int value)
        {
            parallelism = value;
        }

        public void SetSalt(byte[] value)
        {
            salt = value;
        }

        #endregion

        /// <summary>
        /// Matches the name case-insensitively; an unrecognized name leaves the current variant
        /// unchanged.
        /// </summary>
        public void SetVariantByName(string name)
        {
            if (ByteArrayHelper.EqualsIgnoreCase(name, "Argon2d"))
            {
                variant = 0;
            }
            else if (ByteArrayHelper.EqualsIgnoreCase(name, "Argon2i"))
            {
                variant = 1;
            }
            else if (ByteArrayHelper.EqualsIgnoreCase(name, "Argon2id"))
            {
                variant = 2;
            }
        }

        public byte[] DeriveKey(byte[] password, int offset, int length)
        {
            // Each parameter goes in as a 4-byte little-endian integer in this fixed order, and
            // the password and salt are length-prefixed, so the seed depends on every setting.
            Blake2bAlgorithm hash = (Blake2bAlgorithm)CryptoCompat.CreateHashAlgorithm("blake2B");

            hash.TransformBlock(IntToBytes(parallelism), 0, 4, null, 0);
            hash.TransformBlock(IntToBytes(outputLength), 0, 4, null, 0);
            hash.TransformBlock(IntToBytes(memoryCost), 0, 4, null, 0);
            hash.TransformBlock(IntToBytes(passes), 0, 4, null, 0);

            hash.TransformBlock(IntToBytes(19), 0, 4, null, 0);
            hash.TransformBlock(IntToBytes(variant), 0, 4, null, 0);

            hash.TransformBlock(IntToBytes(length), 0, 4, null, 0);
            hash.TransformBlock(password, offset, length, null, 0);

            hash.TransformBlock(IntToBytes(salt.Length), 0, 4, null, 0);
            hash.TransformBlock(salt, 0, salt.Length, null, 0);

            // Two zero lengths with no bytes after them close the seed input.
            hash.TransformBlock(IntToBytes(0), 0, 4, null, 0);
            hash.TransformFinalBlock(IntToBytes(0), 0, 4);

            byte[] initialHash = CryptoCompat.GetHashValue(hash);


            // Example: memoryCost 4096 and parallelism 4 give segmentLength 256, laneLength 1024
            // and 4096 blocks, which is 4 MiB. A memoryCost that is not a multiple of 4 ×
            // parallelism is rounded down.
            int segmentLength = memoryCost / (4 * parallelism);
            int laneLength = 4 * segmentLength;
            int blockCount = laneLength * parallelism;

            // Blocks are interleaved by index: index i of lane l starts at byte (l + parallelism ×
            // i) × 1024. With 4 lanes, lane 1 index 2 sits at (1 + 8) × 1024.
            byte[] memory = new byte[blockCount * 1024];

            for (int lane = 0; lane < parallelism; lane++)
            {
                // Block 0 of each lane is the 1024-byte hash of the seed, the value 0 and the lane
                // number.
                hash = InitHash(hash, 1024);

                hash.TransformBlock(initialHash, 0, 64, null, 0);
                hash.TransformBlock(IntToBytes(0), 0, 4, null, 0);
                hash.TransformFinalBlock(IntToBytes(lane), 0, 4);
                ReadHash(hash, 1024, memory, lane * 1024);
            }

            // Block 1 of each lane uses 1 in place of 0 and lands at (lane + parallelism) × 1024,
            // which is index 1 of that lane.
            for (int lane = 0; lane < parallelism; lane++)
            {
                hash = InitHash(hash, 1024);

                hash.TransformBlock(initialHash, 0, 64, null, 0);
                hash.TransformBlock(IntToBytes(1), 0, 4, null, 0);
                hash.TransformFinalBlock(IntToBytes(lane), 0, 4);
                ReadHash(hash, 1024, memory, (lane + parallelism) * 1024);
            }

            // Blocks 0 and 1 already exist, so only the first slice of pass 0 starts at index 2;
            // startIndex becomes 0 after that slice.
            int startIndex = 2;
            // Variant 0 takes reference positions from block contents throughout. Variant 2
            // switches to contents from pass 0 slice 2 onward and keeps that for later passes.
            // Other values use generated address blocks.
            bool dataDependent = variant == 0;

            byte[] addressBlock = new byte[1024];

            for (int pass = 0; pass < passes; pass++)
            {
                for (int slice = 0; slice < 4; slice++)
                {
                    if (pass == 0 && slice == 2 && variant == 2)
                    {
                        dataDependent = true;
                    }

                    for (int lane = 0; lane < parallelism; lane++)
                    {
                        for (int index = startIndex; index < segmentLength; index++)
                        {
                            int currentIndex = slice * segmentLength + index;
                            // Index 0 of the lane wraps to the lane's last block as its
                            // predecessor, which can only happen from the second pass on.
                            int previousIndex = currentIndex == 0 ? laneLength - 1 : currentIndex - 1;

                            int pseudoRandLow = 0;
                            int pseudoRandHigh = 0;

                            if (dataDependent)
                            {
                                // The first eight bytes of this lane's previous block give the two
                                // 32-bit values.
                                pseudoRandLow = ReadInt32(memory, (lane + parallelism * previousIndex) * 1024);
                                pseudoRandHigh = ReadInt32(memory, (lane + parallelism * previousIndex) * 1024 + 4);
                            }
                            else
                            {
                                // A new address block is made at the first processed index of a
                                // segment and then every 128 indices, since one 1024-byte block
                                // holds 128 pairs of 32-bit values. The counter index / 128 + 1
                                // makes successive blocks differ.
                                if (index == startIndex || index % 128 == 0)
                                {
                                    byte[] inputBlock = new byte[1024];

                                    WriteInt64(inputBlock, 0, pass);
                                    WriteInt64(inputBlock, 8, lane);
                                    WriteInt64(inputBlock, 16, slice);
                                    WriteInt64(inputBlock, 24, blockCount);
                                    WriteInt64(inputBlock, 32, passes);
                                    WriteInt64(inputBlock, 40, variant);
                                    WriteInt64(inputBlock, 48, index / 128 + 1);

                                    byte[] tempBlock = new byte[1024];

                                    // With the zero block as both output and previous, FillBlock
                                    // compresses the input block alone; doing this twice yields
                                    // the address block.
                                    FillBlock(tempBlock, 0, tempBlock, 0, inputBlock, 0);

                                    addressBlock = new byte[1024];

                                    FillBlock(addressBlock, 0, addressBlock, 0, tempBlock, 0);
                                }

                                pseudoRandLow = ReadInt32(addressBlock, 8 * (index % 128));
                                pseudoRandHigh = ReadInt32(addressBlock, 8 * (index % 128) + 4);
                            }

                            // The first slice of pass 0 references only its own lane. Elsewhere
                            // the high value, read as unsigned, picks the lane: 0xFFFFFFFF with 4
                            // lanes gives lane 3.
                            int refLane = pass == 0 && slice == 0 ? lane : (int)((pseudoRandHigh & 0xFFFFFFFFL) % parallelism);
                            // In pass 0 the window starts at the lane's beginning. Later it starts
                            // at the slice after the current one, and slice 3 wraps to slice 0.
                            int startPosition = pass == 0 ? 0 : (slice + 1) % 4 * segmentLength;
                            int areaEnd;

                            if (refLane == lane)
                            {
                                areaEnd = previousIndex;
                            }
                            else
                            {
                                // Other lanes can be referenced only up to the start of the
                                // current slice; at index 0 one more block is excluded.
                                areaEnd = segmentLength * slice;

                                if (index == 0)
                                {
                                    areaEnd = (areaEnd + laneLength - 1) % laneLength;
                                }
                            }

                            // Modular distance from startPosition to areaEnd. Example: pass 0, own
                            // lane, index 2 of slice 0 gives previousIndex 1 and start 0, so
                            // areaSize is 1 and the reference must be block 0.
                            int areaSize = (areaEnd + laneLength - startPosition) % laneLength;
                            // Squaring and keeping the top 32 bits biases the pick toward recent
                            // blocks. Low 0x80000000 gives squared 0x40000000; with areaSize 500,
                            // scaled is 125 and relativePosition is 374.
                            int squared = (int)((pseudoRandLow & 0xFFFFFFFFL) * (pseudoRandLow & 0xFFFFFFFFL) >> 32);
                            int scaled = (int)((areaSize & 0xFFFFFFFFL) * (squared & 0xFFFFFFFFL) >> 32);
                            int relativePosition = areaSize - 1 - scaled;
                            int refIndex = (startPosition + relativePosition) % laneLength;

                            // The slot gets previous and reference mixed, XORed into its current
                            // contents; in pass 0 those contents are still zero.
                            FillBlock(memory, (lane + parallelism * currentIndex) * 1024, memory, (lane + parallelism * previousIndex) * 1024, memory, (refLane + parallelism * refIndex) * 1024);
                        }
                    }

                    startIndex = 0;
                }
            }

            byte[] finalBlock = new byte[1024];

            // Starts from lane 0's last block; the loop XORs in the last block of every other
            // lane.
            Array.Copy(memory, parallelism * (laneLength - 1) * 1024, finalBlock, 0, 1024);

            for (int lane = 1; lane < parallelism; lane++)
            {
                XorBytes(finalBlock, 0, finalBlock, 0, memory, (lane + parallelism * (laneLength - 1)) * 1024, 1024);
            }

            byte[] result = new byte[outputLength];

            // The output comes from the variable-length hash of the combined block, sized to
            // outputLength.
            hash = InitHash(hash, outputLength);

            hash.TransformFinalBlock(finalBlock, 0, 1024);
            ReadHash(hash, outputLength, result, 0);

            return result;
        }

        /// <summary>
        /// Little-endian 4 bytes, so 1024 gives 00 04 00 00.
        /// </summary>
        private byte[] IntToBytes(int value)
        {
            return new byte[] { (byte)(value & 0xFF), (byte)((value >> 8) & 0xFF), (byte)((value >> 16) & 0xFF), (byte)((value >> 24) & 0xFF) };
        }

        /// <summary>
        /// Processes only lengths that are a multiple of 16, in 16-byte steps; its single caller
        /// passes 1024.
        /// </summary>
        private void XorBytes(byte[] dest, int destOffset, byte[] left, int leftOffset, byte[] right, int rightOffset, int length)
        {
            if ((length & 15) == 0)
            {
                while (length >= 16)
                {
                    length -= 16;
                    for (int i = 0; i < 16; i++)
                    {
                        dest[destOffset++] = (byte)(left[leftOffset++] ^ right[rightOffset++]);
                    }
                }
            }
        }

        private int ReadInt32(byte[] buffer, int offset)
        {
            return (buffer[offset] & 0xFF) | ((buffer[offset + 1] & 0xFF) << 8) | ((buffer[offset + 2] & 0xFF) << 16) | ((buffer[offset + 3] & 0xFF) << 24);
        }

        private void WriteInt32(byte[] buffer, int offset, int value)
        {
            buffer[offset] = (byte)value;
            buffer[offset + 1] = (byte)(value >> 8);
            buffer[offset + 2] = (byte)(value >> 16);
            buffer[offset + 3] = (byte)(value >> 24);
        }

        private void WriteInt64(byte[] buffer, int offset, long value)
        {
            buffer[offset] = (byte)value;
            buffer[offset + 1] = (byte)(value >> 8);
            buffer[offset + 2] = (byte)(value >> 16);
            buffer[offset + 3] = (byte)(value >> 24);
            buffer[offset + 4] = (byte)(value >> 32);
            buffer[offset + 5] = (byte)(value >> 40);
            buffer[offset + 6] = (byte)(value >> 48);
            buffer[offset + 7] = (byte)(value >> 56);
        }

        /// <summary>
        /// Caps the digest length at 64 and hashes the full requested size first as a 4-byte value,
        /// so outputs of different sizes differ.
        /// </summary>
        private Blake2bAlgorithm InitHash(Blake2bAlgorithm hash, int outputSize)
        {
            hash.Initialize();

            hash.SetDigestLength(outputSize > 64 ? 64 : outputSize);
            hash.TransformBlock(IntToBytes(outputSize), 0, 4, null, 0);

            return hash;
        }

        /// <summary>
        /// For sizes over 64, each round emits the first 32 bytes of the current 64-byte digest and
        /// rehashes that digest. 1024 bytes take 30 rounds of 32 plus a final 64, and 80 bytes take
        /// one round of 32 plus a 48-byte digest.
        /// </summary>
        private Blake2bAlgorithm ReadHash(Blake2bAlgorithm hash, int outputSize, byte[] output, int offset)
        {
            int position = offset;

            byte[] digest = null;

            while (outputSize > 64)
            {
                digest = CryptoCompat.GetHashValue(hash);
                Array.Copy(digest, 0, output, position, 32);
                position += 32;
                outputSize -= 32;

                hash.Initialize();
                hash.SetDigestLength(outputSize > 64 ? 64 : outputSize);
                hash.TransformFinalBlock(digest, 0, 64);
            }

            digest = CryptoCompat.GetHashValue(hash);
            Array.Copy(digest, 0, output, position, outputSize);

            return hash;
        }

        /// <summary>
        /// Returns the upper 32 bits of the unsigned 64-bit product of x and y, built from 16-bit
        /// halves. MulLow returns the lower 32 bits, which wrap naturally in int arithmetic.
        /// </summary>
        private int MulHigh(int x, int y)
        {
            int xHigh = x >> 16 & 0xFFFF;
            int xLow = x & 0xFFFF;
            int yHigh = y >> 16 & 0xFFFF;
            int yLow = y & 0xFFFF;
            int carry = ((xHigh * yLow + xLow * yHigh & 0xFFFF) + (xLow * yLow >> 16 & 0xFFFF)) >> 16;
            int middle = (int)((long)xHigh * yLow + (long)xLow * yHigh >> 16);

            return (middle & 0xFFFFF) + xHigh * yHigh + carry;
        }

        private int MulLow(int x, int y)
        {
            int xHigh = x >> 16 & 0xFFFF;
            int xLow = x & 0xFFFF;
            int yHigh = y >> 16 & 0xFFFF;
            int yLow = y & 0xFFFF;

            return ((xHigh * yLow + xLow * yHigh & 0xFFFF) << 16) + xLow * yLow;
        }

        /// <summary>
        /// Each 64-bit word is an int pair, with the high half at the even index. The steps set a =
        /// a + b + 2·lo(a)·lo(b) and rotate d ^ a right by 32. The same then runs on c and d,
        /// rotating b ^ c right by 24. A second round uses rotations of 16 for d and 63 for b.
        /// </summary>
        private void MixWords(int[] v, int a, int b, int c, int d)
        {
            int high = 0;
            int low = 0;
            long sum = 0;

            high = MulHigh(v[a + 1], v[b + 1]);
            low = MulLow(v[a + 1], v[b + 1]);
            // Doubles the 64-bit product: the high word shifts left and takes the low word's top
            // bit.
            high = (high << 1) + ((low >> 24 & 0xFF) >> 7);
            low <<= 1;

            // Adds the low halves in 64-bit arithmetic so the carry, sum >> 32, moves into the
            // high half.
            sum = (v[a + 1] & 0xFFFFFFFFL) + (v[b + 1] & 0xFFFFFFFFL) + (low & 0xFFFFFFFFL);
            v[a] += v[b] + high + (int)(sum >> 32);
            v[a + 1] = (int)(sum);

            high = v[d] ^ v[a];
            low = v[d + 1] ^ v[a + 1];
            v[d] = low;
            v[d + 1] = high;

            high = MulHigh(v[c + 1], v[d + 1]);
            low = MulLow(v[c + 1], v[d + 1]);
            high = (high << 1) + ((low >> 24 & 0xFF) >> 7);
            low <<= 1;

            sum = (v[c + 1] & 0xFFFFFFFFL) + (v[d + 1] & 0xFFFFFFFFL) + (low & 0xFFFFFFFFL);
            v[c] += v[d] + high + (int)(sum >> 32);
            v[c + 1] = (int)(sum);

            high = v[b] ^ v[c];
            low = v[b + 1] ^ v[c + 1];
            v[b] = low << 8 | high >> 24 & 0xFF;
            v[b + 1] = high << 8 | low >> 24 & 0xFF;

            high = MulHigh(v[a + 1], v[b + 1]);
            low = MulLow(v[a + 1], v[b + 1]);
            high = (high << 1) + ((low >> 24 & 0xFF) >> 7);
            low <<= 1;

            sum = (v[a + 1] & 0xFFFFFFFFL) + (v[b + 1] & 0xFFFFFFFFL) + (low & 0xFFFFFFFFL);
            v[a] += v[b] + high + (int)(sum >> 32);
            v[a + 1] = (int)(sum);

            high = v[d] ^ v[a];
            low = v[d + 1] ^ v[a + 1];
            v[d] = low << 16 ^ (high >> 16 & 0xFFFF);
            v[d + 1] = high << 16 ^ (low >> 16 & 0xFFFF);

            high = MulHigh(v[c + 1], v[d + 1]);
            low = MulLow(v[c + 1], v[d + 1]);
            high = (high << 1) + ((low >> 24 & 0xFF) >> 7);
            low <<= 1;

            sum = (v[c + 1] & 0xFFFFFFFFL) + (v[d + 1] & 0xFFFFFFFFL) + (low & 0xFFFFFFFFL);
            v[c] += v[d] + high + (int)(sum >> 32);
            v[c + 1] = (int)(sum);

            high = v[b] ^ v[c];
            low = v[b + 1] ^ v[c + 1];
            v[b] = high << 1 ^ (low >> 24 & 0xFF) >> 7;
            v[b + 1] = low << 1 ^ (high >> 24 & 0xFF) >> 7;
        }

        /// <summary>
        /// Copies 16 64-bit words, where word k is at destIndex + (k / 2) × stride + k % 2. It then
        /// mixes four columns starting (0,4,8,12) and four diagonals starting (0,5,10,15). Stride 2
        /// with start 16·i is a contiguous 128-byte row; stride 16 with start 2·i is a column of
        /// word pairs.
        /// </summary>
        private void Round(int[] dest, int destIndex, int destStride, int[] source, int sourceIndex, int sourceStride)
        {
            for (int i = 0; i < 8; i++)
            {
                dest[(destIndex + i * destStride) * 2] = source[(sourceIndex + i * sourceStride) * 2];
                dest[(destIndex + i * destStride) * 2 + 1] = source[(sourceIndex + i * sourceStride) * 2 + 1];
                dest[(destIndex + i * destStride) * 2 + 2] = source[(sourceIndex + i * sourceStride) * 2 + 2];
                dest[(destIndex + i * destStride) * 2 + 3] = source[(sourceIndex + i * sourceStride) * 2 + 3];
            }

            MixWords(dest, destIndex * 2, (destIndex + 2 * destStride) * 2, (destIndex + 4 * destStride) * 2, (destIndex + 6 * destStride) * 2);
            MixWords(dest, (destIndex + 1) * 2, (destIndex + 2 * destStride + 1) * 2, (destIndex + 4 * destStride + 1) * 2, (destIndex + 6 * destStride + 1) * 2);
            MixWords(dest, (destIndex + destStride) * 2, (destIndex + 3 * destStride) * 2, (destIndex + 5 * destStride) * 2, (destIndex + 7 * destStride) * 2);
            MixWords(dest, (destIndex + destStride + 1) * 2, (destIndex + 3 * destStride + 1) * 2, (destIndex + 5 * destStride + 1) * 2, (destIndex + 7 * destStride + 1) * 2);
            MixWords(dest, destIndex * 2, (destIndex + 2 * destStride + 1) * 2, (destIndex + 5 * destStride) * 2, (destIndex + 7 * destStride + 1) * 2);
            MixWords(dest, (destIndex + 1) * 2, (destIndex + 3 * destStride) * 2, (destIndex + 5 * destStride + 1) * 2, (destIndex + 6 * destStride) * 2);
            MixWords(dest, (destIndex + destStride) * 2, (destIndex + 3 * destStride + 1) * 2, (destIndex + 4 * destStride) * 2, (destIndex + 6 * destStride + 1) * 2);
            MixWords(dest, (destIndex + destStride + 1) * 2, (destIndex + 2 * destStride) * 2, (destIndex + 4 * destStride + 1) * 2, (destIndex + 7 * destStride) * 2);
        }

        /// <summary>
        /// Computes output ^= R ^ P(R), where R = previous ^ reference and P is the row-then-column
        /// permutation. R is complete before anything is written, so output may be the same array
        /// as previous.
        /// </summary>
        private void FillBlock(byte[] output, int outputOffset, byte[] previous, int previousOffset, byte[] reference, int referenceOffset)
        {
            int[] xored = new int[256];
            int[] rowMixed = new int[256];
            int[] columnMixed = new int[256];

            // The four bytes at 4·i are the low half and go to index i + 1, matching the
            // high-then-low pairs MixWords expects.
            for (int i = 0; i < 256; i += 2)
            {
                xored[i + 1] = ReadInt32(previous, previousOffset + 4 * i) ^ ReadInt32(reference, referenceOffset + 4 * i);
                xored[i] = ReadInt32(previous, previousOffset + 4 * i + 4) ^ ReadInt32(reference, referenceOffset + 4 * i + 4);
            }

            // Eight row passes over the XORed block, then eight column passes that read the row
            // results.
            for (int i = 0; i < 8; i++)
            {
                Round(rowMixed, 16 * i, 2, xored, 16 * i, 2);
            }

            for (int i = 0; i < 8; i++)
            {
                Round(columnMixed, 2 * i, 16, rowMixed, 2 * i, 16);
            }

            for (int i = 0; i < 256; i += 2)
            {
                WriteInt32(output, outputOffset + 4 * i, ReadInt32(output, outputOffset + 4 * i) ^ xored[i + 1] ^ columnMixed[i + 1]);
                WriteInt32(output, outputOffset + 4 * i + 4, ReadInt32(output, outputOffset + 4 * i + 4) ^ xored[i] ^ columnMixed[i]);
            }
        }
    }
}
