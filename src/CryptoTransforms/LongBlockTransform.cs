/*
 * Wraps a LongBlockCore in a FullBlockCipherBase subclass whose base size and last arguments are
 * all 0x40 (64). The core receives key, IV and the long counter once through A, and g passes fo to
 * its t method.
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
    internal class LongBlockTransform : FullBlockCipherBase
    {
        internal LongBlockTransform(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, long counter) : base(iv, 0x40, 0x40, mode, padding, 0x40)
        {
            n = new LongBlockCore();
            n.A(key, iv, counter);
            fw = true;
            fg = true;
            y = true;
        }

        protected override void g()
        {
            n.t(fo);
        }
    }

}
