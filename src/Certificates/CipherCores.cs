using System;
using System.Security.Cryptography;

namespace Certificates
{
    /// <summary>
    /// RC2 (RFC 2268) with the effective key length equal to the key length. The key schedule is
    /// 64 16-bit words; blocks are four little-endian 16-bit words.
    /// </summary>
    internal class Rc2Engine : Rc2SymmetricAlgorithm
    {
        private static readonly byte[] PiTable = {
            0xD9, 0x78, 0xF9, 0xC4, 0x19, 0xDD, 0xB5, 0xED, 0x28, 0xE9, 0xFD, 0x79, 0x4A, 0xA0, 0xD8, 0x9D,
            0xC6, 0x7E, 0x37, 0x83, 0x2B, 0x76, 0x53, 0x8E, 0x62, 0x4C, 0x64, 0x88, 0x44, 0x8B, 0xFB, 0xA2,
            0x17, 0x9A, 0x59, 0xF5, 0x87, 0xB3, 0x4F, 0x13, 0x61, 0x45, 0x6D, 0x8D, 0x09, 0x81, 0x7D, 0x32,
            0xBD, 0x8F, 0x40, 0xEB, 0x86, 0xB7, 0x7B, 0x0B, 0xF0, 0x95, 0x21, 0x22, 0x5C, 0x6B, 0x4E, 0x82,
            0x54, 0xD6, 0x65, 0x93, 0xCE, 0x60, 0xB2, 0x1C, 0x73, 0x56, 0xC0, 0x14, 0xA7, 0x8C, 0xF1, 0xDC,
            0x12, 0x75, 0xCA, 0x1F, 0x3B, 0xBE, 0xE4, 0xD1, 0x42, 0x3D, 0xD4, 0x30, 0xA3, 0x3C, 0xB6, 0x26,
            0x6F, 0xBF, 0x0E, 0xDA, 0x46, 0x69, 0x07, 0x57, 0x27, 0xF2, 0x1D, 0x9B, 0xBC, 0x94, 0x43, 0x03,
            0xF8, 0x11, 0xC7, 0xF6, 0x90, 0xEF, 0x3E, 0xE7, 0x06, 0xC3, 0xD5, 0x2F, 0xC8, 0x66, 0x1E, 0xD7,
            0x08, 0xE8, 0xEA, 0xDE, 0x80, 0x52, 0xEE, 0xF7, 0x84, 0xAA, 0x72, 0xAC, 0x35, 0x4D, 0x6A, 0x2A,
            0x96, 0x1A, 0xD2, 0x71, 0x5A, 0x15, 0x49, 0x74, 0x4B, 0x9F, 0xD0, 0x5E, 0x04, 0x18, 0xA4, 0xEC,
            0xC2, 0xE0, 0x41, 0x6E, 0x0F, 0x51, 0xCB, 0xCC, 0x24, 0x91, 0xAF, 0x50, 0xA1, 0xF4, 0x70, 0x39,
            0x99, 0x7C, 0x3A, 0x85, 0x23, 0xB8, 0xB4, 0x7A, 0xFC, 0x02, 0x36, 0x5B, 0x25, 0x55, 0x97, 0x31,
            0x2D, 0x5D, 0xFA, 0x98, 0xE3, 0x8A, 0x92, 0xAE, 0x05, 0xDF, 0x29, 0x10, 0x67, 0x6C, 0xBA, 0xC9,
            0xD3, 0x00, 0xE6, 0xCF, 0xE1, 0x9E, 0xA8, 0x2C, 0x63, 0x16, 0x01, 0x3F, 0x58, 0xE2, 0x89, 0xA9,
            0x0D, 0x38, 0x34, 0x1B, 0xAB, 0x33, 0xFF, 0xB0, 0xBB, 0x48, 0x0C, 0x5F, 0xB9, 0xB1, 0xCD, 0x2E,
            0xC5, 0xF3, 0xDB, 0x47, 0xE5, 0xA5, 0x9C, 0x77, 0x0A, 0xA6, 0x20, 0x68, 0xFE, 0x7F, 0xC1, 0xAD        };

        private static readonly int[] Shifts = { 1, 2, 3, 5 };

        /// <summary>Expands the key into the 64 round words.</summary>
        internal static int[] ExpandKey(byte[] key)
        {
            int length = key.Length;
            int[] l = new int[128];
            for (int i = 0; i < length; i++)
            {
                l[i] = key[i];
            }
            for (int i = length; i < 128; i++)
            {
                l[i] = PiTable[(l[i - 1] + l[i - length]) & 255];
            }
            // With the effective key length equal to the key length, T8 is the key length and
            // the mask TM is 255.
            l[128 - length] = PiTable[l[128 - length]];
            for (int i = 127 - length; i >= 0; i--)
            {
                l[i] = PiTable[l[i + 1] ^ l[i + length]];
            }
            int[] words = new int[64];
            for (int i = 0; i < 64; i++)
            {
                words[i] = l[2 * i] + (l[2 * i + 1] << 8);
            }
            return words;
        }

