/*
 * Transform whose block size is the IV's length. The constructor loads the key into a 4-word array
 * stored in the L field of a holder object, and QuadKeyCore.Y processes each buffer with it.
 */
namespace CbfsConnect
{
    using System.Security;
    using System.Security.Cryptography;

    internal partial class QuadKeyEcbTransform : BufferedTransformBase
    {
        /// <summary>
        /// Both block sizes come from iv.Length, so an 8-byte IV gives 8-byte blocks and a 16-byte
        /// IV gives 16-byte blocks.
        /// </summary>
        internal QuadKeyEcbTransform(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, int feedbackSize) : base(iv, iv.Length, iv.Length, mode, padding, feedbackSize)
        {
            this.w = new callback.CBFSConnect.CbfsEnumerateNamedStreamsEventArgs.f();
            this.w.L = new uint[4];
            QuadKeyCore.d(key, this.w.L);
            this.qi = true;
            this.d = true;
        }

        protected override void ProcessBuffer()
        {
            QuadKeyCore.Y(this.ra, this.w.L);
        }
    }
}
