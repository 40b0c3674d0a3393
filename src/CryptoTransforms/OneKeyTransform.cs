/*
 * Builds a FullBlockCipherBase subclass with 8 for both base size arguments whose C comes from
 * SubkeyOps.e(key) once. Its g passes fo and C to SubkeyOps.a, the call TwoKeyTransform makes in
 * CFB and OFB.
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
    internal class OneKeyTransform : FullBlockCipherBase
    {
        internal OneKeyTransform(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, int feedbackSize) : base(iv, 8, 8, mode, padding, feedbackSize)
        {
            C = SubkeyOps.e(key);
            fg = true;
            y = true;
        }

        protected override void g()
        {
            SubkeyOps.a(fo, C);
        }
    }
}
