/*
 * Builds a FullBlockCipherBase subclass whose two base size arguments equal blockSize. RoundOps.c
 * receives the key, blockSize, the 120-entry H.D and a discarded 120-entry array, and its return
 * becomes c. g then passes fo, H.D, c and u to RoundOps.w.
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
    internal class SubkeyTransform : FullBlockCipherBase
    {
        internal SubkeyTransform(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, int blockSize, int feedbackSize) : base(iv, blockSize, blockSize, mode, padding, feedbackSize)
        {
            Array schedule = new uint[0x78];
            H.D = schedule as uint[];
            // u and c hold RoundOps.B and 10 only briefly, then blockSize and the return of
            // RoundOps.c.
            u = RoundOps.B;
            c = 10;
            u = blockSize;
            c = RoundOps.c(key, blockSize, H.D, new uint[0x78]);
            fg = true;
            y = true;
        }

        protected override void g()
        {
            RoundOps.w(fo, H.D, c, u);
        }
    }

}
