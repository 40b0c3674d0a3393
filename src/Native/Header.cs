/*
 * An int size and two shorts fill eight bytes ahead of the embedded ExtendedData payload.
 */
using System;
using System.ComponentModel;

namespace Native
{
    [EditorBrowsable(EditorBrowsableState.Never)]
    internal struct Header
    {
        public int Size;
        public short Flags;
        public short Kind;
        public ExtendedData Payload;
    }
}
