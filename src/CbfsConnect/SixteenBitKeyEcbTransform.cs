/*
 * Transform with 8-byte blocks that expands the key into 52 16-bit words with VQ.U and runs VQ.S
 * over each buffer with them.
 */
namespace CbfsConnect
{
    using System.Security;
    using System.Security.Cryptography;

    internal partial class SixteenBitKeyEcbTransform : BufferedTransformBase
    {
        internal SixteenBitKeyEcbTransform(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, int feedbackSize) : base(iv, 8, 8, mode, padding, feedbackSize)
        {
            this.rw = new ushort[0x34];
            VQ.U(key, this.rw);
            this.qi = true;
            this.d = true;
        }

        protected override void ProcessBuffer()
        {
            VQ.S(this.ra, this.rw);
        }
    }
}
