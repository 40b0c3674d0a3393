/*
 * Declares a cipher with a 512-bit block, a 256-bit key and no padding, and builds transforms that
 * run a ChaCha20Stream set up with the key, the IV and a stored nonce. Both transforms set
 * directMode, so CipherTransformBase.TransformBlock hands each call's whole range to the stream in
 * one step instead of splitting it into 64-byte blocks. The mode and padding passed to the base
 * constructors are stored but do not drive TransformBlock.
 */
using System.Security.Cryptography;

namespace Certificates
{
    internal class Rijndael512Cipher : SymmetricAlgorithmBase
    {
        public Rijndael512Cipher()
        {
            LegalKeySizesValue = new KeySizes[1];
            LegalBlockSizesValue = new KeySizes[1];
            LegalKeySizesValue[0] = new KeySizes(256, 256, 0);
            LegalBlockSizesValue[0] = new KeySizes(512, 512, 0);
            BlockSizeValue = 512;
            FeedbackSizeValue = 512;
            KeySizeValue = 256;
            PaddingValue = PaddingMode.None;
        }

        /// <summary>
        /// The nonce is read only when CreateEncryptor or CreateDecryptor runs; existing transforms
        /// keep the value they were built with.
        /// </summary>
        public void SetNonce(long value)
        {
            nonce = value;
        }

        public long GetNonce()
        {
            return nonce;
        }

        public override byte[] IV
        {
            get
            {
                return GetIV();
            }

            set
            {
                SetIV(value);
            }
        }

        public override void SetIV(byte[] value)
        {
            // Stores a copy, so later edits to the caller's array do not change the IV; GetIV
            // returns the stored array itself, without copying.
            IVValue = (byte[])value.Clone();
        }

        public override byte[] GetIV()
        {
            return IVValue;
        }

        public override void GenerateKey()
        {
            SetKey(CryptoCompat.GenerateRandomBytes(KeySizeValue / 8));
        }

        public override void GenerateIV()
        {
            // Produces a 64-byte IV, one full block.
            SetIV(CryptoCompat.GenerateRandomBytes(BlockSizeValue / 8));
        }

        public override ICryptoTransform CreateDecryptor(byte[] key, byte[] iv)
        {
            return new WideDecryptor(key, iv, ModeValue, PaddingValue, nonce);
        }

        public override ICryptoTransform CreateEncryptor(byte[] key, byte[] iv)
        {
            return new WideEncryptor(key, iv, ModeValue, PaddingValue, nonce);
        }

        private long nonce;
    }

    internal class WideEncryptor : BlockCipherTransform
    {
        internal WideEncryptor(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, long nonce)
            : base(iv, 64, 64, mode, padding, 64)
        {
            stream.SetKeyNonce(key, iv, nonce);
            directMode = true;
            supportsReuse = true;
            supportsMultipleBlocks = true;
        }

        /// <summary>
        /// Resets the stream before setting the new key, IV and nonce, so one encryptor can be used
        /// again with new values.
        /// </summary>
        public void Reinitialize(byte[] key, byte[] iv, long nonce)
        {
            stream.Reset();
            stream.SetKeyNonce(key, iv, nonce);
        }

        protected override void TransformCurrentBlock()
        {
            // Works on chainBlock in place, because TransformDirect copies the same array out
            // afterwards.
            stream.EncryptBytes(chainBlock);
        }

        private ChaCha20Stream stream = new ChaCha20Stream();
    }

    internal class WideDecryptor : CipherModeTransform
    {
        internal WideDecryptor(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, long nonce)
            : base(iv, 64, 64, mode, padding, 64)
        {
            stream.SetKeyNonce(key, iv, nonce);
            directMode = true;
            supportsReuse = true;
            supportsMultipleBlocks = true;
        }

        protected override void TransformCurrentBlock()
        {
            stream.DecryptBytes(chainBlock);
        }

        ChaCha20Stream stream = new ChaCha20Stream();
    }
}
