/*
 * A device record with a name, index, short kind and description. Neither string has a MarshalAs
 * attribute, so default string marshaling applies.
 */
using System;
using System.ComponentModel;

namespace Native
{
    [EditorBrowsable(EditorBrowsableState.Never)]
    internal struct DeviceEntry
    {
        public string Name;
        public int Index;
        public short Kind;
        public string Description;
    }
}