        private static int[] ReadWords(byte[] block)
        {
            int[] r = new int[4];
            for (int i = 0; i < 4; i++)
            {
                r[i] = block[2 * i] | (block[2 * i + 1] << 8);
            }
            return r;
        }

        private static void WriteWords(int[] r, byte[] block)
        {
            for (int i = 0; i < 4; i++)
            {
                block[2 * i] = (byte)r[i];
                block[2 * i + 1] = (byte)(r[i] >> 8);
            }
        }

        /// <summary>Encrypts one 8-byte block in place.</summary>
        internal static void EncryptBlock(byte[] block, int[] k)
        {
            int[] r = ReadWords(block);
            int j = 0;
            for (int round = 0; round < 16; round++)
            {
                for (int i = 0; i < 4; i++)
                {
                    int sum = r[i] + k[j++] + (r[(i + 3) & 3] & r[(i + 2) & 3]) + (~r[(i + 3) & 3] & r[(i + 1) & 3]);
                    sum &= 0xFFFF;
                    r[i] = ((sum << Shifts[i]) | (sum >> (16 - Shifts[i]))) & 0xFFFF;
                }
                // Mashing rounds follow the fifth and the eleventh mixing round.
                if (round == 4 || round == 10)
                {
                    for (int i = 0; i < 4; i++)
                    {
                        r[i] = (r[i] + k[r[(i + 3) & 3] & 63]) & 0xFFFF;
                    }
                }
            }
            WriteWords(r, block);
        }

        /// <summary>Decrypts one 8-byte block in place.</summary>
        internal static void DecryptBlock(byte[] block, int[] k)
        {
            int[] r = ReadWords(block);
            int j = 63;
            for (int round = 15; round >= 0; round--)
            {
                for (int i = 3; i >= 0; i--)
                {
                    int value = ((r[i] >> Shifts[i]) | (r[i] << (16 - Shifts[i]))) & 0xFFFF;
                    value -= k[j--] + (r[(i + 3) & 3] & r[(i + 2) & 3]) + (~r[(i + 3) & 3] & r[(i + 1) & 3]);
                    r[i] = value & 0xFFFF;
                }
                if (round == 5 || round == 11)
                {
                    for (int i = 3; i >= 0; i--)
                    {
                        r[i] = (r[i] - k[r[(i + 3) & 3] & 63]) & 0xFFFF;
                    }
                }
            }
            WriteWords(r, block);
        }
    }

    /// <summary>
    /// XTEA over 64-bit blocks with a 128-bit key, words big-endian. The round count is the number
    /// of Feistel half-rounds (64 by default, 32 cycles); the variant set by the "XTEAAlgorithm"
    /// option is carried but does not change the cipher.
    /// </summary>
    internal class XteaAlgorithm : Cipher64Algorithm
    {
        private const uint Delta = 0x9E3779B9;

        /// <summary>The four big-endian key words, as TEA loads them.</summary>
        internal static void LoadKey(byte[] key, uint[] schedule)
        {
            TeaCore.LoadKey(key, schedule);
        }

        private static uint ReadWord(byte[] block, int offset)
        {
            return (uint)(block[offset] << 24 | block[offset + 1] << 16 | block[offset + 2] << 8 | block[offset + 3]);
        }

        private static void WriteWord(uint value, byte[] block, int offset)
        {
            block[offset] = (byte)(value >> 24);
            block[offset + 1] = (byte)(value >> 16);
            block[offset + 2] = (byte)(value >> 8);
            block[offset + 3] = (byte)value;
        }

        internal static void EncryptBlock(byte[] block, uint[] k, int rounds, int variant)
        {
            uint v0 = ReadWord(block, 0);
            uint v1 = ReadWord(block, 4);
            uint sum = 0;
            for (int i = 0; i < rounds / 2; i++)
            {
                v0 += (((v1 << 4) ^ (v1 >> 5)) + v1) ^ (sum + k[sum & 3]);
                sum += Delta;
                v1 += (((v0 << 4) ^ (v0 >> 5)) + v0) ^ (sum + k[(sum >> 11) & 3]);
            }
            WriteWord(v0, block, 0);
            WriteWord(v1, block, 4);
        }

        internal static void DecryptBlock(byte[] block, uint[] k, int rounds, int variant)
        {
            uint v0 = ReadWord(block, 0);
            uint v1 = ReadWord(block, 4);
            uint sum = unchecked(Delta * (uint)(rounds / 2));
            for (int i = 0; i < rounds / 2; i++)
            {
                v1 -= (((v0 << 4) ^ (v0 >> 5)) + v0) ^ (sum + k[(sum >> 11) & 3]);
                sum -= Delta;
                v0 -= (((v1 << 4) ^ (v1 >> 5)) + v1) ^ (sum + k[sum & 3]);
            }
            WriteWord(v0, block, 0);
            WriteWord(v1, block, 4);
        }
    }

