/*
 * Eight uint fields, 32 bytes with no padding. Usage is the element type that Table.Entries points
 * to.
 */
using System.ComponentModel;

namespace Native
{
    [EditorBrowsable(EditorBrowsableState.Never)]
    internal struct Usage
    {
        public uint Total;
        public uint Used;
        public uint Free;
        public uint Reserved;
        public uint Peak;
        public uint Limit;
        public uint Offset;
        public uint Mask;
    }
}
