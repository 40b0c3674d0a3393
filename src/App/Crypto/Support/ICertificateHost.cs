namespace App.Crypto.Support
{
    /// <summary>
    /// What the token manager reports to the dialog that lists stores and certificates.
    /// </summary>
    internal interface ICertificateHost
    {
        void OnPrivateKeyData(byte[] data, string subject, string issuer, string thumbprint, int index, int count);

        void OnSlotInfo(string label, int slotId, string description, int flags);

        void OnTokenMessage(int code, string message);

        void OnTokenWarning(int code, string message, string details);

        /// <summary>One store name, during ListUserStores or ListSystemStores.</summary>
        void AddSlotName(string name);

        /// <summary>One certificate of the open store, during ListCertificates.</summary>
        void AddCertificateEntry(byte[] encoded, string subject, string issuer, string thumbprint, bool hasPrivateKey);
    }
}
