/*
 * Three int fields declared on one line, twelve bytes in total.
 */
using System.ComponentModel;

namespace Native
{
    [EditorBrowsable(EditorBrowsableState.Never)]
    internal struct Triplet { public int Code; public int Level; public int Count; }
}
