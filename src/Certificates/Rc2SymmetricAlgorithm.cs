/*
 * Configures RC2 as a SymmetricAlgorithm with fixed 64-bit blocks and CBC with no padding by
 * default. The lowest allowed key size depends on ConfigurableProvider.AllowWeakKeyLengths. Each
 * transform gets the mode, padding and feedback size at the moment it is created, so later
 * property changes do not affect it.
 */
using System.Security.Cryptography;

namespace Certificates
{
    internal class Rc2SymmetricAlgorithm : SymmetricAlgorithmBase
    {
        public Rc2SymmetricAlgorithm()
        {
            // Allowed keys run in 8-bit steps up to 128 bits, starting at 8 bits when weak lengths
            // are allowed and at 112 bits otherwise.
            LegalKeySizesValue = new[]
                                     {
                                         new KeySizes(ConfigurableProvider.AllowWeakKeyLengths ? 8 : 112, 128, 8)
                                     };
            LegalBlockSizesValue = new[]
                                       {
                                           new KeySizes(64, 64, 0)
                                       };

            BlockSizeValue = 64;
            FeedbackSizeValue = 64;
            // The default key is 64 bits when weak keys are allowed, otherwise the 128-bit maximum.
            KeySizeValue = ConfigurableProvider.AllowWeakKeyLengths ? 64 : 128;
            ModeValue = CipherMode.CBC;
            PaddingValue = PaddingMode.None;
        }

        public override void GenerateKey()
        {
            // The random key length follows the current key size, e.g. 128 bits gives 16 bytes.
            // GenerateIV below always makes 8 bytes for the 64-bit block.
            SetKey(CryptoCompat.GenerateRandomBytes(KeySizeValue/8));
        }

        public override void GenerateIV()
        {
            SetIV(CryptoCompat.GenerateRandomBytes(BlockSizeValue/8));
        }

        public override ICryptoTransform CreateDecryptor(byte[] rgbKey, byte[] rgbIV)
        {
            return new Rc2Decryptor(rgbKey, rgbIV, ModeValue, PaddingValue, FeedbackSizeValue);
        }

        public override ICryptoTransform CreateEncryptor(byte[] rgbKey, byte[] rgbIV)
        {
            return new Rc2Encryptor(rgbKey, rgbIV, ModeValue, PaddingValue, FeedbackSizeValue);
        }
    }
}
