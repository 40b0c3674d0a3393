/*
 * Four one-byte version parts, four bytes in total with no padding.
 */
using System.ComponentModel;

namespace Native
{
    [EditorBrowsable(EditorBrowsableState.Never)]
    internal struct Version2
    {
        public byte Major;
        public byte Minor;
        public byte Build;
        public byte Revision;
    }
}
