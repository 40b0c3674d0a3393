using System.Security.Cryptography;

namespace Certificates
{
    /// <summary>
    /// A cipher transform that also authenticates: the encryptor yields its tag after the final
    /// block; the decryptor is given the expected tag and checks it on the final block.
    /// </summary>
    internal interface IAeadTransform : ICryptoTransform
    {
        byte[] GetTag();

        void SetTag(byte[] tag);
    }

    /// <summary>
    /// Base of the authenticated ciphers. The IV is the nonce, whose length does not follow the block
    /// size, so it is stored without the framework's length check. The plain CreateEncryptor and
    /// CreateDecryptor use the associated data and tag set here; a decryptor's tag can also be set
    /// on the transform.
    /// </summary>
    internal abstract class AeadAlgorithm : SymmetricAlgorithmBase
    {
        /// <summary>Legal tag sizes in bits.</summary>
        protected KeySizes[] LegalTagSizesValue;

        private int tagSize;
        private byte[] associatedData = new byte[0];
        private byte[] tag;

        protected virtual bool IsValidTagSize(int size)
        {
            if (LegalTagSizesValue == null)
            {
                return false;
            }
            foreach (KeySizes sizes in LegalTagSizesValue)
            {
                if (size == sizes.MinSize || (size > sizes.MinSize && size <= sizes.MaxSize && sizes.SkipSize > 0 && (size - sizes.MinSize) % sizes.SkipSize == 0))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Sets the tag size in bits.</summary>
        public void SetTagSizeBits(int bits)
        {
            tagSize = bits;
        }

        /// <summary>The tag size in bits.</summary>
        public int GetTagSizeBits()
        {
            return tagSize;
        }

        public void SetTagSize(int bits)
        {
            SetTagSizeBits(bits);
        }

        public int GetTagSize()
        {
            return tagSize;
        }

        /// <summary>The associated data the plain CreateEncryptor and CreateDecryptor use.</summary>
        public void SetAuthData(byte[] data)
        {
            associatedData = data ?? new byte[0];
        }

        public byte[] GetAuthData()
        {
            return associatedData;
        }

        /// <summary>The expected tag the plain CreateDecryptor checks.</summary>
        public void SetTag(byte[] value)
        {
            tag = value;
        }

        public byte[] GetTag()
        {
            return tag;
        }

        public void SetNonce(byte[] nonce)
        {
            SetIV(nonce);
        }

        public override void SetIV(byte[] value)
        {
            IVValue = (byte[])value.Clone();
        }

        public override byte[] IV
        {
            get
            {
                if (IVValue == null)
                {
                    GenerateIV();
                }
                return (byte[])IVValue.Clone();
            }
            set
            {
                SetIV(value);
            }
        }

        public abstract IAeadTransform CreateEncryptor(byte[] key, byte[] nonce, byte[] associatedData);

        public abstract IAeadTransform CreateDecryptor(byte[] key, byte[] nonce, byte[] associatedData, byte[] tag);

        public override ICryptoTransform CreateEncryptor(byte[] rgbKey, byte[] rgbIV)
        {
            return CreateEncryptor(rgbKey, rgbIV, associatedData);
        }

        public override ICryptoTransform CreateDecryptor(byte[] rgbKey, byte[] rgbIV)
        {
            return CreateDecryptor(rgbKey, rgbIV, associatedData, tag);
        }
    }
}
