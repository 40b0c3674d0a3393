/*
 * Feedback-mode counterpart of the four-word transform. The 4-word key lives in a FourWordHolder,
 * the round count comes from the caller, and the routine is picked per buffer by cipher mode.
 */
namespace CbfsConnect
{
    using System.Security;
    using System.Security.Cryptography;

    internal partial class FourWordFeedbackTransform : FeedbackTransformBase
    {
        internal FourWordFeedbackTransform(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, int rounds, int feedbackSize) : base(iv, 8, 8, mode, padding, feedbackSize)
        {
            this.b = new FourWordHolder();
            this.b.G = new uint[4];
            // As in the ECB class, this default is overwritten by rounds and is not passed to the
            // key setup.
            this.tr = 0x20;
            FourWordCore.p(key, this.b.G);
            this.tr = rounds;
            this.qi = true;
            this.d = true;
        }

        protected override void ProcessBuffer()
        {
            // CFB and OFB use the same p overload the ECB class calls; any other mode uses v, with
            // the same key words and rounds.
            if ((this.re == CipherMode.CFB) || (this.re == CipherMode.OFB))
            {
                FourWordCore.p(this.ra, this.b.G, this.tr);
            }
            else
            {
                FourWordCore.v(this.ra, this.b.G, this.tr);
            }
        }
    }
}
