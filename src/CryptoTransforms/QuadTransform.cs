/*
 * Builds a FullBlockCipherBase subclass whose two base size arguments follow iv.Length. It passes
 * a 4-entry uint state with the key to QuadOps.x, and g hands fo and state to QuadOps.d, which
 * QuadDecryptTransform also calls in CFB and OFB.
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
    internal partial class QuadTransform : FullBlockCipherBase
    {
        internal QuadTransform(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, int feedbackSize) : base(iv, iv.Length, iv.Length, mode, padding, feedbackSize)
        {
            this.state = new uint[4];
            QuadOps.x(key, this.state);
            fg = true;
            this.y = true;
        }

        protected override void g()
        {
            QuadOps.d(fo, this.state);
        }
    }

}
