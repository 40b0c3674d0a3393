/*
 * Triple DES algorithm object over the CNG engine. The constructor allows 128- or 192-bit keys and
 * 64-bit blocks, with CBC and no padding as defaults, and each CreateEncryptor or CreateDecryptor
 * call builds a new transform from the current mode, padding and feedback size.
 */
using System;
using System.Security.Cryptography;

namespace Certificates
{
    class CngTripleDes : SymmetricAlgorithmBase
    {
        public CngTripleDes()
        {
            // From 128 to 192 in 64-bit steps allows exactly 128 and 192 bits.
            LegalKeySizesValue = new KeySizes[] { new KeySizes(128, 192, 64) };
            LegalBlockSizesValue = new KeySizes[] { new KeySizes(64, 64, 0) };
            KeySizeValue = 192;
            BlockSizeValue = 64;
            FeedbackSizeValue = 64;
            ModeValue = CipherMode.CBC;
            PaddingValue = PaddingMode.None;
        }

        public override ICryptoTransform CreateDecryptor(byte[] rgbKey, byte[] rgbIV)
        {
            return new CngTripleDesTransform(rgbKey, rgbIV, false, ModeValue, PaddingValue, FeedbackSize);
        }

        public override ICryptoTransform CreateEncryptor(byte[] rgbKey, byte[] rgbIV)
        {
            return new CngTripleDesTransform(rgbKey, rgbIV, true, ModeValue, PaddingValue, FeedbackSize);
        }

        public override void SetKey(byte[] rgbKey)
        {
            // This is the same expansion the engine does, so a 16-byte key is stored as 24 bytes
            // with its first 8 bytes repeated.
            if (rgbKey.Length == 16)
            {
                byte[] k = new byte[24];
                Array.Copy(rgbKey, 0, k, 0, 16);
                Array.Copy(rgbKey, 0, k, 16, 8);
                rgbKey = k;
            }

            base.SetKey(rgbKey);
        }

        public override void GenerateIV()
        {
            // 64 / 8 gives an 8-byte IV.
            SetIV(CryptoCompat.GenerateRandomBytes(BlockSizeValue / 8));
        }

        public override void GenerateKey()
        {
            // 192 / 8 gives 24 random key bytes.
            SetKey(CryptoCompat.GenerateRandomBytes(KeySizeValue / 8));
        }
    }
}
