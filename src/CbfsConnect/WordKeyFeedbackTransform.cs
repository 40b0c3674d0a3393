/*
 * Feedback-mode counterpart of the word-key transform. It keeps the same 32-word schedule from key
 * offset 0 and chooses the routine per buffer by cipher mode.
 */
namespace CbfsConnect
{
    using System.Security;
    using System.Security.Cryptography;

    internal partial class WordKeyFeedbackTransform : FeedbackTransformBase
    {
        internal WordKeyFeedbackTransform(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, int feedbackSize) : base(iv, 8, 8, mode, padding, feedbackSize)
        {
            this.c = new uint[0x20];
            WordKeyCore.s(key, 0, this.c);
            this.qi = true;
            this.d = true;
        }

        protected override void ProcessBuffer()
        {
            // CFB and OFB use T, the routine the ECB class calls; every other mode uses r with the
            // same schedule.
            if ((this.re == CipherMode.CFB) || (this.re == CipherMode.OFB))
            {
                WordKeyCore.T(this.ra, this.c);
            }
            else
            {
                WordKeyCore.r(this.ra, this.c);
            }
        }
    }
}
