/*
 * Builds a CbcStreamBase subclass with 8 for both base size arguments that prepares three 32-entry
 * uint arrays through KeyScheduleOps.y at key offsets 0, 8 and 16. O passes all three with fo to
 * TripleKeyOps.s in CFB and OFB and to TripleKeyOps.Y otherwise.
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
    internal class TripleKeyDecryptTransform : CbcStreamBase
    {
        internal TripleKeyDecryptTransform(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, int feedbackSize) : base(iv, 8, 8, mode, padding, feedbackSize)
        {
            X.d = new uint[0x20];
            object secondKeys = new uint[0x20];
            X.X = (uint[])secondKeys;
            gi = new uint[0x20];
            KeyScheduleOps.y(key, 0, X.d);
            KeyScheduleOps.y(key, 8, X.X);
            // Only a 24-byte key gets its own third array from offset 16. Any other length, such
            // as 16 bytes, makes gi the same array as X.d, and the gi allocated above is dropped.
            if (key.Length == 0x18)
            {
                gi = new uint[0x20];
                KeyScheduleOps.y(key, 0x10, gi);
            }
            else
            {
                gi = X.d;
            }
            fg = true;
            y = true;
        }

        protected override void O()
        {
            bool flag = (ft != CipherMode.CFB) && (ft != CipherMode.OFB);
            if (!flag)
            {
                TripleKeyOps.s(fo, X.d, X.X, gi);
            }
            else
            {
                TripleKeyOps.Y(fo, X.d, X.X, gi);
            }
        }
    }

}
