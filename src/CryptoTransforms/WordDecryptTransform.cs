/*
 * Builds a CbcStreamBase subclass with 8 for both base size arguments, holding a 4-entry uint
 * array R passed with the key to WordOps.L, plus afl.M and D. O passes fo, R, afl.M and D to
 * WordOps.a in CFB and OFB and to WordOps.W in every other mode.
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
    internal class WordDecryptTransform : CbcStreamBase
    {
        internal WordDecryptTransform(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, int rounds, int variant, int feedbackSize) : base(iv, 8, 8, mode, padding, feedbackSize)
        {
            this.afl = new Ky.ShiftState();
            this.R = new uint[4];
            // afl.M is 0x20 (32) and D is 0 only while WordOps.L runs. Afterwards they hold rounds
            // and variant, which O passes on.
            int initialValue = 0x20;
            this.afl.M = initialValue;
            this.D = 0;
            WordOps.L(key, this.R);
            int configuredValue = rounds;
            this.afl.M = configuredValue;
            this.D = variant;
            fg = true;
            this.y = true;
        }

        protected override void O()
        {
            bool flag = (ft != CipherMode.CFB) && (ft != CipherMode.OFB);
            if (!flag)
            {
                WordOps.a(fo, this.R, this.afl.M, this.D);
            }
            else
            {
                WordOps.W(fo, this.R, this.afl.M, this.D);
            }
        }
    }

}
