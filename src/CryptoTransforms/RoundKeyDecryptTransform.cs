/*
 * Builds a CbcStreamBase subclass with 16 for both base size arguments, holding two uint arrays
 * passed with the key to RoundKeyOps.W: gl with 40 entries and l with 1024. O passes fo and both
 * arrays to RoundKeyOps.X in CFB and OFB and to RoundKeyOps.B otherwise.
 */
using System.ServiceProcess;
using System.Security;
using System.Security.Cryptography;
using System.Configuration.Install;
using System.Management;

using CBFSConnect;

using CryptoTransforms;
using D;
using R;
using NI;

namespace CryptoTransforms
{
    internal class RoundKeyDecryptTransform : CbcStreamBase
    {
        internal RoundKeyDecryptTransform(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, int feedbackSize) : base(iv, 16, 16, mode, padding, feedbackSize)
        {
            gl = new uint[40];
            // The size expression reduces to 0x400, so l has 1024 entries, the same as
            // RoundKeyTransform's ge.
            l = new uint[((0x400 - 1) + 1) - 1 + 1];
            RoundKeyOps.W(key, gl, l);
            fg = true;
            y = true;
        }

        protected override void O()
        {
            bool flag = (ft != CipherMode.CFB) && (ft != CipherMode.OFB);
            if (!flag)
            {
                RoundKeyOps.X(fo, gl, l);
            }
            else
            {
                RoundKeyOps.B(fo, gl, l);
            }
        }
    }

}
