/*
 * Derives key and IV bytes from a password and salt by repeated hashing; hash names containing
 * "hmac" are handed to PBKDF2 instead. Instance state defaults to MD5, an empty password and an
 * empty salt. The instance methods pass that state to the static ComputePbkdf, which does all the
 * work.
 */
using System;
using System.Security.Cryptography;

namespace Certificates
{
    internal class Pbkdf1KeyDerivation
    {
        private string hashName = "MD5";
        private string password = "";
        private byte[] salt = new byte[0];

        private static byte[] Empty = new byte[0];

        public string GetHashName()
        {
            return hashName;
        }

        public void SetHashName( string value)
        {
            hashName = value;
        }

        public string GetPassword()
        {
            return password;
        }

        public void SetPassword( string value)
        {
            password = value;
        }

        public byte[] GetSalt()
        {
            return salt;
        }

        public void SetSalt( byte[] value)
        {
            salt = value;
        }

        public void DeriveKeyAndIv( byte[] key, byte[] iv)
        {
            DeriveKeyAndIvCore( 1, key, iv, false);
        }

        public void DeriveKeyAndIvWithCount( int iterations, byte[] key, byte[] iv)
        {
            DeriveKeyAndIvCore( iterations, key, iv, false);
        }

        public void DeriveKeyAndIvCore( int iterations, byte[] key, byte[] iv, bool appendDigest)
        {
            // The total request is the sum of the non-null buffers. E.g. a 16-byte key and an
            // 8-byte IV ask for 24 bytes: the key is filled from bytes 0-15 and the IV from bytes
            // 16-23.
            int length = 0;
            if (key != null)
            {
                length += key.Length;
            }
            if (iv != null)
            {
                length += iv.Length;
            }

            byte[] material = ComputePbkdf( iterations, hashName, password, salt, length, appendDigest);

            int offset = 0;
            if (key != null)
            {
                Array.Copy(material, offset, key, 0, key.Length);
                offset += key.Length;
            }
            if (iv != null)
            {
                Array.Copy(material, offset, iv, 0, iv.Length);
                offset += iv.Length;
            }
        }

        public static byte[] DeriveBytes( int iterations, string algorithm, string secret, byte[] saltBytes, int length)
        {
            return ComputePbkdf( iterations, algorithm, secret, saltBytes, length, false);
        }

        public static byte[] ComputePbkdf( int iterations, string algorithm, string secret, byte[] saltBytes, int length, bool appendDigest)
        {
            string lowerName = algorithm.ToLower(System.Globalization.CultureInfo.InvariantCulture);
            // Any name containing "hmac", checked after lowercasing, takes the PBKDF2 path and
            // returns before the FIPS check below.
            if (lowerName.IndexOf("hmac", StringComparison.Ordinal) >= 0)
            {
                return CryptoProvider2.DeriveKeyPbkdf2( algorithm, ByteArrayHelper.GetBytes( secret), saltBytes, iterations, length);
            }
            if (CryptoProvider2.IsFipsMode())
            {
                throw new CryptographicException("PBKDF1 is not supported in FIPS approved mode.");
            }

            HashAlgorithm hash = CryptoCompat.CreateHashAlgorithm( algorithm);

            // A null or empty password and a null salt both become zero-length inputs, so they
            // hash as nothing instead of failing.
            byte[] passwordBytes = Empty;
            if (secret != null && secret.Length > 0)
            {
                passwordBytes = ByteArrayHelper.GetBytes( secret);
            }

            if (saltBytes == null)
            {
                saltBytes = Empty;
            }

            // A length of 0 skips the loop below and returns an empty array without hashing.
            byte[] output = new byte[length];

            // digest starts empty, so the first block hashes only the password and salt. Each
            // later block chains in the previous block's final digest, placed before the password
            // normally or after it when appendDigest is true.
            byte[] digest = Empty;
            int blockIndex = 0;
            int digestOffset = 0;
            for ( int outputOffset = 0; outputOffset < length; blockIndex++)
            {
                hash.Initialize();

                if (!appendDigest)
                {
                    hash.TransformBlock(digest, 0, digest.Length, digest, 0);
                }
                hash.TransformBlock(passwordBytes, 0, passwordBytes.Length, passwordBytes, 0);
                if (appendDigest)
                {
                    hash.TransformBlock(digest, 0, digest.Length, digest, 0);
                }
                hash.TransformFinalBlock(saltBytes, 0, saltBytes.Length);

                digest = CryptoCompat.GetHashValue( hash);
                // Extra rounds rehash the digest alone; an iterations value of 0 or 1 leaves just
                // the first hash.
                for ( int round = 1; round < iterations; round++)
                {
                    hash.Initialize();
                    digest = hash.ComputeHash( digest);
                }

                // Copies as much of the digest as still fits. E.g. with MD5 (16 bytes) and length
                // 24, block 0 fills bytes 0-15 and block 1 supplies only its first 8 bytes.
                while (outputOffset < length && digestOffset < digest.Length)
                {
                    output[outputOffset++] = digest[digestOffset++];
                }

                digestOffset = 0;
            }

            return output;
        }
    }
}
