/*
 * Transform with 8-byte blocks and a fixed feedback size of 8. It keys a StateCore once with H and
 * passes each buffer, together with that core, to StateBlockCore.V.
 */
namespace CbfsConnect
{
    using System.Security;
    using System.Security.Cryptography;

    internal partial class StateEcbTransform : BufferedTransformBase
    {
        internal StateEcbTransform(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding) : base(iv, 8, 8, mode, padding, 8)
        {
            this.F = new StateCore();
            this.F.H(key);
            this.ri = true;
            this.qi = true;
            this.d = true;
        }

        protected override void ProcessBuffer()
        {
            StateBlockCore.V(this.ra, this.F);
        }
    }
}
