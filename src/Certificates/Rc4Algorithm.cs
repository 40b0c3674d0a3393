/*
 * Implements RC4 as a stream cipher behind the same symmetric-algorithm and transform bases that
 * the block cipher uses. Both transforms are refused unless ConfigurableProvider allows weak
 * algorithms. Each transform owns an Rc4KeyStream, keys it once, and XORs chainBlock with the next
 * keystream bytes. The keystream position carries over between calls, so encryption and decryption
 * are the same operation and must consume the stream in the same order.
 */
using System.Security.Cryptography;

namespace Certificates
{
    class Rc4Algorithm : SymmetricAlgorithmBase
    {
        public Rc4Algorithm()
        {
            // The minimum key is 8 bits when weak key lengths are allowed and 112 bits otherwise.
            // The maximum of 2048 bits (256 bytes) is the most key bytes that KeySetup's 256-step
            // loop can reach.
            LegalKeySizesValue = new KeySizes[] { new KeySizes(ConfigurableProvider.AllowWeakKeyLengths ? 8 : 112, 2048, 8) };
            LegalBlockSizesValue = new KeySizes[] { new KeySizes(8, 2048, 8) };
            // RC4 has no real blocks. These sizes only give the base a 64-bit unit, and the key
            // defaults to 128 bits.
            BlockSizeValue = 64;
            FeedbackSizeValue = 64;
            KeySizeValue = 128;
            PaddingValue = PaddingMode.None;
        }

        public override void GenerateKey()
        {
            // With the 128-bit default, this draws 16 random bytes.
            SetKey(CryptoCompat.GenerateRandomBytes(KeySizeValue / 8));
        }

        public override void GenerateIV()
        {
            SetIV(CryptoCompat.GenerateRandomBytes(BlockSizeValue / 8));
        }

        public override ICryptoTransform CreateDecryptor(byte[] key, byte[] iv)
        {
            // Refuses to build the transform unless weak algorithms are enabled.
            if(!ConfigurableProvider.AllowWeakAlgorithms)
            {
                throw new CryptographicException("RC4 is deprecated.");
            }

            return new Rc4Decryptor(key, iv, ModeValue, PaddingValue);
        }

        public override ICryptoTransform CreateEncryptor(byte[] key, byte[] iv)
        {
            if(!ConfigurableProvider.AllowWeakAlgorithms)
            {
                throw new CryptographicException("RC4 is deprecated.");
            }

            return new Rc4Encryptor(key, iv, ModeValue, PaddingValue);
        }
    }

    class Rc4Encryptor : BlockCipherTransform
    {
        private Rc4KeyStream keyStream = new Rc4KeyStream();

        /// <summary>
        /// The base works in 8-byte units. The IV is handed to it but plays no part in the
        /// keystream.
        /// </summary>
        internal Rc4Encryptor(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding) : base(iv, 8, 8, mode, padding, 8)
        {
            keyStream.KeySetup(key);
            directMode = true;
            supportsReuse = true;
            supportsMultipleBlocks = true;
        }

        protected override void TransformCurrentBlock()
        {
            // Each call advances this transform's keystream by chainBlock's length, so blocks must
            // arrive in order.
            KeystreamXor.XorWithKeystream(chainBlock, keyStream);
        }
    }

    class Rc4Decryptor : CipherModeTransform
    {
        private Rc4KeyStream keyStream = new Rc4KeyStream();

        internal Rc4Decryptor(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding) : base(iv, 8, 8, mode, padding, 8)
        {
            keyStream.KeySetup(key);
            directMode = true;
            supportsReuse = true;
            supportsMultipleBlocks = true;
        }

        protected override void TransformCurrentBlock()
        {
            // XOR is its own inverse, so decryption applies exactly the same keystream as
            // encryption.
            KeystreamXor.ApplyKeystream(chainBlock, keyStream);
        }
    }

    class KeystreamXor : Rc4Algorithm
    {
        internal static void XorWithKeystream(byte[] data, Rc4KeyStream stream)
        {
            // Draws exactly data.Length keystream bytes, for example 8 for one chunk, continuing
            // from where the last call stopped.
            byte[] keystream = new byte[data.Length];
            stream.GetBytes(keystream);

            for(int i = 0; i < data.Length; i++)
            {
                data[i] ^= keystream[i];
            }
        }

        internal static void ApplyKeystream(byte[] data, Rc4KeyStream stream)
        {
            XorWithKeystream(data, stream);
        }
    }

    class Rc4KeyStream : RandomNumberGenerator
    {
        /// <summary>
        /// state is the 256-entry permutation. indices keeps the generator's i and j between calls
        /// so that the output is one continuous stream.
        /// </summary>
        private int[] state = new int[256];
        private int[] indices = new int[2];

        public Rc4KeyStream()
        {
            indices[0] = indices[1] = 0;
        }

        public void KeySetup(byte[] key)
        {
            // Resets the stream position. A null or empty key returns here and leaves state as it
            // was.
            indices[0] = indices[1] = 0;
            if(key == null || key.Length == 0)
            {
                return;
            }

            int j, temp;

            // Starts from the identity permutation 0 to 255, then scrambles it with the key.
            for(int i = 0; i < 256; i++)
            {
                state[i] = i;
            }

            j = 0;
            temp = 0;
            for(int i = 0; i < 256; i++)
            {
                // Key bytes repeat cyclically: with a 16-byte key, step 20 uses key[4].
                j = ((j + state[i] + key[i % key.Length]) & 255);
                temp = state[i];
                state[i] = state[j];
                state[j] = temp;
            }
        }

        public int[] GetState()
        {
            // Returns the live array rather than a copy, so any change the caller makes alters
            // later output.
            return state;
        }

        public override void GetBytes(byte[] data)
        {
            // Routes to the same generator, so calls to either method advance one shared stream.
            GetNonZeroBytes(data);
        }

        public override void GetNonZeroBytes(byte[] data)
        {
            if(data == null || data.Length == 0)
            {
                return;
            }

            int i = indices[0];
            int j = indices[1];
            int temp = 0;

            for(int n = 0; n < data.Length; n++)
            {
                // For each output byte, step i, add state[i] to j, swap the two entries, then emit
                // the entry at their sum modulo 256.
                i = ((i + 1) & 255);
                j = ((j + state[i]) & 255);
                temp = state[i];
                state[i] = state[j];
                state[j] = temp;
                data[n] = (byte)(state[(state[i] + state[j]) & 255] & 255);
            }

            // Saving i and j lets the next call resume the stream exactly where this one ended.
            indices[0] = i;
            indices[1] = j;
        }
    }
}
