/*
 * Builds a FullBlockCipherBase subclass with 16 for both base size arguments that passes the key,
 * a 40-entry v.n and a 1024-entry ge to RoundKeyOps.W. Its g hands fo, v.n and ge to
 * RoundKeyOps.X, which RoundKeyDecryptTransform also calls in CFB and OFB.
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
    internal class RoundKeyTransform : FullBlockCipherBase
    {
        internal RoundKeyTransform(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, int feedbackSize) : base(iv, 0x10, 0x10, mode, padding, feedbackSize)
        {
            this.v = new FF.RoundKeyState();
            object keys = new uint[40];
            this.v.n = (uint[])keys;
            ge = new uint[0x400 - 1 + 1];
            RoundKeyOps.W(key, this.v.n, ge);
            fg = true;
            y = true;
        }

        protected override void g()
        {
            RoundKeyOps.X(fo, this.v.n, ge);
        }
    }

}
