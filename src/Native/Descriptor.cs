/*
 * An int kind, three uint fields and an untyped pointer. Reading Payload requires an unsafe
 * context.
 */
using System;
using System.ComponentModel;

namespace Native
{
    [EditorBrowsable(EditorBrowsableState.Never)]
    internal struct Descriptor
    {
        public int Kind;
        public uint Flags;
        public uint Mask;
        public uint Limit;
        public unsafe void* Payload;
    }
}
