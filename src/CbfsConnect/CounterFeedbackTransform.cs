/*
 * Same setup as the ECB counter transform, but the CounterCore is held directly and buffers go
 * through its q routine rather than M. Blocks and feedback size are fixed at 64 bytes.
 */
namespace CbfsConnect
{
    using System.Security;
    using System.Security.Cryptography;

    internal partial class CounterFeedbackTransform : FeedbackTransformBase
    {
        internal CounterFeedbackTransform(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, ulong counter, int firstOption, int secondOption) : base(iv, 0x40, 0x40, mode, padding, 0x40)
        {
            this.l = new CounterCore();
            this.l.b(key, iv, counter, firstOption, secondOption);
            this.ri = true;
            this.qi = true;
            this.d = true;
        }

        protected override void ProcessBuffer()
        {
            this.l.q(this.ra);
        }
    }
}
