/*
 * Wraps a key byte array as a ComponentModel License whose LicenseKey is the text TextDecoder.Q
 * makes from the whole array. When no array is held, the key is an empty string; Dispose drops the
 * array, so later reads get the empty string.
 */
using System.ComponentModel;

namespace Ciphers
{
    internal class EncryptionLicense : License
    {
        private byte[] keyData;

        public EncryptionLicense(byte[] key)
        {
            this.keyData = key;
        }

        public override string LicenseKey
        {
            get
            {
                string result;
                if (this.keyData == null)
                {
                    result = "";
                }
                else
                {
                    result = TextDecoder.Q(this.keyData, 0, this.keyData.Length);
                }
                return result;
            }
        }

        public override void Dispose()
        {
            this.keyData = null;
        }
    }
}
