/*
 * Builds a CbcStreamBase subclass with 8 for both base size arguments whose V.a comes from
 * SubkeyOps.e(key). O passes fo and V.a to SubkeyOps.a, OneKeyTransform's call, in CFB and OFB and
 * to SubkeyOps.q in every other mode.
 */
using System;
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
    internal class TwoKeyTransform : CbcStreamBase
    {
        internal TwoKeyTransform(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, int feedbackSize) : base(iv, 8, 8, mode, padding, feedbackSize)
        {
            V = new UE.TwoKeyState();
            // Both branches make the same SubkeyOps.e(key) call, so the mode does not change V.a.
            // The as int[] cast leaves V.a null if e returns any other array type.
            bool flag = (ft != CipherMode.CFB) && (ft != CipherMode.OFB);
            if (!flag)
            {
                TwoKeyTransform self = this;
                Array keySchedule = SubkeyOps.e(key);
                self.V.a = keySchedule as int[];
            }
            else
            {
                TwoKeyTransform self = this;
                object keySchedule = SubkeyOps.e(key);
                self.V.a = keySchedule as int[];
            }
            fg = true;
            y = true;
        }

        protected override void O()
        {
            bool flag = (ft != CipherMode.CFB) && (ft != CipherMode.OFB);
            if (!flag)
            {
                SubkeyOps.a(fo, V.a);
            }
            else
            {
                SubkeyOps.q(fo, V.a);
            }
        }
    }

}
