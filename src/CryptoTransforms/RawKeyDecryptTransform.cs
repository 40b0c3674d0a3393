/*
 * Builds a CbcStreamBase subclass with 8 for both base size arguments and for the last one,
 * keeping a RawKeyCore as w.E. The core receives the key through its V method, and O passes fo and
 * that core to RawKeyOps.Y.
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
    internal class RawKeyDecryptTransform : CbcStreamBase
    {
        internal RawKeyDecryptTransform(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding) : base(iv, 8, 8, mode, padding, 8)
        {
            w = new Nq.RawKeyState();
            object core = new RawKeyCore();
            w.E = (RawKeyCore)core;
            w.E.V(key);
            fw = true;
            fg = true;
            y = true;
        }

        protected override void O()
        {
            RawKeyOps.Y(fo, w.E);
        }
    }

}
