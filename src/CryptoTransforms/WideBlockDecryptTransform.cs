/*
 * Builds a CbcStreamBase subclass with base size and last arguments of 0x40 (64) around a
 * WideBlockCore stored in d.U. The core receives key, IV, counter, rounds and variant once through
 * J, and O passes fo to its G method where WideBlockTransform calls a.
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
    internal class WideBlockDecryptTransform : CbcStreamBase
    {
        internal WideBlockDecryptTransform(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, ulong counter, int rounds, int variant) : base(iv, 0x40, 0x40, mode, padding, 0x40)
        {
            object core = new WideBlockCore();
            d.U = core as WideBlockCore;
            d.U.J(key, iv, counter, rounds, variant);
            fw = true;
            fg = true;
            y = true;
        }

        protected override void O()
        {
            d.U.G(fo);
        }
    }

}
