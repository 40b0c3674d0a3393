/*
 * Builds a CbcStreamBase subclass with base size and last arguments of 0x40 (64) around a
 * LongBlockCore stored in M.t. The core receives key, IV and counter once through A, as in
 * LongBlockTransform, and O calls its i method with fo where LongBlockTransform calls t.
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
    internal class SharedLongBlockTransform : CbcStreamBase
    {
        internal SharedLongBlockTransform(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, long counter) : base(iv, 0x40, 0x40, mode, padding, 0x40)
        {
            object core = new LongBlockCore();
            M.t = (LongBlockCore)core;
            M.t.A(key, iv, counter);
            fw = true;
            fg = true;
            y = true;
        }

        protected override void O()
        {
            M.t.i(fo);
        }
    }

}