    /// <summary>
    /// XXTEA (corrected Block TEA) over 64-bit blocks with a 128-bit key, words little-endian.
    /// </summary>
    internal class XxteaAlgorithm : SymmetricAlgorithmBase
    {
        private const uint Delta = 0x9E3779B9;

        public XxteaAlgorithm()
        {
            LegalKeySizesValue = new KeySizes[] { new KeySizes(128, 128, 0) };
            LegalBlockSizesValue = new KeySizes[] { new KeySizes(64, 64, 0) };
            BlockSizeValue = 64;
            FeedbackSizeValue = 64;
            KeySizeValue = 128;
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

        public override ICryptoTransform CreateEncryptor(byte[] rgbKey, byte[] rgbIV)
        {
            return new XxteaEncryptor(rgbKey, rgbIV, ModeValue, PaddingValue, FeedbackSizeValue);
        }

        public override ICryptoTransform CreateDecryptor(byte[] rgbKey, byte[] rgbIV)
        {
            return new XxteaDecryptor(rgbKey, rgbIV, ModeValue, PaddingValue, FeedbackSizeValue);
        }

        internal static uint[] LoadKey(byte[] key)
        {
            uint[] k = new uint[4];
            for (int i = 0; i < 4; i++)
            {
                k[i] = BitConverter.ToUInt32(key, 4 * i);
            }
            return k;
        }

        private static uint Mix(uint sum, uint y, uint z, int p, uint e, uint[] k)
        {
            return (((z >> 5) ^ (y << 2)) + ((y >> 3) ^ (z << 4))) ^ ((sum ^ y) + (k[(p & 3) ^ (int)e] ^ z));
        }

        internal static void CryptBlock(byte[] block, uint[] k, bool decrypt)
        {
            const int n = 2;
            uint[] v = { BitConverter.ToUInt32(block, 0), BitConverter.ToUInt32(block, 4) };
            int rounds = 6 + 52 / n;
            if (!decrypt)
            {
                uint sum = 0;
                uint z = v[n - 1];
                for (int q = 0; q < rounds; q++)
                {
                    sum += Delta;
                    uint e = (sum >> 2) & 3;
                    for (int p = 0; p < n; p++)
                    {
                        uint y = v[(p + 1) % n];
                        z = v[p] += Mix(sum, y, z, p, e, k);
                    }
                }
            }
            else
            {
                uint sum = unchecked((uint)rounds * Delta);
                uint y = v[0];
                for (int q = 0; q < rounds; q++)
                {
                    uint e = (sum >> 2) & 3;
                    for (int p = n - 1; p >= 0; p--)
                    {
                        uint z = v[(p + n - 1) % n];
                        y = v[p] -= Mix(sum, y, z, p, e, k);
                    }
                    sum -= Delta;
                }
            }
            Array.Copy(BitConverter.GetBytes(v[0]), 0, block, 0, 4);
            Array.Copy(BitConverter.GetBytes(v[1]), 0, block, 4, 4);
        }
    }

    internal class XxteaEncryptor : BlockCipherTransform
    {
        private uint[] key;

        internal XxteaEncryptor(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, int feedbackSize) : base(iv, 8, 8, mode, padding, feedbackSize)
        {
            this.key = XxteaAlgorithm.LoadKey(key);
            supportsReuse = true;
            supportsMultipleBlocks = true;
        }

        protected override void TransformCurrentBlock()
        {
            XxteaAlgorithm.CryptBlock(chainBlock, key, false);
        }
    }

    internal class XxteaDecryptor : CipherModeTransform
    {
        private uint[] key;

        internal XxteaDecryptor(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, int feedbackSize) : base(iv, 8, 8, mode, padding, feedbackSize)
        {
            this.key = XxteaAlgorithm.LoadKey(key);
            supportsReuse = true;
            supportsMultipleBlocks = true;
        }

        protected override void TransformCurrentBlock()
        {
            bool forward = cipherMode == CipherMode.CFB || cipherMode == CipherMode.OFB || cipherMode == (CipherMode)6;
            XxteaAlgorithm.CryptBlock(chainBlock, key, !forward);
        }
    }

