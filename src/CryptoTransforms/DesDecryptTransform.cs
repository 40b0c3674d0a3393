/*
 * Builds a FullBlockCipherBase subclass with 8 for both base size arguments. The constructor
 * passes the key and a new 52-entry ushort array q to DesOps.y once, and g hands fo and that same
 * q to DesOps.B.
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
    internal class DesDecryptTransform : FullBlockCipherBase
    {
        internal DesDecryptTransform(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, int feedbackSize) : base(iv, 8, 8, mode, padding, feedbackSize)
        {
            this.q = new ushort[0x34];
            DesOps.y(key, this.q);
            fg = true;
            y = true;
        }

        protected override void g()
        {
            DesOps.B(fo, this.q);
        }
    }

}
