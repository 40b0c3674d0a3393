/*
 * Keeps one native blob whose data pointer is set to IntPtr.Zero and length to zero, and returns
 * it through GetBlob.
 */
namespace App.Security
{
    using System;

    internal class ContextHolder
    {
        private Native.CertStoreSource blob;
        private byte[] data = new byte[0];

        internal ContextHolder()
        {
            blob = new Native.CertStoreSource();
            blob.Data = IntPtr.Zero;
            blob.Length = 0;
        }

        internal Native.CertStoreSource GetBlob()
        {
            return blob;
        }
    }
}
