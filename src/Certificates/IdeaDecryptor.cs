/*
 * Decrypts 8-byte IDEA blocks through the cipher-mode base class; CFB and OFB get the encryption
 * schedule because those modes run the forward cipher to make keystream, and other modes get the
 * inverted schedule.
 */
using System.Security.Cryptography;

namespace Certificates {
    internal class IdeaDecryptor : CipherModeTransform {
        private ushort[] subKeys = new ushort[52];

        internal IdeaDecryptor(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, int feedbackSize) : base(iv, 8, 8, mode, padding, feedbackSize) {
            if (cipherMode == CipherMode.CFB || cipherMode == CipherMode.OFB) {
                IdeaAlgorithm.ExpandEncryptionKey(key, subKeys);
            } else {
                IdeaAlgorithm.ExpandDecryptionKey(key, subKeys);
            }
            supportsReuse = true;
            supportsMultipleBlocks = true;
        }

        protected override void TransformCurrentBlock() {
            IdeaAlgorithm.ProcessBlock(chainBlock, subKeys);
        }

    }

}
