/*
 * Configures a cipher with a fixed 128-bit key and 64-bit block, defaulting to CBC with no
 * padding, and passes its key, IV, mode, padding and tuning values to the matching encryptor or
 * decryptor transform. SetScheduleLength and SetSubrounds only affect transforms created after
 * they are called, because each transform receives the values by value when it is built.
 */
namespace Certificates
{
    internal class Cipher64Algorithm : SymmetricAlgorithmBase
    {
        public const int DirectionEncrypt = 0;

        public const int DirectionDecrypt = 1;

        private int scheduleLength;

        /// <summary>
        /// Stays 0 unless SetSubrounds is called; forwarded to each transform as its subround
        /// count.
        /// </summary>
        private int subrounds;

        public Cipher64Algorithm()
        {
            LegalKeySizesValue = new System.Security.Cryptography.KeySizes[1]
            {
                new System.Security.Cryptography.KeySizes(128, 128, 0)
            };
            LegalBlockSizesValue = new System.Security.Cryptography.KeySizes[1]
            {
                new System.Security.Cryptography.KeySizes(64, 64, 0)
            };
            // Passed to the transforms as their round count, so 64 rounds apply unless
            // SetScheduleLength changes it.
            scheduleLength = 64;
            BlockSizeValue = 64;
            FeedbackSizeValue = 64;
            KeySizeValue = 128;
            ModeValue = System.Security.Cryptography.CipherMode.CBC;
            PaddingValue = System.Security.Cryptography.PaddingMode.None;
        }

        public override void GenerateKey()
        {
            // KeySizeValue is 128, so this requests 16 random bytes.
            SetKey(CryptoCompat.GenerateRandomBytes(KeySizeValue / 8));
        }

        public override void GenerateIV()
        {
            // BlockSizeValue is 64, so the IV is 8 random bytes.
            SetIV(CryptoCompat.GenerateRandomBytes(BlockSizeValue / 8));
        }

        public void SetScheduleLength(int length)
        {
            scheduleLength = length;
        }

        public void SetSubrounds(int count)
        {
            subrounds = count;
        }

        public override System.Security.Cryptography.ICryptoTransform CreateDecryptor(byte[] key, byte[] iv)
        {
            return new Cipher64Decryptor(key, iv, ModeValue, PaddingValue, scheduleLength, subrounds, FeedbackSizeValue);
        }

        public override System.Security.Cryptography.ICryptoTransform CreateEncryptor(byte[] key, byte[] iv)
        {
            return new Cipher64Encryptor(key, iv, ModeValue, PaddingValue, scheduleLength, subrounds, FeedbackSizeValue);
        }
    }
}
