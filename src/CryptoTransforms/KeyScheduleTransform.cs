/*
 * Builds a FullBlockCipherBase subclass with 8 for both base size arguments. It allocates a
 * 32-entry uint array M, passes it with the key and offset 0 to KeyScheduleOps.y, and later hands
 * fo and M to KeyScheduleOps.k in g.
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
    internal class KeyScheduleTransform : FullBlockCipherBase
    {
        internal KeyScheduleTransform(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, int feedbackSize) : base(iv, 8, 8, mode, padding, feedbackSize)
        {
            M = new uint[0x20];
            KeyScheduleOps.y(key, 0, M);
            fg = true;
            y = true;
        }

        protected override void g()
        {
            KeyScheduleOps.k(fo, M);
        }
    }

}
