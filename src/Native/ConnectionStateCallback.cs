/*
 * Callback that receives a message, a connection state and an error code, all as ints.
 */
using System.ComponentModel;

namespace Native
{
    [EditorBrowsable(EditorBrowsableState.Never)]
    internal delegate void ConnectionStateCallback(int unMsg, int rasconnstate, int dwError);
}
