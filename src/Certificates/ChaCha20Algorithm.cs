/*
 * Sets up a ChaCha20 symmetric algorithm object. The constructor fixes the legal sizes and
 * defaults, and setters hold a block counter, a round count and a starting counter. Each
 * CreateEncryptor or CreateDecryptor call passes the current key, IV and these values to a new
 * transform.
 */
using System.Security.Cryptography;

namespace Certificates {
    internal class ChaCha20Algorithm : SymmetricAlgorithmBase {
        protected ulong Counter;
        private int rounds;
        private int initialCounter = 1;

        public ChaCha20Algorithm() {
            LegalKeySizesValue = new KeySizes[1];
            // Keys run from 128 to 256 bits in 128-bit steps, so only 128 and 256 are legal. The
            // block size is fixed at 512 bits, which is 64 bytes.
            LegalKeySizesValue[0] = new KeySizes(128, 256, 128);
            LegalBlockSizesValue = new KeySizes[1];
            LegalBlockSizesValue[0] = new KeySizes(512, 512, 0);
            BlockSizeValue = 512;
            FeedbackSizeValue = 512;
            KeySizeValue = 256;
            rounds = 20;
            PaddingValue = System.Security.Cryptography.PaddingMode.None;
        }

        public void SetCounter(ulong counter) {
            Counter = counter;
        }

        public ulong GetCounter() {
            return Counter;
        }

        /// <summary>
        /// Only 8, 12 or 20 are accepted; any other value throws and leaves the current round count
        /// unchanged.
        /// </summary>
        public void SetRounds(int value) {
            switch (value) {
            case 8:
            case 12:
            case 20:
                rounds = value;
                return;
            default:
                throw new System.Security.Cryptography.CryptographicException("The number of rounds must be 8, 12, or 20.");
            }
        }

        public void SetInitialCounter(int value) {
            initialCounter = value;
        }

        public int GetInitialCounter() {
            return initialCounter;
        }

        public override byte[] IV {
            get => GetIV();
            set => SetIV(value);
        }

        public override void SetIV(byte[] iv) {
            // Stores a copy, so later edits to the caller's array do not change the IV; a null
            // argument throws when Clone is called on it.
            IVValue = (byte[])iv.Clone();
        }

        public override byte[] GetIV() {
            return IVValue;
        }

        public override void GenerateKey() {
            var key = CryptoCompat.GenerateRandomBytes(KeySizeValue / 8);
            SetKey(key);
        }

        public override void GenerateIV() {
            // FeedbackSizeValue is 512, so this draws 64 random bytes.
            var iv = CryptoCompat.GenerateRandomBytes(FeedbackSizeValue / 8);
            SetIV(iv);
        }

        public override System.Security.Cryptography.ICryptoTransform CreateDecryptor(byte[] key, byte[] iv) {
            // Counter, rounds and initialCounter are value types passed at creation, so changing
            // them afterwards does not affect a transform already created.
            return new ChaCha20Decryptor(key, iv, ModeValue, PaddingValue, Counter, rounds, initialCounter);
        }

        public override System.Security.Cryptography.ICryptoTransform CreateEncryptor(byte[] key, byte[] iv) {
            return new ChaCha20Encryptor(key, iv, ModeValue, PaddingValue, Counter, rounds, initialCounter);
        }
    }
}