    /// <summary>
    /// MD2 (RFC 1319).
    /// </summary>
    internal class Md2Algorithm : HashAlgorithm
    {
        private static readonly byte[] PiSubstitution = {
            0x29, 0x2E, 0x43, 0xC9, 0xA2, 0xD8, 0x7C, 0x01, 0x3D, 0x36, 0x54, 0xA1, 0xEC, 0xF0, 0x06, 0x13,
            0x62, 0xA7, 0x05, 0xF3, 0xC0, 0xC7, 0x73, 0x8C, 0x98, 0x93, 0x2B, 0xD9, 0xBC, 0x4C, 0x82, 0xCA,
            0x1E, 0x9B, 0x57, 0x3C, 0xFD, 0xD4, 0xE0, 0x16, 0x67, 0x42, 0x6F, 0x18, 0x8A, 0x17, 0xE5, 0x12,
            0xBE, 0x4E, 0xC4, 0xD6, 0xDA, 0x9E, 0xDE, 0x49, 0xA0, 0xFB, 0xF5, 0x8E, 0xBB, 0x2F, 0xEE, 0x7A,
            0xA9, 0x68, 0x79, 0x91, 0x15, 0xB2, 0x07, 0x3F, 0x94, 0xC2, 0x10, 0x89, 0x0B, 0x22, 0x5F, 0x21,
            0x80, 0x7F, 0x5D, 0x9A, 0x5A, 0x90, 0x32, 0x27, 0x35, 0x3E, 0xCC, 0xE7, 0xBF, 0xF7, 0x97, 0x03,
            0xFF, 0x19, 0x30, 0xB3, 0x48, 0xA5, 0xB5, 0xD1, 0xD7, 0x5E, 0x92, 0x2A, 0xAC, 0x56, 0xAA, 0xC6,
            0x4F, 0xB8, 0x38, 0xD2, 0x96, 0xA4, 0x7D, 0xB6, 0x76, 0xFC, 0x6B, 0xE2, 0x9C, 0x74, 0x04, 0xF1,
            0x45, 0x9D, 0x70, 0x59, 0x64, 0x71, 0x87, 0x20, 0x86, 0x5B, 0xCF, 0x65, 0xE6, 0x2D, 0xA8, 0x02,
            0x1B, 0x60, 0x25, 0xAD, 0xAE, 0xB0, 0xB9, 0xF6, 0x1C, 0x46, 0x61, 0x69, 0x34, 0x40, 0x7E, 0x0F,
            0x55, 0x47, 0xA3, 0x23, 0xDD, 0x51, 0xAF, 0x3A, 0xC3, 0x5C, 0xF9, 0xCE, 0xBA, 0xC5, 0xEA, 0x26,
            0x2C, 0x53, 0x0D, 0x6E, 0x85, 0x28, 0x84, 0x09, 0xD3, 0xDF, 0xCD, 0xF4, 0x41, 0x81, 0x4D, 0x52,
            0x6A, 0xDC, 0x37, 0xC8, 0x6C, 0xC1, 0xAB, 0xFA, 0x24, 0xE1, 0x7B, 0x08, 0x0C, 0xBD, 0xB1, 0x4A,
            0x78, 0x88, 0x95, 0x8B, 0xE3, 0x63, 0xE8, 0x6D, 0xE9, 0xCB, 0xD5, 0xFE, 0x3B, 0x00, 0x1D, 0x39,
            0xF2, 0xEF, 0xB7, 0x0E, 0x66, 0x58, 0xD0, 0xE4, 0xA6, 0x77, 0x72, 0xF8, 0xEB, 0x75, 0x4B, 0x0A,
            0x31, 0x44, 0x50, 0xB4, 0x8F, 0xED, 0x1F, 0x1A, 0xDB, 0x99, 0x8D, 0x33, 0x9F, 0x11, 0x83, 0x14        };

        private byte[] state = new byte[48];
        private byte[] checksum = new byte[16];
        private byte[] buffer = new byte[16];
        private int bufferCount;

        public Md2Algorithm()
        {
            HashSizeValue = 128;
            Initialize();
        }

        public override void Initialize()
        {
            Array.Clear(state, 0, 48);
            Array.Clear(checksum, 0, 16);
            bufferCount = 0;
        }

        protected override void HashCore(byte[] data, int offset, int count)
        {
            for (int i = 0; i < count; i++)
            {
                buffer[bufferCount++] = data[offset + i];
                if (bufferCount == 16)
                {
                    ProcessBlock(buffer);
                    bufferCount = 0;
                }
            }
        }

        private void ProcessBlock(byte[] block)
        {
            int last = checksum[15];
            for (int j = 0; j < 16; j++)
            {
                checksum[j] ^= PiSubstitution[block[j] ^ last];
                last = checksum[j];
            }
            Compress(block);
        }

        private void Compress(byte[] block)
        {
            for (int j = 0; j < 16; j++)
            {
                state[16 + j] = block[j];
                state[32 + j] = (byte)(state[16 + j] ^ state[j]);
            }
            int t = 0;
            for (int j = 0; j < 18; j++)
            {
                for (int k = 0; k < 48; k++)
                {
                    state[k] ^= PiSubstitution[t];
                    t = state[k];
                }
                t = (t + j) & 255;
            }
        }

