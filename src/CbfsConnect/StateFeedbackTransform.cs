/*
 * Same keyed StateCore setup as the ECB state transform, with block and feedback size fixed at 8.
 * Each buffer goes to StateBlockCore.e instead, with no branch on cipher mode.
 */
namespace CbfsConnect
{
    using System.Security;
    using System.Security.Cryptography;

    internal partial class StateFeedbackTransform : FeedbackTransformBase
    {
        internal StateFeedbackTransform(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding) : base(iv, 8, 8, mode, padding, 8)
        {
            this.c = new StateCore();
            this.c.H(key);
            this.ri = true;
            this.qi = true;
            this.d = true;
        }

        protected override void ProcessBuffer()
        {
            StateBlockCore.e(this.ra, this.c);
        }
    }
}
