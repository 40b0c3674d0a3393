/*
 * Two strings marshaled as pointers to null-terminated UTF-16 text, followed by two 64-bit
 * unsigned values. BF is an alias for System.ComponentModel, used for the attribute.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using BF = System.ComponentModel;

namespace Native
{
    [BF.EditorBrowsable(BF.EditorBrowsableState.Never)]
    internal struct Credentials {
        [MarshalAs(UnmanagedType.LPWStr)]
        public string Name;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string Value;
        public ulong Low;
        public ulong High;
    }
}
