/*
 * Pack = 1 removes all padding, so Length, Checksum and Context follow the ConnectionInfo field
 * byte for byte. Checksum starts 4 bytes after Length, and Context 8 bytes after it.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Native
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    [EditorBrowsable(EditorBrowsableState.Never)]
    internal struct PacketHeader
    {
        public ConnectionInfo Info;
        public uint Length;
        public uint Checksum;
        public nint Context;
    }
}
