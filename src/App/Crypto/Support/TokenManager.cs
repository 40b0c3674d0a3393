using System;
using System.Collections;
using System.Text;
using KeyMaterial = Sftp.CertificateHandle2;
using Pkcs11CertificateStore = Certificates.Pkcs11CertificateStore;
using System.Security.Cryptography.X509Certificates;

namespace App.Crypto.Support
{
    /// <summary>
    /// Lists the certificate stores of the user or of the system, opens a store (a store by name or
    /// a PFX file, or the tokens of a PKCS#11 library) and reports its certificates to the host.
    /// Store types are those of CertificateSelectorForm: 0 user store, 1 system store, 2 PFX file,
    /// 20 PKCS#11 security key.
    /// </summary>
    internal class TokenManager : Sftp.ISecurityKeyView
    {
        private readonly ICertificateHost host;
        private readonly Sftp.Pkcs11Session session;
        private readonly StringBuilder slots = new StringBuilder();
        private readonly ArrayList tokenSlots = new ArrayList();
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
            session = new Sftp.Pkcs11Session(this, owner);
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
            if (storeType == 20)
            {
                ListSecurityKeys();
                return;
            }
            foreach (X509Certificate2 certificate in OpenStore())
                host.AddCertificateEntry(certificate.RawData, certificate.Subject, certificate.Issuer, certificate.Thumbprint, certificate.HasPrivateKey);
        }

        /// <summary>
        /// Opens the key's store and finds its certificate there; throws when it is not found.
        /// </summary>
        public void LoadCertificate(KeyMaterial key)
        {
            storeType = key.GetStoreType();
            store = key.GetStoreName();
            storePassword = key.GetStorePassword();
            if (storeType == 20)
            {
                session.SelectKey(key);
                return;
            }
            foreach (X509Certificate2 certificate in OpenStore())
            {
                if (certificate.Subject == key.GetSubject())
                    return;
            }
            throw new InvalidOperationException("The certificate \"" + key.GetSubject() + "\" was not found in its store.");
        }

        /// <summary>
        /// The PKCS#11 settings of the security key tab: "PKCS11DllPath=path" loads the library;
        /// "PKCS11ListSlots" answers a CRLF-terminated line per slot (id;description;manufacturer;
        /// has token;label;model;serial); "PKCS11ParseStore=hex;PIN" answers the library path and
        /// the slot id (path;id) of a security key's store given in hex.
        /// </summary>
        public string Config(string setting)
        {
            int equals = setting.IndexOf('=');
            string value = setting.Substring(equals + 1);
            switch (equals < 0 ? setting : setting.Substring(0, equals))
            {
                case "PKCS11DllPath":
                    session.OpenLibrary(value);
                    return "";
                case "PKCS11ListSlots":
                    slots.Length = 0;
                    tokenSlots.Clear();
                    session.ListSlots();
                    return slots.ToString();
                case "PKCS11ParseStore":
                    int pin = value.IndexOf(';');
                    Pkcs11CertificateStore key = new Pkcs11CertificateStore();
                    key.Load(Sftp.ByteUtil.GetString(Sftp.ByteUtil.FromHex(value.Substring(0, pin))), value.Substring(pin + 1));
                    return key.Attributes[Pkcs11CertificateStore.DllPathKey] + ";" + key.Attributes[Pkcs11CertificateStore.SlotIdKey];
                default:
                    throw new NotSupportedException("Unknown PKCS#11 setting (" + setting + ").");
            }
        }

        /// <summary>
        /// The certificates of every token of the library (the store), logged in with the PIN (the
        /// store password): each goes to the host with its key's store text in place of its
        /// encoding. Keys without a certificate are left out.
        /// </summary>
        private void ListSecurityKeys()
        {
            string path = Sftp.ByteUtil.GetString(store);
            if (!path.Equals(session.GetLibraryPath()))
                session.OpenLibrary(path);
            Config("PKCS11ListSlots");
            foreach (int slot in tokenSlots)
            {
                session.SelectSlot(slot);
                if (session.IsLoggedIn())
                    session.Logout();
                session.Login(storePassword);
                session.ListKeys();
                foreach (KeyMaterial key in session.GetKeys())
                {
                    if (key.GetSubject().Length > 0)
                        host.AddCertificateEntry(key.GetStoreName(), key.GetSubject(), key.GetIssuer(), key.GetThumbprint(), key.HasPrivateKey());
                }
            }
        }

        /// <summary>A slot for PKCS11ListSlots; one with a token's serial number is listed by ListSecurityKeys.</summary>
        public void AddSlot(int slotId, string slotDescription, string manufacturer, bool hasToken, string tokenLabel, string model, string serialNumber)
        {
            slots.Append(slotId + ";" + slotDescription + ";" + manufacturer + ";" + hasToken + ";" + tokenLabel + ";" + model + ";" + serialNumber + "\r\n");
            if (serialNumber.Length > 0)
                tokenSlots.Add(slotId);
        }

        // The tab polls the slots itself: the session's slot watch, which reports these, stays off.
        public void RaiseSlotEvent(int slotId, int eventType)
        {
        }

        public void LogPkcs11Error(int errorCode, string errorMessage)
        {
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
