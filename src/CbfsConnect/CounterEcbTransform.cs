/*
 * Hands 64-byte buffers to a CounterCore kept inside a CounterHolder. The core is set up once from
 * the key, IV, starting counter and two option values, and that same core is then used for every
 * buffer.
 */
namespace CbfsConnect
{
    using System.Security;
    using System.Security.Cryptography;

    internal partial class CounterEcbTransform : BufferedTransformBase
    {
        internal CounterEcbTransform(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, ulong counter, int firstOption, int secondOption) : base(iv, 0x40, 0x40, mode, padding, 0x40)
        {
            this.v = new CounterHolder();
            this.v.u = new CounterCore();
            this.v.u.b(key, iv, counter, firstOption, secondOption);
            this.ri = true;
            this.qi = true;
            this.d = true;
        }

        protected override void ProcessBuffer()
        {
            // Works on ra in place through the core's M routine; the feedback variant calls q on
            // its core instead.
            this.v.u.M(this.ra);
        }
    }
}
