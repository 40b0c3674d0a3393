using System.Security.Cryptography.X509Certificates;
using KeyMaterial = Sftp.CertificateHandle2;

namespace App.Crypto.Support
{
    /// <summary>
    /// One certificate of a listed store: what the list shows of it, and the key that selects it
    /// in its store.
    /// </summary>
    internal class CertificateListEntry
    {
        private readonly int storeType;
        private readonly byte[] store;
        private readonly string storePassword;
        private readonly X509Certificate2 certificate;

        public CertificateListEntry(int storeType, byte[] store, string storePassword, byte[] encoded)
        {
            this.storeType = storeType;
            this.store = store;
            this.storePassword = storePassword;
            // A security key's entry (store type 20) is its key's store text; its certificate is the key's.
            certificate = new X509Certificate2(storeType == 20 ? new KeyMaterial(storeType, store, storePassword, "*").GetRawData() : encoded);
        }

        public string GetSubject()
        {
            return certificate.Subject;
        }

        public string GetIssuer()
        {
            return certificate.Issuer;
        }

        /// <summary>In the dd-MMM-yyyy HH:mm:ss form the dialog parses.</summary>
        public string GetExpirationDate()
        {
            return certificate.NotAfter.ToString("dd-MMM-yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
        }

        public string GetThumbprint()
        {
            return certificate.Thumbprint;
        }

        /// <summary>The certificate as the key of its store: the store, its password and its subject.</summary>
        public KeyMaterial GetKey()
        {
            return new KeyMaterial(storeType, store, storePassword, certificate.Subject);
        }
    }
}