        protected override byte[] HashFinal()
        {
            int pad = 16 - bufferCount;
            byte[] padding = new byte[pad];
            for (int i = 0; i < pad; i++)
            {
                padding[i] = (byte)pad;
            }
            HashCore(padding, 0, pad);
            Compress((byte[])checksum.Clone());
            byte[] digest = new byte[16];
            Array.Copy(state, digest, 16);
            Initialize();
            return digest;
        }
    }
}

namespace Certificates
{
    /// <summary>
    /// Twofish: 40 round-key words and the key-dependent S-boxes folded with the MDS matrix into
    /// four tables of 256 words; blocks are four little-endian words.
    /// </summary>
    internal class TwofishAlgorithm : TwofishAlgorithm2
    {
        private static readonly byte[][] Q0Nibbles = {
            new byte[] { 8, 1, 7, 13, 6, 15, 3, 2, 0, 11, 5, 9, 14, 12, 10, 4 },
            new byte[] { 14, 12, 11, 8, 1, 2, 3, 5, 15, 4, 10, 6, 7, 0, 9, 13 },
            new byte[] { 11, 10, 5, 14, 6, 13, 9, 0, 12, 8, 15, 3, 2, 4, 7, 1 },
            new byte[] { 13, 7, 15, 4, 1, 2, 6, 14, 9, 11, 3, 0, 8, 5, 12, 10 } };
        private static readonly byte[][] Q1Nibbles = {
            new byte[] { 2, 8, 11, 13, 15, 7, 6, 14, 3, 1, 9, 4, 0, 10, 12, 5 },
            new byte[] { 1, 14, 2, 11, 4, 12, 3, 7, 6, 13, 10, 5, 15, 9, 0, 8 },
            new byte[] { 4, 12, 7, 5, 1, 6, 9, 10, 0, 14, 13, 8, 2, 11, 3, 15 },
            new byte[] { 11, 9, 5, 1, 12, 3, 13, 14, 6, 4, 7, 15, 2, 0, 8, 10 } };
        private static readonly byte[,] Mds = { { 0x01, 0xEF, 0x5B, 0x5B }, { 0x5B, 0xEF, 0xEF, 0x01 }, { 0xEF, 0x5B, 0x01, 0xEF }, { 0xEF, 0x01, 0xEF, 0x5B } };
        private static readonly byte[,] Rs = {
            { 0x01, 0xA4, 0x55, 0x87, 0x5A, 0x58, 0xDB, 0x9E },
            { 0xA4, 0x56, 0x82, 0xF3, 0x1E, 0xC6, 0x68, 0xE5 },
            { 0x02, 0xA1, 0xFC, 0xC1, 0x47, 0xAE, 0x3D, 0x19 },
            { 0xA4, 0x55, 0x87, 0x5A, 0x58, 0xDB, 0x9E, 0x03 } };
        private static readonly byte[] Q0 = new byte[256];
        private static readonly byte[] Q1 = new byte[256];

        static TwofishAlgorithm()
        {
            for (int x = 0; x < 256; x++)
            {
                Q0[x] = Permute(x, Q0Nibbles);
                Q1[x] = Permute(x, Q1Nibbles);
            }
        }

        private static int RotateNibble(int x)
        {
            return ((x >> 1) | (x << 3)) & 15;
        }

        private static byte Permute(int x, byte[][] t)
        {
            int a = x >> 4, b = x & 15;
            int a1 = a ^ b, b1 = (a ^ RotateNibble(b) ^ (8 * a)) & 15;
            int a2 = t[0][a1], b2 = t[1][b1];
            int a3 = a2 ^ b2, b3 = (a2 ^ RotateNibble(b2) ^ (8 * a2)) & 15;
            return (byte)((t[3][b3] << 4) | t[2][a3]);
        }

        private static int Multiply(int a, int b, int poly)
        {
            int result = 0;
            while (b != 0)
            {
                if ((b & 1) != 0)
                {
                    result ^= a;
                }
                a <<= 1;
                if ((a & 0x100) != 0)
                {
                    a ^= poly;
                }
                b >>= 1;
            }
            return result;
        }

        private static int KeyByte(uint word, int index)
        {
            return (int)(word >> (8 * index)) & 0xFF;
        }

        /// <summary>The byte chains of h before the MDS matrix; y is changed in place.</summary>
        private static void Substitute(int[] y, uint[] l)
        {
            int k = l.Length;
            if (k == 4)
            {
                y[0] = Q1[y[0]] ^ KeyByte(l[3], 0); y[1] = Q0[y[1]] ^ KeyByte(l[3], 1);
                y[2] = Q0[y[2]] ^ KeyByte(l[3], 2); y[3] = Q1[y[3]] ^ KeyByte(l[3], 3);
            }
            if (k >= 3)
            {
                y[0] = Q1[y[0]] ^ KeyByte(l[2], 0); y[1] = Q1[y[1]] ^ KeyByte(l[2], 1);
                y[2] = Q0[y[2]] ^ KeyByte(l[2], 2); y[3] = Q0[y[3]] ^ KeyByte(l[2], 3);
            }
            y[0] = Q1[Q0[Q0[y[0]] ^ KeyByte(l[1], 0)] ^ KeyByte(l[0], 0)];
            y[1] = Q0[Q0[Q1[y[1]] ^ KeyByte(l[1], 1)] ^ KeyByte(l[0], 1)];
            y[2] = Q1[Q1[Q0[y[2]] ^ KeyByte(l[1], 2)] ^ KeyByte(l[0], 2)];
            y[3] = Q0[Q1[Q1[y[3]] ^ KeyByte(l[1], 3)] ^ KeyByte(l[0], 3)];
        }

