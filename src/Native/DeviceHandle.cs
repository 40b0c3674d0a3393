using System;
using System.ComponentModel;

namespace Native
{
    /// <summary>
    /// Native header whose pointer refers to unmanaged memory: the SSPI SecBufferDesc.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    internal struct DeviceHandle
    {
        public uint ulVersion;
        public uint cBuffers;
        public unsafe SecBuffer* pBuffers;
    }
}
