/*
 * Configures an AEAD algorithm with a 256-bit key, a 128-bit block and a 128-bit default tag, and
 * builds encryptor and decryptor transforms that pass every chunk straight to their own AeadCipher
 * instance. The tag length and the streaming flag are stored on the algorithm and copied into each
 * transform when it is created, so changing them later affects only transforms created afterwards.
 * Both transforms set directMode, so CipherTransformBase.TransformBlock skips its mode and padding
 * logic and sends each call's bytes through TransformDirect to TransformCurrentBlock. The CBC
 * mode, None padding and 16-byte sizes given to the base constructors therefore do not drive the
 * processing.
 */
using System.Security.Cryptography;

namespace Certificates
{
    internal class AesGcmAlgorithm : AeadAlgorithm
    {
        private long tagLength;
        private bool streamingMode;

        public AesGcmAlgorithm()
        {
            LegalBlockSizesValue = new KeySizes[1];
            LegalKeySizesValue = new KeySizes[1];
            LegalTagSizesValue = new KeySizes[1];
            LegalBlockSizesValue[0] = new KeySizes(128, 128, 0);
            LegalKeySizesValue[0] = new KeySizes(256, 256, 0);
            // Tag sizes run from 128 to 128 in steps of 64; IsValidTagSize accepts 128 and also
            // 64 or 96.
            LegalTagSizesValue[0] = new KeySizes(128, 128, 64);
            KeySizeValue = 256;
            BlockSizeValue = 128;
            FeedbackSizeValue = 128;
            streamingMode = false;
            SetTagSizeBits(128);
        }

        protected override bool IsValidTagSize(int size)
        {
            return size == 64 || size == 96 || size == 128;
        }

        public override void GenerateKey()
        {
            SetKey(CryptoCompat.GenerateRandomBytes(KeySizeValue / 8));
        }

        public override void GenerateIV()
        {
            // The nonce is 12 bytes, independent of the 16-byte block size.
            SetIV(CryptoCompat.GenerateRandomBytes(12));
        }

        /// <summary>
        /// Only stored here; it is handed to AeadCipher.Initialize as the length argument of
        /// transforms created later, and it is separate from the tag size in bits.
        /// </summary>
        public void SetTagLength(long length)
        {
            tagLength = length;
        }

        public long GetTagLength()
        {
            return tagLength;
        }

        /// <summary>
        /// When true, each new transform calls AeadCipher.SetSkipPadding(true) right after its
        /// cipher is initialised.
        /// </summary>
        public void SetStreamingMode(bool enabled)
        {
            streamingMode = enabled;
        }

        public bool IsStreamingMode()
        {
            return streamingMode;
        }

        public override IAeadTransform CreateEncryptor(byte[] key, byte[] nonce, byte[] associatedData)
        {
            // The encryptor takes its tag size from GetTagSize(), while the decryptor below always
            // initialises its cipher with 16, whatever tag size is set.
            return new GcmEncryptor(key, nonce, associatedData, GetTagSize(), tagLength, streamingMode);
        }

        public override IAeadTransform CreateDecryptor(byte[] key, byte[] nonce, byte[] associatedData, byte[] tag)
        {
            return new GcmDecryptor(key, nonce, associatedData, tag, tagLength, streamingMode);
        }

        internal class GcmEncryptor : BlockCipherTransform, IAeadTransform
        {
            internal GcmEncryptor(byte[] key, byte[] nonce, byte[] associatedData, int macSize, long length, bool skipPadding)
                : base(nonce, 16, 16, CipherMode.CBC, PaddingMode.None, 16)
            {
                supportsReuse = true;
                supportsMultipleBlocks = true;
                directMode = true;
                // Encryption passes a null tag and true as the last argument; decryption passes
                // the caller's tag and false.
                cipher.Initialize(key, nonce, associatedData, null, macSize, length, true);
                cipher.SetSkipPadding(skipPadding);
            }

            public override void ProcessAad(byte[] key, byte[] nonce, int macSize)
            {
                cipher.InitializeWithNonce(key, nonce, null, macSize);
            }

            protected override void TransformCurrentBlock()
            {
                // TransformDirect copies count bytes out of chainBlock after this call, so the
                // array Encrypt returns must be at least as long as the input chunk.
                chainBlock = cipher.Encrypt(chainBlock);
            }

            public override byte[] TransformFinalBlock(byte[] input, int offset, int count)
            {
                // The final output comes from AeadCipher.Finish rather than from the padding path
                // in BlockCipherTransform.TransformFinalBlock.
                return cipher.Finish(input, offset, count);
            }

            public byte[] GetTag()
            {
                return cipher.GetTag();
            }

            public void SetTag(byte[] tag)
            {
                // The encryptor produces its tag instead of accepting one, so this call always
                // throws.
                throw new CngException("Encrypt cannot set tag.");
            }

            private AeadCipher cipher = new AeadCipher();
        }

        internal class GcmDecryptor : CipherModeTransform, IAeadTransform
        {
            internal GcmDecryptor(byte[] key, byte[] nonce, byte[] associatedData, byte[] tag, long length, bool skipPadding)
                : base(nonce, 16, 16, CipherMode.CBC, PaddingMode.None, 16)
            {
                supportsReuse = true;
                supportsMultipleBlocks = true;
                directMode = true;
                cipher.Initialize(key, nonce, associatedData, tag, 16, length, false);
                cipher.SetSkipPadding(skipPadding);
            }

            public override void ResetState(byte[] key, byte[] nonce, byte[] tag, int macSize)
            {
                // Re-initialises the same cipher with a new key, nonce and tag, so this transform
                // object can be used again.
                cipher.InitializeWithNonce(key, nonce, tag, macSize);
            }

            protected override void TransformCurrentBlock()
            {
                chainBlock = cipher.Decrypt(chainBlock);
            }

            public override byte[] TransformFinalBlock(byte[] input, int offset, int count)
            {
                return cipher.Finish(input, offset, count);
            }

            public byte[] GetTag()
            {
                return cipher.GetTag();
            }

            public void SetTag(byte[] tag)
            {
                cipher.SetTag(tag);
            }

            private AeadCipher cipher = new AeadCipher();
        }
    }
}
