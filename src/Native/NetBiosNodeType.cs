/*
 * NetBIOS node types 1, 2, 4 and 8, one bit each.
 */
using System.ComponentModel;

namespace Native
{
    [EditorBrowsable(EditorBrowsableState.Never)]
    internal enum NetBiosNodeType
    {
        BROADCAST_NODETYPE = 1,
        PEER_TO_PEER_NODETYPE = 2,
        MIXED_NODETYPE = 4,
        HYBRID_NODETYPE = 8
    }
}
