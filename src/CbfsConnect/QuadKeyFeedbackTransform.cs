/*
 * Feedback-mode counterpart of the quad-key transform. The block size again follows the IV's
 * length, and the 4-word key is held directly in H.
 */
namespace CbfsConnect
{
    using System.Security;
    using System.Security.Cryptography;

    internal partial class QuadKeyFeedbackTransform : FeedbackTransformBase
    {
        internal QuadKeyFeedbackTransform(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, int feedbackSize) : base(iv, iv.Length, iv.Length, mode, padding, feedbackSize)
        {
            this.H = new uint[4];
            QuadKeyCore.d(key, this.H);
            this.qi = true;
            this.d = true;
        }

        protected override void ProcessBuffer()
        {
            // CFB and OFB use Y, the routine the ECB class calls; every other mode uses i with the
            // same key words.
            if ((this.re == CipherMode.CFB) || (this.re == CipherMode.OFB))
            {
                QuadKeyCore.Y(this.ra, this.H);
            }
            else
            {
                QuadKeyCore.i(this.ra, this.H);
            }
        }
    }
}
