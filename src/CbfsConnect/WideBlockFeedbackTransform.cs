/*
 * Same WideBlockCore setup from key, IV and counter as the ECB wide-block transform, with 64-byte
 * blocks. Each buffer goes to the core's v routine, and there is no reset method.
 */
namespace CbfsConnect
{
    using System.Security;
    using System.Security.Cryptography;

    internal partial class WideBlockFeedbackTransform : FeedbackTransformBase
    {
        internal WideBlockFeedbackTransform(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, long counter) : base(iv, 0x40, 0x40, mode, padding, 0x40)
        {
            this.E = new WideBlockCore();
            this.E.O(key, iv, counter);
            this.ri = true;
            this.qi = true;
            this.d = true;
        }

        protected override void ProcessBuffer()
        {
            this.E.v(this.ra);
        }
    }
}
