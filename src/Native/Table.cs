/*
 * A uint count paired with a pointer to Usage values.
 */
using System.ComponentModel;

namespace Native
{
    [EditorBrowsable(EditorBrowsableState.Never)]
    internal struct Table
    {
        public uint Count;
        public unsafe Usage* Entries;
    }
}
