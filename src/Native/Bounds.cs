/*
 * Seven ints followed by two native-sized fields. Under default sequential layout this is 28
 * bytes, plus 4 bytes of padding, plus 16, giving 48 bytes in a 64-bit process and 36 bytes in a
 * 32-bit one.
 */
using System;
using System.ComponentModel;

namespace Native
{
    [EditorBrowsable(EditorBrowsableState.Never)]
    internal struct Bounds
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
        public int Width;
        public int Height;
        public int Flags;
        public nint Handle;
        public nint Context;
    }
}
