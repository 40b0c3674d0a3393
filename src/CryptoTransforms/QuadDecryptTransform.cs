/*
 * Builds a CbcStreamBase subclass whose two base size arguments follow iv.Length, with a 4-entry
 * uint state passed with the key to QuadOps.x. O picks QuadOps.d for CFB and OFB and QuadOps.t for
 * every other mode.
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
    internal partial class QuadDecryptTransform : CbcStreamBase
    {
        /// <summary>
        /// Both sizes come from iv.Length, so a 16-byte IV gives 16, and a null iv throws
        /// NullReferenceException before the base constructor runs.
        /// </summary>
        internal QuadDecryptTransform(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, int feedbackSize) : base(iv, iv.Length, iv.Length, mode, padding, feedbackSize)
        {
            this.state = new uint[4];
            QuadOps.x(key, this.state);
            fg = true;
            this.y = true;
        }

        protected override void O()
        {
            bool flag = (ft != CipherMode.CFB) && (ft != CipherMode.OFB);
            if (!flag)
            {
                QuadOps.d(fo, this.state);
            }
            else
            {
                QuadOps.t(fo, this.state);
            }
        }
    }

}
