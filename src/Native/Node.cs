/*
 * Holds a uint id, three CertStoreSource fields, Left and Right LinkInfo values, an embedded
 * ByteRange and Segment, Head and Tail SliceBuffers, and a StreamSlice pointer. Entry.Next points
 * to this type.
 */
using System;
using System.ComponentModel;

namespace Native
{
    [EditorBrowsable(EditorBrowsableState.Never)]
    internal struct Node
    {
        public uint Id;
        public CertStoreSource Owner;
        public ByteRange Range;
        public CertStoreSource Parent;
        public LinkInfo Left;
        public LinkInfo Right;
        public CertStoreSource Tag;
        public Segment Segment;
        public SliceBuffer Head;
        public SliceBuffer Tail;
        public uint Extra;
        public unsafe StreamSlice* Cursor;
    }
}
