using System;
using System.Security.Cryptography;

namespace Certificates
{
    /// <summary>
    /// Common part of MD4, MD5 and RIPEMD-160: 64-byte blocks read as little-endian words, a
    /// little-endian bit count in the padding, and a little-endian digest of the chaining words.
    /// </summary>
    internal abstract class LittleEndianHash : HashAlgorithm
    {
        protected uint[] state;
        private byte[] buffer = new byte[64];
        private int bufferCount;
        private long byteCount;
        private uint[] words = new uint[16];

        protected LittleEndianHash(int words)
        {
            state = new uint[words];
            HashSizeValue = words * 32;
            Initialize();
        }

        protected abstract void ProcessBlock(uint[] x);

        protected static uint RotateLeft(uint value, int shift)
        {
            return (value << shift) | (value >> (32 - shift));
        }

        /// <summary>Copies the running state into another instance of the same algorithm.</summary>
        public virtual object Clone()
        {
            LittleEndianHash copy = (LittleEndianHash)MemberwiseClone();
            copy.state = (uint[])state.Clone();
            copy.buffer = (byte[])buffer.Clone();
            copy.words = new uint[16];
            return copy;
        }

        /// <summary>The first four chaining words are the same in MD4, MD5 and RIPEMD-160.</summary>
        public override void Initialize()
        {
            bufferCount = 0;
            byteCount = 0;
            state[0] = 0x67452301;
            state[1] = 0xefcdab89;
            state[2] = 0x98badcfe;
            state[3] = 0x10325476;
        }

        protected override void HashCore(byte[] data, int offset, int count)
        {
            byteCount += count;
            while (count > 0)
            {
                int chunk = Math.Min(count, 64 - bufferCount);
                Array.Copy(data, offset, buffer, bufferCount, chunk);
                bufferCount += chunk;
                offset += chunk;
                count -= chunk;
                if (bufferCount == 64)
                {
                    Compress();
                }
            }
        }

        private void Compress()
        {
            for (int i = 0; i < 16; i++)
            {
                words[i] = (uint)(buffer[4 * i] | buffer[4 * i + 1] << 8 | buffer[4 * i + 2] << 16 | buffer[4 * i + 3] << 24);
            }
            ProcessBlock(words);
            bufferCount = 0;
        }

        protected override byte[] HashFinal()
        {
            long bits = byteCount * 8;
            buffer[bufferCount++] = 0x80;
            if (bufferCount > 56)
            {
                Array.Clear(buffer, bufferCount, 64 - bufferCount);
                Compress();
            }
            Array.Clear(buffer, bufferCount, 56 - bufferCount);
            for (int i = 0; i < 8; i++)
            {
                buffer[56 + i] = (byte)(bits >> (8 * i));
            }
            Compress();
            byte[] digest = new byte[state.Length * 4];
            for (int i = 0; i < digest.Length; i++)
            {
                digest[i] = (byte)(state[i >> 2] >> (8 * (i & 3)));
            }
            Initialize();
            return digest;
        }
    }

    /// <summary>MD5 (RFC 1321).</summary>
    internal class Md5Algorithm : LittleEndianHash
    {
        private static readonly uint[] Sines = new uint[64];
        private static readonly int[] Shifts = { 7, 12, 17, 22, 5, 9, 14, 20, 4, 11, 16, 23, 6, 10, 15, 21 };

        static Md5Algorithm()
        {
            for (int i = 0; i < 64; i++)
            {
                Sines[i] = (uint)(long)(Math.Abs(Math.Sin(i + 1)) * 4294967296.0);
            }
        }

        public Md5Algorithm() : base(4)
        {
        }

