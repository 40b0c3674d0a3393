/*
 * Builds a FullBlockCipherBase subclass with base size and last arguments of 64 around a
 * WideBlockCore w. w receives key, IV, a ulong counter, rounds and variant once through J, and g
 * passes fo to w.a.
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
    internal class WideBlockTransform : FullBlockCipherBase
    {
        internal WideBlockTransform(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, ulong counter, int rounds, int variant) : base(iv, 0x40, 0x40, mode, padding, 0x40)
        {
            w = new WideBlockCore();
            w.J(key, iv, counter, rounds, variant);
            fw = true;
            fg = true;
            y = true;
        }

        protected override void g()
        {
            w.a(fo);
        }
    }
}
