/*
 * A byte pointer, an IsLast flag and a CertStoreSource owner. The bool has no MarshalAs attribute,
 * so default bool marshaling applies.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Native
{
    [EditorBrowsable(EditorBrowsableState.Never)]
    internal struct StreamSlice
    {
        public unsafe byte* Data;
        public bool IsLast;
        public CertStoreSource Owner;
    }
}
