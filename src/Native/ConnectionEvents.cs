/*
 * Event flags that are powers of two and combine with bitwise OR. RASCN_All is 15, the OR of 1, 2,
 * 4 and 8, so it selects all four events.
 */
using System.ComponentModel;

namespace Native
{
    [EditorBrowsable(EditorBrowsableState.Never)]
    internal enum ConnectionEvents
    {
        RASCN_Connection = 1,
        RASCN_Disconnection = 2,
        RASCN_BandwidthAdded = 4,
        RASCN_BandwidthRemoved = 8,
        RASCN_All = 15,
    }
}
