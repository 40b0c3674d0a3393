/*
 * Builds a CbcStreamBase subclass whose two base size arguments equal blockSize. RoundOps.c
 * receives the key, blockSize and two 120-entry arrays, and its return becomes J. O passes fo, X,
 * J and d to RoundOps.w in CFB and OFB and to RoundOps.q otherwise.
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
    internal class SubkeyDecryptTransform : CbcStreamBase
    {
        internal SubkeyDecryptTransform(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, int blockSize, int feedbackSize) : base(iv, blockSize, blockSize, mode, padding, feedbackSize)
        {
            X = new uint[0x78];
            // d and J first take RoundOps.B and 10, but by the end of the constructor they hold
            // blockSize and the return of RoundOps.c.
            d = RoundOps.B;
            this.J = 10;
            d = blockSize;
            // The mode decides where X goes in the RoundOps.c call. X is the third argument in CFB
            // and OFB, as in SubkeyTransform, and the fourth otherwise, and the other array is
            // discarded.
            bool flag = (ft != CipherMode.CFB) && (ft != CipherMode.OFB);
            if (!flag)
            {
                this.J = RoundOps.c(key, blockSize, X, new uint[0x78]);
            }
            else
            {
                this.J = RoundOps.c(key, blockSize, new uint[0x78], X);
            }
            fg = true;
            y = true;
        }

        protected override void O()
        {
            bool flag = (ft != CipherMode.CFB) && (ft != CipherMode.OFB);
            if (!flag)
            {
                RoundOps.w(fo, X, this.J, d);
            }
            else
            {
                RoundOps.q(fo, X, this.J, d);
            }
        }
    }

}
