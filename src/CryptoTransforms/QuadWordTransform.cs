/*
 * Builds a FullBlockCipherBase subclass with 8 for both base size arguments that keeps a 4-entry
 * uint array N.N, passed with the key to QuadWordOps.R, and the value N.f. Its g hands fo, N.N and
 * N.f to QuadWordOps.X.
 */
using System;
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
    internal class QuadWordTransform : FullBlockCipherBase
    {
        internal QuadWordTransform(byte[] key, byte[] iv, CipherMode mode, PaddingMode padding, int rounds, int feedbackSize) : base(iv, 8, 8, mode, padding, feedbackSize)
        {
            this.N = new Ny.QuadWordState();
            Array keys = new uint[4];
            this.N.N = (uint[])keys;
            // N.f is 0x20 (32) only while QuadWordOps.R runs and then becomes rounds, the value g
            // passes on.
            int initialValue = 0x20;
            this.N.f = initialValue;
            QuadWordOps.R(key, this.N.N);
            int configuredValue = rounds;
            this.N.f = configuredValue;
            fg = true;
            y = true;
        }

        protected override void g()
        {
            QuadWordOps.X(fo, this.N.N, this.N.f);
        }
    }

}
