/*
 * Two bytes, a short and an int fill exactly eight bytes with no padding. The fields are internal,
 * not public.
 */
using System.ComponentModel;

namespace Native
{
    [EditorBrowsable(EditorBrowsableState.Never)]
    internal struct FlagSet
    {
        internal byte Low;
        internal byte High;
        internal short Code;
        internal int Extra;
    }
}
