/*
 * Feedback-mode counterpart of the keyed transform. It uses the same single key value from
 * KeyedCore.X and chooses the routine per buffer by cipher mode.
 */
namespace CbfsConnect
{
    using System.Security;
    using System.Security.Cryptography;

    internal partial class KeyedFeedbackTransform : FeedbackTransformBase
    {
        internal KeyedFeedbackTransform(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, int feedbackSize) : base(iv, 8, 8, mode, padding, feedbackSize)
        {
            this.m = KeyedCore.X(key);
            this.qi = true;
            this.d = true;
        }

        protected override void ProcessBuffer()
        {
            // CFB and OFB use h, the routine the ECB class calls; every other mode uses L with the
            // same key value.
            if ((this.re == CipherMode.CFB) || (this.re == CipherMode.OFB))
            {
                KeyedCore.h(this.ra, this.m);
            }
            else
            {
                KeyedCore.L(this.ra, this.m);
            }
        }
    }
}
