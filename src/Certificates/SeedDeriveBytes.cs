/*
 * Stretches a seed to any length by hashing the seed followed by a 4-byte big-endian counter 0, 1,
 * 2 and so on, then joining the digests and cutting the last one short. The hash defaults to SHA1
 * and can be changed through HashName, whose setter rejects null.
 */
using System;
using System.Security.Cryptography;

namespace Certificates
{
    internal class SeedDeriveBytes : DeriveBytesBase
    {
        private string hashName;

        public SeedDeriveBytes()
        {
            hashName = "SHA1";
        }

        public string GetHashName()
        {
            return hashName;
        }

        public void SetHashName(string value)
        {
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }

            hashName = value;
        }

        public string HashName
        {
            get { return GetHashName(); }
            set { SetHashName(value); }
        }

        public override byte[] DeriveBytes(byte[] seed, int length)
        {
            if (seed == null)
            {
                throw new ArgumentNullException("rgbSeed");
            }
            if (length < 0)
            {
                throw new ArgumentOutOfRangeException("Argument cannot be neagtive (cbReturn).");
            }

            byte[] output = new byte[length];

            HashAlgorithm hash = CryptoCompat.CreateHashAlgorithm( hashName);

            byte[] counterBytes = new byte[4];
            byte[] digest;

            // E.g. SHA1 (20 bytes) with length 45: counters 0, 1 and 2 give 20, 20 and 5 bytes. A
            // length of 0 returns an empty array without hashing.
            int hashLength = CryptoCompat.GetHashSize( hash)/8;

            int counter = 0;
            int offset = 0;
            while (offset < length)
            {
                // The counter is written most significant byte first, so counter 1 is 00 00 00 01.
                counterBytes[0] = (byte) (counter >> 24);
                counterBytes[1] = (byte) (counter >> 16);
                counterBytes[2] = (byte) (counter >> 8);
                counterBytes[3] = (byte) counter;

                // temp only receives the copy that TransformBlock writes out and is not read
                // afterwards.
                byte[] temp = new byte[seed.Length];
                hash.TransformBlock(seed, 0, seed.Length, temp, 0);
                hash.TransformFinalBlock(counterBytes, 0, 4);
                digest = CryptoCompat.GetHashValue( hash);

                if (hashLength <= length - offset)
                {
                    Array.Copy(digest, 0, output, offset, hashLength);
                }
                else
                {
                    Array.Copy(digest, 0, output, offset, length - offset);
                }

                // Resets the hash before the next counter value.
                hash.Initialize();
                counter++;
                offset += hashLength;
            }
            return output;
        }
    }
}
