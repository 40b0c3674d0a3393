/*
 * Device kinds numbered 1 to 4. Each value is a single choice rather than a bit flag, and 0 names
 * no member.
 */
using System.ComponentModel;

namespace Native
{
    [EditorBrowsable(EditorBrowsableState.Never)]
    internal enum DeviceType
    {
        RASET_Phone = 1,
        RASET_Vpn = 2,
        RASET_Direct = 3,
        RASET_Internet = 4,
    }
}
