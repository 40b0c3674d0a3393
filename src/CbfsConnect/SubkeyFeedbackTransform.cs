/*
 * Feedback-mode counterpart of the subkey transform. The 4-word key is held directly, while the
 * round count sits in a RoundHolder's D field, and the routine is chosen per buffer by cipher
 * mode.
 */
namespace CbfsConnect
{
    using System.Security;
    using System.Security.Cryptography;

    internal partial class SubkeyFeedbackTransform : FeedbackTransformBase
    {
        internal SubkeyFeedbackTransform(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, int rounds, int variant, int feedbackSize) : base(iv, 8, 8, mode, padding, feedbackSize)
        {
            this.U = new RoundHolder();
            this.G = new uint[4];
            this.U.D = 0x20;
            SubkeyCore.s(key, this.G);
            this.U.D = rounds;
            this.Q = variant;
            this.qi = true;
            this.d = true;
        }

        protected override void ProcessBuffer()
        {
            // CFB and OFB use l, the routine the ECB class calls; every other mode uses the
            // four-argument overload of s, which is not the two-argument key setup call above.
            if ((this.re == CipherMode.CFB) || (this.re == CipherMode.OFB))
            {
                SubkeyCore.l(this.ra, this.G, this.U.D, this.Q);
            }
            else
            {
                SubkeyCore.s(this.ra, this.G, this.U.D, this.Q);
            }
        }
    }
}
