/*
 * Byte pointer between an int length and an int capacity. In a 64-bit process, padding brings the
 * struct to 24 bytes.
 */
using System.ComponentModel;

namespace Native
{
    [EditorBrowsable(EditorBrowsableState.Never)]
    internal struct SliceBuffer{public int Length; public unsafe byte* Data; public int Capacity;}
}
