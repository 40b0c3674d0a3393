/*
 * Builds a FullBlockCipherBase subclass with 8 for both base size arguments that keeps a 4-entry
 * uint array H.C, passed with the key to WordOps.L, plus d and E. Its g hands fo, H.C, d and E to
 * WordOps.a, the call WordDecryptTransform makes in CFB and OFB.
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
    internal class WordTransform : FullBlockCipherBase
    {
        internal WordTransform(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, int rounds, int variant, int feedbackSize) : base(iv, 8, 8, mode, padding, feedbackSize)
        {
            this.H = new Hy.WordState();
            object keys = new uint[4];
            this.H.C = (uint[])keys;
            // d and E hold 32 and 0 only while WordOps.L runs, then rounds and variant.
            this.d = 0x20;
            this.E = 0;
            WordOps.L(key, this.H.C);
            this.d = rounds;
            this.E = variant;
            fg = true;
            this.y = true;
        }

        protected override void g()
        {
            WordOps.a(this.fo, this.H.C, this.d, this.E);
        }
    }

}
