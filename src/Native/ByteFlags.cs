/*
 * Four one-byte fields fill four bytes, followed by a native-sized handle aligned after them. The
 * struct is 16 bytes in a 64-bit process and 8 in a 32-bit one.
 */
using System;
using System.ComponentModel;
using System.Security.Cryptography;

namespace Native
{
    [EditorBrowsable(EditorBrowsableState.Never)]
    internal struct ByteFlags
    {
        public byte Mode;
        public byte Level;
        public byte Depth;
        public byte Scope;
        public nint Handle;
    }
}
