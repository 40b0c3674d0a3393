using System;
using System.Security.Cryptography;

namespace Certificates
{
    /// <summary>
    /// BLAKE2b (RFC 7693) with no key; the digest is 64 bytes unless set shorter.
    /// </summary>
    internal class Blake2bAlgorithm : HashAlgorithm
    {
        private static readonly ulong[] InitialVector = {
            0x6a09e667f3bcc908, 0xbb67ae8584caa73b, 0x3c6ef372fe94f82b, 0xa54ff53a5f1d36f1,
            0x510e527fade682d1, 0x9b05688c2b3e6c1f, 0x1f83d9abfb41bd6b, 0x5be0cd19137e2179 };

        private static readonly byte[,] Sigma = {
            { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15 },
            { 14, 10, 4, 8, 9, 15, 13, 6, 1, 12, 0, 2, 11, 7, 5, 3 },
            { 11, 8, 12, 0, 5, 2, 15, 13, 10, 14, 3, 6, 7, 1, 9, 4 },
            { 7, 9, 3, 1, 13, 12, 11, 14, 2, 6, 5, 10, 4, 0, 15, 8 },
            { 9, 0, 5, 7, 2, 4, 10, 15, 14, 1, 11, 12, 6, 8, 3, 13 },
            { 2, 12, 6, 10, 0, 11, 8, 3, 4, 13, 7, 5, 15, 14, 1, 9 },
            { 12, 5, 1, 15, 14, 13, 4, 10, 0, 7, 6, 3, 9, 2, 8, 11 },
            { 13, 11, 7, 14, 12, 1, 3, 9, 5, 0, 15, 4, 8, 6, 2, 10 },
            { 6, 15, 14, 9, 11, 3, 0, 8, 12, 2, 13, 7, 1, 4, 10, 5 },
            { 10, 2, 8, 4, 7, 6, 1, 5, 15, 11, 9, 14, 3, 12, 13, 0 } };

        private ulong[] h = new ulong[8];
        private byte[] buffer = new byte[128];
        private int bufferCount;
        private ulong counter;
        private int digestLength = 64;

        public Blake2bAlgorithm()
        {
            HashSizeValue = 512;
            Initialize();
        }

        public override void Initialize()
        {
            Array.Copy(InitialVector, h, 8);
            // Parameter block: the digest length, no key, fan-out and depth 1.
            h[0] ^= 0x01010000 | (ulong)digestLength;
            bufferCount = 0;
            counter = 0;
        }

        /// <summary>Sets the digest length (1 to 64 bytes) and starts a new hash with it.</summary>
        public void SetDigestLength(int length)
        {
            digestLength = length;
            HashSizeValue = length * 8;
            Initialize();
        }

        protected override void HashCore(byte[] data, int offset, int count)
        {
            while (count > 0)
            {
                // The last block is compressed only in HashFinal, so a full buffer waits for more.
                if (bufferCount == 128)
                {
                    counter += 128;
                    Compress(false);
                    bufferCount = 0;
                }
                int chunk = Math.Min(count, 128 - bufferCount);
                Array.Copy(data, offset, buffer, bufferCount, chunk);
                bufferCount += chunk;
                offset += chunk;
                count -= chunk;
            }
        }

        protected override byte[] HashFinal()
        {
            counter += (ulong)bufferCount;
            Array.Clear(buffer, bufferCount, 128 - bufferCount);
            Compress(true);
            byte[] digest = new byte[digestLength];
            for (int i = 0; i < digestLength; i++)
            {
                digest[i] = (byte)(h[i >> 3] >> (8 * (i & 7)));
            }
            Initialize();
            return digest;
        }

        private static ulong RotateRight(ulong value, int shift)
        {
            return (value >> shift) | (value << (64 - shift));
        }

        private void Compress(bool last)
        {
            ulong[] m = new ulong[16];
            for (int i = 0; i < 16; i++)
            {
                for (int j = 7; j >= 0; j--)
                {
                    m[i] = (m[i] << 8) | buffer[8 * i + j];
                }
            }
            ulong[] v = new ulong[16];
            Array.Copy(h, v, 8);
            Array.Copy(InitialVector, 0, v, 8, 8);
            v[12] ^= counter;
            if (last)
            {
                v[14] = ~v[14];
            }
            for (int round = 0; round < 12; round++)
            {
                int s = round % 10;
                Mix(v, 0, 4, 8, 12, m[Sigma[s, 0]], m[Sigma[s, 1]]);
                Mix(v, 1, 5, 9, 13, m[Sigma[s, 2]], m[Sigma[s, 3]]);
                Mix(v, 2, 6, 10, 14, m[Sigma[s, 4]], m[Sigma[s, 5]]);
                Mix(v, 3, 7, 11, 15, m[Sigma[s, 6]], m[Sigma[s, 7]]);
                Mix(v, 0, 5, 10, 15, m[Sigma[s, 8]], m[Sigma[s, 9]]);
                Mix(v, 1, 6, 11, 12, m[Sigma[s, 10]], m[Sigma[s, 11]]);
                Mix(v, 2, 7, 8, 13, m[Sigma[s, 12]], m[Sigma[s, 13]]);
                Mix(v, 3, 4, 9, 14, m[Sigma[s, 14]], m[Sigma[s, 15]]);
            }
            for (int i = 0; i < 8; i++)
            {
                h[i] ^= v[i] ^ v[i + 8];
            }
        }

        private static void Mix(ulong[] v, int a, int b, int c, int d, ulong x, ulong y)
        {
            v[a] = v[a] + v[b] + x;
            v[d] = RotateRight(v[d] ^ v[a], 32);
            v[c] = v[c] + v[d];
            v[b] = RotateRight(v[b] ^ v[c], 24);
            v[a] = v[a] + v[b] + y;
            v[d] = RotateRight(v[d] ^ v[a], 16);
            v[c] = v[c] + v[d];
            v[b] = RotateRight(v[b] ^ v[c], 63);
        }
    }
}
