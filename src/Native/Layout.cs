/*
 * Mixes counts, sizes and versions with pointers. Entries points to Entry values, Table to an
 * array of Entry pointers, Pointers to an array of untyped pointers, and Range embeds a ByteRange.
 */
using System;

namespace Native
{
    internal struct Layout
    {
        public int Count;
        public int Total;
        public unsafe Entry* Entries;
        public ByteRange Range;
        public unsafe void* Handle;
        public int Size;
        public unsafe Entry** Table;
        public int Limit;
        public unsafe void** Pointers;
        public int Version;
        public unsafe void* Context;
        public int Extra;
        public unsafe void* Raw;
        public int Index;
        public int Flags;
    }
}
