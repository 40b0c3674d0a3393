using System;
using System.Security.Cryptography;

namespace Certificates
{
    /// <summary>
    /// Base of the Triple DES algorithms: 64-bit blocks, CBC without padding by default.
    /// </summary>
    internal abstract class DesAlgorithmBase : SymmetricAlgorithmBase
    {
        protected DesAlgorithmBase()
        {
            LegalBlockSizesValue = new KeySizes[] { new KeySizes(64, 64, 0) };
            BlockSizeValue = 64;
            FeedbackSizeValue = 64;
            ModeValue = CipherMode.CBC;
            PaddingValue = PaddingMode.None;
        }

        public override void GenerateKey()
        {
            SetKey(CryptoCompat.GenerateRandomBytes(KeySizeValue / 8));
        }

        public override void GenerateIV()
        {
            SetIV(CryptoCompat.GenerateRandomBytes(BlockSizeValue / 8));
        }

        /// <summary>
        /// Sets odd parity on the 8 key bytes at offset; DES ignores the parity bits.
        /// </summary>
        internal static void SetOddParity(byte[] key, int offset)
        {
            for (int i = offset; i < offset + 8; i++)
            {
                int b = key[i] & 0xFE;
                int ones = 0;
                for (int v = b; v != 0; v >>= 1)
                {
                    ones += v & 1;
                }
                key[i] = (byte)(b | ((ones & 1) == 0 ? 1 : 0));
            }
        }
    }

    /// <summary>
    /// Single DES (FIPS 46-3). The statics work on a block held as two words loaded little-endian
    /// (as TripleDesCore loads them) and on a schedule of 32 words: two per round, each holding
    /// four of the round key's 6-bit groups.
    /// </summary>
    internal class DesAlgorithm : DesAlgorithmBase
    {
        private static readonly byte[] InitialPermutation = {
            58, 50, 42, 34, 26, 18, 10, 2, 60, 52, 44, 36, 28, 20, 12, 4,
            62, 54, 46, 38, 30, 22, 14, 6, 64, 56, 48, 40, 32, 24, 16, 8,
            57, 49, 41, 33, 25, 17, 9, 1, 59, 51, 43, 35, 27, 19, 11, 3,
            61, 53, 45, 37, 29, 21, 13, 5, 63, 55, 47, 39, 31, 23, 15, 7 };

        private static readonly byte[] KeyPermutation1 = {
            57, 49, 41, 33, 25, 17, 9, 1, 58, 50, 42, 34, 26, 18,
            10, 2, 59, 51, 43, 35, 27, 19, 11, 3, 60, 52, 44, 36,
            63, 55, 47, 39, 31, 23, 15, 7, 62, 54, 46, 38, 30, 22,
            14, 6, 61, 53, 45, 37, 29, 21, 13, 5, 28, 20, 12, 4 };

        private static readonly byte[] KeyPermutation2 = {
            14, 17, 11, 24, 1, 5, 3, 28, 15, 6, 21, 10,
            23, 19, 12, 4, 26, 8, 16, 7, 27, 20, 13, 2,
            41, 52, 31, 37, 47, 55, 30, 40, 51, 45, 33, 48,
            44, 49, 39, 56, 34, 53, 46, 42, 50, 36, 29, 32 };

        private static readonly byte[] KeyShifts = { 1, 1, 2, 2, 2, 2, 2, 2, 1, 2, 2, 2, 2, 2, 2, 1 };

        private static readonly byte[] RoundPermutation = {
            16, 7, 20, 21, 29, 12, 28, 17, 1, 15, 23, 26, 5, 18, 31, 10,
            2, 8, 24, 14, 32, 27, 3, 9, 19, 13, 30, 6, 22, 11, 4, 25 };

