/*
 * Framing flags 1, 2 and 4, one bit each, which can be combined with OR.
 */
using System.ComponentModel;

namespace Native
{
    [EditorBrowsable(EditorBrowsableState.Never)]
    internal enum FramingType
    {
        RASFP_Ppp = 1,
        RASFP_Slip = 2,
        RASFP_Ras = 4,
    }
}
