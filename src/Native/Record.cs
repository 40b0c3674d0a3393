/*
 * Three ints, two shorts and a handle come before an embedded ByteFlags. In a 64-bit process the
 * handle sits at offset 16 and ByteFlags at 24.
 */
using System;
using System.ComponentModel;

namespace Native
{
    [EditorBrowsable(EditorBrowsableState.Never)]
    internal struct Record
    {
        public int Id;
        public int Code;
        public int Level;
        public short Mode;
        public short Size;
        public nint Handle;
        public ByteFlags Info;
    }
}
