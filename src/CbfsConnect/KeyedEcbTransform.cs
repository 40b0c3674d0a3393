/*
 * Transform with 8-byte blocks that derives one key value with KeyedCore.X and runs KeyedCore.h
 * over every buffer, whatever the mode.
 */
namespace CbfsConnect
{
    using System.Security;
    using System.Security.Cryptography;

    internal partial class KeyedEcbTransform : BufferedTransformBase
    {
        internal KeyedEcbTransform(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, int feedbackSize) : base(iv, 8, 8, mode, padding, feedbackSize)
        {
            this.B = KeyedCore.X(key);
            this.qi = true;
            this.d = true;
        }

        protected override void ProcessBuffer()
        {
            KeyedCore.h(this.ra, this.B);
        }
    }
}
