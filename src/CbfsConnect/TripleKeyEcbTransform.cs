/*
 * Transform with 8-byte blocks that builds three 32-word schedules with WordKeyCore.s, from key
 * bytes 0, 8 and 16, and passes all three to ea.U for each buffer.
 */
namespace CbfsConnect
{
    using System.Security;
    using System.Security.Cryptography;

    internal partial class TripleKeyEcbTransform : BufferedTransformBase
    {
        internal TripleKeyEcbTransform(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, int feedbackSize) : base(iv, 8, 8, mode, padding, feedbackSize)
        {
            this.v = new uint[0x20];
            this.B = new uint[0x20];
            this.g = new uint[0x20];
            WordKeyCore.s(key, 0, this.v);
            WordKeyCore.s(key, 8, this.B);
            // Only a 24-byte key gets a separate third schedule. For any other length the third is
            // the same array as the first, so a 16-byte key uses bytes 0–7 for both the first and
            // the third schedule.
            if (key.Length == 0x18)
            {
                this.g = new uint[0x20];
                WordKeyCore.s(key, 0x10, this.g);
            }
            else
            {
                this.g = this.v;
            }
            this.qi = true;
            this.d = true;
        }

        protected override void ProcessBuffer()
        {
            ea.U(this.ra, this.v, this.B, this.g);
        }
    }
}
