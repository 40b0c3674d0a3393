/*
 * Block transform with 16-byte blocks. The constructor fills a 40-word array and a 1024-word table
 * from the key with FortyRoundCore.A, and FortyRoundCore.q processes each buffer in place using
 * both.
 */
namespace CbfsConnect
{
    using System.Security;
    using System.Security.Cryptography;

    internal partial class FortyRoundEcbTransform : BufferedTransformBase
    {
        internal FortyRoundEcbTransform(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, int feedbackSize) : base(iv, 0x10, 0x10, mode, padding, feedbackSize)
        {
            this.N = new uint[40];
            this.b = new uint[0x400];
            FortyRoundCore.A(key, this.N, this.b);
            this.qi = true;
            this.d = true;
        }

        protected override void ProcessBuffer()
        {
            FortyRoundCore.q(this.ra, this.N, this.b);
        }
    }
}
