/*
 * Transform with 8-byte blocks that builds a 32-word schedule from key bytes starting at offset 0
 * and runs WordKeyCore.T over each buffer with it.
 */
namespace CbfsConnect
{
    using System.Security;
    using System.Security.Cryptography;

    internal partial class WordKeyEcbTransform : BufferedTransformBase
    {
        internal WordKeyEcbTransform(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, int feedbackSize) : base(iv, 8, 8, mode, padding, feedbackSize)
        {
            this.b = new WordKeyHolder();
            this.b.f = new uint[0x20];
            WordKeyCore.s(key, 0, this.b.f);
            this.qi = true;
            this.d = true;
        }

        protected override void ProcessBuffer()
        {
            WordKeyCore.T(this.ra, this.b.f);
        }
    }
}
