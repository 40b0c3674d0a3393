/*
 * Defines a symmetric algorithm with a 64-bit block and a 128-bit key, defaulting to CBC with no
 * padding. It passes the key, IV, mode, padding and feedback size to IdeaEncryptor or
 * IdeaDecryptor. The encryptor expands the key once into 52 16-bit subkeys and applies them to
 * chainBlock for each block the base transform prepares.
 */
using System.Security.Cryptography;

namespace Certificates {
    internal class IdeaCipher : SymmetricAlgorithmBase {
        public IdeaCipher() {
            LegalKeySizesValue = new KeySizes[] {
                new KeySizes(128, 128, 0)
            };
            LegalBlockSizesValue = new KeySizes[] {
                new KeySizes(64, 64, 0)
            };
            BlockSizeValue = 64;
            FeedbackSizeValue = 64;
            KeySizeValue = 128;
            ModeValue = CipherMode.CBC;
            PaddingValue = PaddingMode.None;
        }

        public override ICryptoTransform CreateDecryptor(byte[] key, byte[] iv) {
            return new IdeaDecryptor(key, iv, ModeValue, PaddingValue, FeedbackSizeValue);
        }

        public override ICryptoTransform CreateEncryptor(byte[] key, byte[] iv) {
            return new IdeaEncryptor(key, iv, ModeValue, PaddingValue, FeedbackSizeValue);
        }

        /// <summary>
        /// Draws 16 random bytes for the 128-bit key; GenerateIV likewise draws 8 bytes for the
        /// 64-bit block.
        /// </summary>
        public override void GenerateKey() {
            SetKey(CryptoCompat.GenerateRandomBytes(KeySizeValue / 8));
        }

        public override void GenerateIV() {
            SetIV(CryptoCompat.GenerateRandomBytes(BlockSizeValue / 8));
        }

        public override void SetKey(byte[] key) {
            base.SetKey(key);
        }
    }

    internal class IdeaEncryptor : BlockCipherTransform {
        private ushort[] keySchedule = new ushort[52];

        /// <summary>
        /// Expands the key schedule once here, so each encryptor stays tied to the key it was
        /// created with.
        /// </summary>
        internal IdeaEncryptor(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, int feedbackSize) : base(iv, 8, 8, mode, padding, feedbackSize) {
            IdeaAlgorithm.ExpandEncryptionKey(key, keySchedule);
            supportsReuse = true;
            supportsMultipleBlocks = true;
        }

        protected override void TransformCurrentBlock() {
            IdeaAlgorithm.ProcessBlock(chainBlock, keySchedule);
        }
    }
}
