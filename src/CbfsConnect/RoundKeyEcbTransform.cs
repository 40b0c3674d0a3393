/*
 * Transform with a caller-chosen block size. The constructor builds a key schedule of up to 120
 * words with RoundCore.G and keeps the returned round value, and RoundCore.R processes each buffer
 * with the schedule, that value and the block size.
 */
namespace CbfsConnect
{
    using System.Security;
    using System.Security.Cryptography;

    internal partial class RoundKeyEcbTransform : BufferedTransformBase
    {
        internal RoundKeyEcbTransform(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, int blockSize, int feedbackSize) : base(iv, blockSize, blockSize, mode, padding, feedbackSize)
        {
            this.t = new RoundHolder();
            this.G = new uint[120];
            // The defaults of 16 bytes and 10 are overwritten: the block size by the argument, the
            // round value by G's result.
            this.t.D = 0x10;
            this.p = 10;
            this.t.D = blockSize;
            this.p = RoundCore.G(key, blockSize, this.G, new uint[120]);
            this.qi = true;
            this.d = true;
        }

        protected override void ProcessBuffer()
        {
            RoundCore.R(this.ra, this.G, this.p, this.t.D);
        }
    }
}
