/*
 * Holds an index, a CertStoreSource owner, a Segment, a count and an untyped pointer. Segment in
 * turn embeds a ByteRange and a SliceBuffer.
 */
using System;
using System.ComponentModel;

namespace Native
{
    [EditorBrowsable(EditorBrowsableState.Never)]
    internal struct Frame
    {
        public int Index;
        public CertStoreSource Owner;
        public Segment Segment;
        public int Count;
        public unsafe void* Payload;
    }
}