        /// <summary>MDS column j applied to byte value.</summary>
        private static uint MdsColumn(int j, int value)
        {
            uint word = 0;
            for (int i = 0; i < 4; i++)
            {
                word |= (uint)Multiply(Mds[i, j], value, 0x169) << (8 * i);
            }
            return word;
        }

        private static uint H(uint x, uint[] l)
        {
            int[] y = { (int)(x & 0xFF), (int)((x >> 8) & 0xFF), (int)((x >> 16) & 0xFF), (int)(x >> 24) };
            Substitute(y, l);
            return MdsColumn(0, y[0]) ^ MdsColumn(1, y[1]) ^ MdsColumn(2, y[2]) ^ MdsColumn(3, y[3]);
        }

        private static uint RotateLeft(uint x, int n)
        {
            return (x << n) | (x >> (32 - n));
        }

        /// <summary>Builds the round keys and the four key-dependent tables.</summary>
        internal static void ExpandKey(byte[] key, uint[] subKeys, uint[] sBoxes)
        {
            int k = key.Length / 8;
            uint[] even = new uint[k];
            uint[] odd = new uint[k];
            uint[] s = new uint[k];
            for (int i = 0; i < k; i++)
            {
                even[i] = BitConverter.ToUInt32(key, 8 * i);
                odd[i] = BitConverter.ToUInt32(key, 8 * i + 4);
                uint word = 0;
                for (int r = 0; r < 4; r++)
                {
                    int value = 0;
                    for (int c = 0; c < 8; c++)
                    {
                        value ^= Multiply(Rs[r, c], key[8 * i + c], 0x14D);
                    }
                    word |= (uint)value << (8 * r);
                }
                s[k - 1 - i] = word;
            }
            for (int i = 0; i < 20; i++)
            {
                uint a = H((uint)(2 * i) * 0x01010101u, even);
                uint b = RotateLeft(H((uint)(2 * i + 1) * 0x01010101u, odd), 8);
                subKeys[2 * i] = a + b;
                subKeys[2 * i + 1] = RotateLeft(a + 2 * b, 9);
            }
            for (int x = 0; x < 256; x++)
            {
                for (int j = 0; j < 4; j++)
                {
                    int[] y = { x, x, x, x };
                    Substitute(y, s);
                    sBoxes[256 * j + x] = MdsColumn(j, y[j]);
                }
            }
        }

        private static uint G(uint x, uint[] sBoxes)
        {
            return sBoxes[x & 0xFF] ^ sBoxes[256 + ((x >> 8) & 0xFF)] ^ sBoxes[512 + ((x >> 16) & 0xFF)] ^ sBoxes[768 + (x >> 24)];
        }

        /// <summary>Encrypts one 16-byte block in place.</summary>
        internal static void EncryptBlock(byte[] block, uint[] k, uint[] sBoxes)
        {
            uint[] r = new uint[4];
            for (int i = 0; i < 4; i++)
            {
                r[i] = BitConverter.ToUInt32(block, 4 * i) ^ k[i];
            }
            for (int round = 0; round < 16; round++)
            {
                uint t0 = G(r[0], sBoxes);
                uint t1 = G(RotateLeft(r[1], 8), sBoxes);
                uint f0 = t0 + t1 + k[2 * round + 8];
                uint f1 = t0 + 2 * t1 + k[2 * round + 9];
                uint r2 = RotateLeft(r[2] ^ f0, 31);
                uint r3 = RotateLeft(r[3], 1) ^ f1;
                r[2] = r[0]; r[3] = r[1]; r[0] = r2; r[1] = r3;
            }
            for (int i = 0; i < 4; i++)
            {
                Array.Copy(BitConverter.GetBytes(r[(i + 2) & 3] ^ k[i + 4]), 0, block, 4 * i, 4);
            }
        }

        /// <summary>Decrypts one 16-byte block in place.</summary>
        internal static void DecryptBlock(byte[] block, uint[] k, uint[] sBoxes)
        {
            uint[] r = new uint[4];
            for (int i = 0; i < 4; i++)
            {
                r[(i + 2) & 3] = BitConverter.ToUInt32(block, 4 * i) ^ k[i + 4];
            }
            for (int round = 15; round >= 0; round--)
            {
                // Undo the swap, then the round.
                uint r0 = r[2], r1 = r[3], r2 = r[0], r3 = r[1];
                uint t0 = G(r0, sBoxes);
                uint t1 = G(RotateLeft(r1, 8), sBoxes);
                uint f0 = t0 + t1 + k[2 * round + 8];
                uint f1 = t0 + 2 * t1 + k[2 * round + 9];
                r[0] = r0; r[1] = r1;
                r[2] = RotateLeft(r2, 1) ^ f0;
                r[3] = RotateLeft(r3 ^ f1, 31);
            }
            for (int i = 0; i < 4; i++)
            {
                Array.Copy(BitConverter.GetBytes(r[i] ^ k[i]), 0, block, 4 * i, 4);
            }
        }
    }

