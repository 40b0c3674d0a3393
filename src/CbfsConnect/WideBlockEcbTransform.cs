/*
 * Transform with 64-byte blocks over a WideBlockCore that is set up from the key, IV and counter.
 * Each buffer is passed to the core's b routine, and ResetWithCounter lets the same object restart
 * with new values.
 */
namespace CbfsConnect
{
    using System.Security;
    using System.Security.Cryptography;

    internal partial class WideBlockEcbTransform : BufferedTransformBase
    {
        internal WideBlockEcbTransform(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, long counter) : base(iv, 0x40, 0x40, mode, padding, 0x40)
        {
            this.h = new WideBlockCore();
            this.h.O(key, iv, counter);
            this.ri = true;
            this.qi = true;
            this.d = true;
        }

        /// <summary>
        /// Calls l on the core before setting it up again with O, so the new key, IV and counter
        /// replace the old setup on the same core object.
        /// </summary>
        public void ResetWithCounter(byte[] key, byte[] iv, long counter)
        {
            this.h.l();
            this.h.O(key, iv, counter);
        }

        protected override void ProcessBuffer()
        {
            this.h.b(this.ra);
        }
    }
}
