using System;
using System.ComponentModel;

namespace Native
{
    /// <summary>
    /// Native header whose Node pointer refers to unmanaged memory.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    internal struct DeviceHandle
    {
        public uint Flags;
        public uint Size;
        public unsafe CredentialHandle* Node;
    }
}
