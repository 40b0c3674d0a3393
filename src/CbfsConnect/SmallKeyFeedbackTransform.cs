/*
 * Feedback-mode counterpart of the small-key transform, with the same 16-word array, 16-byte array
 * and the value returned by Q. The buffer routine is chosen each time by cipher mode.
 */
namespace CbfsConnect
{
    using System.Security;
    using System.Security.Cryptography;

    internal partial class SmallKeyFeedbackTransform : FeedbackTransformBase
    {
        internal SmallKeyFeedbackTransform(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, int feedbackSize) : base(iv, 8, 8, mode, padding, feedbackSize)
        {
            this.M = new uint[0x10];
            this.k = new byte[0x10];
            this.B = 0x10;
            this.B = SmallKeyCore.Q(key, this.M, this.k);
            this.qi = true;
            this.d = true;
        }

        protected override void ProcessBuffer()
        {
            // CFB and OFB use h, the routine the ECB class calls; every other mode uses g with the
            // same three values.
            if ((this.re == CipherMode.CFB) || (this.re == CipherMode.OFB))
            {
                SmallKeyCore.h(this.ra, this.M, this.k, this.B);
            }
            else
            {
                SmallKeyCore.g(this.ra, this.M, this.k, this.B);
            }
        }
    }
}
