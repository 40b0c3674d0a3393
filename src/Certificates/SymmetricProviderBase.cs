using System;
using System.Security.Cryptography;

namespace Certificates
{
    /// <summary>
    /// Base of the symmetric back ends CryptoProvider2 keeps: a subclass picks the algorithm by name
    /// and builds one transform, encrypting or decrypting as decided at initialisation; data then
    /// runs through that transform, the last piece through TransformFinalBlock.
    /// </summary>
    internal abstract class SymmetricProviderBase
    {
        protected SymmetricAlgorithm algorithm;
        protected ICryptoTransform transform;
        protected bool isDecryptor;

        public abstract void InitializeTransform(string algorithmName, byte[] key, byte[] iv, bool decrypt,
            CipherMode mode, PaddingMode padding, string options);

        public byte[] Transform(byte[] data, int offset, int count, bool isLast)
        {
            if (isLast)
            {
                return transform.TransformFinalBlock(data, offset, count);
            }
            byte[] output = new byte[count + transform.OutputBlockSize];
            int written = transform.TransformBlock(data, offset, count, output, 0);
            byte[] result = new byte[written];
            Array.Copy(output, result, written);
            return result;
        }

        /// <summary>
        /// Starts a new message under a new IV (nonce). Authenticated transforms take the nonce,
        /// associated data and tag size in place; others are built again with the new IV.
        /// </summary>
        public void SetIv(byte[] iv, int tagSize, byte[] associatedData)
        {
            if (transform is IAeadTransform && transform is BlockCipherTransform encryptor)
            {
                encryptor.ProcessAad(iv, associatedData, tagSize);
            }
            else if (transform is IAeadTransform && transform is CipherModeTransform decryptor)
            {
                decryptor.ResetState(iv, associatedData, null, tagSize);
            }
            else
            {
                if (algorithm is SymmetricAlgorithmBase custom)
                {
                    custom.SetIV(iv);
                }
                else
                {
                    algorithm.IV = iv;
                }
                transform = isDecryptor ? algorithm.CreateDecryptor() : algorithm.CreateEncryptor();
            }
        }
    }
}
