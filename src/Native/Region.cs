/*
 * Start and End ints, a handle, a CryptoBridge.SignerCertificateCallback field and a native-sized
 * limit.
 */
using System;

namespace Native
{
    internal struct Region
    {
        public int Start;
        public int End;
        public nint Handle;
        public CryptoBridge.SignerCertificateCallback Owner;
        public nint Limit;
    }
}
