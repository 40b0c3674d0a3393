/*
 * Implements PKCS #12 password-based derivation of key, IV and MAC-key bytes. The three public
 * generators differ only in the 64-byte diversifier, filled with 1, 2 or 3, so each purpose yields
 * different bytes from the same password, salt and hash. DeriveMaterial lays out the salt and a
 * UTF-16 password block, hashes the diversifier plus that input once per output block, and changes
 * the input between blocks.
 */
using System;
using System.Security.Cryptography;

namespace Certificates
{
    internal class Pkcs12Generator
    {
        /// <summary>
        /// 64 bytes is the block length this layout assumes; the carry loop below also hard-codes
        /// indices 63 down to 0 for it.
        /// </summary>
        private const int BlockLength = 64;

        private string hashName = "MD5";
        private string password = "";
        private byte[] salt = new byte[0];

        public string GetHashName()
        {
            return hashName;
        }

        public void SetHashName(string value)
        {
            hashName = value;
        }

        public string GetPassword()
        {
            return password;
        }

        public void SetPassword(string value)
        {
            password = value;
        }

        public byte[] GetSalt()
        {
            return salt;
        }

        public void SetSalt(byte[] value)
        {
            salt = value;
        }

        public byte[] GenerateKey( int iterations, int length)
        {
            byte[] diversifier = new byte[BlockLength];
            for ( int i = 0; i < BlockLength; i++)
            {
                diversifier[i] = 1;
            }
            return DeriveMaterial( iterations, diversifier, length);
        }

        public byte[] GenerateIV( int iterations, int length)
        {
            byte[] diversifier = new byte[BlockLength];
            for ( int i = 0; i < BlockLength; i++)
            {
                diversifier[i] = 2;
            }
            return DeriveMaterial( iterations, diversifier, length);
        }

        public byte[] GenerateMac( int iterations, int length)
        {
            byte[] diversifier = new byte[BlockLength];
            for ( int i = 0; i < BlockLength; i++)
            {
                diversifier[i] = 3;
            }
            return DeriveMaterial( iterations, diversifier, length);
        }

        private byte[] DeriveMaterial( int iterations, byte[] diversifier, int length)
        {
            HashAlgorithm hash = CryptoCompat.CreateHashAlgorithm( hashName);

            int hashLength = hash.HashSize/8;
            byte[] saltBlock = null;
            // A null or empty salt adds nothing. Otherwise the salt is repeated to fill a multiple
            // of 64 bytes, e.g. an 8-byte salt becomes 64 bytes (eight copies) and a 65-byte salt
            // becomes 128.
            if (salt == null || salt.Length == 0)
            {
                saltBlock = ConfigurableProvider.EmptyBytes;
            }
            else
            {
                saltBlock = new byte[BlockLength*(int) Math.Ceiling( salt.Length/64d)];
                for ( int i = 0; i < saltBlock.Length; i++)
                {
                    saltBlock[i] = salt[i%salt.Length];
                }
            }
            byte[] passwordBlock = null;
            byte[] passwordBytes = GetPasswordBytes();
            // The password bytes are padded to a multiple of 64 in the same way, and an empty
            // password adds nothing.
            if (passwordBytes == null || passwordBytes.Length == 0)
            {
                passwordBlock = ConfigurableProvider.EmptyBytes;
            }
            else
            {
                passwordBlock = new byte[BlockLength*(int) Math.Ceiling( passwordBytes.Length/64d)];
                for ( int i = 0; i < passwordBlock.Length; i++)
                {
                    passwordBlock[i] = passwordBytes[i%passwordBytes.Length];
                }
            }

            ByteBuffer combined = new ByteBuffer();
            combined.Append(saltBlock);
            combined.Append(passwordBlock);

            // input holds the salt block followed by the password block; the loop changes it in
            // place between output blocks.
            byte[] input = combined.ToArray();

            // One digest per block, rounded up: SHA-1 (20 bytes) with length 24 needs 2 blocks,
            // giving 40 bytes that are later cut to 24.
            int blockCount = (int) Math.Ceiling( length/(double) hashLength);

            byte[] result = ConfigurableProvider.EmptyBytes;

            for ( int block = 0; block < blockCount; block++)
            {
                hash.Initialize();
                hash.TransformBlock(diversifier, 0, diversifier.Length, diversifier, 0);
                hash.TransformFinalBlock(input, 0, input.Length);

                byte[] digest = CryptoCompat.GetHashValue( hash);
                for ( int round = 1; round < iterations; round++)
                {
                    hash.Initialize();
                    digest = hash.ComputeHash(digest);
                }

                // The final digest is repeated to 64 bytes, e.g. a 20-byte SHA-1 digest fills
                // indices 0-19 three times and then 0-3 once more.
                byte[] digestBlock = new byte[BlockLength];
                for ( int i = 0; i < digestBlock.Length; i++)
                {
                    digestBlock[i] = digest[i%digest.Length];
                }

                // Each 64-byte chunk of input is replaced by chunk + digestBlock + 1, treated as a
                // big-endian number modulo 2^512. carry starts at 1 and adds from byte 63 down,
                // and any carry out of byte 0 is dropped.
                for ( int j = 0; j < input.Length/BlockLength; j++)
                {
                    int carry = 1;
                    for ( int k = 63; k >= 0; k--)
                    {
                        carry += (input[j*BlockLength + k] & 0xff) + (digestBlock[k] & 0xff);
                        input[j*BlockLength + k] = (byte) carry;
                        carry >>= 8;
                    }

                }

                // The whole digest is appended; the bytes past length are cut off at the end.
                byte[] previous = ByteArrayHelper.Clone( result);
                result = new byte[previous.Length + digest.Length];
                Array.Copy(previous, 0, result, 0, previous.Length);
                Array.Copy(digest, 0, result, previous.Length, digest.Length);
            }

            ByteBuffer output = new ByteBuffer();
            output.Append( result);
            return output.Slice( 0, length);
        }

        private byte[] GetPasswordBytes()
        {
            // An empty password yields no bytes at all, without the two-byte terminator.
            if (password.Length == 0)
            {
                return ConfigurableProvider.EmptyBytes;
            }

            // Sized for one extra UTF-16 character: GetBytes writes 2 bytes per character and the
            // last two stay zero, so "ab" becomes 00 61 00 62 00 00.
            var sBytes = new byte[(password.Length + 1)*2];
            System.Text.Encoding.BigEndianUnicode.GetBytes(password, 0, password.Length, sBytes, 0);
            return sBytes;
        }
    }
}
