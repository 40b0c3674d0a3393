/*
 * Builds a FullBlockCipherBase subclass with 8 for both base size arguments, holding three
 * 32-entry uint arrays, q.Q, G and q.R, prepared through KeyScheduleOps.y at key offsets 0, 8 and
 * 16. g passes them with fo to TripleKeyOps.s, the call TripleKeyDecryptTransform makes in CFB and
 * OFB.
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
    internal class TripleKeyTransform : FullBlockCipherBase
    {
        internal TripleKeyTransform(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, int feedbackSize) : base(iv, 8, 8, mode, padding, feedbackSize)
        {
            this.q = new pF.TripleKeyState();
            object firstKeys = new uint[0x20];
            this.q.Q = (uint[])firstKeys;
            this.G = new uint[0x20];
            object thirdKeys = new uint[0x20];
            this.q.R = (uint[])thirdKeys;
            KeyScheduleOps.y(key, 0, this.q.Q);
            KeyScheduleOps.y(key, 8, this.G);
            // Only a 24-byte key fills a separate q.R from offset 16. A 16-byte key, or any other
            // length, makes q.R the same array as q.Q, and the array first allocated for q.R is
            // replaced either way.
            if (key.Length == 0x18)
            {
                object keys = new uint[0x20];
                this.q.R = (uint[])keys;
                KeyScheduleOps.y(key, 0x10, this.q.R);
            }
            else
            {
                object sharedKeys = this.q.Q;
                this.q.R = (uint[])sharedKeys;
            }
            fg = true;
            y = true;
        }

        protected override void g()
        {
            TripleKeyOps.s(fo, this.q.Q, this.G, this.q.R);
        }
    }

}
