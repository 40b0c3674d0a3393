/*
 * Three uint fields, twelve bytes with no padding.
 */
using System.ComponentModel;

namespace Native
{
    [EditorBrowsable(EditorBrowsableState.Never)]
    internal struct Triple
    {
        public uint First;
        public uint Second;
        public uint Third;
    }
}
