using System;
using System.Security.Cryptography;

namespace Certificates
{
    /// <summary>
    /// PKCS#5
    /// version 2.0
    /// Password Based Key Derivation Function 2
    /// </summary>
    internal class Pbkdf2KeyDeriver
    {
        /// <summary>
        /// Defaults to HMAC-SHA1, empty salt and password, zero iterations and zero length until
        /// set.
        /// </summary>
        string HashAlgSID = "HMACSHA1";
        byte[] salt = new byte[0];
        byte[] password = new byte[0];
        public const int DerivedKeyTooLongCode = 200;

        int iterations;
        int dkLen;
        byte[] derivedKey;
        private static byte[] EmptyBytes = new byte[0];

        /// <summary>
        ///Pseudo Random Function to build derived keys using HMAC hashes
        /// </summary>
        public string GetAlgorithmName()
        {
            return HashAlgSID;
        }

        public void SetAlgorithmName(string value)
        {
            HashAlgSID = value;
        }

        /// <summary>
        /// a password string of any length
        /// </summary>
        public byte[] GetPassword()
        {
            return password;
        }

        public void SetPassword(byte[] value)
        {
            password = value;
        }

        /// <summary>
        /// An octet string of arbitrary data
        /// </summary>
        public byte[] GetSalt()
        {
            return salt;
        }

        public void SetSalt(byte[] value)
        {
            salt = value;
        }

        public int GetIterationCount()
        {
            return iterations;
        }

        public void SetIterationCount(int value)
        {
            iterations = value;
        }

        /// <summary>
        /// The length of the key to derive, in bits.
        /// </summary>
        public int GetDerivedKeyLength()
        {
            return dkLen;
        }

        public void SetDerivedKeyLength(int value)
        {
            dkLen = value;
        }

        /// <summary>
        /// Generates a PBKDF2 based derived key;
        /// </summary>
        /// <returns>The generated derived key</returns>
        public byte[] ComputeKey()
        {
            // The derived key length set here is in bits and is divided by 8 in DeriveBytes.
            return DeriveBytes(CryptoCompat.CreateKeyedHashAlgorithm(GetAlgorithmName()), GetPassword(), GetSalt(), GetIterationCount(), GetDerivedKeyLength());
        }

        /// <summary>
        /// dkLen is in bits; a value not divisible by 8 is truncated, so 100 bits yields 12 bytes.
        /// </summary>
        public byte[] DeriveBytes(KeyedHashAlgorithm hmac, byte[] password, byte[] salt, int iterations, int dkLen)
        {
            dkLen /= 8;
            var hashLen = CryptoCompat.GetHashSize(hmac) / 8;

            // Generate the Derived Key
            derivedKey = new byte[dkLen];
            // PBKDF2 allows at most 2^32 - 1 blocks of hash output.
            if (dkLen > (Math.Pow(2, 32) - 1) * hashLen)
                throw new CngException(DerivedKeyTooLongCode, "derived key too long");

            // Null password or salt is treated as empty rather than rejected.
            if (password == null)
                password = EmptyBytes;
            if (salt == null)
                salt = EmptyBytes;

            // Rounds up to whole hash blocks; 40 bytes with a 20-byte hash needs 2 blocks, 41
            // needs 3.
            var blocks = BlocksNeeded(dkLen, hashLen);

            var derivedBlocks = new byte[blocks * hashLen];

            var place = 0;
            for (var i = 0; i < blocks; i++)
            {
                Compute(hmac, password, salt, iterations, i, derivedBlocks, place);
                place += hashLen;
            }
            // Only the first dkLen bytes are kept; the tail of the last block is discarded.
            PlatformUtil.CopyBytes(derivedBlocks, 0, derivedKey, 0, dkLen);
            return derivedKey;
        }

        /// <summary>
        /// The main closing function for all block work
        /// </summary>
        private static void Compute(
                    KeyedHashAlgorithm hmac,
                    byte[] password,
                    byte[] salt,
                    int iterations,
                    int blockNum,
                    byte[] output,
                    int outPlace)
        {

            // Encode the block in a 4-byte unsigned integer, most significant bit first
            // Append to the end of the salt
            blockNum++; // convert to 1-based from 0-based
            // Block index is appended big-endian as a 4-byte counter starting at 1.
            var s2 = new byte[salt.Length + 4];
            PlatformUtil.CopyBytes(salt, 0, s2, 0, salt.Length);
            s2[salt.Length + 0] = (byte)((blockNum & 0xFF000000) >> 24);
            s2[salt.Length + 1] = (byte)((blockNum & 0x00FF0000) >> 16);
            s2[salt.Length + 2] = (byte)((blockNum & 0x0000FF00) >> 8);
            s2[salt.Length + 3] = (byte)((blockNum & 0x000000FF) >> 0);

            // Starts at zero, so zero iterations produce an all-zero block.
            var temp = new byte[CryptoCompat.GetHashSize(hmac) / 8];
            for (var iteration = 0; iteration < iterations; iteration++)
            {
                // The key is reset each iteration because the HMAC is reinitialised before every
                // round.
                hmac.Initialize();
                CryptoCompat.SetKeyedHashKey(hmac, password);
                hmac.TransformFinalBlock(s2, 0, s2.Length);
                // Each round hashes the previous round's output, and all rounds are XORed into
                // temp.
                s2 = CryptoCompat.GetHashValue(hmac);

                // XOR the result
                XorBytes(temp, s2);
            }

            PlatformUtil.CopyBytes(temp, 0, output, outPlace, temp.Length);
        }

        private static void XorBytes(byte[] output, byte[] op2)
        {
            for (var i = 0; i < output.Length; i++)
                output[i] ^= op2[i];
        }

        /// <summary>
        /// Ceiling division of length by blockSize.
        /// </summary>
        private int BlocksNeeded(int length,int blockSize)
        {
            return length/blockSize + ((length % blockSize > 0)?1:0);
        }
    }
}
