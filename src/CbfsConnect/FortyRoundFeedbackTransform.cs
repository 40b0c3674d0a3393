/*
 * Feedback-mode counterpart of the forty-round ECB transform, with the same 40-word and 1024-word
 * key tables. The buffer routine is chosen by cipher mode each time.
 */
namespace CbfsConnect
{
    using System.Security;
    using System.Security.Cryptography;

    internal partial class FortyRoundFeedbackTransform : FeedbackTransformBase
    {
        internal FortyRoundFeedbackTransform(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, int feedbackSize) : base(iv, 0x10, 0x10, mode, padding, feedbackSize)
        {
            this.O = new uint[40];
            this.f.c = new uint[0x400];
            FortyRoundCore.A(key, this.O, this.f.c);
            this.qi = true;
            this.d = true;
        }

        protected override void ProcessBuffer()
        {
            // CFB and OFB use q, the routine the ECB class calls; every other mode uses G on the
            // same tables.
            if ((this.re == CipherMode.CFB) || (this.re == CipherMode.OFB))
            {
                FortyRoundCore.q(this.ra, this.O, this.f.c);
            }
            else
            {
                FortyRoundCore.G(this.ra, this.O, this.f.c);
            }
        }
    }
}
