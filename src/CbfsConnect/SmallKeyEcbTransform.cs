/*
 * Transform with 8-byte blocks. The constructor fills a 16-word array and a 16-byte array from the
 * key and keeps the value SmallKeyCore.Q returns, and SmallKeyCore.h processes each buffer with
 * all three.
 */
namespace CbfsConnect
{
    using System.Security;
    using System.Security.Cryptography;

    internal partial class SmallKeyEcbTransform : BufferedTransformBase
    {
        internal SmallKeyEcbTransform(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, int feedbackSize) : base(iv, 8, 8, mode, padding, feedbackSize)
        {
            this.n = new uint[0x10];
            this.t = new byte[0x10];
            // The 0x10 default is replaced by the value Q returns.
            this.M = 0x10;
            this.M = SmallKeyCore.Q(key, this.n, this.t);
            this.qi = true;
            this.d = true;
        }

        protected override void ProcessBuffer()
        {
            SmallKeyCore.h(this.ra, this.n, this.t, this.M);
        }
    }
}