        private static readonly byte[,] SBoxes = {
            { 14, 4, 13, 1, 2, 15, 11, 8, 3, 10, 6, 12, 5, 9, 0, 7, 0, 15, 7, 4, 14, 2, 13, 1, 10, 6, 12, 11, 9, 5, 3, 8,
              4, 1, 14, 8, 13, 6, 2, 11, 15, 12, 9, 7, 3, 10, 5, 0, 15, 12, 8, 2, 4, 9, 1, 7, 5, 11, 3, 14, 10, 0, 6, 13 },
            { 15, 1, 8, 14, 6, 11, 3, 4, 9, 7, 2, 13, 12, 0, 5, 10, 3, 13, 4, 7, 15, 2, 8, 14, 12, 0, 1, 10, 6, 9, 11, 5,
              0, 14, 7, 11, 10, 4, 13, 1, 5, 8, 12, 6, 9, 3, 2, 15, 13, 8, 10, 1, 3, 15, 4, 2, 11, 6, 7, 12, 0, 5, 14, 9 },
            { 10, 0, 9, 14, 6, 3, 15, 5, 1, 13, 12, 7, 11, 4, 2, 8, 13, 7, 0, 9, 3, 4, 6, 10, 2, 8, 5, 14, 12, 11, 15, 1,
              13, 6, 4, 9, 8, 15, 3, 0, 11, 1, 2, 12, 5, 10, 14, 7, 1, 10, 13, 0, 6, 9, 8, 7, 4, 15, 14, 3, 11, 5, 2, 12 },
            { 7, 13, 14, 3, 0, 6, 9, 10, 1, 2, 8, 5, 11, 12, 4, 15, 13, 8, 11, 5, 6, 15, 0, 3, 4, 7, 2, 12, 1, 10, 14, 9,
              10, 6, 9, 0, 12, 11, 7, 13, 15, 1, 3, 14, 5, 2, 8, 4, 3, 15, 0, 6, 10, 1, 13, 8, 9, 4, 5, 11, 12, 7, 2, 14 },
            { 2, 12, 4, 1, 7, 10, 11, 6, 8, 5, 3, 15, 13, 0, 14, 9, 14, 11, 2, 12, 4, 7, 13, 1, 5, 0, 15, 10, 3, 9, 8, 6,
              4, 2, 1, 11, 10, 13, 7, 8, 15, 9, 12, 5, 6, 3, 0, 14, 11, 8, 12, 7, 1, 14, 2, 13, 6, 15, 0, 9, 10, 4, 5, 3 },
            { 12, 1, 10, 15, 9, 2, 6, 8, 0, 13, 3, 4, 14, 7, 5, 11, 10, 15, 4, 2, 7, 12, 9, 5, 6, 1, 13, 14, 0, 11, 3, 8,
              9, 14, 15, 5, 2, 8, 12, 3, 7, 0, 4, 10, 1, 13, 11, 6, 4, 3, 2, 12, 9, 5, 15, 10, 11, 14, 1, 7, 6, 0, 8, 13 },
            { 4, 11, 2, 14, 15, 0, 8, 13, 3, 12, 9, 7, 5, 10, 6, 1, 13, 0, 11, 7, 4, 9, 1, 10, 14, 3, 5, 12, 2, 15, 8, 6,
              1, 4, 11, 13, 12, 3, 7, 14, 10, 15, 6, 8, 0, 5, 9, 2, 6, 11, 13, 8, 1, 4, 10, 7, 9, 5, 0, 15, 14, 2, 3, 12 },
            { 13, 2, 8, 4, 6, 15, 11, 1, 10, 9, 3, 14, 5, 0, 12, 7, 1, 15, 13, 8, 10, 3, 7, 4, 12, 5, 6, 11, 0, 14, 9, 2,
              7, 11, 4, 1, 9, 12, 14, 2, 0, 6, 10, 13, 15, 3, 5, 8, 2, 1, 14, 7, 4, 10, 8, 13, 15, 12, 9, 0, 3, 5, 6, 11 } };

        // Combined S-box and P permutation for each of the eight 6-bit groups.
        private static readonly uint[,] SpTable = new uint[8, 64];
        // Initial and final permutation, one table of 256 entries per input byte.
        private static readonly ulong[,] InitialTable = new ulong[8, 256];
        private static readonly ulong[,] FinalTable = new ulong[8, 256];

        static DesAlgorithm()
        {
            for (int box = 0; box < 8; box++)
            {
                for (int input = 0; input < 64; input++)
                {
                    int row = ((input >> 4) & 2) | (input & 1);
                    int column = (input >> 1) & 15;
                    uint value = (uint)SBoxes[box, row * 16 + column] << (28 - 4 * box);
                    SpTable[box, input] = (uint)Permute(value, 32, RoundPermutation, 32);
                }
            }
            byte[] finalPermutation = new byte[64];
            for (int i = 0; i < 64; i++)
            {
                finalPermutation[InitialPermutation[i] - 1] = (byte)(i + 1);
            }
            for (int position = 0; position < 8; position++)
            {
                for (int b = 0; b < 256; b++)
                {
                    ulong input = (ulong)b << (56 - 8 * position);
                    InitialTable[position, b] = Permute(input, 64, InitialPermutation, 64);
                    FinalTable[position, b] = Permute(input, 64, finalPermutation, 64);
                }
            }
        }

        /// <summary>
        /// Output bit i (counted from the top, 1-based in the table) is input bit table[i].
        /// </summary>
        private static ulong Permute(ulong input, int inputBits, byte[] table, int outputBits)
        {
            ulong output = 0;
            for (int i = 0; i < outputBits; i++)
            {
                ulong bit = (input >> (inputBits - table[i])) & 1;
                output |= bit << (outputBits - 1 - i);
            }
            return output;
        }

        private static ulong PermuteBytes(ulong input, ulong[,] table)
        {
            ulong output = 0;
            for (int position = 0; position < 8; position++)
            {
                output |= table[position, (int)(input >> (56 - 8 * position)) & 0xFF];
            }
            return output;
        }

        public DesAlgorithm()
        {
            LegalKeySizesValue = new KeySizes[] { new KeySizes(64, 64, 0) };
            KeySizeValue = 64;
        }

        public override ICryptoTransform CreateEncryptor(byte[] rgbKey, byte[] rgbIV)
        {
            return new DesEncryptor(rgbKey, rgbIV, ModeValue, PaddingValue, FeedbackSizeValue);
        }

