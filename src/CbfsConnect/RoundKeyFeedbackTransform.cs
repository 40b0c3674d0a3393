/*
 * Feedback-mode counterpart of the round-key transform. The cipher mode decides both where the
 * schedule is written at construction and which routine runs per buffer, so the two choices stay
 * paired.
 */
namespace CbfsConnect
{
    using System.Security;
    using System.Security.Cryptography;

    internal partial class RoundKeyFeedbackTransform : FeedbackTransformBase
    {
        internal RoundKeyFeedbackTransform(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, int blockSize, int feedbackSize) : base(iv, blockSize, blockSize, mode, padding, feedbackSize)
        {
            this.M = new RoundHolder();
            this.X = new uint[120];
            this.M.D = 0x10;
            this.Q = 10;
            this.M.D = blockSize;
            // For CFB and OFB the schedule is taken from G's first output slot and later used by
            // R; for other modes it comes from the second slot and is used by J. The other slot
            // receives a discarded array.
            if ((this.re == CipherMode.CFB) || (this.re == CipherMode.OFB))
            {
                this.Q = RoundCore.G(key, blockSize, this.X, new uint[120]);
            }
            else
            {
                this.Q = RoundCore.G(key, blockSize, new uint[120], this.X);
            }
            this.qi = true;
            this.d = true;
        }

        protected override void ProcessBuffer()
        {
            if ((this.re == CipherMode.CFB) || (this.re == CipherMode.OFB))
            {
                RoundCore.R(this.ra, this.X, this.Q, this.M.D);
            }
            else
            {
                RoundCore.J(this.ra, this.X, this.Q, this.M.D);
            }
        }
    }
}
