/*
 * Two uint fields followed by a native-sized handle, which makes the struct 16 bytes in a 64-bit
 * process and 12 in a 32-bit one.
 */
using System;
using System.ComponentModel;

namespace Native
{
    [EditorBrowsable(EditorBrowsableState.Never)]
    internal struct Block
    {
        public uint Offset;
        public uint Length;
        public nint Handle;
    }
}
