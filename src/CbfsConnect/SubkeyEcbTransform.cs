/*
 * Transform with 8-byte blocks. It loads the key into a 4-word array inside a SubkeyHolder and
 * runs SubkeyCore.l on each buffer with that array, the caller's round count and the caller's
 * variant.
 */
namespace CbfsConnect
{
    using System.Security;
    using System.Security.Cryptography;

    internal partial class SubkeyEcbTransform : BufferedTransformBase
    {
        internal SubkeyEcbTransform(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, int rounds, int variant, int feedbackSize) : base(iv, 8, 8, mode, padding, feedbackSize)
        {
            this.x = new SubkeyHolder();
            this.x.W = new uint[4];
            // This 0x20 default is replaced by rounds after key setup, which does not take the
            // round count.
            this.r = 0x20;
            SubkeyCore.s(key, this.x.W);
            this.r = rounds;
            this.M = variant;
            this.qi = true;
            this.d = true;
        }

        protected override void ProcessBuffer()
        {
            SubkeyCore.l(this.ra, this.x.W, this.r, this.M);
        }
    }
}
