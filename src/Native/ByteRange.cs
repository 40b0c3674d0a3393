/*
 * Pairs a raw byte pointer, which needs unsafe code to read, with a CertStoreSource value.
 */
using System.ComponentModel;

namespace Native
{
    [EditorBrowsable(EditorBrowsableState.Never)]
    internal struct ByteRange
    {
        public unsafe byte* Data;
        public CertStoreSource Owner;
    }
}
