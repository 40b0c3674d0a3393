/*
 * Builds a FullBlockCipherBase subclass with 8 for both base size arguments and for the last one,
 * around a RawKeyCore K. K receives the key through V once, and g passes fo and K to RawKeyOps.r.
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
    internal class RawKeyTransform : FullBlockCipherBase
    {
        internal RawKeyTransform(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding) : base(iv, 8, 8, mode, padding, 8)
        {
            this.K = new RawKeyCore();
            this.K.V(key);
            fw = true;
            fg = true;
            y = true;
        }

        protected override void g()
        {
            RawKeyOps.r(fo, this.K);
        }
    }

}
