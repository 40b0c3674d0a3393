namespace App.Crypto.Support
{
    /// <summary>
    /// What the token manager reports to the dialog that lists stores and certificates.
    /// </summary>
    internal interface ICertificateHost
    {
        /// <summary>One store name, during ListUserStores or ListSystemStores.</summary>
        void AddSlotName(string name);

        /// <summary>One certificate of the open store, during ListCertificates.</summary>
        void AddCertificateEntry(byte[] encoded, string subject, string issuer, string thumbprint, bool hasPrivateKey);
    }
}
