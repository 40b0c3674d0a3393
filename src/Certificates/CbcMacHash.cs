/*
 * Computes a CBC-MAC. Bytes are gathered into a one-block buffer, and each full block is encrypted
 * with a CBC encryptor built from the supplied cipher, key and IV, with the result written back
 * over the same buffer. A full block is encrypted only once more data arrives, so HashFinal always
 * has between zero and one block left to pass to TransformFinalBlock with the chosen padding.
 * HashFinal then calls Initialize, so the same instance can hash again.
 */
using System;
using System.Security.Cryptography;

namespace Certificates
{
    internal class CbcMacHash : HashAlgorithm
    {
        private CbcMacHash()
        {
        }
        public CbcMacHash(SymmetricAlgorithmBase cipher, byte[] key)
            : this(cipher, key, new byte[16], cipher.GetBlockSize() / 2, PaddingMode.Zeros)
        {
        }

        public CbcMacHash(SymmetricAlgorithmBase cipher, byte[] key, byte[] iv, int hashSize, PaddingMode padding)
        {
            HashSizeValue = hashSize;
            this.algorithm = cipher;
            // The caller's cipher object is changed here, because algorithm refers to that same
            // instance.
            algorithm.Mode = CipherMode.CBC;
            algorithm.Padding = padding;
            this.key = key;
            this.iv = iv;
            buffer = new byte[cipher.GetBlockSize() / 8];
            Initialize();
        }

        private SymmetricAlgorithmBase algorithm;
        ICryptoTransform transform;
        private byte[] key;
        private byte[] iv;
        private byte[] buffer;
        private int bufferCount;

        public override void Initialize()
        {
            bufferCount = 0;

            for (int i = 0; i < buffer.Length; i++)
            {
                buffer[i] = 0;
            }

            // A reusable transform is kept across hashes; a new one is created only when none
            // exists or the current one cannot be reused.
            if (transform == null || !transform.CanReuseTransform)
            {
                transform = algorithm.CreateEncryptor(key, iv);
            }
        }

        public void AddByte(byte value)
        {
            // With a 16-byte block, the 17th byte triggers encryption of the first 16 and is then
            // stored at buffer[0].
            if (bufferCount == buffer.Length)
            {
                try
                {
                    transform.TransformBlock(buffer, 0, buffer.Length, buffer, 0);
                }
                catch (Exception ex)
                {
                    throw new CryptographicException(ex.ToString());
                }

                bufferCount = 0;
            }

            buffer[bufferCount++] = value;
        }

        protected override void HashCore(byte[] data, int offset, int count)
        {
            int blockSize = buffer.Length;
            int free = blockSize - bufferCount;
            // The test is strictly greater, so input that exactly fills the buffer is only copied
            // and the full block waits for the next call or HashFinal. With a 16-byte block,
            // bufferCount 10 and count 40, 6 bytes fill and encrypt the buffer, the loop encrypts
            // two more blocks leaving 2 bytes, and bufferCount ends at 2.
            if (count > free)
            {
                Array.Copy(data, offset, buffer, bufferCount, free);
                try
                {
                    transform.TransformBlock(buffer, 0, blockSize, buffer, 0);
                }
                catch (Exception ex)
                {
                    throw new CryptographicException(ex.ToString());
                }

                bufferCount = 0;
                count -= free;
                offset += free;

                while (count > blockSize)
                {
                    try
                    {
                        transform.TransformBlock(data, offset, blockSize, buffer, 0);
                    }
                    catch (Exception ex)
                    {
                        throw new CryptographicException(ex.ToString());
                    }

                    count -= blockSize;
                    offset += blockSize;
                }
            }

            Array.Copy(data, offset, buffer, bufferCount, count);
            bufferCount += count;
        }

        protected override byte[] HashFinal()
        {
            byte[] result;
            try
            {
                result = transform.TransformFinalBlock(buffer, 0, bufferCount);
            }
            catch (Exception ex)
            {
                throw new CryptographicException(ex.ToString());
            }

            // When the last block was full, only the first block-size bytes of the final output
            // are kept, so padding that adds a whole extra block does not lengthen the result.
            if (bufferCount == algorithm.GetBlockSize() / 8)
            {
                byte[] truncated = new byte[algorithm.GetBlockSize() / 8];
                Array.Copy(result, 0, truncated, 0, truncated.Length);
                result = truncated;
            }

            Initialize();
            return result;
        }
    }
}
