/*
 * Builds a CbcStreamBase subclass with 8 for both base size arguments and a 32-entry uint array gf
 * from KeyScheduleOps.y(key, 0, gf), set up as KeyScheduleTransform sets up M. O uses
 * KeyScheduleOps.k, KeyScheduleTransform's call, in CFB and OFB and KeyScheduleOps.v in every
 * other mode.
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
    internal class ReverseKeyTransform : CbcStreamBase
    {
        internal ReverseKeyTransform(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, int feedbackSize) : base(iv, 8, 8, mode, padding, feedbackSize)
        {
            gf = new uint[0x20];
            KeyScheduleOps.y(key, 0, gf);
            fg = true;
            y = true;
        }

        protected override void O()
        {
            bool flag = (ft != CipherMode.CFB) && (ft != CipherMode.OFB);
            if (!flag)
            {
                KeyScheduleOps.k(fo, gf);
            }
            else
            {
                KeyScheduleOps.v(fo, gf);
            }
        }
    }

}