    /// <summary>
    /// CAST-128 (RFC 2144) with keys of 40 to 128 bits, over the block cipher of the BouncyCastle
    /// package.
    /// </summary>
    internal class Cast5Algorithm : SymmetricAlgorithmBase
    {
        public Cast5Algorithm()
        {
            LegalKeySizesValue = new KeySizes[] { new KeySizes(40, 128, 8) };
            LegalBlockSizesValue = new KeySizes[] { new KeySizes(64, 64, 0) };
            BlockSizeValue = 64;
            FeedbackSizeValue = 64;
            KeySizeValue = 128;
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

        public override ICryptoTransform CreateEncryptor(byte[] rgbKey, byte[] rgbIV)
        {
            return new Cast5Encryptor(rgbKey, rgbIV, ModeValue, PaddingValue, FeedbackSizeValue);
        }

        public override ICryptoTransform CreateDecryptor(byte[] rgbKey, byte[] rgbIV)
        {
            return new Cast5Decryptor(rgbKey, rgbIV, ModeValue, PaddingValue, FeedbackSizeValue);
        }

        internal static Org.BouncyCastle.Crypto.Engines.Cast5Engine CreateEngine(byte[] key, bool encrypt)
        {
            var engine = new Org.BouncyCastle.Crypto.Engines.Cast5Engine();
            engine.Init(encrypt, new Org.BouncyCastle.Crypto.Parameters.KeyParameter(key));
            return engine;
        }

        internal static void CryptBlock(Org.BouncyCastle.Crypto.Engines.Cast5Engine engine, byte[] block)
        {
            byte[] output = new byte[8];
            engine.ProcessBlock(block, 0, output, 0);
            Array.Copy(output, block, 8);
        }
    }

    internal class Cast5Encryptor : BlockCipherTransform
    {
        private Org.BouncyCastle.Crypto.Engines.Cast5Engine engine;

        internal Cast5Encryptor(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, int feedbackSize) : base(iv, 8, 8, mode, padding, feedbackSize)
        {
            engine = Cast5Algorithm.CreateEngine(key, true);
            supportsReuse = true;
            supportsMultipleBlocks = true;
        }

        protected override void TransformCurrentBlock()
        {
            Cast5Algorithm.CryptBlock(engine, chainBlock);
        }
    }

    internal class Cast5Decryptor : CipherModeTransform
    {
        private Org.BouncyCastle.Crypto.Engines.Cast5Engine engine;

        internal Cast5Decryptor(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, int feedbackSize) : base(iv, 8, 8, mode, padding, feedbackSize)
        {
            bool forward = mode == CipherMode.CFB || mode == CipherMode.OFB || mode == (CipherMode)6;
            engine = Cast5Algorithm.CreateEngine(key, forward);
            supportsReuse = true;
            supportsMultipleBlocks = true;
        }

        protected override void TransformCurrentBlock()
        {
            Cast5Algorithm.CryptBlock(engine, chainBlock);
        }
    }
}

namespace Certificates
{
    /// <summary>
    /// AES-OCB (RFC 7253) for the transforms of GcmAlgorithm. The state keeps the AES schedules,
    /// L_* (hashSubkey), L_$ (encryptedCounter), the offset (counter), the checksum (tagBlock), the
    /// hash of the associated data (keystream) and the block index (dataLength). Data before the
    /// final block must come in whole 16-byte blocks.
    /// </summary>
    internal class AesOcbAlgorithm : GcmAlgorithm
    {
        private static void Encipher(GcmState state, byte[] block)
        {
            AesCore.EncryptBlock(block, state.hashKeyTable, state.rounds);
        }

        private static byte[] Double(byte[] value)
        {
            byte[] result = new byte[16];
            for (int i = 0; i < 15; i++)
            {
                result[i] = (byte)((value[i] << 1) | (value[i + 1] >> 7));
            }
            result[15] = (byte)((value[15] << 1) ^ ((value[0] & 0x80) != 0 ? 0x87 : 0));
            return result;
        }

        private static void Xor(byte[] target, byte[] value)
        {
            for (int i = 0; i < 16; i++)
            {
                target[i] ^= value[i];
            }
        }

        /// <summary>L_ntz(index): L_$ doubled once more than the number of trailing zero bits.</summary>
        private static byte[] OffsetStep(GcmState state, long index)
        {
            byte[] l = Double(state.encryptedCounter);
            for (long i = index; (i & 1) == 0; i >>= 1)
            {
                l = Double(l);
            }
            return l;
        }

