using System;
using KeyMaterial = Sftp.CertificateHandle2;
using System.Security.Cryptography.X509Certificates;

namespace App.Crypto.Support
{
    /// <summary>
    /// Lists the certificate stores of the user or of the system, opens a store (a store by name or
    /// a PFX file) and reports its certificates to the host. Store types are those of
    /// CertificateSelectorForm: 0 user store, 1 system store, 2 PFX file, 20 PKCS#11 security key.
    /// </summary>
    internal class TokenManager
    {
        private readonly ICertificateHost host;
        private int storeType;
        private byte[] store = new byte[0];
        private string storePassword = "";

        /// <summary>
        /// owner is the control the calls come from; every call here reports back at once, on the
        /// caller's thread.
        /// </summary>
        public TokenManager(ICertificateHost host, object owner)
        {
            this.host = host;
        }

        public void SetStoreType(int value) { storeType = value; }
        public int GetStoreType() { return storeType; }
        public void SetStore(byte[] value) { store = value; }
        public byte[] GetStore() { return store; }
        public void SetStorePassword(string value) { storePassword = value; }
        public string GetStorePassword() { return storePassword; }

        public void ListUserStores()
        {
            ListStores(StoreLocation.CurrentUser);
        }

        public void ListSystemStores()
        {
            ListStores(StoreLocation.LocalMachine);
        }

        private void ListStores(StoreLocation location)
        {
            foreach (StoreName name in Enum.GetValues(typeof(StoreName)))
                host.AddSlotName(new X509Store(name, location).Name);
        }

        public void ListCertificates()
        {
            foreach (X509Certificate2 certificate in OpenStore())
                host.AddCertificateEntry(certificate.RawData, certificate.Subject, certificate.Issuer, certificate.Thumbprint, certificate.HasPrivateKey);
        }

        /// <summary>
        /// Opens the key's store and finds its certificate there; throws when it is not found.
        /// </summary>
        public void LoadCertificate(KeyMaterial key)
        {
            storeType = key.GetStoreType();
            store = key.GetStore();
            storePassword = key.GetStorePassword();
            foreach (X509Certificate2 certificate in OpenStore())
            {
                if (certificate.Subject == key.GetSubject())
                    return;
            }
            throw new InvalidOperationException("The certificate \"" + key.GetSubject() + "\" was not found in its store.");
        }

        /// <summary>
        /// The PKCS#11 settings of the security key tab. No PKCS#11 library is loaded here.
        /// </summary>
        public string Config(string setting)
        {
            throw new NotSupportedException("PKCS#11 security keys are not supported (" + setting + ").");
        }

        private X509Certificate2Collection OpenStore()
        {
            string name = CertificateSelectorForm.BytesToString(store);
            switch (storeType)
            {
                case 0:
                case 1:
                    X509Store x509Store = new X509Store(name, storeType == 0 ? StoreLocation.CurrentUser : StoreLocation.LocalMachine);
                    x509Store.Open(OpenFlags.ReadOnly);
                    try
                    {
                        return x509Store.Certificates;
                    }
                    finally
                    {
                        x509Store.Close();
                    }
                case 2:
                    X509Certificate2Collection certificates = new X509Certificate2Collection();
                    certificates.Import(name, storePassword, X509KeyStorageFlags.DefaultKeySet);
                    return certificates;
                default:
                    throw new NotSupportedException("Certificates of store type " + storeType + " cannot be listed.");
            }
        }
    }
}
