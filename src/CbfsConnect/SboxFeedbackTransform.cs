/*
 * Feedback-mode counterpart of the 8-byte s-box transform. The same 18-word array and four
 * 256-word tables are filled by SboxCipherCore.c, split between a WordKeyState and fields of this
 * class, and the routine is picked per buffer by cipher mode.
 */
namespace CbfsConnect
{
    using System.Security;
    using System.Security.Cryptography;

    internal partial class SboxFeedbackTransform : FeedbackTransformBase
    {
        internal SboxFeedbackTransform(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, int feedbackSize) : base(iv, 8, 8, mode, padding, feedbackSize)
        {
            this.E = new WordKeyState();
            this.E.brc = new uint[0x12];
            this.E.J = new uint[0x100];
            this.J = new uint[0x100];
            this.E.u = new uint[0x100];
            this.y = new uint[0x100];
            // The argument order must match the ECB class: the 18-word array first, then the four
            // tables in the same sequence.
            SboxCipherCore.c(key, this.E.brc, this.E.J, this.J, this.E.u, this.y);
            this.qi = true;
            this.d = true;
        }

        protected override void ProcessBuffer()
        {
            // CFB and OFB use f, the routine the ECB class calls; every other mode uses t with the
            // same five arrays.
            if ((this.re == CipherMode.CFB) || (this.re == CipherMode.OFB))
            {
                SboxCipherCore.f(this.ra, this.E.brc, this.E.J, this.J, this.E.u, this.y);
            }
            else
            {
                SboxCipherCore.t(this.ra, this.E.brc, this.E.J, this.J, this.E.u, this.y);
            }
        }
    }
}
