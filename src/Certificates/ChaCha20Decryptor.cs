/*
 * Decrypts by passing each block that the base transform stages in chainBlock through a keystream
 * object. That object is initialized once from the key, IV, counter, round count and starting
 * counter.
 */
using System.Security.Cryptography;

namespace Certificates {
    internal class ChaCha20Decryptor : CipherModeTransform {
        private Salsa20Stream stream = new Salsa20Stream();

        internal ChaCha20Decryptor(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, ulong counter, int rounds, int initialCounter) : base(iv, 64, 64, mode, padding, 64) {
            stream.Initialize(key, iv, counter, rounds, initialCounter);
            directMode = true;
            supportsReuse = true;
            supportsMultipleBlocks = true;
        }

        protected override void TransformCurrentBlock() {
            stream.ProcessInput(chainBlock);
        }
    }
}
