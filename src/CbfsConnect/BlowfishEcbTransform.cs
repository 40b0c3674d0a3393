/*
 * Runs an 8-byte-block cipher over buffered data through SboxCipherCore. The constructor fills one
 * 18-word array and four 256-word tables from the key, and every buffer is handled with all five,
 * in every mode the base is given.
 */
namespace CbfsConnect
{
    using System.Security;
    using System.Security.Cryptography;

    internal partial class BlowfishEcbTransform : BufferedTransformBase
    {
        internal BlowfishEcbTransform(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, int feedbackSize) : base(iv, 8, 8, mode, padding, feedbackSize)
        {
            this.F = new SboxState();
            this.F.J = new uint[0x12];
            this.rs = new uint[0x100];
            this.b = new uint[0x100];
            this.rv = new uint[0x100];
            this.F.v = new uint[0x100];
            SboxCipherCore.c(key, this.F.J, this.rs, this.b, this.rv, this.F.v);
            this.qi = true;
            this.d = true;
        }

        protected override void ProcessBuffer()
        {
            // Nothing is assigned back, so the routine's result must stay in ra itself.
            SboxCipherCore.f(this.ra, this.F.J, this.rs, this.b, this.rv, this.F.v);
        }
    }
}
