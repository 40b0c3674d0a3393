using System;
using System.Security.Cryptography;

namespace Certificates
{
    /// <summary>
    /// A keyed hash selected by name: SetAlgorithm with the key, blocks through MacBlock, the MAC
    /// after the final block.
    /// </summary>
    internal interface IMacComputer
    {
        void SetAlgorithm(string algorithm, byte[] key);

        void MacBlock(byte[] data, bool final);

        void Reset();

        byte[] GetMac();
    }

    /// <summary>
    /// System.Random whose numbers come from the system's cryptographic generator, for the prime
    /// and key searches that take a Random.
    /// </summary>
    internal class RandomSource : Random
    {
        private readonly RandomNumberGenerator generator = new RNGCryptoServiceProvider();

        public override void NextBytes(byte[] buffer)
        {
            generator.GetBytes(buffer);
        }

        protected override double Sample()
        {
            byte[] bytes = new byte[8];
            generator.GetBytes(bytes);
            return (BitConverter.ToUInt64(bytes, 0) >> 11) / (double)(1UL << 53);
        }

        public override int Next()
        {
            return (int)(Sample() * int.MaxValue);
        }

        public override int Next(int maxValue)
        {
            return (int)(Sample() * maxValue);
        }

        public override int Next(int minValue, int maxValue)
        {
            return minValue + (int)(Sample() * ((long)maxValue - minValue));
        }
    }

    /// <summary>
    /// Base of the mask generation functions: length bytes derived from a seed.
    /// </summary>
    internal abstract class DeriveBytesBase
    {
        public abstract byte[] DeriveBytes(byte[] seed, int length);
    }

    /// <summary>
    /// SHAKE extendable-output hashing: SHAKE128 for a 128-bit security level, SHAKE256 otherwise.
    /// </summary>
    internal class ExtendableOutputEngine
    {
        private KeccakBase hash;

        public void Initialize(byte[] data, int bits)
        {
            hash = bits == 128 ? new Shake128Hash() : new KeccakBase();
            hash.Initialize();
            Absorb(data);
        }

        public void Absorb(byte[] data)
        {
            Absorb(data, 0, data.Length);
        }

        public void Absorb(byte[] data, int offset, int count)
        {
            hash.TransformBlock(data, offset, count, null, 0);
        }

        public byte[] Finish()
        {
            hash.TransformFinalBlock(new byte[0], 0, 0);
            return hash.Hash;
        }
    }
}
