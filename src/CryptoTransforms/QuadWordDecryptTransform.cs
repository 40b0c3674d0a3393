/*
 * Builds a CbcStreamBase subclass with 8 for both base size arguments, holding a 4-entry uint
 * array n passed with the key to QuadWordOps.R, plus the value B.M. O passes fo, n and B.M to
 * QuadWordOps.X in CFB and OFB and to QuadWordOps.s otherwise.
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
    internal class QuadWordDecryptTransform : CbcStreamBase
    {
        internal QuadWordDecryptTransform(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, int rounds, int feedbackSize) : base(iv, 8, 8, mode, padding, feedbackSize)
        {
            this.B = new Ky.ShiftState();
            Array keys = new uint[4];
            n = (uint[])keys;
            // B.M holds 0x20 (32) only while QuadWordOps.R runs and is then replaced by rounds, so
            // O reads rounds rather than 32.
            int initialValue = 0x20;
            this.B.M = initialValue;
            QuadWordOps.R(key, n);
            int configuredValue = rounds;
            this.B.M = configuredValue;
            fg = true;
            y = true;
        }

        protected override void O()
        {
            bool flag = (ft != CipherMode.CFB) && (ft != CipherMode.OFB);
            if (!flag)
            {
                QuadWordOps.X(fo, n, this.B.M);
            }
            else
            {
                QuadWordOps.s(fo, n, this.B.M);
            }
        }
    }

}
