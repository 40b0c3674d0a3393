/*
 * Alternating uint and ushort fields. Under default sequential layout each ushort is followed by
 * two bytes of padding, giving 28 bytes in all.
 */
using System.ComponentModel;

namespace Native
{
    [EditorBrowsable(EditorBrowsableState.Never)]
    internal struct Identifier
    {
        public uint Data1;
        public ushort Data2;
        public uint Data3;
        public ushort Data4;
        public uint Data5;
        public ushort Data6;
        public uint Data7;
    }
}
