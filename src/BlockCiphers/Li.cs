/*
 * A License whose key string is produced by CC.j over the whole stored byte array. A null array
 * yields an empty key.
 */
namespace BlockCiphers
{
    internal class Li : System.ComponentModel.License
    {
        private byte[] bytes;

        public Li( byte[] license_data ) //Constructor
        {
            bytes = license_data;
        }

        public override string LicenseKey
        {
            get //Overrides LicenseKey
            {
                object license_key;
                if( bytes == null )
                {
                    license_key = "";
                }
                else
                {
                    license_key = CC.j( bytes, 0, bytes.Length );
                }
                return (string)license_key;
            }
        }

        public override void Dispose() //Overrides Dispose()
        {
            // After Dispose the array is null, so LicenseKey then returns an empty string.
            bytes = null;
        }
    }
}
