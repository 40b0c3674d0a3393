/*
 * Two private ints give the struct a size of eight bytes, and nothing in the struct reads them.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Native
{
    [EditorBrowsable(EditorBrowsableState.Never)]
    internal struct Reserved { private int _first; private int _second; }
}
