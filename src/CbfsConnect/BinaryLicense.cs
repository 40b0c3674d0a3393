/*
 * Wraps a raw byte array as a License whose key text is built from those bytes, and drops the
 * array on Dispose.
 */
using System.ComponentModel;

namespace CbfsConnect
{
    internal partial class BinaryLicense : License
    {
        public BinaryLicense(byte[] data)
        {
            this.B = data;
        }
        public override string LicenseKey
        {
            get
            {
                // After Dispose, or when built from null, the key is an empty string.
                if (this.B == null)
                {
                    return "";
                }
                else
                {
                    return ByteTextConverter.x(this.B, 0, this.B.Length);
                }
            }
        }
        public override void Dispose()
        {
            this.B = null;
        }
    }
}
