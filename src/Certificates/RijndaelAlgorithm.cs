namespace Certificates
{
    /// <summary>
    /// Rijndael with 128, 192 or 256-bit blocks and keys (AES is the 128-bit block case). The
    /// statics work on the block bytes in place, with the round keys as big-endian words; the
    /// decryption schedule is the same words, applied in reverse.
    /// </summary>
    class RijndaelAlgorithm : BlockCipherAlgorithm
    {
        private static readonly byte[] SBox = new byte[256];
        private static readonly byte[] InverseSBox = new byte[256];

        static RijndaelAlgorithm()
        {
            // The S-box is the multiplicative inverse in GF(2^8) followed by the affine map.
            byte p = 1;
            byte q = 1;
            do
            {
                p = (byte)(p ^ (p << 1) ^ ((p & 0x80) != 0 ? 0x1B : 0));
                q ^= (byte)(q << 1);
                q ^= (byte)(q << 2);
                q ^= (byte)(q << 4);
                if ((q & 0x80) != 0)
                {
                    q ^= 0x09;
                }
                int x = q ^ Rotate(q, 1) ^ Rotate(q, 2) ^ Rotate(q, 3) ^ Rotate(q, 4);
                SBox[p] = (byte)(x ^ 0x63);
            }
            while (p != 1);
            SBox[0] = 0x63;
            for (int i = 0; i < 256; i++)
            {
                InverseSBox[SBox[i]] = (byte)i;
            }
        }

        private static int Rotate(byte value, int shift)
        {
            return ((value << shift) | (value >> (8 - shift))) & 0xFF;
        }

        private static byte Multiply(byte a, int b)
        {
            int result = 0;
            int value = a;
            while (b != 0)
            {
                if ((b & 1) != 0)
                {
                    result ^= value;
                }
                value = (value << 1) ^ ((value & 0x80) != 0 ? 0x11B : 0);
                b >>= 1;
            }
            return (byte)result;
        }

        private static uint SubWord(uint word)
        {
            return (uint)(SBox[word >> 24] << 24 | SBox[(word >> 16) & 0xFF] << 16 | SBox[(word >> 8) & 0xFF] << 8 | SBox[word & 0xFF]);
        }

        /// <summary>
        /// Expands the key for blocks of blockBytes; both schedules receive the round-key words.
        /// Returns the number of rounds.
        /// </summary>
        internal static int ExpandKey(byte[] key, int blockBytes, uint[] encryptKeys, uint[] decryptKeys)
        {
            int keyWords = key.Length / 4;
            int blockWords = blockBytes / 4;
            int rounds = (keyWords > blockWords ? keyWords : blockWords) + 6;
            int total = (rounds + 1) * blockWords;
            for (int i = 0; i < keyWords; i++)
            {
                encryptKeys[i] = (uint)(key[4 * i] << 24 | key[4 * i + 1] << 16 | key[4 * i + 2] << 8 | key[4 * i + 3]);
            }
            uint roundConstant = 1;
            for (int i = keyWords; i < total; i++)
            {
                uint temp = encryptKeys[i - 1];
                if (i % keyWords == 0)
                {
                    temp = SubWord((temp << 8) | (temp >> 24)) ^ (roundConstant << 24);
                    roundConstant = Multiply((byte)roundConstant, 2);
                }
                else if (keyWords > 6 && i % keyWords == 4)
                {
                    temp = SubWord(temp);
                }
                encryptKeys[i] = encryptKeys[i - keyWords] ^ temp;
            }
            System.Array.Copy(encryptKeys, decryptKeys, total);
            return rounds;
        }

        private static void AddRoundKey(byte[] block, uint[] keys, int round, int blockWords)
        {
            for (int c = 0; c < blockWords; c++)
            {
                uint word = keys[round * blockWords + c];
                block[4 * c] ^= (byte)(word >> 24);
                block[4 * c + 1] ^= (byte)(word >> 16);
                block[4 * c + 2] ^= (byte)(word >> 8);
                block[4 * c + 3] ^= (byte)word;
            }
        }

        /// <summary>Row r moves left by its offset (right when inverse).</summary>
        private static void ShiftRows(byte[] block, int blockWords, bool inverse)
        {
            byte[] copy = (byte[])block.Clone();
            for (int r = 1; r < 4; r++)
            {
                int shift = (blockWords == 8 && r > 1) ? r + 1 : r;
                for (int c = 0; c < blockWords; c++)
                {
                    int source = inverse ? (c - shift + blockWords) % blockWords : (c + shift) % blockWords;
                    block[4 * c + r] = copy[4 * source + r];
                }
            }
        }

        private static void MixColumns(byte[] block, int blockWords, bool inverse)
        {
            int m0 = inverse ? 14 : 2;
            int m1 = inverse ? 11 : 3;
            int m2 = inverse ? 13 : 1;
            int m3 = inverse ? 9 : 1;
            for (int c = 0; c < blockWords; c++)
            {
                byte a0 = block[4 * c], a1 = block[4 * c + 1], a2 = block[4 * c + 2], a3 = block[4 * c + 3];
                block[4 * c] = (byte)(Multiply(a0, m0) ^ Multiply(a1, m1) ^ Multiply(a2, m2) ^ Multiply(a3, m3));
                block[4 * c + 1] = (byte)(Multiply(a0, m3) ^ Multiply(a1, m0) ^ Multiply(a2, m1) ^ Multiply(a3, m2));
                block[4 * c + 2] = (byte)(Multiply(a0, m2) ^ Multiply(a1, m3) ^ Multiply(a2, m0) ^ Multiply(a3, m1));
                block[4 * c + 3] = (byte)(Multiply(a0, m1) ^ Multiply(a1, m2) ^ Multiply(a2, m3) ^ Multiply(a3, m0));
            }
        }

        private static void SubBytes(byte[] block, int blockSize, byte[] box)
        {
            for (int i = 0; i < blockSize; i++)
            {
                block[i] = box[block[i]];
            }
        }

        internal static void EncryptBlock(byte[] block, uint[] keys, int rounds, int blockSize)
        {
            int blockWords = blockSize / 4;
            AddRoundKey(block, keys, 0, blockWords);
            for (int round = 1; round <= rounds; round++)
            {
                SubBytes(block, blockSize, SBox);
                ShiftRows(block, blockWords, false);
                if (round != rounds)
                {
                    MixColumns(block, blockWords, false);
                }
                AddRoundKey(block, keys, round, blockWords);
            }
        }

        internal static void DecryptBlock(byte[] block, uint[] keys, int rounds, int blockSize)
        {
            int blockWords = blockSize / 4;
            AddRoundKey(block, keys, rounds, blockWords);
            for (int round = rounds - 1; round >= 0; round--)
            {
                ShiftRows(block, blockWords, true);
                SubBytes(block, blockSize, InverseSBox);
                AddRoundKey(block, keys, round, blockWords);
                if (round != 0)
                {
                    MixColumns(block, blockWords, true);
                }
            }
        }
    }
}
