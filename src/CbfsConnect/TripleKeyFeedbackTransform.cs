/*
 * Feedback-mode counterpart of the three-schedule transform. Its first schedule is a field, the
 * other two sit in a TripleKeyState, and the routine is picked per buffer by cipher mode.
 */
namespace CbfsConnect
{
    using System.Security;
    using System.Security.Cryptography;

    internal partial class TripleKeyFeedbackTransform : FeedbackTransformBase
    {
        internal TripleKeyFeedbackTransform(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, int feedbackSize) : base(iv, 8, 8, mode, padding, feedbackSize)
        {
            this.t = new TripleKeyState();
            this.D = new uint[0x20];
            this.t.H = new uint[0x20];
            this.t.J = new uint[0x20];
            WordKeyCore.s(key, 0, this.D);
            WordKeyCore.s(key, 8, this.t.H);
            // As in the ECB class, only a 24-byte key fills a distinct third schedule. Otherwise
            // t.J refers to the same array as D, so both positions always hold identical words.
            if (key.Length == 0x18)
            {
                this.t.J = new uint[0x20];
                WordKeyCore.s(key, 0x10, this.t.J);
            }
            else
            {
                this.t.J = this.D;
            }
            this.qi = true;
            this.d = true;
        }

        protected override void ProcessBuffer()
        {
            // CFB and OFB use U, the routine the ECB class calls; every other mode uses L with the
            // same three schedules in the same order.
            if ((this.re == CipherMode.CFB) || (this.re == CipherMode.OFB))
            {
                ea.U(this.ra, this.D, this.t.H, this.t.J);
            }
            else
            {
                ea.L(this.ra, this.D, this.t.H, this.t.J);
            }
        }
    }
}
