/*
 * Pairs a ByteRange with a SliceBuffer. CT is an alias for System.ComponentModel, used for the
 * attribute.
 */
using System;
using CT = System.ComponentModel;

namespace Native
{
    [CT.EditorBrowsable(CT.EditorBrowsableState.Never)]
    internal struct Segment
    {
        public ByteRange Range;
        public SliceBuffer Ref;
    }
}
