/*
 * Base class for the custom algorithms. Its Get and Set methods wrap the SymmetricAlgorithm
 * properties, and the key and IV are stored as copies. The Mode setter stores some modes without
 * going through the base setter.
 */
using System.Security.Cryptography;

namespace Certificates
{
    internal abstract class SymmetricAlgorithmBase : SymmetricAlgorithm
    {
        // Accessors for the underlying fields

        public virtual int GetKeySize()
        {
            return KeySize;
        }

        public virtual void SetKeySize( int value)
        {
            KeySize = value;
        }

        public virtual int GetBlockSize()
        {
            return BlockSize;
        }

        public virtual void SetBlockSize( int value)
        {
            BlockSize = value;
        }

        public virtual int GetFeedbackSize()
        {
            return FeedbackSize;
        }

        public virtual void SetFeedbackSize( int value)
        {
            FeedbackSize = value;
        }

        public virtual byte[] GetIV()
        {
            return IV;
        }

        public virtual void SetIV( byte[] value)
        {
            // Clone keeps later changes to the caller's array from reaching the stored IV; SetKey
            // does the same for the key.
            IV = (byte[])value.Clone();
        }

        public virtual byte[] GetKey()
        {
            return Key;
        }

        public virtual void SetKey( byte[] value)
        {
            Key = (byte[])value.Clone();
        }

        public override CipherMode Mode
        {
            get
            {
                return base.Mode;
            }
            set
            {
                // Values 1 through 7 (CBC, ECB, OFB, CFB, CTS, and the values 6 and 7) skip
                // base.Mode and go straight into ModeValue. Any other value goes through base.Mode
                // first, so its checks apply. E.g. ECB (2) is stored directly, while 0 or 8 reach
                // the base setter.
                if (value != CipherMode.CTS && value != (CipherMode)6)
                {
                    if ((value < CipherMode.CBC || value > CipherMode.CFB) && value != (CipherMode)7)
                    {
                        base.Mode = value;
                    }
                }

                ModeValue = value;
            }
        }

        protected SymmetricAlgorithmBase()
        {
        }
    }
}
