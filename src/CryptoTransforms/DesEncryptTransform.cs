/*
 * Builds a CbcStreamBase subclass with 8 for both base size arguments whose O hands fo and a
 * 52-entry ushort array N to DesOps.B, the same call DesDecryptTransform's g makes.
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
    internal class DesEncryptTransform : CbcStreamBase
    {
        internal DesEncryptTransform(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, int feedbackSize) : base(iv, 8, 8, mode, padding, feedbackSize)
        {
            this.N = new ushort[0x34];
            // Only the setup of N depends on the mode. CFB and OFB go through DesOps.y, as
            // DesDecryptTransform does, and every other mode goes through DesOps.W.
            bool flag = (ft != CipherMode.CFB) && (ft != CipherMode.OFB);
            if (!flag)
            {
                DesOps.y(key, this.N);
            }
            else
            {
                DesOps.W(key, this.N);
            }
            fg = true;
            y = true;
        }

        protected override void O()
        {
            DesOps.B(fo, this.N);
        }
    }

}