        public override ICryptoTransform CreateDecryptor(byte[] rgbKey, byte[] rgbIV)
        {
            return new DesDecryptor(rgbKey, rgbIV, ModeValue, PaddingValue, FeedbackSizeValue);
        }

        /// <summary>
        /// Builds the encryption schedule of the 8-byte key at offset.
        /// </summary>
        internal static void ExpandKey(byte[] key, int offset, uint[] schedule)
        {
            ulong keyBits = 0;
            for (int i = 0; i < 8; i++)
            {
                keyBits = (keyBits << 8) | key[offset + i];
            }
            ulong permuted = Permute(keyBits, 64, KeyPermutation1, 56);
            uint c = (uint)(permuted >> 28) & 0x0FFFFFFF;
            uint d = (uint)permuted & 0x0FFFFFFF;
            for (int round = 0; round < 16; round++)
            {
                for (int s = 0; s < KeyShifts[round]; s++)
                {
                    c = ((c << 1) | (c >> 27)) & 0x0FFFFFFF;
                    d = ((d << 1) | (d >> 27)) & 0x0FFFFFFF;
                }
                ulong roundKey = Permute(((ulong)c << 28) | d, 56, KeyPermutation2, 48);
                uint high = 0;
                uint low = 0;
                for (int group = 0; group < 4; group++)
                {
                    high |= (uint)((roundKey >> (42 - 6 * group)) & 0x3F) << (24 - 8 * group);
                    low |= (uint)((roundKey >> (18 - 6 * group)) & 0x3F) << (24 - 8 * group);
                }
                schedule[2 * round] = high;
                schedule[2 * round + 1] = low;
            }
        }

        private static uint RoundFunction(uint right, uint keyHigh, uint keyLow)
        {
            uint result = 0;
            for (int group = 0; group < 8; group++)
            {
                int rotate = (4 * group + 31) & 31;
                uint expanded = ((right << rotate) | (right >> ((32 - rotate) & 31))) >> 26;
                uint keyGroup = ((group < 4 ? keyHigh : keyLow) >> (24 - 8 * (group & 3))) & 0x3F;
                result ^= SpTable[group, expanded ^ keyGroup];
            }
            return result;
        }

        private static void Crypt(uint[] words, uint[] schedule, bool decrypt)
        {
            ulong block = ((ulong)SwapBytes(words[0]) << 32) | SwapBytes(words[1]);
            block = PermuteBytes(block, InitialTable);
            uint left = (uint)(block >> 32);
            uint right = (uint)block;
            for (int round = 0; round < 16; round++)
            {
                int k = decrypt ? 15 - round : round;
                uint next = left ^ RoundFunction(right, schedule[2 * k], schedule[2 * k + 1]);
                left = right;
                right = next;
            }
            block = PermuteBytes(((ulong)right << 32) | left, FinalTable);
            words[0] = SwapBytes((uint)(block >> 32));
            words[1] = SwapBytes((uint)block);
        }

        private static uint SwapBytes(uint value)
        {
            return (value >> 24) | ((value >> 8) & 0xFF00) | ((value << 8) & 0xFF0000) | (value << 24);
        }

        /// <summary>Encrypts one block in place.</summary>
        internal static void EncryptBlock(uint[] words, uint[] schedule)
        {
            Crypt(words, schedule, false);
        }

        /// <summary>Decrypts one block in place with the encryption schedule.</summary>
        internal static void DecryptBlock(uint[] words, uint[] schedule)
        {
            Crypt(words, schedule, true);
        }

        internal static void CryptBlock(byte[] block, uint[] schedule, bool decrypt)
        {
            uint[] words = { BitConverter.ToUInt32(block, 0), BitConverter.ToUInt32(block, 4) };
            Crypt(words, schedule, decrypt);
            Array.Copy(BitConverter.GetBytes(words[0]), 0, block, 0, 4);
            Array.Copy(BitConverter.GetBytes(words[1]), 0, block, 4, 4);
        }
    }

    internal class DesEncryptor : BlockCipherTransform
    {
        private uint[] schedule = new uint[32];

        internal DesEncryptor(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, int feedbackSize) : base(iv, 8, 8, mode, padding, feedbackSize)
        {
            DesAlgorithm.ExpandKey(key, 0, schedule);
            supportsReuse = true;
            supportsMultipleBlocks = true;
        }

        protected override void TransformCurrentBlock()
        {
            DesAlgorithm.CryptBlock(chainBlock, schedule, false);
        }
    }

    internal class DesDecryptor : CipherModeTransform
    {
        private uint[] schedule = new uint[32];

        internal DesDecryptor(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, int feedbackSize) : base(iv, 8, 8, mode, padding, feedbackSize)
        {
            DesAlgorithm.ExpandKey(key, 0, schedule);
            supportsReuse = true;
            supportsMultipleBlocks = true;
        }

        protected override void TransformCurrentBlock()
        {
            // The feedback and counter modes run the cipher forward in both directions.
            bool forward = cipherMode == CipherMode.CFB || cipherMode == CipherMode.OFB || cipherMode == (CipherMode)6;
            DesAlgorithm.CryptBlock(chainBlock, schedule, !forward);
        }
    }
}
