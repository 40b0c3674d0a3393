/*
 * Transform with 8-byte blocks that turns the key into a 4-word array and runs FourWordCore.p over
 * each buffer with that array and a caller-chosen round count.
 */
namespace CbfsConnect
{
    using System.Security;
    using System.Security.Cryptography;

    internal partial class FourWordEcbTransform : BufferedTransformBase
    {
        internal FourWordEcbTransform(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, int rounds, int feedbackSize) : base(iv, 8, 8, mode, padding, feedbackSize)
        {
            this.m = new uint[4];
            // The 0x20 default is replaced by the caller's rounds straight after the key is
            // loaded; the key setup does not take the round count.
            this.U = 0x20;
            FourWordCore.p(key, this.m);
            this.U = rounds;
            this.qi = true;
            this.d = true;
        }

        protected override void ProcessBuffer()
        {
            FourWordCore.p(this.ra, this.m, this.U);
        }
    }
}
