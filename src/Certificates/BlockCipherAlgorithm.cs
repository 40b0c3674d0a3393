/*
 * Provides a symmetric algorithm whose encryptor and decryptor run RijndaelAlgorithm's block
 * functions over the chaining buffer that their base transforms manage. The algorithm object holds
 * the sizes, mode and padding. It passes them to each transform it creates, converting the block
 * size from bits to bytes. Each transform expands its key once in its constructor and reuses those
 * round keys for every block.
 */
using System.Security.Cryptography;

namespace Certificates
{
    class BlockCipherAlgorithm : SymmetricAlgorithmBase
    {
        public BlockCipherAlgorithm()
        {
            // Keys and blocks may each be 128, 192 or 256 bits. The defaults are a 128-bit block,
            // a 256-bit key, CBC mode and no padding.
            LegalKeySizesValue = new KeySizes[] { new KeySizes(128, 256, 64) };
            LegalBlockSizesValue = new KeySizes[] { new KeySizes(128, 256, 64) };
            BlockSizeValue = 128;
            FeedbackSizeValue = 128;
            KeySizeValue = 256;
            ModeValue = CipherMode.CBC;
            PaddingValue = PaddingMode.None;
        }

        public override void GenerateKey()
        {
            // KeySizeValue is in bits, so the default 256 gives a 32-byte key.
            SetKey(CryptoCompat.GenerateRandomBytes(KeySizeValue / 8));
        }

        public override void GenerateIV()
        {
            // The IV is one block long: the default 128 bits gives 16 bytes.
            SetIV(CryptoCompat.GenerateRandomBytes(BlockSizeValue / 8));
        }

        public override ICryptoTransform CreateDecryptor(byte[] key, byte[] iv)
        {
            return new BlockCipherDecryptor(key, iv, ModeValue, PaddingValue, BlockSizeValue / 8, FeedbackSizeValue);
        }

        public override ICryptoTransform CreateEncryptor(byte[] key, byte[] iv)
        {
            return new BlockCipherEncryptor(key, iv, ModeValue, PaddingValue, BlockSizeValue / 8, FeedbackSizeValue);
        }
    }

    class BlockCipherEncryptor : BlockCipherTransform
    {
        private uint[] roundKeys = new uint[120];
        private int blockSize = 16;
        private int rounds = 10;

        internal BlockCipherEncryptor(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, int blockBytes, int feedbackSize) : base(iv, blockBytes, blockBytes, mode, padding, feedbackSize)
        {
            blockSize = blockBytes;
            // Only the schedule written into the first array is kept. The round count that
            // ExpandKey returns replaces the default of 10 before any block is transformed.
            rounds = RijndaelAlgorithm.ExpandKey(key, blockBytes, roundKeys, new uint[120]);
            supportsReuse = true;
            supportsMultipleBlocks = true;
        }

        protected override void TransformCurrentBlock()
        {
            // Works on chainBlock, which the base transform fills and reads according to the
            // chaining mode.
            RijndaelAlgorithm.EncryptBlock(chainBlock, roundKeys, rounds, blockSize);
        }
    }

    class BlockCipherDecryptor : CipherModeTransform
    {
        private uint[] roundKeys = new uint[120];
        private int blockSize = 16;
        private int rounds = 10;

        internal BlockCipherDecryptor(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, int blockBytes, int feedbackSize) : base(iv, blockBytes, blockBytes, mode, padding, feedbackSize)
        {
            blockSize = blockBytes;

            // CFB and OFB decrypt by running the forward cipher over the feedback data. So they
            // keep the schedule in the same slot the encryptor keeps, and other modes keep the one
            // from the second slot for DecryptBlock.
            if(cipherMode == CipherMode.CFB || cipherMode == CipherMode.OFB)
            {
                rounds = RijndaelAlgorithm.ExpandKey(key, blockBytes, roundKeys, new uint[120]);
            }
            else
            {
                rounds = RijndaelAlgorithm.ExpandKey(key, blockBytes, new uint[120], roundKeys);
            }

            supportsReuse = true;
            supportsMultipleBlocks = true;
        }

        protected override void TransformCurrentBlock()
        {
            // This must match the branch taken in the constructor, because roundKeys holds a
            // different schedule in each case.
            if(cipherMode == CipherMode.CFB || cipherMode == CipherMode.OFB)
            {
                RijndaelAlgorithm.EncryptBlock(chainBlock, roundKeys, rounds, blockSize);
                return;
            }

            RijndaelAlgorithm.DecryptBlock(chainBlock, roundKeys, rounds, blockSize);
        }
    }
}