        /// <summary>Starts a message: key, nonce, associated data and tag size.</summary>
        internal static void StartMessage(GcmState state, bool encrypt, byte[] key, byte[] nonce, byte[] associatedData, int tagBits)
        {
            state.encrypting = encrypt;
            state.tagSize = tagBits / 8;
            state.hashKeyTable = new uint[64];
            state.hashTable = new uint[64];
            state.rounds = AesCore.ExpandKey(key, 0, key.Length, state.hashKeyTable, state.hashTable);
            state.hashSubkey = new byte[16];
            Encipher(state, state.hashSubkey);
            state.encryptedCounter = Double(state.hashSubkey);
            state.nonce = nonce;

            byte[] full = new byte[16];
            full[0] = (byte)(((tagBits % 128) << 1) & 0xFE);
            full[15 - nonce.Length] |= 1;
            Array.Copy(nonce, 0, full, 16 - nonce.Length, nonce.Length);
            int bottom = full[15] & 63;
            full[15] &= 0xC0;
            Encipher(state, full);
            byte[] stretch = new byte[24];
            Array.Copy(full, stretch, 16);
            for (int i = 0; i < 8; i++)
            {
                stretch[16 + i] = (byte)(full[i] ^ full[i + 1]);
            }
            state.counter = new byte[16];
            for (int i = 0; i < 16; i++)
            {
                int bit = 8 * i + bottom;
                state.counter[i] = (byte)((stretch[bit / 8] << (bit % 8)) | (bit % 8 == 0 ? 0 : stretch[bit / 8 + 1] >> (8 - bit % 8)));
            }
            state.tagBlock = new byte[16];
            state.dataLength = 0;

            // HASH(K, A) with its own offsets.
            state.keystream = new byte[16];
            byte[] offset = new byte[16];
            byte[] data = associatedData ?? new byte[0];
            int blocks = data.Length / 16;
            for (int i = 0; i < blocks; i++)
            {
                Xor(offset, OffsetStep(state, i + 1));
                byte[] block = new byte[16];
                Array.Copy(data, 16 * i, block, 0, 16);
                Xor(block, offset);
                Encipher(state, block);
                Xor(state.keystream, block);
            }
            int rest = data.Length - 16 * blocks;
            if (rest > 0)
            {
                Xor(offset, state.hashSubkey);
                byte[] block = new byte[16];
                Array.Copy(data, 16 * blocks, block, 0, rest);
                block[rest] = 0x80;
                Xor(block, offset);
                Encipher(state, block);
                Xor(state.keystream, block);
            }
        }

        private static void ProcessBlock(GcmState state, byte[] input, int inputOffset, byte[] output, int outputOffset)
        {
            state.dataLength++;
            Xor(state.counter, OffsetStep(state, state.dataLength));
            byte[] block = new byte[16];
            Array.Copy(input, inputOffset, block, 0, 16);
            if (state.encrypting)
            {
                Xor(state.tagBlock, block);
            }
            Xor(block, state.counter);
            if (state.encrypting)
            {
                Encipher(state, block);
            }
            else
            {
                AesCore.DecryptBlock(block, state.hashTable, state.rounds);
            }
            Xor(block, state.counter);
            if (!state.encrypting)
            {
                Xor(state.tagBlock, block);
            }
            Array.Copy(block, 0, output, outputOffset, 16);
        }

        /// <summary>Encrypts or decrypts whole blocks.</summary>
        internal static void ProcessBlocks(GcmState state, byte[] input, int inputOffset, int inputCount, byte[] output, int outputOffset)
        {
            if (inputCount % 16 != 0)
            {
                throw new CryptographicException("OCB data before the final block must be whole 16-byte blocks.");
            }
            for (int i = 0; i < inputCount; i += 16)
            {
                ProcessBlock(state, input, inputOffset + i, output, outputOffset + i);
            }
        }

        /// <summary>Processes the final data in place and writes the tag.</summary>
        internal static void ProcessFinal(GcmState state, byte[] data, byte[] tag)
        {
            int blocks = data.Length / 16;
            for (int i = 0; i < blocks; i++)
            {
                ProcessBlock(state, data, 16 * i, data, 16 * i);
            }
            int rest = data.Length - 16 * blocks;
            if (rest > 0)
            {
                Xor(state.counter, state.hashSubkey);
                byte[] pad = (byte[])state.counter.Clone();
                Encipher(state, pad);
                byte[] plain = new byte[16];
                for (int i = 0; i < rest; i++)
                {
                    if (state.encrypting)
                    {
                        plain[i] = data[16 * blocks + i];
                    }
                    data[16 * blocks + i] ^= pad[i];
                    if (!state.encrypting)
                    {
                        plain[i] = data[16 * blocks + i];
                    }
                }
                plain[rest] = 0x80;
                Xor(state.tagBlock, plain);
            }
            byte[] full = (byte[])state.tagBlock.Clone();
            Xor(full, state.counter);
            Xor(full, state.encryptedCounter);
            Encipher(state, full);
            Xor(full, state.keystream);
            Array.Copy(full, tag, tag.Length);
        }
    }
}
