/*
 * Feedback-mode counterpart of the 16-bit-key transform. Here the mode is chosen once, at key
 * setup: CFB and OFB take the schedule from VQ.U and other modes take it from VQ.p, while every
 * buffer then goes through VQ.S.
 */
namespace CbfsConnect
{
    using System.Security;
    using System.Security.Cryptography;

    internal partial class SixteenBitKeyFeedbackTransform : FeedbackTransformBase
    {
        internal SixteenBitKeyFeedbackTransform(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, int feedbackSize) : base(iv, 8, 8, mode, padding, feedbackSize)
        {
            this.c = new callback.CBFSConnect.CbfsCreateHardLinkEventArgs.D();
            this.c.F = new ushort[0x34];
            // The mode is read when the object is built, so changing it later would leave the
            // schedule matched to the old mode.
            if ((this.re == CipherMode.CFB) || (this.re == CipherMode.OFB))
            {
                VQ.U(key, this.c.F);
            }
            else
            {
                VQ.p(key, this.c.F);
            }
            this.qi = true;
            this.d = true;
        }

        protected override void ProcessBuffer()
        {
            VQ.S(this.ra, this.c.F);
        }
    }
}