        protected override void ProcessBlock(uint[] x)
        {
            uint a = state[0], b = state[1], c = state[2], d = state[3];
            for (int i = 0; i < 64; i++)
            {
                uint f;
                int g;
                switch (i >> 4)
                {
                    case 0: f = (b & c) | (~b & d); g = i; break;
                    case 1: f = (d & b) | (~d & c); g = (5 * i + 1) & 15; break;
                    case 2: f = b ^ c ^ d; g = (3 * i + 5) & 15; break;
                    default: f = c ^ (b | ~d); g = (7 * i) & 15; break;
                }
                uint temp = d;
                d = c;
                c = b;
                b = b + RotateLeft(a + f + Sines[i] + x[g], Shifts[(i >> 4) * 4 + (i & 3)]);
                a = temp;
            }
            state[0] += a;
            state[1] += b;
            state[2] += c;
            state[3] += d;
        }
    }

    /// <summary>MD4 (RFC 1320).</summary>
    internal class Md4Algorithm : LittleEndianHash
    {
        public Md4Algorithm() : base(4)
        {
        }

        protected override void ProcessBlock(uint[] x)
        {
            uint a = state[0], b = state[1], c = state[2], d = state[3];
            int[] s1 = { 3, 7, 11, 19 };
            for (int i = 0; i < 16; i++)
            {
                uint f = (b & c) | (~b & d);
                uint t = RotateLeft(a + f + x[i], s1[i & 3]);
                a = d; d = c; c = b; b = t;
            }
            int[] order2 = { 0, 4, 8, 12, 1, 5, 9, 13, 2, 6, 10, 14, 3, 7, 11, 15 };
            int[] s2 = { 3, 5, 9, 13 };
            for (int i = 0; i < 16; i++)
            {
                uint g = (b & c) | (b & d) | (c & d);
                uint t = RotateLeft(a + g + x[order2[i]] + 0x5a827999, s2[i & 3]);
                a = d; d = c; c = b; b = t;
            }
            int[] order3 = { 0, 8, 4, 12, 2, 10, 6, 14, 1, 9, 5, 13, 3, 11, 7, 15 };
            int[] s3 = { 3, 9, 11, 15 };
            for (int i = 0; i < 16; i++)
            {
                uint h = b ^ c ^ d;
                uint t = RotateLeft(a + h + x[order3[i]] + 0x6ed9eba1, s3[i & 3]);
                a = d; d = c; c = b; b = t;
            }
            state[0] += a;
            state[1] += b;
            state[2] += c;
            state[3] += d;
        }
    }

    /// <summary>RIPEMD-160: two parallel lines of five rounds each.</summary>
    internal class RipeMd160Hasher : LittleEndianHash
    {
        private static readonly int[] Left = {
            0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15,
            7, 4, 13, 1, 10, 6, 15, 3, 12, 0, 9, 5, 2, 14, 11, 8,
            3, 10, 14, 4, 9, 15, 8, 1, 2, 7, 0, 6, 13, 11, 5, 12,
            1, 9, 11, 10, 0, 8, 12, 4, 13, 3, 7, 15, 14, 5, 6, 2,
            4, 0, 5, 9, 7, 12, 2, 10, 14, 1, 3, 8, 11, 6, 15, 13 };
        private static readonly int[] Right = {
            5, 14, 7, 0, 9, 2, 11, 4, 13, 6, 15, 8, 1, 10, 3, 12,
            6, 11, 3, 7, 0, 13, 5, 10, 14, 15, 8, 12, 4, 9, 1, 2,
            15, 5, 1, 3, 7, 14, 6, 9, 11, 8, 12, 2, 10, 0, 4, 13,
            8, 6, 4, 1, 3, 11, 15, 0, 5, 12, 2, 13, 9, 7, 10, 14,
            12, 15, 10, 4, 1, 5, 8, 7, 6, 2, 13, 14, 0, 3, 9, 11 };
        private static readonly int[] LeftShifts = {
            11, 14, 15, 12, 5, 8, 7, 9, 11, 13, 14, 15, 6, 7, 9, 8,
            7, 6, 8, 13, 11, 9, 7, 15, 7, 12, 15, 9, 11, 7, 13, 12,
            11, 13, 6, 7, 14, 9, 13, 15, 14, 8, 13, 6, 5, 12, 7, 5,
            11, 12, 14, 15, 14, 15, 9, 8, 9, 14, 5, 6, 8, 6, 5, 12,
            9, 15, 5, 11, 6, 8, 13, 12, 5, 12, 13, 14, 11, 8, 5, 6 };
        private static readonly int[] RightShifts = {
            8, 9, 9, 11, 13, 15, 15, 5, 7, 7, 8, 11, 14, 14, 12, 6,
            9, 13, 15, 7, 12, 8, 9, 11, 7, 7, 12, 7, 6, 15, 13, 11,
            9, 7, 15, 11, 8, 6, 6, 14, 12, 13, 5, 14, 13, 13, 7, 5,
            15, 5, 8, 11, 14, 14, 6, 14, 6, 9, 12, 9, 12, 5, 15, 8,
            8, 5, 12, 9, 12, 5, 14, 6, 8, 13, 6, 5, 15, 13, 11, 11 };
        private static readonly uint[] LeftConstants = { 0x00000000, 0x5a827999, 0x6ed9eba1, 0x8f1bbcdc, 0xa953fd4e };
        private static readonly uint[] RightConstants = { 0x50a28be6, 0x5c4dd124, 0x6d703ef3, 0x7a6d76e9, 0x00000000 };

