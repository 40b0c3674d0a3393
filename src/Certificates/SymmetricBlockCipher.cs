using System.Security.Cryptography;

namespace Certificates
{
    /// <summary>
    /// AES as a SymmetricAlgorithm over AesCore's block routines: 128-bit blocks, 128/192/256-bit
    /// keys, CBC without padding by default; mode 6 is CTR.
    /// </summary>
    internal abstract class SymmetricBlockCipher : SymmetricAlgorithmBase
    {
        protected SymmetricBlockCipher()
        {
            LegalKeySizesValue = new KeySizes[] { new KeySizes(128, 256, 64) };
            LegalBlockSizesValue = new KeySizes[] { new KeySizes(128, 128, 0) };
            BlockSizeValue = 128;
            FeedbackSizeValue = 128;
            KeySizeValue = 256;
            ModeValue = CipherMode.CBC;
            PaddingValue = PaddingMode.None;
        }

        public override void GenerateKey()
        {
            SetKey(CryptoCompat.GenerateRandomBytes(KeySizeValue / 8));
        }

        public override void GenerateIV()
        {
            SetIV(CryptoCompat.GenerateRandomBytes(BlockSizeValue / 8));
        }

        public override ICryptoTransform CreateEncryptor(byte[] rgbKey, byte[] rgbIV)
        {
            return new AesEncryptor(rgbKey, rgbIV, ModeValue, PaddingValue, FeedbackSizeValue);
        }

        public override ICryptoTransform CreateDecryptor(byte[] rgbKey, byte[] rgbIV)
        {
            return new AesDecryptor(rgbKey, rgbIV, ModeValue, PaddingValue, FeedbackSizeValue);
        }
    }

    internal class AesEncryptor : BlockCipherTransform
    {
        private uint[] roundKeys = new uint[64];
        private int rounds;

        internal AesEncryptor(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, int feedbackSize) : base(iv, 16, 16, mode, padding, feedbackSize)
        {
            rounds = AesCore.ExpandKey(key, 0, key.Length, roundKeys, new uint[64]);
            supportsReuse = true;
            supportsMultipleBlocks = true;
        }

        protected override void TransformCurrentBlock()
        {
            AesCore.EncryptBlock(chainBlock, roundKeys, rounds);
        }
    }

    internal class AesDecryptor : CipherModeTransform
    {
        private uint[] roundKeys = new uint[64];
        private int rounds;
        private bool forward;

        internal AesDecryptor(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, int feedbackSize) : base(iv, 16, 16, mode, padding, feedbackSize)
        {
            // The feedback and counter modes run the cipher forward in both directions.
            forward = mode == CipherMode.CFB || mode == CipherMode.OFB || mode == (CipherMode)6;
            if (forward)
            {
                rounds = AesCore.ExpandKey(key, 0, key.Length, roundKeys, new uint[64]);
            }
            else
            {
                rounds = AesCore.ExpandKey(key, 0, key.Length, new uint[64], roundKeys);
            }
            supportsReuse = true;
            supportsMultipleBlocks = true;
        }

        protected override void TransformCurrentBlock()
        {
            if (forward)
            {
                AesCore.EncryptBlock(chainBlock, roundKeys, rounds);
            }
            else
            {
                AesCore.DecryptBlock(chainBlock, roundKeys, rounds);
            }
        }
    }
}