        public RipeMd160Hasher() : base(5)
        {
        }

        public override void Initialize()
        {
            base.Initialize();
            state[4] = 0xc3d2e1f0;
        }

        private static uint F(int round, uint x, uint y, uint z)
        {
            switch (round)
            {
                case 0: return x ^ y ^ z;
                case 1: return (x & y) | (~x & z);
                case 2: return (x | ~y) ^ z;
                case 3: return (x & z) | (y & ~z);
                default: return x ^ (y | ~z);
            }
        }

        protected override void ProcessBlock(uint[] x)
        {
            uint al = state[0], bl = state[1], cl = state[2], dl = state[3], el = state[4];
            uint ar = al, br = bl, cr = cl, dr = dl, er = el;
            for (int j = 0; j < 80; j++)
            {
                int round = j >> 4;
                uint t = RotateLeft(al + F(round, bl, cl, dl) + x[Left[j]] + LeftConstants[round], LeftShifts[j]) + el;
                al = el; el = dl; dl = RotateLeft(cl, 10); cl = bl; bl = t;
                t = RotateLeft(ar + F(4 - round, br, cr, dr) + x[Right[j]] + RightConstants[round], RightShifts[j]) + er;
                ar = er; er = dr; dr = RotateLeft(cr, 10); cr = br; br = t;
            }
            uint temp = state[1] + cl + dr;
            state[1] = state[2] + dl + er;
            state[2] = state[3] + el + ar;
            state[3] = state[4] + al + br;
            state[4] = state[0] + bl + cr;
            state[0] = temp;
        }
    }

    /// <summary>
    /// MD5 and SHA-1 of the same data side by side, 36 bytes (the TLS 1.0/1.1 handshake hash).
    /// </summary>
    internal class Md5Sha1Algorithm : HashAlgorithm
    {
        private Md5Algorithm md5 = new Md5Algorithm();
        private Sha1Hash sha1 = new Sha1Hash();

        public Md5Sha1Algorithm()
        {
            HashSizeValue = 288;
        }

        public override void Initialize()
        {
            md5.Initialize();
            sha1.Initialize();
        }

        protected override void HashCore(byte[] data, int offset, int count)
        {
            md5.TransformBlock(data, offset, count, null, 0);
            sha1.TransformBlock(data, offset, count, null, 0);
        }

        protected override byte[] HashFinal()
        {
            md5.TransformFinalBlock(new byte[0], 0, 0);
            sha1.TransformFinalBlock(new byte[0], 0, 0);
            byte[] result = new byte[36];
            Array.Copy(md5.Hash, 0, result, 0, 16);
            Array.Copy(sha1.Hash, 0, result, 16, 20);
            return result;
        }
    }
}
